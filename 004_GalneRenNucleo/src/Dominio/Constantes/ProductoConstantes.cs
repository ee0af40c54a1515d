namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Constantes del dominio para productos y artículos especiales.
/// </summary>
public static class ProductoConstantes
{
    /// <summary>
    /// Id fijo del artículo común de venta manual (crear en DB con IsCommonItem=true).
    /// </summary>
    public const string IdArticuloComun = "prod_comun";

    /// <summary>
    /// Código comercial oculto del artículo común.
    /// </summary>
    public const string CodigoArticuloComun = "0";

    /// <summary>
    /// Nombre del artículo común de venta manual.
    /// </summary>
    public const string NombreArticuloComun = "Artículo Común";
}
