/*
 * Holds the bindable state and the constructor of the catalog view model: fields for quick product
 * entry, quick creation of categories, brands, suppliers and units, recipes and option groups, the
 * active branch, column visibility, product detail, the product editor, label printing and
 * import/export. Fields marked [ObservableProperty] are turned by the CommunityToolkit source
 * generator into public properties that raise change notifications, so views bind to those
 * generated properties rather than to the fields. The fixed option lists feed combo boxes, and
 * their first entries match the defaults of the related fields. The constructor stores the
 * services, where only the first five are required. When a change notifier is given, it subscribes
 * to the notifier's events, so that each event sets the _requiereRecarga flag and some also update
 * the view on the WPF dispatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Microsoft.Extensions.DependencyInjection;
using Wpf.Ui.Controls;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Drawing.Imaging;
using System.Windows;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Interfaz.ModelosVista.Cobro;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    // --- PROPIEDADES DE ALTA RÁPIDA ---
    [ObservableProperty]
    private string _altaRapidaCodigoBarras = string.Empty;

    [ObservableProperty]
    private string _altaRapidaNombre = string.Empty;

    [ObservableProperty]
    private bool _altaRapidaModoRafaga = true;

    [ObservableProperty]
    private string _altaRapidaMensajeError = string.Empty;

    [ObservableProperty]
    private string _altaRapidaMensajeExito = string.Empty;

    /// <summary>
    /// The full set of selectable items is kept in a plain List, which raises no notifications; the
    /// view only sees what is copied into ArticulosSeleccionablesFiltrados, so changes to the cache
    /// must be pushed there to become visible.
    /// </summary>
    private readonly List<ItemSeleccionEtiqueta> _articulosSeleccionablesCache = new List<ItemSeleccionEtiqueta>();

    public ObservableCollection<ItemSeleccionEtiqueta> ArticulosSeleccionablesFiltrados { get; } = new ObservableCollection<ItemSeleccionEtiqueta>();

    // --- PROPIEDADES DE CREACIÓN RÁPIDA ---
    [ObservableProperty]
    private string _nuevaCategoriaNombre = string.Empty;

    [ObservableProperty]
    private string _nuevaCategoriaColor = "#FF6B00";

    [ObservableProperty]
    private string _nuevaMarcaNombre = string.Empty;

    [ObservableProperty]
    private string _nuevaMarcaDescripcion = string.Empty;

    [ObservableProperty]
    private string _nuevoProveedorRazon = string.Empty;

    [ObservableProperty]
    private string _nuevoProveedorRfc = string.Empty;

    [ObservableProperty]
    private string _nuevoProveedorTel = string.Empty;

    [ObservableProperty]
    private string _nuevoProveedorContacto = string.Empty;

    [ObservableProperty]
    private string _nuevoProveedorEmail = string.Empty;

    [ObservableProperty]
    private string _nuevoProveedorDireccion = string.Empty;

    [ObservableProperty]
    private string _nuevoProvRazonSocial = string.Empty;

    [ObservableProperty]
    private string _nuevoProvRfc = string.Empty;

    [ObservableProperty]
    private string _nuevoProvTelefono = string.Empty;

    [ObservableProperty]
    private string _nuevoProvContacto = string.Empty;

    [ObservableProperty]
    private string _nuevoProvEmail = string.Empty;

    [ObservableProperty]
    private string _nuevoProvDireccion = string.Empty;

    [ObservableProperty]
    private string _errorAltaRapidaProveedor = string.Empty;

    /// <summary>
    /// "H87" matches the first Clave of UnidadesSatDisponibles and the default of
    /// _editorClaveUnidadSat.
    /// </summary>
    [ObservableProperty]
    private string _nuevaUnidadClaveSat = "H87";

    /// <summary>
    /// Holds one of the Clave strings from OpcionesCategoriasUnidad; "conteo" is the first entry
    /// there.
    /// </summary>
    [ObservableProperty]
    private string _nuevaUnidadCategoria = "conteo";

    /// <summary>
    /// Each option pairs a category key with a display name and the abbreviation of that category's
    /// base unit, for example "peso" with "kg". The set is fixed at construction and has four
    /// entries.
    /// </summary>
    public ObservableCollection<OpcionCategoriaUnidad> OpcionesCategoriasUnidad { get; } = new ObservableCollection<OpcionCategoriaUnidad>
    {
        new OpcionCategoriaUnidad { Clave = "conteo", Nombre = "Conteo / Piezas (pza, doc, cja...)", UnidadBase = "pza" },
        new OpcionCategoriaUnidad { Clave = "peso", Nombre = "Peso / Masa (kg, gr, lb, oz...)", UnidadBase = "kg" },
        new OpcionCategoriaUnidad { Clave = "volumen", Nombre = "Volumen / Liquidos (lt, ml, gal...)", UnidadBase = "lt" },
        new OpcionCategoriaUnidad { Clave = "longitud", Nombre = "Longitud / Metraje (mtr, cm...)", UnidadBase = "mtr" }
    };

    [ObservableProperty]
    private string _modalErrorMensaje = string.Empty;

    // --- PROPIEDADES DE RECETAS ---
    [ObservableProperty]
    private string _recetaProductoPadreId = string.Empty;

    [ObservableProperty]
    private string _recetaProductoPadreNombre = string.Empty;

    /// <summary>
    /// Fixed inputs and option groups of the recipe being edited are kept apart, so the recipe's
    /// fixed items and its choose-from-group items can be changed independently.
    /// </summary>
    public ObservableCollection<DtoInsumoRecetaItem> InsumosFijosReceta { get; } = new ObservableCollection<DtoInsumoRecetaItem>();
    public ObservableCollection<DtoGrupoRecetaItem> GruposOpcionesReceta { get; } = new ObservableCollection<DtoGrupoRecetaItem>();
    public ObservableCollection<GrupoOpcion> GruposOpcionesDisponibles { get; } = new ObservableCollection<GrupoOpcion>();
    public ObservableCollection<DtoProductoCatalogo> CatalogoInsumosDisponibles { get; } = new ObservableCollection<DtoProductoCatalogo>();

    /// <summary>
    /// Filled with the units that can be used for the insumo being added, together with the
    /// equivalence text below.
    /// </summary>
    public ObservableCollection<UnidadMedida> RecetaInsumoUnidadesCompatibles { get; } = new ObservableCollection<UnidadMedida>();

    [ObservableProperty]
    private string _recetaInsumoEquivalenciaTexto = string.Empty;

    [ObservableProperty]
    private string _recetaModalMensajeError = string.Empty;

    /// <summary>
    /// A decimal so that fractional quantities per group, such as 0.5, can be kept exactly.
    /// </summary>
    [ObservableProperty]
    private decimal _recetaGrupoCantidadRequerida = 1.0m;

    [ObservableProperty]
    private string _nuevoGrupoNombre = string.Empty;

    /// <summary>
    /// The new-group minimum and maximum both start at 2, while the management fields below both
    /// start at 1.
    /// </summary>
    [ObservableProperty]
    private int _nuevoGrupoMin = 2;

    [ObservableProperty]
    private int _nuevoGrupoMax = 2;

    public ObservableCollection<DtoElementoGrupoItem> ElementosDelNuevoGrupo { get; } = new ObservableCollection<DtoElementoGrupoItem>();

    // --- PROPIEDADES DE GESTIÓN DE GRUPOS ---
    [ObservableProperty]
    private string _gestionGrupoNombre = string.Empty;
    [ObservableProperty]
    private int _gestionGrupoMin = 1;
    [ObservableProperty]
    private int _gestionGrupoMax = 1;

    public ObservableCollection<DtoGrupoCatalogoItem> GruposOpcionesCatalogo { get; } = new ObservableCollection<DtoGrupoCatalogoItem>();
    /// <summary>
    /// The complete list of catalog groups, from which GruposOpcionesCatalogo takes the entries the
    /// view actually shows.
    /// </summary>
    private readonly List<DtoGrupoCatalogoItem> _todosLosGruposCatalogo = new List<DtoGrupoCatalogoItem>();

    [ObservableProperty]
    private string _gestionNuevoElementoUnidad = string.Empty;

    public ObservableCollection<UnidadMedida> GestionNuevoElementoUnidadesCompatibles { get; } = new ObservableCollection<UnidadMedida>();

    [ObservableProperty]
    private string _gestionNuevoElementoEquivalenciaTexto = string.Empty;

    [ObservableProperty]
    private string _gestionModalMensajeError = string.Empty;

    public ObservableCollection<DtoElementoGrupoItem> GestionElementosDelGrupo { get; } = new ObservableCollection<DtoElementoGrupoItem>();

    /// <summary>
    /// Full product list kept outside the bound collections; as a List it raises no notifications
    /// itself.
    /// </summary>
    private List<DtoProductoCatalogo> _todosLosProductos = new();

    // --- PROPIEDADES DE CAMBIO DE SUCURSAL ---

    [ObservableProperty]
    private string _tarifaSucursalActivaTexto = string.Empty;

    /// <summary>
    /// A variant key string for the tariff badge, starting at "neutro" while no tariff text is set.
    /// </summary>
    [ObservableProperty]
    private string _tarifaSucursalActivaVariante = "neutro";

    [ObservableProperty]
    private string _sucursalActivaNombre = "Sucursal Principal";

    // OPCIONES DE VISIBILIDAD DE COLUMNAS (PERSISTIDAS EN DB)
    [ObservableProperty]
    private bool _mostrarColumnaFavorito = true;

    [ObservableProperty]
    private bool _mostrarColumnaSku = true;

    [ObservableProperty]
    private bool _mostrarColumnaCodigo = true;

    [ObservableProperty]
    private bool _mostrarColumnaCategoria = true;

    [ObservableProperty]
    private bool _mostrarColumnaCosto = true;

    [ObservableProperty]
    private bool _mostrarColumnaPrecio = true;

    [ObservableProperty]
    private bool _mostrarColumnaMargen = true;

    [ObservableProperty]
    private bool _mostrarColumnaUnidad = true;

    /// <summary>
    /// Margins start out computed with SobreCosto; the CatalogoModificado handler in the
    /// constructor reloads the configured method.
    /// </summary>
    [ObservableProperty]
    private MetodoCalculoMargen _metodoCalculoMargenActivo = MetodoCalculoMargen.SobreCosto;

    /// <summary>
    /// Because the collection itself is an observable property, replacing it raises a property
    /// change for the whole list, while adding or removing items only raises collection changes on
    /// the current instance.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DtoItemKardex> _detalleKardex = new();

    [ObservableProperty]
    private ObservableCollection<DtoHistorialCompraProducto> _detalleCompras = new();

    /// <summary>
    /// Unfiltered kardex movements and purchases behind DetalleKardex and DetalleCompras; the bound
    /// collections hold the subset on display.
    /// </summary>
    private List<DtoItemKardex> _todosMovimientosKardexDetalle = new();

    private List<DtoHistorialCompraProducto> _todasComprasDetalle = new();

    /// <summary>
    /// These three defaults describe the same state together: a hex colour, the badge variant
    /// "exito" and the text "Óptimo", and they are meant to change as a set.
    /// </summary>
    [ObservableProperty]
    private string _detalleStockSemaforoColor = "#10B981";

    [ObservableProperty]
    private string _detalleStockVarianteBadge = "exito";

    [ObservableProperty]
    private string _detalleStockEstadoTexto = "Óptimo";

    /// <summary>
    /// The costing key "ultimo_costo" goes with the display text and label on the next two fields;
    /// all three start describing the same method.
    /// </summary>
    [ObservableProperty]
    private string _detalleMetodoCosteoClave = "ultimo_costo";

    [ObservableProperty]
    private string _detalleMetodoCosteoTexto = "Último Costo";

    [ObservableProperty]
    private string _detalleEtiquetaCostoActivo = "Último Costo:";

    [ObservableProperty]
    private string _detalleMargenBadgeTexto = string.Empty;

    [ObservableProperty]
    private bool _editorEsNuevo = true;

    [ObservableProperty]
    private bool _editorDisponibleParaVenta = true;

    [ObservableProperty]
    private string _editorStockFormato = string.Empty;

    [ObservableProperty]
    private string _editorNombre = string.Empty;

    // EMPAQUE COMERCIAL (PRESENTACIÓN)
    private decimal _empaqueCantidadOriginal = 10.0m;

    /// <summary>
    /// Fixed list of package type names offered for the commercial package.
    /// </summary>
    public ObservableCollection<string> OpcionesTipoEmpaque { get; } = new ObservableCollection<string>
    {
        "Caja", "Costal", "Paquete", "Bulto", "Garrafa", "Cubeta", "Rollo", "Reja", "Cartón", "Charola", "Tira", "Six-Pack", "Twelve-Pack", "Tarima"
    };

    [ObservableProperty]
    private string _nuevoEmpaqueNombre = string.Empty;

    [ObservableProperty]
    private string _editorEmpaqueCompra = string.Empty;

    [ObservableProperty]
    private decimal _editorCantidadPorEmpaque = 10.0m;

    private readonly List<DtoProductoCatalogo> _todosLosEnvases = new();
    public ObservableCollection<DtoProductoCatalogo> EnvasesDisponibles { get; } = new ObservableCollection<DtoProductoCatalogo>();

    [ObservableProperty]
    private string _editorClaveProdServSat = "01010101";

    /// <summary>
    /// "02" matches the first entry of ObjetosImpuestoSatDisponibles, so the combo shows that
    /// option selected by default.
    /// </summary>
    [ObservableProperty]
    private string _editorObjetoImpuestoSat = "02";

    /// <summary>
    /// The list order sets the display order, so the numeric codes appear as 0, 2, 1 and not in
    /// numeric order; each icon is stored as the name string of a SymbolRegular value.
    /// </summary>
    public IReadOnlyList<OpcionPoliticaStock> PoliticasStockDisponibles { get; } = new List<OpcionPoliticaStock>
    {
        new OpcionPoliticaStock(0, "Heredar configuración general", "Aplica la regla global definida en la tienda (Ajustes -> Ventas)", Wpf.Ui.Controls.SymbolRegular.Globe24.ToString()),
        new OpcionPoliticaStock(2, "Permitir venta sin stock", "Permite vender aunque no haya stock (el inventario puede quedar en cero o negativo)", Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24.ToString()),
        new OpcionPoliticaStock(1, "No permitir venta sin stock", "Requiere stock obligatorio para venderse (bloquea la venta si está en cero)", Wpf.Ui.Controls.SymbolRegular.DismissCircle24.ToString())
    };

    [ObservableProperty]
    private string _editorClaveUnidadSat = "H87";

    /// <summary>
    /// "H87" is first here and is the default of both unit key fields, so a new product or unit
    /// starts with it selected.
    /// </summary>
    public IReadOnlyList<OpcionUnidadSat> UnidadesSatDisponibles { get; } = new List<OpcionUnidadSat>
    {
        new OpcionUnidadSat("H87", "Pieza (Predeterminado)"),
        new OpcionUnidadSat("KGM", "Kilogramo"),
        new OpcionUnidadSat("GRM", "Gramo"),
        new OpcionUnidadSat("LTR", "Litro"),
        new OpcionUnidadSat("MLT", "Mililitro"),
        new OpcionUnidadSat("MTR", "Metro"),
        new OpcionUnidadSat("E48", "Servicio / Alimentos preparados"),
        new OpcionUnidadSat("XBX", "Caja"),
        new OpcionUnidadSat("XPK", "Paquete"),
        new OpcionUnidadSat("DZN", "Docena")
    };

    public IReadOnlyList<OpcionObjetoImpuestoSat> ObjetosImpuestoSatDisponibles { get; } = new List<OpcionObjetoImpuestoSat>
    {
        new OpcionObjetoImpuestoSat("02", "Sí objeto de impuesto"),
        new OpcionObjetoImpuestoSat("01", "No objeto de impuesto"),
        new OpcionObjetoImpuestoSat("03", "Sí objeto del impuesto y no obligado al desglose"),
        new OpcionObjetoImpuestoSat("04", "Sí objeto del impuesto y no causa impuesto")
    };

    /// <summary>
    /// Starts permitted, with an empty reason for blocking.
    /// </summary>
    [ObservableProperty]
    private bool _puedeConvertirACompuesto = true;

    [ObservableProperty]
    private string _motivoBloqueoCompuesto = string.Empty;

    // --- NUEVAS PROPIEDADES PARA LISTAS DE PRECIOS EN EL EDITOR ---
    public ObservableCollection<TarifaProductoEditorItem> TarifasPersonalizadasProducto { get; } = new ObservableCollection<TarifaProductoEditorItem>();
    public ObservableCollection<ListaPrecio> ListasPreciosDisponiblesParaAsignar { get; } = new ObservableCollection<ListaPrecio>();
    /// <summary>
    /// Lists removed in the editor and kept until saving; as a HashSet, removing the same list
    /// twice records its key once.
    /// </summary>
    private readonly HashSet<string> _listasEliminadasParaGuardar = new HashSet<string>();

    // REGLAS DE POTENCIAL MAYOREO POR PRODUCTO
    private List<ListaPrecio> _todasLasListasNegocio = new();

    [ObservableProperty]
    private string _guiaEscalasMayoreoTexto = string.Empty;

    /// <summary>
    /// Editable wholesale price scales, described by GuiaEscalasMayoreoTexto.
    /// </summary>
    public ObservableCollection<EscalaMayoreoItemVM> EscalasMayoreoEditor { get; } = new ObservableCollection<EscalaMayoreoItemVM>();

    [ObservableProperty]
    private string _editorMensajeError = string.Empty;

    // --- PROPIEDADES PARA IMPRESIÓN DE ETIQUETAS ---

    /// <summary>
    /// Número de copias de la etiqueta a imprimir.
    /// </summary>
    [ObservableProperty]
    private int _etiquetaCopias = 1;

    /// <summary>
    /// Lista de impresoras térmicas/normales instaladas en Windows.
    /// </summary>
    public ObservableCollection<string> ImpresorasInstaladas { get; } = new ObservableCollection<string>();

    // PROPIEDADES DEL MODAL DE ETIQUETAS
    [ObservableProperty]
    private bool _etiquetaIncluirPrecio = true;

    [ObservableProperty]
    private bool _etiquetaCortarEntreEtiquetas = true;

    /// <summary>
    /// Branches that can be chosen; the SucursalGlobalCambiada handler looks up the new branch in
    /// this collection.
    /// </summary>
    public ObservableCollection<Sucursal> SucursalesDisponibles { get; } = new ObservableCollection<Sucursal>();

    // DISPONIBILIDAD POR SUCURSAL (OFERTA / VISIBILIDAD)
    public ObservableCollection<SucursalSeleccionableItem> SucursalesOferta { get; } = new ObservableCollection<SucursalSeleccionableItem>();

    // PROPIEDADES DE INTERFAZ PARA IMPORTACIÓN Y EXPORTACIÓN
    [ObservableProperty]
    private string _rutaArchivoImportar = string.Empty;

    [ObservableProperty]
    private string _mensajeProgresoImportacion = "Procesando...";

    /// <summary>
    /// The analysed import rows, and separately the rows that need the user's confirmation before
    /// they are applied.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DtoItemImportacionAnalizado> _itemsImportacionAnalizados = new();

    [ObservableProperty]
    private ObservableCollection<DtoItemImportacionAnalizado> _itemsImportacionRequierenConfirmacion = new();

    [ObservableProperty]
    private string _rutaArchivoExportado = string.Empty;

    [ObservableProperty]
    private string _nombreArchivoExportado = string.Empty;

    /// <summary>
    /// Lookup collections for the editor's combo boxes and the product list itself.
    /// </summary>
    public ObservableCollection<Categoria> Categorias { get; } = new ObservableCollection<Categoria>();
    public ObservableCollection<Marca> Marcas { get; } = new ObservableCollection<Marca>();
    public ObservableCollection<Proveedor> Proveedores { get; } = new ObservableCollection<Proveedor>();
    public ObservableCollection<UnidadMedida> UnidadesMedida { get; } = new ObservableCollection<UnidadMedida>();
    public ColeccionObservableLotes<DtoProductoCatalogo> Productos { get; } = new ColeccionObservableLotes<DtoProductoCatalogo>();
    public ObservableCollection<Impuesto> ImpuestosDisponibles { get; } = new ObservableCollection<Impuesto>();
    public ObservableCollection<OpcionImpuestoCombo> ImpuestosIepsDisponibles { get; } = new ObservableCollection<OpcionImpuestoCombo>();

    // --- PROPIEDADES DE LISTAS DE PRECIOS ---
    [ObservableProperty]
    private ObservableCollection<ListaPrecio> _listasPreciosDisponibles = new ObservableCollection<ListaPrecio>();

    /// <summary>
    /// Only the first five services are required; the rest default to null, so every feature that
    /// uses one of them has to cope with it being absent.
    /// </summary>
    public ModeloVistaCatalogo(
        IServicioCatalogo servicioCatalogo,
        IServicioMarca servicioMarca,
        IServicioProveedor servicioProveedor,
        IServicioUnidadMedida servicioUnidadMedida,
        IServicioExportacion servicioExportacion,
        IServicioProductoCompuesto? servicioProductoCompuesto = null,
        IServicioEtiquetas? servicioEtiquetas = null,
        IAppSesion? sesion = null,
        IServicioConfiguracionPerifericos? servicioConfiguracionPerifericos = null,
        IServicioNotificacionCambios? notificador = null,
        IServicioInventario? servicioInventario = null,
        IServicioCompras? servicioCompras = null,
        IRepositorioListasPrecio? repositorioListas = null,
        IRepositorioPreferencias? repositorioPreferencias = null)
    {
        _servicioCatalogo = servicioCatalogo;
        _servicioMarca = servicioMarca;
        _servicioProveedor = servicioProveedor;
        _servicioUnidadMedida = servicioUnidadMedida;
        _servicioExportacion = servicioExportacion;
        _servicioProductoCompuesto = servicioProductoCompuesto;
        _servicioEtiquetas = servicioEtiquetas;
        _sesion = sesion;
        _servicioConfiguracionPerifericos = servicioConfiguracionPerifericos;
        _notificador = notificador;
        _servicioInventario = servicioInventario;
        _servicioCompras = servicioCompras;
        _repositorioListas = repositorioListas;
        _repositorioPreferencias = repositorioPreferencias;

        // Without a notifier no handlers are attached, and the view model is never told about
        // catalog, stock, session or branch changes.
        if (_notificador is not null)
        {
            // A catalog change marks the data for reload and starts reloading the margin method;
            // the task is discarded, so the handler returns at once without waiting for it.
            _notificador.CatalogoModificado += () =>
            {
                _requiereRecarga = true;
                _ = CargarMetodoCalculoMargenConfiguradoAsync();
            };
            
            // A stock change only sets the flag; the reload waits until later.
            _notificador.StockModificado += () =>
            {
                _requiereRecarga = true;
            };
            
            // After a session change the permission properties are recomputed on the UI thread;
            // raising their change notifications makes bindings read them again. When
            // Application.Current is null nothing is dispatched, and only the flag is set.
            _notificador.SesionUsuarioCambiada += () =>
            {
                _requiereRecarga = true;
                _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(PermisoCrearProducto));
                    OnPropertyChanged(nameof(PermisoEditarProducto));
                    OnPropertyChanged(nameof(PermisoEliminarProducto));
                    OnPropertyChanged(nameof(PermisoModificarPrecios));
                    OnPropertyChanged(nameof(PuedeCambiarSucursal));
                    OnPropertyChanged(nameof(MostrarSelectorSucursal));
                });
            };

            // The branch list is reloaded at once only if data has already been loaded; before
            // that, setting the flag is enough because a later load will read branches anyway.
            _notificador.SucursalesModificadas += () =>
            {
                _requiereRecarga = true;
                if (_datosCargados)
                {
                    _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                    {
                        await CargarSucursalesInternoAsync();
                    });
                }
            };

            // The event carries the new branch id. Example: with branch 3 selected, an event for 5
            // that exists in SucursalesDisponibles selects 5 on the dispatcher; an event for 3, or
            // for an id that is not in the list, changes nothing beyond the flag.
            _notificador.SucursalGlobalCambiada += (id) =>
            {
                _requiereRecarga = true; // Asegurar recarga en la próxima activación
                if (_datosCargados && SucursalesDisponibles.Count > 0)
                {
                    var nueva = SucursalesDisponibles.FirstOrDefault(s => s.SucursalId == id);
                    if (nueva != null)
                    {
                        // Checking for the same id first avoids reassigning SucursalSeleccionada
                        // and triggering its change handling for no change.
                        if (SucursalSeleccionada?.SucursalId != nueva.SucursalId)
                        {
                            _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                            {
                                SucursalSeleccionada = nueva;
                            });
                        }
                    }
                }
            };
        }

        // TieneElementosEnGestionGrupo is derived from this collection, so any add, remove or
        // clear has to raise its change notification for the view to update.
        GestionElementosDelGrupo.CollectionChanged += (_, _) => OnPropertyChanged(nameof(TieneElementosEnGestionGrupo));
        // The view model starts out in the loading state when it is constructed.
        EstaCargando = true;
    }
}
