namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// One line of a purchase order. Costs are in centavos.
/// </summary>
public class DetalleOrdenCompra
{
    public string DetalleId { get; set; } = string.Empty;
    public string OrdenId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty;
    /// <summary>
    /// Expressed in pieces even when the purchase was made by package.
    /// </summary>
    public decimal Cantidad { get; set; } = 1;
    public int CostoUnitarioCentavos { get; set; }
    /// <summary>
    /// Stored, not computed, so it must be kept in step with Cantidad × CostoUnitarioCentavos.
    /// </summary>
    public int SubtotalCentavos { get; set; }

    // Compra por empaque (ej. 1 caja = 15 piezas; el precio unitario ya
    // viene en pieza). Solo informativo: CostoUnitarioCentavos sigue siendo
    // la unidad de costeo y lo que suma al stock. Null = compra directa en pieza.
    public string? EmpaqueCompra { get; set; }        // ej. "Caja", "Bulto"
    public decimal? CantidadPorEmpaque { get; set; }   // piezas por empaque
    public decimal? CantidadEmpaques { get; set; }     // empaques comprados



    /// <summary>
    /// E.g. 1250 centavos → 12.50.
    /// </summary>
    public decimal CostoUnitarioDecimal => CostoUnitarioCentavos / 100m;
    public decimal SubtotalDecimal => SubtotalCentavos / 100m;
}
