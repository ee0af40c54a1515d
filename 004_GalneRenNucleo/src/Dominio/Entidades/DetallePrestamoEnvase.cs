/*
 * One line of a container loan: the container product, an optional source product, a description
 * snapshot, quantities lent and returned, and the deposit price and subtotal in cents with peso
 * views.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class DetallePrestamoEnvase
{
    public string DetalleId { get; set; } = string.Empty;
    public string PrestamoId { get; set; } = string.Empty;
    public string ProductoEnvaseId { get; set; } = string.Empty;
    public string? ProductoOrigenId { get; set; }
    public string DescripcionSnapshot { get; set; } = string.Empty;
    public decimal CantidadPrestada { get; set; } = 1;
    public decimal CantidadDevuelta { get; set; } = 0m;
    public int PrecioGarantiaUnitario { get; set; }
    public int SubtotalGarantia { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;

    public decimal PrecioGarantiaUnitarioDecimal => PrecioGarantiaUnitario / 100m;
    public decimal SubtotalGarantiaDecimal => SubtotalGarantia / 100m;
    /// <summary>
    /// Not clamped: 3 lent and 1 returned gives 2, and recording more returned than lent gives a
    /// negative value.
    /// </summary>
    public decimal CantidadPendiente => CantidadPrestada - CantidadDevuelta;
}
