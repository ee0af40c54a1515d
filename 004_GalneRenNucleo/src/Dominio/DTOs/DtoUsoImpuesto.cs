namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Resumen de hasta dónde está aplicado un impuesto en el catálogo — para mostrarle al admin
/// el "alcance de daño" antes de archivar o modificar.
/// </summary>
public record DtoUsoImpuesto
{
    /// <summary>
    /// Identifies the tax; the counts below describe only this one tax.
    /// </summary>
    public string ImpuestoId { get; init; } = string.Empty;

    /// <summary>Total de productos activos que lo tienen asignado (suma de venta + compra + ieps).
    /// Un mismo producto puede aparecer varias veces si tiene el impuesto en más de un lugar.</summary>
    public int TotalProductos { get; init; }

    public int EnVenta { get; init; }
    public int EnCompra { get; init; }
    public int EnIeps { get; init; }

    /// <summary>Muestra de productos afectados (hasta unos ~10) para listar en la UI.</summary>
    public IReadOnlyList<string> EjemplosProductos { get; init; } = Array.Empty<string>();

    /// <summary>
    /// True only when at least one product counts; with all three counts at zero the tax can be
    /// archived without affecting products.
    /// </summary>
    public bool EstaEnUso => TotalProductos > 0;
}
