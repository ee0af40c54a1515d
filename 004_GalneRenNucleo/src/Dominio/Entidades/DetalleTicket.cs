using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Fila del detalle del ticket. Precios en CENTAVOS.
/// </summary>
public class DetalleTicket
{
    /// <summary>
    /// Captures product name, cost, code and promotion at the time of sale, so reprints do not
    /// depend on the current catalog.
    /// </summary>
    public string DetalleId { get; set; } = string.Empty;
    public string TicketId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty;

    public string NombreSnapshot { get; set; } = string.Empty;
    public decimal Cantidad { get; set; } = 1;

    /// <summary>
    /// Unit price in centavos, e.g. 1599 → 15.99.
    /// </summary>
    public int PrecioUnitario { get; set; }
    public TipoPrecioVenta TipoPrecio { get; set; } = TipoPrecioVenta.Lista;

    /// <summary>
    /// Text form of TipoPrecio for storage. Text that cannot be parsed falls back to Lista.
    /// </summary>
    public string TipoPrecioTexto
    {
        get => TipoPrecio.ObtenerDescripcion();
        set => TipoPrecio = value.ParsearDesdeDescripcion<TipoPrecioVenta>(TipoPrecioVenta.Lista);
    }
    /// <summary>
    /// Discount on the line, in centavos.
    /// </summary>
    public int Descuento { get; set; }
    /// <summary>
    /// Stored line total in centavos, after discount.
    /// </summary>
    public int Importe { get; set; }

    public decimal PrecioUnitarioDecimal => PrecioUnitario / 100m;
    public decimal DescuentoDecimal => Descuento / 100m;
    public decimal ImporteDecimal => Importe / 100m;

    /// <summary>Costo unitario al momento de la venta, en centavos. Snapshot</summary>
    public int CostoUnitario { get; set; }
    public decimal CostoUnitarioDecimal => CostoUnitario / 100m;

    /// <summary>SKU/TC snapshot al momento de la venta. Facilita reimpresión de tickets.</summary>
    public string? CodigoBarras { get; set; }

    /// <summary>Abreviatura de unidad de medida snapshot (ej. "pza", "kg"). Facilita reimpresión y facturación.</summary>
    public string? UnidadMedida { get; set; }

    /// <summary>Producto de granel: 1 línea con peso variable (no producto separado).</summary>
    public bool EsGranel { get; set; }
    /// <summary>
    /// Set for bulk items whose quantity comes from a weighed amount.
    /// </summary>
    public decimal? PesoKg { get; set; }
    public string? Nota { get; set; }

    /// <summary>Snapshot JSON de componentes de combo (para reproducir el ticket offline).</summary>
    public string? ComponentesJson { get; set; }

    /// <summary>Promoción aplicada. Snapshot del nombre/regla por si la promo cambia.</summary>
    public string? PromocionId { get; set; }
    /// <summary>
    /// Snapshots of the promotion's name and rule, so the ticket still shows what applied if the
    /// promotion later changes.
    /// </summary>
    public string? PromocionNombreSnapshot { get; set; }
    public string? PromocionReglaSnapshot { get; set; }

    /// <summary>Lista de precios (catálogo) que aplicó la venta. Para auditoría/reimpresión.</summary>
    public string? ListaPrecioId { get; set; }
    public string? ListaPrecioNombre { get; set; }
}
