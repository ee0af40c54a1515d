/*
 * Holds one purchased product's cost change and lets the user set new sale prices for the single
 * unit and, when the product also sells by package, for the package. Each price and its margin
 * update each other through the generated change hooks. A shared reentrancy flag keeps one edit
 * from bouncing back into the field the user just typed. Computed alert flags and texts compare
 * the new prices with the new costs and are raised by hand from those hooks. The secondary tariffs
 * in TarifasAfectadas can be checked or unchecked together, and their alert texts refresh only
 * when NotificarCambiosTarifas is called, since nothing here listens to the tariffs' own changes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Compras;

/// <summary>
/// Representa un ítem de ajuste de precio proveniente de una compra,
/// permitiendo cambiar el precio de venta (por pieza y/o empaque/presentación)
/// y propagar el cambio a todas las tarifas (sucursal/número) que comparten el producto.
/// Incluye alerta visual cuando el nuevo precio queda al costo o por debajo.
/// </summary>
public partial class ItemAjustePrecioCompra : ObservableObject
{
    /// <summary>
    /// Fixed Mexican culture, so every "C2" text shows two-decimal pesos whatever the machine's
    /// culture is.
    /// </summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    // ── Propiedades calculadas ──────────────────────────────────────

    public string BadgeNumero => $"#{NumeroItem}";

    public string ProductoId { get; init; } = string.Empty;
    /// <summary>
    /// Feeds BadgeNumero; for example 3 gives "#3".
    /// </summary>
    public int NumeroItem { get; set; } = 1;
    public string ProductoNombre { get; init; } = string.Empty;
    public string CodigoBarras { get; init; }
    public string UnidadBase { get; init; } = "Pza";
    public decimal CostoAnterior { get; init; }
    public decimal CostoNuevo { get; init; }
    public decimal PrecioVentaActual { get; init; }
    public decimal PrecioVentaSugerido { get; init; }

    /// <summary>
    /// Generated AplicarCambio property; every item starts included.
    /// </summary>
    [ObservableProperty] private bool _aplicarCambio = true;  

    public bool SubioCosto => CostoNuevo > CostoAnterior;

    public decimal DiferenciaCosto => Math.Abs(CostoNuevo - CostoAnterior);

    /// <summary>
    /// The sign comes only from SubioCosto, so a cost going from 10 to 12.50 gives "+$2.50", while
    /// equal costs give "-$0.00".
    /// </summary>
    public string VariacionTexto => SubioCosto
        ? "+" + DiferenciaCosto.ToString("C2", CulturaMx)
        : "-" + DiferenciaCosto.ToString("C2", CulturaMx);

    public string CostoAnteriorFormato => CostoAnterior.ToString("C2", CulturaMx);
    public string CostoNuevoFormato => CostoNuevo.ToString("C2", CulturaMx);
    public string PrecioVentaActualFormato => PrecioVentaActual.ToString("C2", CulturaMx);
    public string PrecioVentaSugeridoFormato => PrecioVentaSugerido.ToString("C2", CulturaMx);

    /// <summary>
    /// Used by both price-to-margin and margin-to-price conversions; changing it does not recompute
    /// current values, only the next edit uses it.
    /// </summary>
    public MetodoCalculoMargen MetodoMargen { get; set; } = MetodoCalculoMargen.SobreCosto;

    // ── Empaque / presentación ──────────────────────────────────────

    public bool TieneVentaEmpaque { get; init; }
    public string EmpaqueNombre { get; init; } = string.Empty;
    public decimal CantidadPorEmpaque { get; init; } = 1m;
    public decimal CostoEmpaqueAnterior { get; init; }
    public decimal CostoEmpaqueNuevo { get; init; }
    public decimal? PrecioEmpaqueActual { get; init; }
    public decimal? PrecioEmpaqueSugerido { get; init; }

    /// <summary>
    /// For example "Caja", 12 and "Pza" give "Caja (12 Pza)"; the 0.### format drops trailing
    /// zeros, so 1.5 stays "1.5".
    /// </summary>
    public string DescripcionEmpaque => TieneVentaEmpaque
        ? $"{EmpaqueNombre} ({CantidadPorEmpaque:0.###} {UnidadBase})"
        : string.Empty;

    public bool SubioCostoEmpaque => CostoEmpaqueNuevo > CostoEmpaqueAnterior;

    public decimal DiferenciaCostoEmpaque => Math.Abs(CostoEmpaqueNuevo - CostoEmpaqueAnterior);

    public string VariacionEmpaqueTexto => SubioCostoEmpaque
        ? "+" + DiferenciaCostoEmpaque.ToString("C2", CulturaMx)
        : "-" + DiferenciaCostoEmpaque.ToString("C2", CulturaMx);

    public string CostoEmpaqueAnteriorFormato => CostoEmpaqueAnterior.ToString("C2", CulturaMx);
    public string CostoEmpaqueNuevoFormato => CostoEmpaqueNuevo.ToString("C2", CulturaMx);
    /// <summary>
    /// A null, zero or negative package price shows "-" instead of an amount.
    /// </summary>
    public string PrecioEmpaqueActualFormato => PrecioEmpaqueActual is > 0m
        ? PrecioEmpaqueActual.Value.ToString("C2", CulturaMx)
        : "-";
    public string PrecioEmpaqueSugeridoFormato => PrecioEmpaqueSugerido is > 0m
        ? PrecioEmpaqueSugerido.Value.ToString("C2", CulturaMx)
        : "-";

    /// <summary>
    /// Editables: el usuario puede definir precios y márgenes distintos para la venta por pieza
    /// y por empaque (presentación grande).
    /// </summary>
    [ObservableProperty] private decimal _nuevoPrecioVenta;
    [ObservableProperty] private decimal? _nuevoMargenPorcentaje;
    [ObservableProperty] private decimal? _nuevoPrecioEmpaque;
    [ObservableProperty] private decimal? _nuevoMargenEmpaque;
    /// <summary>
    /// Reentrancy guard shared by all four change hooks, so a computed assignment does not trigger
    /// the reverse computation.
    /// </summary>
    private bool _actualizandoBidireccional;

    // ── Alerta de costo / precio bajo costo ─────────────────────────

    /// <summary>El nuevo precio (por costo actualizado o editado) queda en o por debajo del costo.</summary>
    public bool NuevoPrecioVentaAlCosto => CostoNuevo > 0 && NuevoPrecioVenta == CostoNuevo;
    /// <summary>
    /// A zero new cost disables both unit alerts, so items without cost never warn.
    /// </summary>
    public bool NuevoPrecioVentaAPerdida => CostoNuevo > 0 && NuevoPrecioVenta < CostoNuevo;
    public bool NuevoPrecioVentaQuedaBajoCosto => NuevoPrecioVentaAlCosto || NuevoPrecioVentaAPerdida;

    /// <summary>
    /// When NuevoPrecioEmpaque is null, the lifted comparisons are false, so an empty package price
    /// raises no alert.
    /// </summary>
    public bool NuevoPrecioEmpaqueAlCosto =>
        TieneVentaEmpaque && CostoEmpaqueNuevo > 0 && NuevoPrecioEmpaque == CostoEmpaqueNuevo;
    public bool NuevoPrecioEmpaqueAPerdida =>
        TieneVentaEmpaque && CostoEmpaqueNuevo > 0 && NuevoPrecioEmpaque < CostoEmpaqueNuevo;
    public bool NuevoPrecioEmpaqueQuedaBajoCosto => NuevoPrecioEmpaqueAlCosto || NuevoPrecioEmpaqueAPerdida;

    /// <summary>Cualquiera de las dos tarifas (unitaria o empaque) queda al costo o por debajo.</summary>
    public bool TienePrecioBajoCosto => NuevoPrecioVentaQuedaBajoCosto || NuevoPrecioEmpaqueQuedaBajoCosto;

    /// <summary>Texto descriptivo de la alerta de la tarifa unitaria (vacío si el margen es positivo).</summary>
    public string TextoEstadoPrecioVenta
    {
        get
        {
            if (NuevoPrecioVentaAPerdida)
                return "Venta a pérdida (inferior al costo)";
            if (NuevoPrecioVentaAlCosto)
                return "Venta al costo (sin ganancia)";
            return string.Empty;
        }
    }

    public string TextoEstadoPrecioEmpaque
    {
        get
        {
            if (NuevoPrecioEmpaqueAPerdida)
                return "Venta a pérdida (inferior al costo)";
            if (NuevoPrecioEmpaqueAlCosto)
                return "Venta al costo (sin ganancia)";
            return string.Empty;
        }
    }

    [RelayCommand]
    public void UsarSugerido()
    {
        // Assigning the price runs OnNuevoPrecioVentaChanged, which also recomputes the margin;
        // the package price is touched only when a positive suggestion exists.
        NuevoPrecioVenta = PrecioVentaSugerido;
        if (TieneVentaEmpaque && PrecioEmpaqueSugerido is > 0m)
            NuevoPrecioEmpaque = PrecioEmpaqueSugerido;
    }

    [RelayCommand]
    public void UsarSugeridoPieza()
    {
        NuevoPrecioVenta = PrecioVentaSugerido;
    }

    [RelayCommand]
    public void UsarSugeridoEmpaque()
    {
        // A null or non-positive suggestion leaves the current package price untouched.
        if (PrecioEmpaqueSugerido is > 0m)
            NuevoPrecioEmpaque = PrecioEmpaqueSugerido;
    }

    // ── Tarifas secundarias ─────────────────────────────────────────

    /// <summary>
    /// Tarifas (sucursal/número) del mismo producto que serán actualizadas
    /// cuando se confirme el ajuste de precios.
    /// </summary>
    public ObservableCollection<ItemTarifaAjusteCompra> TarifasAfectadas { get; } = new();

    /// <summary>
    /// These are plain computed values with no change notification of their own;
    /// NotificarCambiosTarifas raises them.
    /// </summary>
    public bool TieneTarifasSecundarias => TarifasAfectadas.Count > 0;
    public bool TieneTarifasBajoCosto => TarifasAfectadas.Any(t => t.QuedaBajoCosto);
    public int CantidadTarifasBajoCosto => TarifasAfectadas.Count(t => t.QuedaBajoCosto);
    [ObservableProperty] private bool _mostrarTarifasDetalle;

    public string TextoAlertaTarifas
    {
        get
        {
            // Below-cost tariffs take precedence: with 3 tariffs and 1 below cost the text is "1
            // tarifa al costo o bajo costo", otherwise it counts all tariffs.
            if (TieneTarifasBajoCosto)
            {
                var cantidad = CantidadTarifasBajoCosto;
                return cantidad == 1
                    ? "1 tarifa al costo o bajo costo"
                    : $"{cantidad} tarifas al costo o bajo costo";
            }
            else
            {
                var cantidad = TarifasAfectadas.Count;
                return cantidad == 1
                    ? $"1 tarifa secundaria"
                    : $"{cantidad} tarifas secundarias";
            }
        }
    }

    /// <summary>
    /// The arrow follows the expanded state and is refreshed by OnMostrarTarifasDetalleChanged.
    /// </summary>
    public string TextoBotonTarifas => $"{TextoAlertaTarifas} {(MostrarTarifasDetalle ? "▲" : "▼")}";

    [RelayCommand]
    public void AlternarTarifasDetalle()
    {
        MostrarTarifasDetalle = !MostrarTarifasDetalle;
    }

    /// <summary>
    /// Null stands for a mixed state; setting null only notifies and leaves every tariff as it is.
    /// </summary>
    private bool? _todasTarifasMarcadas = true;
    public bool? TodasTarifasMarcadas
    {
        get => _todasTarifasMarcadas;
        set
        {
            _todasTarifasMarcadas = value;
            OnPropertyChanged(nameof(TodasTarifasMarcadas));
            // A true or false value is pushed onto each tariff's AplicarCambio.
            if (value.HasValue)
            {
                foreach (var tarifa in TarifasAfectadas)
                    tarifa.AplicarCambio = value.Value;
            }
        }
    }

    [RelayCommand]
    public void AlternarTodasTarifas(object? param)
    {
        // Precedence is a bool parameter, then a string that parses as a bool, then the toggle
        // rule below.
        bool nuevoEstado = true;

        if (param is bool boolValue)
        {
            nuevoEstado = boolValue;
        }
        else if (param is string strValue && bool.TryParse(strValue, out bool parsedBool))
        {
            nuevoEstado = parsedBool;
        }
        else
        {
            // Si no llega el parámetro desde la UI, usar la lógica tradicional:
            // si alguna está desmarcada, marcar todas; de lo contrario, desmarcar todas
            if (TarifasAfectadas.Any(t => !t.AplicarCambio))
                nuevoEstado = true;
            else
                nuevoEstado = false;
        }

        // Goes through the setter so the chosen state reaches every tariff.
        TodasTarifasMarcadas = nuevoEstado;
    }

    /// <summary>
    /// Notifica cambios de presentación de alerta (incluyendo tarifas propagadas).
    /// </summary>
    public void NotificarCambiosTarifas()
    {
        OnPropertyChanged(nameof(TieneTarifasSecundarias));
        OnPropertyChanged(nameof(TieneTarifasBajoCosto));
        OnPropertyChanged(nameof(CantidadTarifasBajoCosto));
        OnPropertyChanged(nameof(TextoAlertaTarifas));
        OnPropertyChanged(nameof(TextoBotonTarifas));
    }

    // ── Margen y precio: actualización bidireccional ───────────────

    /// <summary>
    /// Cuando cambia el precio (por usuario o calculado desde margen), actualiza el margen sugerido.
    /// </summary>
    partial void OnNuevoPrecioVentaChanged(decimal value)
    {
        // Alerts are raised before the guard check, so they also refresh when the price was set
        // from the margin hook.
        OnPropertyChanged(nameof(NuevoPrecioVentaQuedaBajoCosto));
        OnPropertyChanged(nameof(NuevoPrecioVentaAlCosto));
        OnPropertyChanged(nameof(NuevoPrecioVentaAPerdida));
        OnPropertyChanged(nameof(TextoEstadoPrecioVenta));
        OnPropertyChanged(nameof(TienePrecioBajoCosto));

        if (_actualizandoBidireccional)
            return;

        try
        {
            _actualizandoBidireccional = true;

            // A zero cost or a negative price resets the margin to 0 rather than computing it.
            if (CostoNuevo > 0 && value >= 0)
            {
                // This assignment re-enters OnNuevoMargenPorcentajeChanged, which returns at once
                // because the flag is set.
                NuevoMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(CostoNuevo, value, MetodoMargen);
            }
            else
            {
                NuevoMargenPorcentaje = 0;
            }
        }
        finally
        {
            // Reset in finally so a failing calculation cannot leave both hooks permanently
            // disabled.
            _actualizandoBidireccional = false;
        }
    }

    /// <summary>
    /// Cuando cambia el margen %, recalcula el precio sugerido aplicando ese margen.
    /// </summary>
    partial void OnNuevoMargenPorcentajeChanged(decimal? value)
    {
        if (_actualizandoBidireccional)
            return;

        // A cleared margin field leaves the price as it is.
        if (!value.HasValue)
            return;

        try
        {
            _actualizandoBidireccional = true;

            // With zero cost a margin edit changes nothing.
            if (CostoNuevo > 0)
            {
                // The result is rounded half away from zero to cents, so 12.345 becomes 12.35.
                // Setting the price then refreshes the alerts but, because of the flag, does not
                // rewrite the margin the user typed.
                decimal precioCalculado = ManejadorMargenGalneRen.CalcularPrecioVenta(CostoNuevo, value.Value, MetodoMargen);
                // Asegurar que no sea negativo
                NuevoPrecioVenta = Math.Max(0, Math.Round(precioCalculado, 2, MidpointRounding.AwayFromZero));
            }
        }
        finally
        {
            _actualizandoBidireccional = false;
        }
    }

    /// <summary>
    /// Package counterpart of OnNuevoPrecioVentaChanged, using the package cost.
    /// </summary>
    partial void OnNuevoPrecioEmpaqueChanged(decimal? value)
    {
        OnPropertyChanged(nameof(NuevoPrecioEmpaqueQuedaBajoCosto));
        OnPropertyChanged(nameof(NuevoPrecioEmpaqueAlCosto));
        OnPropertyChanged(nameof(NuevoPrecioEmpaqueAPerdida));
        OnPropertyChanged(nameof(TextoEstadoPrecioEmpaque));
        OnPropertyChanged(nameof(TienePrecioBajoCosto));

        if (_actualizandoBidireccional)
            return;

        try
        {
            _actualizandoBidireccional = true;

            // A null package price also resets the package margin to 0.
            if (CostoEmpaqueNuevo > 0 && value.HasValue && value.Value >= 0)
            {
                NuevoMargenEmpaque = ManejadorMargenGalneRen.CalcularMargenPorcentaje(CostoEmpaqueNuevo, value.Value, MetodoMargen);
            }
            else
            {
                NuevoMargenEmpaque = 0;
            }
        }
        finally
        {
            _actualizandoBidireccional = false;
        }
    }

    /// <summary>
    /// Package counterpart of OnNuevoMargenPorcentajeChanged; the same rounding and clamping apply.
    /// </summary>
    partial void OnNuevoMargenEmpaqueChanged(decimal? value)
    {
        if (_actualizandoBidireccional)
            return;

        if (!value.HasValue)
            return;

        try
        {
            _actualizandoBidireccional = true;

            if (CostoEmpaqueNuevo > 0)
            {
                decimal precioCalculado = ManejadorMargenGalneRen.CalcularPrecioVenta(CostoEmpaqueNuevo, value.Value, MetodoMargen);
                // Asegurar que no sea negativo
                NuevoPrecioEmpaque = Math.Max(0, Math.Round(precioCalculado, 2, MidpointRounding.AwayFromZero));
            }
        }
        finally
        {
            _actualizandoBidireccional = false;
        }
    }

    /// <summary>
    /// TextoBotonTarifas depends on this flag, so its arrow is refreshed here.
    /// </summary>
    partial void OnMostrarTarifasDetalleChanged(bool value)
    {
        OnPropertyChanged(nameof(TextoBotonTarifas));
    }

}
