/*
 * Row view models for catalog editing dialogs: a selectable branch, a volume price tier, a
 * category and unit option, and a per-list price row. The tier and price rows expose their numbers
 * as text properties that parse with the invariant culture first and then es-MX. After a change
 * they call a callback supplied by their owner, so the owning screen can react, for example by
 * recalculating margins.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// Fila en el diálogo de precios por sucursal.
/// </summary>
public partial class SucursalSeleccionableItem : ObservableObject
{
    public string SucursalId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public bool EsPrincipal { get; set; }

    /// <summary>
    /// Rows start selected.
    /// </summary>
    [ObservableProperty]
    private bool _estaSeleccionada = true;
}

/// <summary>
/// Tramo de precio por volumen.
/// </summary>
public partial class EscalaMayoreoItemVM : ObservableObject
{
    /// <summary>
    /// Optional; called after every change to CantidadMinima or PrecioUnitario.
    /// </summary>
    private readonly Action? _notificarCambio;

    /// <summary>
    /// Writes the backing fields directly, so building a tier raises no change notification and
    /// does not call the callback.
    /// </summary>
    public EscalaMayoreoItemVM(Action? notificarCambio = null, int cantidadMinima = 3, decimal precioUnitario = 0m)
    {
        _notificarCambio = notificarCambio;
        _cantidadMinima = cantidadMinima;
        _precioUnitario = precioUnitario;
    }

    /// <summary>
    /// Each new tier gets its own 32-character hex id.
    /// </summary>
    [ObservableProperty]
    private string _escalaId = Guid.NewGuid().ToString("N");

    [ObservableProperty]
    private int _cantidadMinima = 3;

    [ObservableProperty]
    private decimal _precioUnitario;

    public string CantidadMinimaTexto
    {
        // Zero and below show as an empty box.
        get => CantidadMinima > 0 ? CantidadMinima.ToString() : string.Empty;
        set
        {
            // "5" sets 5, blank sets 0, and negative or non-numeric text such as "-2" leaves the
            // old value.
            if (int.TryParse(value?.Trim(), out var cant) && cant >= 0)
                CantidadMinima = cant;
            else if (string.IsNullOrWhiteSpace(value))
                CantidadMinima = 0;
            // Raised even when input was rejected, so the box redisplays the stored value.
            OnPropertyChanged(nameof(CantidadMinimaTexto));
        }
    }

    public string PrecioUnitarioTexto
    {
        get => PrecioUnitario > 0m ? PrecioUnitario.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) : string.Empty;
        set
        {
            // "12.5" is stored as 12.5 and redisplayed as "12.50"; there is no sign check, and
            // text neither culture can parse keeps the old price.
            if (decimal.TryParse(value?.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p) ||
                decimal.TryParse(value?.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), out p))
                PrecioUnitario = p;
            else if (string.IsNullOrWhiteSpace(value))
                PrecioUnitario = 0m;
            OnPropertyChanged(nameof(PrecioUnitarioTexto));
        }
    }

    /// <summary>
    /// Refreshes the text view and tells the owner.
    /// </summary>
    partial void OnCantidadMinimaChanged(int value)
    {
        OnPropertyChanged(nameof(CantidadMinimaTexto));
        _notificarCambio?.Invoke();
    }

    partial void OnPrecioUnitarioChanged(decimal value)
    {
        OnPropertyChanged(nameof(PrecioUnitarioTexto));
        _notificarCambio?.Invoke();
    }
}

/// <summary>
/// ToString returns Nombre, so controls that show an item through ToString display its name.
/// </summary>
public class OpcionCategoriaUnidad
{
    public string Clave { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string UnidadBase { get; set; } = string.Empty;

    public override string ToString() => Nombre;
}

/// <summary>
/// Fila editable de precio por lista y margen sugerido (% sobre venta).
/// </summary>
public partial class TarifaProductoEditorItem : ObservableObject
{
    [ObservableProperty]
    private decimal? _precio;

    [ObservableProperty]
    private decimal _costoBase;

    /// <summary>Descripción según ListaPrecio.Descripcion (se actualiza al cargar).</summary>
    public string? DescripcionLista { get; set; }

    /// <summary>Campo <c>Sistema</c> de ListaPrecio en BD.</summary>
    public bool EsSistema { get; set; }

    /// <summary>Marcador del artículo en este PC (tarifa de la sucursal principal de la sesión).</summary>
    public bool EsTarifaSucursalActiva { get; set; }

    public string ListaId { get; set; } = string.Empty;
    public string NombreLista { get; set; } = string.Empty;

    /// <summary>Al cambiar el precio en la UI, pedir recálculo del margen (otras listas).</summary>
    public Action<TarifaProductoEditorItem>? AlCambiarPrecio { get; set; }

    public string PrecioTexto
    {
        // A null, zero or negative price shows as an empty box.
        get => Precio.HasValue && Precio.Value > 0
            ? Precio.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        set
        {
            // Blank text clears the price; otherwise a "$" sign is stripped before parsing, and
            // unparseable text leaves the price as it was.
            if (string.IsNullOrWhiteSpace(value))
            {
                Precio = null;
            }
            else if (decimal.TryParse(value.Replace("$", string.Empty).Trim(),
                         System.Globalization.NumberStyles.Any,
                         System.Globalization.CultureInfo.InvariantCulture,
                         out var p)
                     || decimal.TryParse(value.Replace("$", string.Empty).Trim(),
                         System.Globalization.NumberStyles.Any,
                         System.Globalization.CultureInfo.GetCultureInfo("es-MX"),
                         out p))
            {
                Precio = p;
            }

            // Raised in every case so a rejected entry is replaced by the stored price.
            OnPropertyChanged(nameof(PrecioTexto));
        }
    }

    /// <summary>0–100 sobre lista/venta: (PV − costo) / PV × 100.</summary>
    public decimal MargenPorcentaje
    {
        get
        {
            // Without a positive price the margin is zero, which also avoids dividing by zero.
            if (!Precio.HasValue || Precio.Value <= 0m)
                return 0m;
            // Price 100 and cost 60 give 40.0; cost 100 on price 80 gives -25.0; rounded to one
            // decimal.
            return Math.Round((Precio.Value - CostoBase) / Precio.Value * 100m, 1);
        }
    }

    /// <summary>
    /// Passes this row to the owner's callback; this also happens when the price is set from code,
    /// not only from typing.
    /// </summary>
    partial void OnPrecioChanged(decimal? value)
    {
        OnPropertyChanged(nameof(PrecioTexto));
        OnPropertyChanged(nameof(MargenPorcentaje));
        AlCambiarPrecio?.Invoke(this);
    }

    /// <summary>
    /// A cost change only refreshes the margin and does not call AlCambiarPrecio.
    /// </summary>
    partial void OnCostoBaseChanged(decimal value) => OnPropertyChanged(nameof(MargenPorcentaje));
}
