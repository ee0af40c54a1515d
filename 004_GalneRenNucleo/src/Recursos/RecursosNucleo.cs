/*
 * Constant messages and codes for catalog product and image lookups, plus one method that builds a
 * not-found message around a barcode.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Recursos;

/// <summary>Textos y códigos de las consultas del catálogo (ServicioCatalogo).</summary>
public static class RecursosNucleo
{
    public const string CatalogoCodigoBarrasRequerido = "El código de barras es obligatorio.";
    public const string CatalogoIdProductoRequerido = "El identificador del producto es obligatorio.";
    public const string CatalogoRutaImagenRequerida = "El nombre de la imagen es obligatorio.";
    public const string CatalogoImagenNoEncontrada = "No se encontró la imagen del producto.";
    public const string CatalogoImagenNoEncontradaCodigo = "IMAGEN_NO_ENCONTRADA";
    public const string CatalogoProductoNoEncontradoCodigo = CodigosError.ProductoNoEncontrado;
    public const string CodigoParametroInvalido = CodigosError.DatosInvalidos;
    /// <summary>
    /// A local literal, while the other two codes here equal CodigosError constants.
    /// </summary>
    public const string CodigoContextoTenantInvalido = "CONTEXTO_NEGOCIO_INVALIDO";
    public const string ErrorCatalogoDispositivoNoAutenticado = "No hay un negocio activo en la sesión de este equipo.";
    public const string ErrorCatalogoContextoIncompleto = "La sesión no tiene negocio y sucursal activos.";
    public const string ProductoObtenido = "Producto obtenido correctamente.";

    /// <summary>
    /// Interpolates the barcode between single quotes: "750100" gives "No se encontró ningún
    /// producto con el código '750100'.", and a null barcode leaves the quotes empty, as ''.
    /// </summary>
    public static string CatalogoProductoNoEncontrado(string codigoBarras)
        => $"No se encontró ningún producto con el código '{codigoBarras}'.";
}
