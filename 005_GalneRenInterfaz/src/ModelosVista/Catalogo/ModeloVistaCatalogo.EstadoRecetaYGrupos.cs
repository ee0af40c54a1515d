/*
 * Holds the observable state of the catalog view model for several tasks: adding a product to a
 * recipe, picking a recipe option group, creating or editing a group and its elements, the
 * group-management modal with its filter and error message, and the selected branch with its
 * tariff text. CommunityToolkit's source generator turns each private field marked
 * [ObservableProperty] into a public property that raises change notifications, so bindings pick
 * up new values. This part of the partial class holds only fields and their starting values.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    [ObservableProperty]
    private DtoProductoCatalogo? _recetaInsumoSeleccionado;

    /// <summary>
    /// Starts at 1, so the amount is already set before the user types one.
    /// </summary>
    [ObservableProperty]
    private decimal _recetaInsumoCantidad = 1m;

    [ObservableProperty]
    private UnidadMedida? _recetaInsumoUnidadSeleccionada;

    [ObservableProperty]
    private string _recetaInsumoEquivalenciaTexto = "1 insumo = 1 unidad";

    [ObservableProperty]
    private GrupoOpcion? _recetaGrupoSeleccionado;

    [ObservableProperty]
    private decimal _recetaGrupoCantidadRequerida;

    [ObservableProperty]
    private bool _mostrarPanelNuevoGrupo;

    [ObservableProperty]
    private string? _grupoEnEdicionId;

    [ObservableProperty]
    private bool _esEdicionGrupo;

    [ObservableProperty]
    private string _nuevoGrupoNombre = string.Empty;

    /// <summary>
    /// The type is nullable, but the field starts as an empty string, so it is not null at first.
    /// </summary>
    [ObservableProperty]
    private string? _nuevoGrupoDescripcion = string.Empty;

    /// <summary>
    /// The new-group minimum and maximum both start at 1. The management-modal counterparts,
    /// GestionGrupoMin and GestionGrupoMax, start at 0.
    /// </summary>
    [ObservableProperty]
    private int _nuevoGrupoMin = 1;

    [ObservableProperty]
    private int _nuevoGrupoMax = 1;

    [ObservableProperty]
    private DtoProductoCatalogo? _nuevoElementoProducto;

    [ObservableProperty]
    private decimal _nuevoElementoPrecioExtra;

    [ObservableProperty]
    private bool _mostrarModalGestionGrupos;

    [ObservableProperty]
    private bool _esEdicionGestionGrupo;

    [ObservableProperty]
    private string? _gestionGrupoIdEnEdicion;

    [ObservableProperty]
    private string _gestionGrupoNombre = string.Empty;

    [ObservableProperty]
    private int _gestionGrupoMin;

    [ObservableProperty]
    private int _gestionGrupoMax;

    [ObservableProperty]
    private string _filtroGestionGrupos = string.Empty;

    [ObservableProperty]
    private DtoProductoCatalogo? _gestionNuevoElementoProducto;

    [ObservableProperty]
    private decimal _gestionNuevoElementoPrecioExtra;

    [ObservableProperty]
    private decimal _gestionNuevoElementoCantidad = 1m;

    /// <summary>
    /// This plain-text unit is kept beside the typed UnidadMedida selection, which starts null.
    /// </summary>
    [ObservableProperty]
    private string _gestionNuevoElementoUnidad = "Und.";

    [ObservableProperty]
    private UnidadMedida? _gestionNuevoElementoUnidadSeleccionada;

    [ObservableProperty]
    private string _gestionNuevoElementoEquivalenciaTexto = "1 insumo = 1 unidad";

    [ObservableProperty]
    private bool _gestionModalTieneError;

    [ObservableProperty]
    private string _gestionModalMensajeError = string.Empty;

    [ObservableProperty]
    private Sucursal? _sucursalSeleccionada;

    /// <summary>
    /// The label starts as "Tarifa global" while SucursalSeleccionada is still null.
    /// </summary>
    [ObservableProperty]
    private string _tarifaSucursalActivaTexto = "Tarifa global";
}
