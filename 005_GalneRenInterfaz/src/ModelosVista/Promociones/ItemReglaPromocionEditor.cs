using CommunityToolkit.Mvvm.ComponentModel;
namespace GalneRen.Interfaz.ModelosVista.Promociones;
public partial class ItemReglaPromocionEditor : ObservableObject
{
    /// <summary>
    /// ReglaId and CodigoBarras are initialised with null!, so they stay null until assigned
    /// despite their non-nullable types.
    /// </summary>
    public string ReglaId { get; set; } = null!; public string ProductoId { get; set; } = string.Empty; public string CodigoBarras { get; set; } = null!;
    /// <summary>A rule scoped to a whole category or brand carries it here instead of ProductoId.</summary>
    public string? CategoriaId { get; set; } public string? MarcaId { get; set; }
    public string NombreProducto { get; set; } = string.Empty; public decimal PrecioUnitario { get; set; } public decimal PrecioCosto { get; set; }
    /// <summary>
    /// A new row starts in the group named Principal, marked obligatory, with a required quantity
    /// of one; these three properties notify bound views when edited.
    /// </summary>
    [ObservableProperty] private string _grupoCombinacion = "Principal"; [ObservableProperty] private bool _esObligatorio = true; [ObservableProperty] private decimal _cantidadRequerida = decimal.One;
}
