/*
 * Holds the state of a catalog screen's view model as fields only. The fields cover the product
 * list and its filters, a stock and cost detail modal, a purchase-order modal, a product editor,
 * label printing, catalog import and export, price lists and quick-add modals. Each field marked
 * [ObservableProperty] gets a CommunityToolkit.Mvvm generated property that raises change
 * notification for bindings. The unmarked fields carry the same kinds of values but notify no one
 * when they change. The readonly service and repository references are fixed once the object is
 * built.
 */
using System.Threading;
using System.Reactive;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Being readonly, these service and repository references can only be set in a constructor or
    /// initializer, so every later use sees the same instances.
    /// </summary>
    private readonly IServicioCatalogo _servicioCatalogo;
    private readonly IServicioMarca _servicioMarca;
    private readonly IServicioProveedor _servicioProveedor;
    private readonly IServicioUnidadMedida _servicioUnidadMedida;
    private readonly IServicioExportacion _servicioExportacion;
    private readonly IServicioProductoCompuesto _servicioProductoCompuesto;
    private readonly IServicioEtiquetas _servicioEtiquetas;
    private readonly IAppSesion _sesion;
    private readonly IServicioConfiguracionPerifericos _servicioConfiguracionPerifericos;
    private readonly IServicioNotificacionCambios _notificador;
    private readonly IServicioInventario _servicioInventario;
    private readonly IServicioCompras _servicioCompras;
    private readonly IRepositorioListasPrecio _repositorioListas;
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    /// <summary>
    /// This is a plain field with no generated property, so setting it raises no change
    /// notification and nothing bound to the view reacts.
    /// </summary>
    private bool _requiereRecarga;

    /// <summary>
    /// The toolkit derives the property name by dropping the leading underscore and capitalizing,
    /// so this field becomes ReplicarOfertaATodasLasSucursales, and its setter notifies only when
    /// the value actually differs.
    /// </summary>
    [ObservableProperty]
    private bool _replicarOfertaATodasLasSucursales;

    /// <summary>
    /// This stays null until a token source is assigned, so any code reading it has to allow for no
    /// pending search.
    /// </summary>
    private CancellationTokenSource? _ctsBusqueda;

    /// <summary>
    /// The filter fields are nullable, so the generated properties accept and report null as a
    /// valid value.
    /// </summary>
    [ObservableProperty]
    private Categoria? _categoriaFiltro;

    [ObservableProperty]
    private Marca? _marcaFiltro;

    /// <summary>
    /// The generated setter compares old and new values with the type's default equality comparer
    /// and skips notification when they match.
    /// </summary>
    [ObservableProperty]
    private DtoProductoCatalogo? _productoSeleccionado;

    [ObservableProperty]
    private bool _tieneAviso;

    [ObservableProperty]
    private bool _avisoEsError;

    /// <summary>
    /// The six column-visibility flags all start false, because no initializer is given.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaMarca;

    [ObservableProperty]
    private bool _mostrarColumnaProveedor;

    [ObservableProperty]
    private bool _mostrarColumnaUbicacion;

    [ObservableProperty]
    private bool _mostrarColumnaCostoPromedio;

    [ObservableProperty]
    private bool _mostrarColumnaMayoreo;

    [ObservableProperty]
    private bool _mostrarColumnaListaPrecio;



    /// <summary>
    /// Neither flag is observable, so changes here are invisible to bindings, and the explicit
    /// false equals the default.
    /// </summary>
    private bool _datosCargados;
    private bool _actualizandoBidireccionalPrecios = false;

    // ==========================================
    // MODAL: DETALLE DE STOCK Y LOTES
    // ==========================================
    [ObservableProperty]
    private bool _mostrarModalDetalle;

    [ObservableProperty]
    private DtoProductoCatalogo? _detalleProducto;

    [ObservableProperty]
    private DtoStockProducto? _detalleStock;

    [ObservableProperty]
    private bool _cargandoDetalleKardex;

    [ObservableProperty]
    private bool _cargandoDetalleCompras;

    /// <summary>
    /// The start and end dates of each range are separate nullable values, so either bound can be
    /// absent, and the fields themselves do not keep start before end.
    /// </summary>
    [ObservableProperty]
    private DateTime? _detalleKardexFechaInicio;

    [ObservableProperty]
    private DateTime? _detalleKardexFechaFin;

    [ObservableProperty]
    private DateTime? _detalleComprasFechaInicio;

    [ObservableProperty]
    private DateTime? _detalleComprasFechaFin;

    /// <summary>Visible con costo &gt; 0 o precio de venta informados (como en <see cref="GalneRen.Nucleo.Dominio.DTOs.DtoProductoCatalogo"/>).</summary>
    [ObservableProperty]
    private decimal _detalleUtilidadPesos;

    // --- Perspectiva híbrida (mismo origen que el catálogo: costos de tarjeta vía KardexProducto)
    [ObservableProperty]
    private decimal _detalleCostoActivo;

    /// <summary>
    /// These decimal metrics start at 0m until assigned, so a bound view shows zero rather than an
    /// empty value.
    /// </summary>
    [ObservableProperty]
    private decimal _detalleGananciaActiva;

    [ObservableProperty]
    private decimal _detalleMargenActivoPorcentaje;

    // --- Métricas operativas ligadas a stock (servicio inventario)
    [ObservableProperty]
    private decimal _detallePrecioVenta;

    [ObservableProperty]
    private decimal _detalleUltimoCosto;

    [ObservableProperty]
    private decimal _detalleCostoPromedio;

    /// <summary>
    /// This starts false, and as an observable bool its generated property notifies bindings when
    /// it flips.
    /// </summary>
    [ObservableProperty]
    private bool _detalleTieneCosteoDualDiferente;

    [ObservableProperty]
    private decimal _detalleCostoEfectivo;

    [ObservableProperty]
    private decimal _detalleGananciaEfectiva;

    [ObservableProperty]
    private decimal _detalleMargenEfectivoPorcentaje;

    [ObservableProperty]
    private decimal _detalleGananciaUltimoCosto;

    [ObservableProperty]
    private decimal _detalleMargenUltimoCostoPorcentaje;

    // ==========================================
    // MODAL: DETALLE DE FACTURA / ORDEN DE COMPRA (desde pestaña Compras)
    // ==========================================
    [ObservableProperty]
    private bool _mostrarModalOrdenCompra;

    /// <summary>
    /// This is null until a detailed purchase is loaded, so anything bound to it must allow null.
    /// </summary>
    [ObservableProperty]
    private DtoCompraDetallada? _ordenCompraDetallada;

    [ObservableProperty]
    private bool _mostrarEditor;

    /// <summary>
    /// Referencia al stock de la ubicación del producto en la sucursal según la ubicación activa del sistema.
    /// </summary>
    [ObservableProperty]
    private decimal _editorStockActual;

    [ObservableProperty]
    private string? _editorProductoId;

    /// <summary>
    /// Initialized to string.Empty, the description never starts as null, unlike the nullable
    /// editor strings around it.
    /// </summary>
    [ObservableProperty]
    private string _editorDescripcion = string.Empty;

    [ObservableProperty]
    private string? _editorCodigoBarras;

    [ObservableProperty]
    private string? _editorCodigoInterno;

    [ObservableProperty]
    private string? _editorCategoriaId;

    [ObservableProperty]
    private string? _editorMarcaId;

    [ObservableProperty]
    private string? _editorProveedorId;

    [ObservableProperty]
    private bool _editorEsGranel;

    /// <summary>
    /// These snapshot-style fields are not observable, and the explicit false initializers match
    /// what the runtime would assign anyway.
    /// </summary>
    private string? _unidadMedidaOriginal;
    private bool _esGranelOriginal = false;
    private bool _empaqueHabilitadoOriginal = false;
    private bool _empaquePermiteVentaOriginal = false;
    private string? _empaqueTipoOriginal;

    // --- Modal Nuevo Formato de Empaque / Presentación ---
    [ObservableProperty]
    private bool _mostrarModalNuevoEmpaque;

    [ObservableProperty]
    private bool _editorHabilitarEmpaque;

    [ObservableProperty]
    private string? _editorCodigoBarrasEmpaque;

    /// <summary>
    /// Nullable, so an unset package price is kept apart from a price of 0m.
    /// </summary>
    [ObservableProperty]
    private decimal? _editorPrecioEmpaque;

    [ObservableProperty]
    private bool _editorPermiteVentaEmpaque;

    /// <summary>
    /// Unlike the nullable package price above, this cost is a plain decimal that starts at 0m.
    /// </summary>
    [ObservableProperty]
    private decimal _editorCostoPorEmpaque;

    /// <summary>
    /// These two guard flags are plain fields, so toggling them fires no property change.
    /// </summary>
    private bool _sincronizandoCostoEmpaque = false;
    private bool _precioVentaModificadoManualmente = false;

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

    [ObservableProperty]
    private string? _editorImpuestoVentaId;

    [ObservableProperty]
    private string? _editorImpuestoCompraId;

    [ObservableProperty]
    private string? _editorImpuestoIepsId;

    /// <summary>
    /// An int starting at 0, so the editor begins at whatever policy the value 0 stands for.
    /// </summary>
    [ObservableProperty]
    private int _editorPoliticaStock;

    [ObservableProperty]
    private decimal _editorStockMinimo;

    /// <summary>
    /// The maximum is nullable while the minimum above is a plain decimal, so the minimum starts at
    /// 0m and the maximum starts with no value at all.
    /// </summary>
    [ObservableProperty]
    private decimal? _editorStockMaximo;

    [ObservableProperty]
    private bool _tieneBloqueoCompuesto;

    [ObservableProperty]
    private bool _mostrarOpcionesFiscales;

    [ObservableProperty]
    private string? _editorUbicacion;

    [ObservableProperty]
    private decimal _editorPrecioCosto;

    [ObservableProperty]
    private decimal _editorPrecioVenta;

    [ObservableProperty]
    private decimal _costoRecetaCalculado;

    /// <summary>
    /// The wholesale price may be null, while the wholesale minimum quantity is an int that starts
    /// at 0.
    /// </summary>
    [ObservableProperty]
    private decimal? _editorPrecioMayoreo;

    [ObservableProperty]
    private int _editorMinimoMayoreo;

    /// <summary>
    /// This is not observable, so setting it has no effect on the view.
    /// </summary>
    private bool _sincronizandoTarifas;

    [ObservableProperty]
    private bool _mostrarSelectorAgregarTarifa;

    [ObservableProperty]
    private ListaPrecio? _listaPrecioSeleccionadaParaAgregar;

    [ObservableProperty]
    private decimal? _editorPrecioEspecial;

    [ObservableProperty]
    private bool _tieneEscalasMayoreoMultiples;

    [ObservableProperty]
    private decimal? _editorPrecioOferta;

    /// <summary>
    /// Each bound of the offer date range is independently nullable, so either can be missing.
    /// </summary>
    [ObservableProperty]
    private DateTime? _editorOfertaDesde;

    [ObservableProperty]
    private DateTime? _editorOfertaHasta;

    [ObservableProperty]
    private string? _editorImagenPath;

    /// <summary>
    /// The image bytes, the modified flag and the previous path are plain fields; the bytes stay
    /// null and the flag stays false until assigned.
    /// </summary>
    private byte[]? _editorImagenBytesParaGuardar;
    private bool _editorImagenFueModificada;
    private string? _editorImagenAnteriorPath;

    [ObservableProperty]
    private bool _editorTieneError;

    /// <summary>
    /// The active tab index starts at 0, the first tab position.
    /// </summary>
    [ObservableProperty]
    private int _pestanaEditorActiva;

    // --- MODAL: GENERADOR DE ETIQUETAS Y CÓDIGOS ---
    [ObservableProperty]
    private bool _mostrarModalEtiquetas;

    [ObservableProperty]
    private DtoProductoCatalogo? _etiquetaProductoSeleccionado;

    [ObservableProperty]
    private bool _esImpresionMasiva;

    [ObservableProperty]
    private int _totalProductosMasivos;

    [ObservableProperty]
    private int _totalEtiquetasMasivas;

    /// <summary>
    /// An enum field defaults to the member whose value is 0, or to a bare 0 if no member has that
    /// value.
    /// </summary>
    [ObservableProperty]
    private TamanoEtiqueta _etiquetaTamanoSeleccionado;

    [ObservableProperty]
    private string? _etiquetaImpresoraSeleccionada;

    /// <summary>
    /// This preview image is null until one is assigned, so bindings must accept null.
    /// </summary>
    [ObservableProperty]
    private BitmapSource? _etiquetaVistaPrevia;

    [ObservableProperty]
    private bool _etiquetaIncluirNegocio;

    [ObservableProperty]
    private bool _estaImprimiendoEtiquetas;

    [ObservableProperty]
    private bool _tieneMultiplesSucursales;

    /// <summary>
    /// Both flags start false and, as plain fields, raise no notification.
    /// </summary>
    private bool _cargandoPreferenciasEtiquetas = false;

    private bool _recalculandoLote = false;

    /// <summary>
    /// This second token source is kept apart from the search one, so each can be replaced without
    /// touching the other.
    /// </summary>
    private CancellationTokenSource? _ctsVistaPrevia;

    [ObservableProperty]
    private int _totalArticulosSeleccionados;

    // --- Modal Importar Catálogo de Productos ---
    [ObservableProperty]
    private bool _mostrarModalImportar;

    /// <summary>
    /// The generated PasoImportacion property starts at 0, the first of the steps noted beside it.
    /// </summary>
    [ObservableProperty]
    private int _pasoImportacion; // 0: Seleccionar, 1: Previsualizar, 2: Resultados

    [ObservableProperty]
    private bool _estaImportando;

    /// <summary>
    /// Null until an import analysis is assigned, and the boolean summary flags below each start
    /// false.
    /// </summary>
    [ObservableProperty]
    private DtoAnalisisImportacion? _analisisImportacion;

    [ObservableProperty]
    private bool _tieneConflictosOVariantes;

    [ObservableProperty]
    private bool _todosSonNuevos;

    [ObservableProperty]
    private bool _todosSonIdenticos;

    [ObservableProperty]
    private bool _tieneNuevosEIdenticos;

    [ObservableProperty]
    private bool _puedeConfirmarImportacion;

    [ObservableProperty]
    private bool _mostrarTodosLosItemsImportacion;

    /// <summary>
    /// The import result is null until assigned, and its companion flag is a separate observable
    /// bool.
    /// </summary>
    [ObservableProperty]
    private DtoResultadoImportacion? _resultadoImportacion;

    [ObservableProperty]
    private bool _tieneResultadoImportacion;

    // --- Modal Exportación Exitosa ---
    [ObservableProperty]
    private bool _mostrarModalExportacionExitosa;

    /// <summary>
    /// An int counter that starts at 0.
    /// </summary>
    [ObservableProperty]
    private int _totalProductosExportados;

    /// <summary>
    /// Campo interno que guarda temporalmente el margen de ganancia proyectado para el producto que se está configurando o editando.
    /// </summary>
    private decimal _editorMargenPorcentaje;

    // --- MODAL LISTAS DE PRECIOS ---
    [ObservableProperty]
    private bool _mostrarModalListasPrecios;

    [ObservableProperty]
    private string? _listaPrecioIdEnEdicion;

    [ObservableProperty]
    private Categoria? _altaRapidaCategoriaSeleccionada;

    [ObservableProperty]
    private bool _altaRapidaTieneError;

    [ObservableProperty]
    private bool _altaRapidaTieneExito;

    [ObservableProperty]
    private bool _altaRapidaBuscandoNube;

    [ObservableProperty]
    private string? _altaRapidaImagenPath;

    private byte[]? _altaRapidaImagenBytesParaGuardar;
    private CancellationTokenSource? _ctsAltaRapidaExito;
    /// <summary>
    /// Nullable, unlike the editor's plain decimal margin field, so an unset quick-add margin is
    /// kept apart from zero.
    /// </summary>
    private decimal? _altaRapidaMargenPorcentaje;

    [ObservableProperty]
    private bool _mostrarModalCategoria;

    [ObservableProperty]
    private string? _categoriaIdEnEdicion;

    [ObservableProperty]
    private bool _mostrarModalMarca;

    [ObservableProperty]
    private string? _marcaIdEnEdicion;

    [ObservableProperty]
    private bool _mostrarModalProveedor;

    [ObservableProperty]
    private string? _proveedorIdEnEdicion;

    /// <summary>
    /// The two credit-days fields are separate observable ints, each starting at 0.
    /// </summary>
    [ObservableProperty]
    private int _nuevoProveedorDiasCredito;

    [ObservableProperty]
    private bool _mostrarAltaRapidaProveedor;

    [ObservableProperty]
    private int _nuevoProvDiasCredito;

    [ObservableProperty]
    private bool _tieneErrorAltaRapidaProveedor;

    [ObservableProperty]
    private bool _mostrarModalUnidad;

    [ObservableProperty]
    private string? _unidadIdEnEdicion;

    /// <summary>
    /// The explicit false initializer matches the default for bool.
    /// </summary>
    [ObservableProperty]
    private bool _nuevaUnidadPermiteDecimales = false;

    [ObservableProperty]
    private bool _modalTieneError;

    // --- MODAL CONFIGURADOR DE RECETA DE COMPUESTO ---
    [ObservableProperty]
    private bool _mostrarModalRecetaCompuesto;

    [ObservableProperty]
    private decimal _recetaProductoPadrePrecioVenta;

    [ObservableProperty]
    private bool _recetaModalTieneError;

    /// <summary>
    /// The selected option group is null until one is chosen.
    /// </summary>
    [ObservableProperty]
    private GrupoOpcion? _recetaGrupoSeleccionado;

    // --- Alta rápida de grupo de opciones desde el modal de receta/compuesto ---
    [ObservableProperty]
    private bool _mostrarPanelNuevoGrupo;

    [ObservableProperty]
    private string? _grupoEnEdicionId;

    [ObservableProperty]
    private string? _nuevoGrupoDescripcion;

    [ObservableProperty]
    private DtoProductoCatalogo? _nuevoElementoProducto;

    /// <summary>
    /// This starts at 0m, and so does the matching extra-price field in the group-management
    /// section below.
    /// </summary>
    [ObservableProperty]
    private decimal _nuevoElementoPrecioExtra;

    // --- MODAL: GESTIÓN DE GRUPOS DE OPCIONES (MIXPMW-M04-P03) ---
    [ObservableProperty]
    private bool _mostrarModalGestionGrupos;

    [ObservableProperty]
    private string? _gestionGrupoIdEnEdicion;

    [ObservableProperty]
    private decimal _gestionNuevoElementoPrecioExtra;

    /// <summary>
    /// Like the other modal error flags, this is a separate observable bool that starts false.
    /// </summary>
    [ObservableProperty]
    private bool _gestionModalTieneError;
}
