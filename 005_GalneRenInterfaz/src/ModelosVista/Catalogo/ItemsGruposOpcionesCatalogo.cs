using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// Grupo de opciones vinculado a la receta de un producto compuesto, con sus porciones y el
/// rango de costo que aporta.
/// </summary>
public partial class DtoGrupoRecetaItem : ObservableObject
{
    public string GrupoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string UnidadMedida { get; set; } = string.Empty;

    [ObservableProperty]
    private decimal _cantidad = 1m;

    [ObservableProperty]
    private int _minimo = 1;

    [ObservableProperty]
    private int _maximo = 1;

    [ObservableProperty]
    private decimal _costoMinimo;

    [ObservableProperty]
    private decimal _costoMaximo;
}

/// <summary>
/// Grupo de opciones del catálogo, como se lista en la gestión de grupos.
/// </summary>
public class DtoGrupoCatalogoItem
{
    public string GrupoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public int CantidadMin { get; set; }
    public int CantidadMax { get; set; }
    public int CantidadElementos { get; set; }
}

/// <summary>
/// Producto que forma parte de un grupo de opciones, con su costo y el precio extra que suma.
/// </summary>
public partial class DtoElementoGrupoItem : ObservableObject
{
    public string ProductoId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public decimal PrecioCosto { get; set; }
    public string Unidad { get; set; } = string.Empty;

    [ObservableProperty]
    private decimal _precioExtra;

    [ObservableProperty]
    private decimal _cantidad = 1m;
}
