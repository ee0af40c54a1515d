/*
 * Holds the catalog view model's product-editor state as CommunityToolkit observable fields. Each
 * field gets a generated public property without the underscore (for example _editorNombre becomes
 * EditorNombre) that raises PropertyChanged when set, so bound controls see every change. The
 * fields group the product's identity, text, related ids, unit, packaging, kind flags and tax ids,
 * plus the new-packaging modal's state.
 */
using System.ComponentModel;
using System.Windows;
using GalneRen.Interfaz.ModelosVista.Comun;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Datos;
using GalneRen.Interfaz.Servicios;
using GalneRen.Interfaz.Helpers;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using Wpf.Ui.Controls;
using GalneRen.Nucleo.Transferencias;
using GalneRen.Interfaz.Vistas.Catalogo;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    [ObservableProperty]
    private bool _editorActivo;

    [ObservableProperty]
    private bool _editorDisponibleParaVenta;

    [ObservableProperty]
    private decimal _editorStockActual;

    /// <summary>
    /// The null! initializer only silences the nullability warning, so this string and the other
    /// null! strings stay null until first assigned.
    /// </summary>
    [ObservableProperty]
    private string _editorStockFormato = null!;

    [ObservableProperty]
    private string? _editorProductoId;

    [ObservableProperty]
    private string _editorNombre = null!;

    [ObservableProperty]
    private string? _editorDescripcion;

    [ObservableProperty]
    private string? _editorCodigoBarras;

    [ObservableProperty]
    private string? _editorCodigoInterno;

    // Campos de relación para el Editor (SelectedItem)
    [ObservableProperty]
    private string? _editorCategoriaId;

    [ObservableProperty]
    private string? _editorMarcaId;

    [ObservableProperty]
    private string? _editorProveedorId;

    [ObservableProperty]
    private string? _editorUnidadId;

    /// <summary>Nombre de la unidad para mostrar en el editor (sincronizado).</summary>
    [ObservableProperty]
    private string _editorUnidad = null!;

    [ObservableProperty]
    private UnidadMedida? _editorUnidadSeleccionada;
    
    [ObservableProperty]
    private bool _editorEsGranel;

    // --- MODAL NUEVO EMPAQUE ---
    [ObservableProperty]
    private bool _mostrarModalNuevoEmpaque;

    [ObservableProperty]
    private string _nuevoEmpaqueNombre = null!;

    [ObservableProperty]
    private bool _editorHabilitarEmpaque;

    [ObservableProperty]
    private string _editorEmpaqueCompra = null!;

    /// <summary>
    /// As a decimal this starts at 0 until the editor is filled.
    /// </summary>
    [ObservableProperty]
    private decimal _editorCantidadPorEmpaque;

    [ObservableProperty]
    private string? _editorCodigoBarrasEmpaque;

    /// <summary>
    /// Nullable, so a packaging price that was never set stays distinct from a price of 0.
    /// </summary>
    [ObservableProperty]
    private decimal? _editorPrecioEmpaque;

    [ObservableProperty]
    private bool _editorPermiteVentaEmpaque;

    [ObservableProperty]
    private decimal _editorCostoPorEmpaque;

    [ObservableProperty]
    private bool _editorEsServicio;

    [ObservableProperty]
    private bool _editorEsFavorito;

    [ObservableProperty]
    private bool _editorEsCompuesto;

    [ObservableProperty]
    private bool _editorEsRetornable;

    [ObservableProperty]
    private string? _editorEnvaseProductoId;

    [ObservableProperty]
    private bool _editorEsEnvase;

    /// <summary>
    /// Nullable tax ids let the editor leave a sale, purchase or IEPS tax unassigned.
    /// </summary>
    [ObservableProperty]
    private string? _editorImpuestoVentaId;

    [ObservableProperty]
    private string? _editorImpuestoCompraId;

    [ObservableProperty]
    private string? _editorImpuestoIepsId;
}
