using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// Artículo que se puede marcar en la impresión masiva de etiquetas (alcance manual).
/// </summary>
public partial class ItemSeleccionEtiqueta : ObservableObject
{
    public string ProductoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string CodigoBarras { get; set; } = string.Empty;
    public string? CodigoInterno { get; set; }
    public string? CategoriaId { get; set; }
    public string CategoriaNombre { get; set; } = string.Empty;
    public decimal PrecioVenta { get; set; }
    public decimal? PrecioMayoreo { get; set; }

    [ObservableProperty]
    private bool _estaSeleccionado;
}
