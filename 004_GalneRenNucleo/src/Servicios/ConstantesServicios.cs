/*
 * Validation and image codes plus result messages for catalog listing queries. One class holds the
 * codes and error texts, and the other holds the result messages.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>Códigos y textos de error de ServicioCatalogo.Listados.</summary>
public static class ConstantesServicios
{
    public const string CodigoErrorValidacion = CodigosError.DatosInvalidos;
    public const string MensajeErrorInternoIdProducto = "El identificador del producto es obligatorio.";
    public const string MensajeErrorImagenNoEncontrada = "El producto no tiene imagen guardada.";
    /// <summary>
    /// Same value as RecursosNucleo.CatalogoImagenNoEncontradaCodigo, so comparing against either
    /// constant gives the same result.
    /// </summary>
    public const string CodigoImagenNoEncontrada = "IMAGEN_NO_ENCONTRADA";
}

/// <summary>Textos de resultado de las consultas de ServicioCatalogo.Listados.</summary>
public static class TextosConsultaCatalogo
{
    public const string MENSAJE_CONSULTA_EXITOSA = "Consulta realizada correctamente.";
    public const string MENSAJE_NEGOCIO_NO_ACTIVO = "No hay un negocio activo en la sesión.";
    public const string MENSAJE_NEGOCIO_INVALIDO = "El negocio o el producto indicado no es válido.";
}
