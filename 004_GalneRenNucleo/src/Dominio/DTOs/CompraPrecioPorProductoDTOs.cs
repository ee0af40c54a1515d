/*
 * Plain data carriers for the purchasing flow: restock suggestions, a product's purchase history,
 * editable cost-correction rows, tariffs hit by a new cost and the price adjustments chosen for
 * them. Every "Formato" property is computed on each read, using the es-MX culture for N2 numbers
 * and C2 currency. DtoItemCorregirCosto raises PropertyChanged for the values derived from the new
 * cost, so bound views refresh when it is edited. DtoTarifaAfectadaCompra compares the current
 * price with the new cost to flag a loss or an at-cost sale. DtoTarifaAjusteCompra carries the
 * final price and the apply flag for each tariff back to the caller.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoSugerenciaAbastecimiento
{
    public string ProductoId { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public string CodigoBarras { get; init; } = string.Empty;
    public string? ProveedorId { get; init; }
    public string ProveedorNombre { get; init; } = string.Empty;

    public decimal StockActual { get; init; }
    public decimal StockMinimo { get; init; }
    public decimal StockMaximo { get; init; }
    public decimal CantidadSugerida { get; init; }
    public decimal CostoUnitario { get; init; }
    /// <summary>
    /// Computed on each read and never rounded, e.g. 12.5 × 8.40 = 105.000.
    /// </summary>
    public decimal SubtotalSugerido => CantidadSugerida * CostoUnitario;

    // Formatos
    public string StockActualFormato => StockActual.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string StockMinimoFormato => StockMinimo.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string CantidadSugeridaFormato => CantidadSugerida.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// C2 renders currency and N2 renders a grouped two-decimal number; the es-MX culture is looked
    /// up again on each read.
    /// </summary>
    public string CostoUnitarioFormato => CostoUnitario.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string SubtotalSugeridoFormato => SubtotalSugerido.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
}

public record DtoHistorialCompraProducto
{
    public string OrdenId { get; init; } = string.Empty;
    public string Folio { get; init; } = string.Empty;
    /// <summary>
    /// Falls back to the UTC instant of construction when no purchase date is given; FechaFormato
    /// passes it through AFechaLocal before formatting.
    /// </summary>
    public DateTime FechaCompra { get; init; } = DateTime.UtcNow;
    public string ProveedorNombre { get; init; } = string.Empty;
    public decimal Cantidad { get; init; }
    public decimal CostoUnitario { get; init; }
    public decimal Subtotal { get; init; }
    public string Estado { get; init; } = string.Empty;

    // Formatos
    public string FechaFormato => Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(FechaCompra).ToString("dd/MM/yyyy HH:mm");
    public string CantidadFormato => Cantidad.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string CostoUnitarioFormato => CostoUnitario.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string SubtotalFormato => Subtotal.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
}

/// <summary>
/// ViewModel editable para la corrección de costo de un producto.
/// </summary>
public class DtoItemCorregirCosto : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string DetalleId { get; init; } = string.Empty;
    public string ProductoId { get; init; } = string.Empty;
    public string? CodigoBarras { get; init; }
    public string ProductoNombre { get; init; } = string.Empty;
    public string UnidadBase { get; init; } = string.Empty;
    public decimal Cantidad { get; init; } = 1;

    public decimal CostoAnterior { get; init; }
    public string? EmpaqueCompra { get; init; }
    public decimal? CantidadEmpaques { get; init; }
    
    /// <summary>
    /// Backing field for NuevoCosto; the setter keeps it at zero or above.
    /// </summary>
    private decimal _nuevoCosto;
    public decimal NuevoCosto 
    { 
        get => _nuevoCosto; 
        set 
        {
            // The check uses the raw value, before clamping: setting -5 when the cost is already 0
            // still passes, stores Math.Max(0, -5) = 0 and raises all four events.
            if (_nuevoCosto != value) 
            {
                _nuevoCosto = Math.Max(0, value);
                // NuevoCostoUnitario, NuevoSubtotal and NuevoSubtotalFormato all read NuevoCosto,
                // so each is announced here; otherwise bound views of them would show stale
                // values.
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NuevoCosto)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NuevoCostoUnitario)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NuevoSubtotal)));
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(NuevoSubtotalFormato)));
            }
        } 
    }

    /// <summary>
    /// Alias that reads and writes through NuevoCosto, so clamping and notifications apply to both
    /// names.
    /// </summary>
    public decimal NuevoCostoUnitario
    {
        get => NuevoCosto;
        set => NuevoCosto = value;
    }
    
    // Sobrescritura manual del subtotal
    public decimal? NuevoSubtotalManual { get; set; }

    /// <summary>
    /// A non-null manual subtotal wins over the computed one. Otherwise Math.Round rounds half to
    /// even, e.g. 3 × 1.335 = 4.005 → 4.00. Setting NuevoSubtotalManual raises no PropertyChanged.
    /// </summary>
    public decimal NuevoSubtotal => NuevoSubtotalManual ?? Math.Round(Cantidad * NuevoCosto, 2);

    public string NuevoSubtotalFormato => NuevoSubtotal.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string CostoAnteriorFormato => CostoAnterior.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// Packaging text is shown only when the package count is above zero and the package name is
    /// not blank, e.g. 2, "Caja" and 24 give "2 Caja (24.00 base)". That interpolated text uses the
    /// current culture, not es-MX.
    /// </summary>
    public string CantidadFormato => (CantidadEmpaques.HasValue && CantidadEmpaques > 0 && !string.IsNullOrWhiteSpace(EmpaqueCompra))
        ? $"{CantidadEmpaques.Value:N0} {EmpaqueCompra} ({Cantidad:N2} base)"
        : Cantidad.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Indica si el costo del producto en el catálogo debe actualizarse al guardar.
    /// Por defecto es true. El usuario puede desmarcarlo.
    /// </summary>
    public bool ActualizarCostoCatalogo { get; set; } = true;
}

/// <summary>
/// Representa una tarifa de sucursal o cliente VIP que se verá afectada
/// porque ahora está por debajo del nuevo costo del producto abastecido.
/// </summary>
public class DtoTarifaAfectadaCompra
{
    /// <summary>
    /// Defaults to true, so each affected tariff is set to be applied unless it is unmarked.
    /// </summary>
    public bool AplicarCambio { get; set; } = true;
    public TipoTarifaCompra Tipo { get; set; }
    public string? SucursalId { get; set; }
    public string? SucursalNombre { get; set; }   // Solo Sucursal
    public string TarifaId { get; set; } = string.Empty;
    public string NombreTarifa { get; set; } = string.Empty;

    public decimal CostoAnterior { get; set; }
    public decimal PrecioActual { get; set; }
    public decimal NuevoCosto { get; set; }
    public decimal MargenActual { get; set; }
    public decimal PrecioSugerido { get; set; }
    public int CantidadMinima { get; set; } = 1;

    public decimal? NuevoPrecio { get; set; }
    public decimal? NuevoMargen { get; set; }

    /// <summary>
    /// True in both the loss case and the at-cost case, the same as EsVentaAPerdida ||
    /// EsVentaAlCosto.
    /// </summary>
    public bool QuedaBajoCosto => this.PrecioActual <= this.NuevoCosto;
    public bool EsVentaAPerdida => PrecioActual < NuevoCosto;
    public bool EsVentaAlCosto => PrecioActual == NuevoCosto;
    public string TextoEstadoTarifa 
    {
        get
        {
            // Loss is checked before at-cost. A price above the new cost gives an empty text.
            if (EsVentaAPerdida) return "Venta a pérdida (menor al costo)";
            if (EsVentaAlCosto) return "Venta al costo (sin ganancia)";
            return string.Empty;
        }
    }

    /// <summary>
    /// A previous cost of zero or less shows "-" instead of a currency amount.
    /// </summary>
    public string CostoAnteriorFormato => CostoAnterior > 0 ? CostoAnterior.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX")) : "-";
    public string PrecioActualFormato => PrecioActual.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string PrecioSugeridoFormato => PrecioSugerido.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public string NuevoCostoFormato => NuevoCosto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
}

/// <summary>
/// Resume el ajuste decidido por el usuario para una tarifa afectada.
/// Se usa para devolver al llamador el precio final de cada tarifa.
/// </summary>
public class DtoTarifaAjusteCompra
{
    public TipoTarifaCompra Tipo { get; set; }
    public string? SucursalId { get; set; }
    public string TarifaId { get; set; } = string.Empty;
    public string NombreTarifa { get; set; } = string.Empty;
    /// <summary>
    /// Not nullable, unlike NuevoPrecio on DtoTarifaAfectadaCompra, so an unset value here reads as
    /// 0.
    /// </summary>
    public decimal NuevoPrecio { get; set; }

    public bool AplicarCambio { get; set; } = true;
}
