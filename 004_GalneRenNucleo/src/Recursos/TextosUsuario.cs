/*
 * Two static classes return catalog codes and messages through methods rather than constants. The
 * four TextosUsuario methods named for errors return CodigosError codes, and the other three
 * methods return sentences for the user.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Infraestructura.Datos;

/// <summary>Códigos y textos para el usuario (ServicioCatalogo.CodigosImagenesYBajas).</summary>
public static class TextosUsuario
{
    public static string ErrorGeneral() => CodigosError.ErrorInterno;
    public static string ValorInvalido() => CodigosError.DatosInvalidos;
    public static string AccionNoPermitidaEstadoActual() => CodigosError.OperacionNoPermitida;
    public static string ProductoNoEncontradoGeneral() => CodigosError.ProductoNoEncontrado;
    /// <summary>
    /// Returns a sentence, not a code, unlike the four methods above it.
    /// </summary>
    public static string ProductoNoEncontradoTrasGuardar() => "El producto se guardó, pero no se pudo volver a leer.";
}

/// <summary>Textos del catálogo por sucursal (ServicioCatalogo.CodigosImagenesYBajas).</summary>
public static class TextosUsuarioInventario
{
    public static string EspacioCatalogoNoDisponible() => "No hay un negocio y una sucursal activos para el catálogo.";
    public static string ProductoCatalogoNoEncontradoSucursal() => "El producto no se encontró en el catálogo de esta sucursal.";
}
