/*
 * Drives the sales reports screen: it holds the date range, filter selections, KPIs and one
 * collection per report series, and fills them from IServicioReportes. OnActivarAsync runs
 * InicializarAsync on first activation (report catalog, branches, categories, the "hoy" preset,
 * which loads the report, then products in the background); later activations reload only what the
 * notifier flagged. CargarReporteAsync empties every collection, resets the per-tab cache flags
 * and loads KPIs plus the active tab, while changing TipoReporteActivo loads a tab only when its
 * flag is still false. Combobox selections reach the queries only when AplicarFiltrosAsync copies
 * them into private filter fields and mirrors them as chips. The branch filter stays locked to the
 * session branch for users without the switch permission.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Interfaz.Controles;
using System.Collections.ObjectModel;
using Serilog;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.ModelosVista;

namespace GalneRen.Interfaz.ModelosVista.Reportes;

public partial class ModeloVistaReportes : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// False with no session or no authenticated user; otherwise true for the Admin role or the
    /// "reportes.cambiar_sucursal" permission. Being computed, it raises no change on its own, so
    /// OnActivarAsync and the session-change handler raise it by hand. The filter methods and
    /// ActualizarChip read it to keep the branch filter locked.
    /// </summary>
    public bool PuedeCambiarSucursal => _sesion is not null && _sesion.EstaAutenticado &&
                                        (_sesion.TieneRol(RolUsuario.Admin) || _sesion.TienePermiso("reportes.cambiar_sucursal"));


    /// <summary>
    /// The one required dependency; every KPI, report, export and print call goes through it.
    /// </summary>
    private readonly IServicioReportes _servicioReportes;
    /// <summary>
    /// When null, CargarProductosFiltroAsync and CargarCategoriasFiltroAsync return at once and
    /// both filter lists stay empty.
    /// </summary>
    private readonly IServicioCatalogo? _servicioCatalogo;
    /// <summary>
    /// When null, CargarSucursalesFiltroAsync returns at once, so no branch list is loaded and no
    /// default branch filter is set from it.
    /// </summary>
    private readonly IRepositorioNegocio? _repositorioNegocio;
    /// <summary>
    /// When null, PuedeCambiarSucursal is false and every branch fallback read from the session
    /// resolves to null.
    /// </summary>
    private readonly IAppSesion? _sesion;
    /// <summary>
    /// When null, no change events are subscribed, so data refreshes only through the period,
    /// filter and reload commands.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificador;
    /// <summary>
    /// Set true by OnActivarAsync after the first InicializarAsync; the branch notifier handlers
    /// act immediately only once it is true.
    /// </summary>
    private bool _datosCargados = false;
    /// <summary>
    /// Raised by notifier events and cleared by OnActivarAsync after it reloads, so reloads wait
    /// until the screen is activated again.
    /// </summary>
    private bool _requiereRecarga = false;
    /// <summary>
    /// Same deferred pattern as _requiereRecarga, but for the product and category filter lists.
    /// </summary>
    private bool _requiereRecargaFiltros = false;

    // Banderas de caché para pestañas dinámicas
    private bool _resumenCargado = false;
    /// <summary>
    /// Each tab flag turns true once its loader has run for the current range and filters, and
    /// CargarReporteAsync resets all of them, so a revisited tab is fetched again only after a full
    /// reload.
    /// </summary>
    private bool _productosDetalleCargado = false;
    /// <summary>
    /// ListasDePrecios and TiposDePrecio share this flag because one loader fills both of their
    /// collections.
    /// </summary>
    private bool _listasYReglasCargado = false;
    private bool _cajerosCargado = false;
    /// <summary>
    /// Set by both the executive summary loader and the payment/category/hour loader, since both
    /// fetch the same three series.
    /// </summary>
    private bool _metodosYCategoriasCargado = false;

    // Controles de filtrado de fecha (Presets o Custom DatePicker)
    [ObservableProperty] private DateTime _fechaInicio = DateTime.Today;
    /// <summary>
    /// Last tick before next midnight, so the default range covers all of today inclusively;
    /// CambiarPeriodoAsync uses the same pattern for its end dates.
    /// </summary>
    [ObservableProperty] private DateTime _fechaFin = DateTime.Today.AddDays(1).AddTicks(-1);
    /// <summary>
    /// Written by CambiarPeriodoAsync; any value other than the four presets keeps the current
    /// dates.
    /// </summary>
    [ObservableProperty] private string _periodoSeleccionado = "hoy"; // "hoy", "ayer", "semana", "mes"

    // KPIs del período
    [ObservableProperty] private DtoKpisReporte _kpis = new();

    // Listas de datos de reportes
    [ObservableProperty] private ObservableCollection<DtoTopProductoReporte> _topProductos = new();
    /// <summary>
    /// Like the other series collections, it is replaced with a new instance on every load instead
    /// of cleared, so the bound property raises its change.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DtoVentaPorFormaPago> _ventasFormasPago = new();
    [ObservableProperty] private ObservableCollection<DtoVentaPorCategoria> _ventasCategorias = new();
    [ObservableProperty] private ObservableCollection<DtoVentaPorHora> _ventasHoras = new();
    [ObservableProperty] private ObservableCollection<DtoVentaPorListaPrecio> _ventasListasPrecio = new();
    [ObservableProperty] private ObservableCollection<DtoVentaPorTipoPrecio> _ventasTiposPrecio = new();
    /// <summary>
    /// Holds the full server result for the detail tab; the grid is meant to show
    /// ProductosDetalleFiltrados, which AplicarFiltroProductosDetalle rebuilds from this list.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DtoProductoVendidoDetalle> _productosDetalle = new();
    /// <summary>
    /// Text-filtered copy of ProductosDetalle; its Count feeds TotalProductosDetalleCantidad.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DtoProductoVendidoDetalle> _productosDetalleFiltrados = new();

    // Selector de Reportes
    [ObservableProperty] private ObservableCollection<OpcionReporteCatalogo> _catalogoReportes = new();

    /// <summary>
    /// Kept in step with TipoReporteActivo by the two change handlers below; each assigns the other
    /// only when the type differs, which stops the two from calling each other forever.
    /// </summary>
    [ObservableProperty]
    private OpcionReporteCatalogo? _reporteSeleccionado;

    /// <summary>
    /// Every change runs OnTipoReporteActivoChanged, which refreshes the Es* flags and may start a
    /// lazy tab load.
    /// </summary>
    [ObservableProperty] private TipoReporteAnalitico _tipoReporteActivo = TipoReporteAnalitico.ResumenEjecutivo;

    /// <summary>
    /// Each edit re-filters the detail list in memory; no server call is made.
    /// </summary>
    [ObservableProperty] private string _textoFiltroProductos = string.Empty;

    // Estadísticas de Cajeros
    [ObservableProperty] private ObservableCollection<DtoVentaPorCajero> _ventasCajeros = new();

    // ==========================================================
    // PREFERENCIAS DE COLUMNAS
    // ==========================================================
    [ObservableProperty] private bool _mostrarColumnaTopCodigo = true;
    /// <summary>
    /// Visibility flags for the top products grid; their initial values match what
    /// RestablecerColumnasTopProductosDefault restores (first five shown, the last four hidden).
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaTopProducto = true;
    [ObservableProperty] private bool _mostrarColumnaTopCantidad = true;
    [ObservableProperty] private bool _mostrarColumnaTopTotal = true;
    [ObservableProperty] private bool _mostrarColumnaTopUtilidad = true;
    [ObservableProperty] private bool _mostrarColumnaTopCategoria = false;
    [ObservableProperty] private bool _mostrarColumnaTopPrecioPromedio = false;
    [ObservableProperty] private bool _mostrarColumnaTopMargen = false;
    [ObservableProperty] private bool _mostrarColumnaTopParticipacion = false;

    /// <summary>
    /// Visibility flags for the detail grid, restored to these defaults by
    /// RestablecerColumnasProductosDefault.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaCodigo = true;
    [ObservableProperty] private bool _mostrarColumnaProducto = true;
    [ObservableProperty] private bool _mostrarColumnaCategoria = true;
    [ObservableProperty] private bool _mostrarColumnaCantidad = true;
    [ObservableProperty] private bool _mostrarColumnaPrecioPromedio = true;
    [ObservableProperty] private bool _mostrarColumnaTotalVentas = true;
    [ObservableProperty] private bool _mostrarColumnaUtilidad = true;
    [ObservableProperty] private bool _mostrarColumnaCostoUnitario = false;
    [ObservableProperty] private bool _mostrarColumnaCostoTotal = false;
    [ObservableProperty] private bool _mostrarColumnaDescuento = false;
    [ObservableProperty] private bool _mostrarColumnaNumeroTickets = false;
    [ObservableProperty] private bool _mostrarColumnaParticipacion = false;
    [ObservableProperty] private bool _mostrarColumnaMargen = false;

    /// <summary>
    /// Cashier grid flags; RestablecerColumnasCajerosDefault restores these same defaults.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaCajeroNombre = true;
    [ObservableProperty] private bool _mostrarColumnaCajeroTickets = true;
    [ObservableProperty] private bool _mostrarColumnaCajeroPromedio = true;
    [ObservableProperty] private bool _mostrarColumnaCajeroTotal = true;
    [ObservableProperty] private bool _mostrarColumnaCajeroPorcentaje = true;
    [ObservableProperty] private bool _mostrarColumnaCajeroArticulos = false;
    [ObservableProperty] private bool _mostrarColumnaCajeroArticulosPorTicket = false;
    [ObservableProperty] private bool _mostrarColumnaCajeroTicketMinimo = false;
    [ObservableProperty] private bool _mostrarColumnaCajeroTicketMaximo = false;
    [ObservableProperty] private bool _mostrarColumnaCajeroDescuentos = false;

    /// <summary>
    /// Price list grid flags, restored by RestablecerColumnasTarifasDefault.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaListaTarifa = true;
    [ObservableProperty] private bool _mostrarColumnaListaTickets = true;
    [ObservableProperty] private bool _mostrarColumnaListaTotal = true;
    [ObservableProperty] private bool _mostrarColumnaListaPorcentaje = true;
    [ObservableProperty] private bool _mostrarColumnaListaArticulos = false;
    [ObservableProperty] private bool _mostrarColumnaListaTicketPromedio = false;

    /// <summary>
    /// Price rule grid flags, restored by RestablecerColumnasReglasDefault.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaReglaNombre = true;
    [ObservableProperty] private bool _mostrarColumnaReglaArticulos = true;
    [ObservableProperty] private bool _mostrarColumnaReglaTotal = true;
    [ObservableProperty] private bool _mostrarColumnaReglaPorcentaje = true;
    [ObservableProperty] private bool _mostrarColumnaReglaOperaciones = false;
    [ObservableProperty] private bool _mostrarColumnaReglaPrecioPromedio = false;

    partial void OnReporteSeleccionadoChanged(OpcionReporteCatalogo? value)
    {
        // A null selection is ignored, so clearing the selector leaves the current tab in place.
        if (value is not null && TipoReporteActivo != value.Tipo)
        {
            TipoReporteActivo = value.Tipo;
        }
    }

    partial void OnTipoReporteActivoChanged(TipoReporteAnalitico value)
    {
        // The Es* properties are computed from TipoReporteActivo and raise nothing themselves, so
        // each is announced here for the view's visibility bindings.
        OnPropertyChanged(nameof(EsReporteResumen));
        OnPropertyChanged(nameof(EsReporteProductosDetalle));
        OnPropertyChanged(nameof(EsReporteListasPrecios));
        OnPropertyChanged(nameof(EsReporteTiposPrecio));
        OnPropertyChanged(nameof(EsReporteCajeros));
        OnPropertyChanged(nameof(EsReporteFormasPago));
        OnPropertyChanged(nameof(EsReporteCategorias));
        OnPropertyChanged(nameof(EsReporteVentasPorHora));

        // Keeps the selector in step when the tab changes through SeleccionarTipoReporte; a type
        // absent from the catalog yields null, which OnReporteSeleccionadoChanged ignores.
        if (ReporteSeleccionado == null || ReporteSeleccionado.Tipo != value)
        {
            ReporteSeleccionado = CatalogoReportes.FirstOrDefault(r => r.Tipo == value);
        }

        // Not awaited because partial change handlers are synchronous;
        // CargarPestanaActivaSiEsNecesarioAsync catches its own exceptions and shows them as an
        // alert.
        _ = CargarPestanaActivaSiEsNecesarioAsync();
    }

    partial void OnTextoFiltroProductosChanged(string value)
    {
        // Runs on every keystroke bound to the filter text, rebuilding the filtered list from
        // ProductosDetalle.
        AplicarFiltroProductosDetalle();
    }

    [RelayCommand]
    public async Task VerUltimos7DiasAsync()
    {
        // Shortcut for the "semana" preset, which spans today and the six days before it.
        await CambiarPeriodoAsync("semana");
    }

    [RelayCommand]
    private void RestablecerColumnasProductosDefault()
    {
        // Each assignment raises its own PropertyChanged, so the grid columns update one by one.
        MostrarColumnaCodigo = true;
        MostrarColumnaProducto = true;
        MostrarColumnaCategoria = true;
        MostrarColumnaCantidad = true;
        MostrarColumnaPrecioPromedio = true;
        MostrarColumnaTotalVentas = true;
        MostrarColumnaUtilidad = true;
        MostrarColumnaCostoUnitario = false;
        MostrarColumnaCostoTotal = false;
        MostrarColumnaDescuento = false;
        MostrarColumnaNumeroTickets = false;
        MostrarColumnaParticipacion = false;
        MostrarColumnaMargen = false;
    }

    [RelayCommand]
    private void RestablecerColumnasCajerosDefault()
    {
        // Restores the cashier grid to its initial layout: the five core columns shown and the
        // five extra columns hidden.
        MostrarColumnaCajeroNombre = true;
        MostrarColumnaCajeroTickets = true;
        MostrarColumnaCajeroPromedio = true;
        MostrarColumnaCajeroTotal = true;
        MostrarColumnaCajeroPorcentaje = true;
        MostrarColumnaCajeroArticulos = false;
        MostrarColumnaCajeroArticulosPorTicket = false;
        MostrarColumnaCajeroTicketMinimo = false;
        MostrarColumnaCajeroTicketMaximo = false;
        MostrarColumnaCajeroDescuentos = false;
    }

    [RelayCommand]
    private void RestablecerColumnasTarifasDefault()
    {
        // Restores the price list grid to four shown columns and two hidden.
        MostrarColumnaListaTarifa = true;
        MostrarColumnaListaTickets = true;
        MostrarColumnaListaTotal = true;
        MostrarColumnaListaPorcentaje = true;
        MostrarColumnaListaArticulos = false;
        MostrarColumnaListaTicketPromedio = false;
    }

    [RelayCommand]
    private void RestablecerColumnasReglasDefault()
    {
        // Restores the price rule grid to four shown columns and two hidden.
        MostrarColumnaReglaNombre = true;
        MostrarColumnaReglaArticulos = true;
        MostrarColumnaReglaTotal = true;
        MostrarColumnaReglaPorcentaje = true;
        MostrarColumnaReglaOperaciones = false;
        MostrarColumnaReglaPrecioPromedio = false;
    }

    [RelayCommand]
    private void RestablecerColumnasTopProductosDefault()
    {
        // Restores the top products grid to the same defaults its fields start with.
        MostrarColumnaTopCodigo = true;
        MostrarColumnaTopProducto = true;
        MostrarColumnaTopCantidad = true;
        MostrarColumnaTopTotal = true;
        MostrarColumnaTopUtilidad = true;
        MostrarColumnaTopCategoria = false;
        MostrarColumnaTopPrecioPromedio = false;
        MostrarColumnaTopMargen = false;
        MostrarColumnaTopParticipacion = false;
    }

    // Indicadores del tipo de reporte activo
    public bool EsReporteResumen => TipoReporteActivo == TipoReporteAnalitico.ResumenEjecutivo;
    /// <summary>
    /// Each Es* flag is true for exactly one report type, so the view can show one panel per tab.
    /// </summary>
    public bool EsReporteProductosDetalle => TipoReporteActivo == TipoReporteAnalitico.ProductosVendidosDetalle;
    public bool EsReporteListasPrecios => TipoReporteActivo == TipoReporteAnalitico.ListasDePrecios;
    public bool EsReporteTiposPrecio => TipoReporteActivo == TipoReporteAnalitico.TiposDePrecio;
    public bool EsReporteCajeros => TipoReporteActivo == TipoReporteAnalitico.VentasPorCajero;
    public bool EsReporteFormasPago => TipoReporteActivo == TipoReporteAnalitico.FormasDePago;
    public bool EsReporteCategorias => TipoReporteActivo == TipoReporteAnalitico.Categorias;
    public bool EsReporteVentasPorHora => TipoReporteActivo == TipoReporteAnalitico.VentasPorHora;

    // Propiedades informativas de totales para títulos de pestañas dinámicos
    public int TotalProductosDetalleCantidad => ProductosDetalleFiltrados.Count;
    /// <summary>
    /// These counts read the current collection instance, and the collections are swapped rather
    /// than mutated, so NotificarTotalesCantidad must announce them after every load or the tab
    /// titles go stale.
    /// </summary>
    public int TotalTopProductosCantidad => TopProductos.Count;
    public int TotalCajerosCantidad => VentasCajeros.Count;
    public int TotalListasPrecioCantidad => VentasListasPrecio.Count;
    public int TotalReglasPrecioCantidad => VentasTiposPrecio.Count;

    // ==========================================================
    // ESTADO SIN DATOS
    // ==========================================================
    public bool SinDatos => !EstaCargando && Kpis is not null &&
                            Kpis.NumeroTickets == 0 && Kpis.TotalAbonosCobrados == 0;
    /// <summary>
    /// SinDatos is true only when loading has finished and the KPIs show zero tickets and zero
    /// collected payments, so a period with payments but no tickets still counts as having data; it
    /// stays false while EstaCargando is true.
    /// </summary>
    public bool TieneDatos => !SinDatos;

    /// <summary>
    /// Whenever EstaCargando or Kpis changes, SinDatos and TieneDatos are announced again; the
    /// nested calls carry other property names, so they pass through this override without looping.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only these two inputs feed SinDatos; any new input to it must be added to this check.
        if (e.PropertyName == nameof(EstaCargando) || e.PropertyName == nameof(Kpis))
        {
            OnPropertyChanged(nameof(SinDatos));
            OnPropertyChanged(nameof(TieneDatos));
        }
    }

    /// <summary>
    /// Raised by AbrirHistorialTickets so the view can open the ticket history modal; with no
    /// subscriber, nothing happens.
    /// </summary>
    public event Action? SolicitarModalHistorialTickets;

    // Banner de mensaje de alerta
    [ObservableProperty] private bool _tieneAlerta;
    /// <summary>
    /// Set through MostrarAlerta for both errors and success messages; CargarReporteAsync clears
    /// the banner at the start of each load.
    /// </summary>
    [ObservableProperty] private string _mensajeAlerta = string.Empty;

    /// <summary>
    /// Only the reports service is required; every optional dependency can be null and disables the
    /// matching feature.
    /// </summary>
    public ModeloVistaReportes(IServicioReportes servicioReportes,
                               IServicioCatalogo? servicioCatalogo = null,
                               IRepositorioNegocio? repositorioNegocio = null,
                               IAppSesion? sesion = null,
                               IServicioNotificacionCambios? notificador = null)
    {
        _servicioReportes = servicioReportes;
        _servicioCatalogo = servicioCatalogo;
        _repositorioNegocio = repositorioNegocio;
        _sesion = sesion;
        _notificador = notificador;
        // Suscripción a eventos de cambios para re-carga perezosa
        if (_notificador != null)
        {
            // Stock changes only mark the report stale; the reload waits for the next
            // OnActivarAsync.
            _notificador.StockModificado += () => _requiereRecarga = true;
            _notificador.CatalogoModificado += () => _requiereRecargaFiltros = true;
            // A session change affects both data and permissions, so both flags are raised and
            // PuedeCambiarSucursal is announced again on the UI dispatcher; with no Application
            // this step is skipped.
            _notificador.SesionUsuarioCambiada += () =>
            {
                _requiereRecarga = true;
                _requiereRecargaFiltros = true;
                Application.Current?.Dispatcher.InvokeAsync(() => OnPropertyChanged(nameof(PuedeCambiarSucursal)));
            };
            // The branch list is refreshed at once only after the first initialization, since
            // InicializarAsync loads it anyway on first activation.
            _notificador.SucursalesModificadas += () =>
            {
                _requiereRecarga = true;
                _requiereRecargaFiltros = true;
                if (_datosCargados)
                {
                    Application.Current?.Dispatcher.InvokeAsync(async () => await CargarSucursalesFiltroAsync());
                }
            };
            // A global branch switch changes the filter and reloads the report right away on the
            // dispatcher, but only after initialization; before that, the branch is picked up when
            // InicializarAsync loads the branch list.
            _notificador.SucursalGlobalCambiada += (id) =>
            {
                _requiereRecarga = true;
                _requiereRecargaFiltros = true;
                if (_datosCargados)
                {
                    Application.Current?.Dispatcher.InvokeAsync(async () => await SincronizarSucursalGlobalAsync(id));
                }
            };
        }
    }

    [RelayCommand]
    private void AbrirHistorialTickets()
    {
        // Null-conditional invoke: no subscriber means no modal and no error.
        SolicitarModalHistorialTickets?.Invoke();
    }

    [RelayCommand]
    public void SeleccionarTipoReporte(TipoReporteAnalitico tipo)
    {
        // Setting the type is enough: its change handler syncs the selector and loads the tab if
        // needed.
        TipoReporteActivo = tipo;
    }


    private void CargarCatalogoReportes()
    {
        // The available reports come from the service; the list is cleared and refilled so
        // repeated calls do not duplicate entries.
        var catalogo = _servicioReportes.ObtenerCatalogoReportesDisponibles();
        CatalogoReportes.Clear();
        foreach (var reporte in catalogo)
        {
            CatalogoReportes.Add(reporte);
        }

        // An existing selection is kept; otherwise the first entry is chosen, and if its type
        // differs from the current tab, that change also starts a lazy tab load.
        if (ReporteSeleccionado == null)
        {
            ReporteSeleccionado = CatalogoReportes.FirstOrDefault();
        }
    }

    /// <summary>
    /// Builds a new filtered collection each time, so the bound property raises its change. Blank
    /// text copies the full list; otherwise the trimmed text is matched case-insensitively as a
    /// substring of Nombre, CodigoBarras or Categoria, so " leche " matches a product named "Leche
    /// Entera".
    /// </summary>
    private void AplicarFiltroProductosDetalle()
    {
        if (string.IsNullOrWhiteSpace(TextoFiltroProductos))
        {
            ProductosDetalleFiltrados = new ObservableCollection<DtoProductoVendidoDetalle>(ProductosDetalle);
        }
        else
        {
            var filtro = TextoFiltroProductos.Trim();
            var filtrados = ProductosDetalle.Where(p =>
                p.Nombre.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                p.CodigoBarras.Contains(filtro, StringComparison.OrdinalIgnoreCase) ||
                p.Categoria.Contains(filtro, StringComparison.OrdinalIgnoreCase)).ToList();
            ProductosDetalleFiltrados = new ObservableCollection<DtoProductoVendidoDetalle>(filtrados);
        }
        // The count is computed from the filtered list, which NotificarTotalesCantidad does not
        // cover, so it is announced here.
        OnPropertyChanged(nameof(TotalProductosDetalleCantidad));
    }

    /// <summary>
    /// Order matters: branches come before the first report so _sucursalIdFiltro is set for it, and
    /// categories come before it because the summary's category narrowing looks names up in
    /// CategoriasFiltro. EstaCargando is turned off by CargarReporteAsync's finally block.
    /// </summary>
    public async Task InicializarAsync()
    {
        EstaCargando = true;
        // Yielding lets the UI render the loading state before the synchronous catalog work runs.
        await Task.Yield();

        CargarCatalogoReportes();
        await CargarSucursalesFiltroAsync();
        await CargarCategoriasFiltroAsync();
        await CambiarPeriodoAsync("hoy");
        // Not awaited: the product list can be large and is only needed by the product filter, so
        // it fills in the background on the dispatcher.
        _ = CargarProductosFiltroAsync();
    }

    /// <summary>
    /// Runs on each activation of the view; permissions are announced again first because the
    /// session may have changed while the view was hidden.
    /// </summary>
    public async Task OnActivarAsync()
    {
        OnPropertyChanged(nameof(PuedeCambiarSucursal));
        if (!_datosCargados)
        {
            await InicializarAsync();
            _datosCargados = true;
        }
        else
        {
            if (_requiereRecargaFiltros)
            {
                // Both filter lists reload in parallel, and the flag is cleared only after both
                // finish.
                await Task.WhenAll(CargarProductosFiltroAsync(), CargarCategoriasFiltroAsync());
                _requiereRecargaFiltros = false;
            }

            // Sincronizar sucursal global sin recargar de forma redundante
            var idGlobalActual = !string.IsNullOrWhiteSpace(_sesion?.SucursalGlobalActivaId) ? _sesion.SucursalGlobalActivaId : _sesion?.SucursalId;
            // The target branch is the session's global active branch, or else its own branch.
            // When it differs from the current filter, SincronizarSucursalGlobalAsync already
            // reloads the report, so the reload flag is cleared to avoid a second load; for
            // example, a filter on branch A and a global branch B give one load for B.
            if (!string.IsNullOrWhiteSpace(idGlobalActual) && SucursalFiltroSeleccionadaId != idGlobalActual)
            {
                await SincronizarSucursalGlobalAsync(idGlobalActual);
                _requiereRecarga = false;
            }

            // Reached when no branch sync happened, or when the flag was set again while the sync
            // ran.
            if (_requiereRecarga)
            {
                await CargarReporteAsync();
                _requiereRecarga = false;
            }
        }
    }

    [RelayCommand]
    public async Task CambiarPeriodoAsync(string periodo)
    {
        PeriodoSeleccionado = periodo;

        // Only "mes" needs the current month and year; the other presets start from
        // DateTime.Today.
        var ahora = DateTime.Now;
        switch (periodo)
        {
            case "hoy":
                FechaInicio = DateTime.Today;
                FechaFin = DateTime.Today.AddDays(1).AddTicks(-1);
                break;
            case "ayer":
                FechaInicio = DateTime.Today.AddDays(-1);
                FechaFin = DateTime.Today.AddTicks(-1);
                break;
            case "semana":
                // Six days back plus today gives seven calendar days: if today is day 10, the
                // range runs from day 4 at midnight to the last tick of day 10.
                FechaInicio = DateTime.Today.AddDays(-6); // Últimos 7 días hasta hoy
                FechaFin = DateTime.Today.AddDays(1).AddTicks(-1);
                break;
            case "mes":
                // Starts on day 1 of the current month and, like the others, ends at the last tick
                // of today.
                FechaInicio = new DateTime(ahora.Year, ahora.Month, 1); // Primer día del mes actual
                FechaFin = DateTime.Today.AddDays(1).AddTicks(-1);
                break;
        }

        // Reloads even when the period string matched no preset, using the dates already set.
        await CargarReporteAsync();
    }

    [RelayCommand]
    public async Task CargarReporteAsync()
    {
        // A reversed range only shows an alert; the current data, cache flags and loading state
        // are left as they were.
        if (FechaFin < FechaInicio)
        {
            MostrarAlerta("La fecha final no puede ser anterior a la inicial.");
            return;
        }

        // Loading on and any previous alert hidden before clearing, so the no-data state is not
        // shown between steps.
        EstaCargando = true;
        TieneAlerta = false;

        // Emptying the series first means stale rows from the previous range or filters are never
        // shown beside new KPIs.
        LimpiarDatosActuales();
        await Task.Yield();

        // All tab caches are invalidated so every other tab fetches again with the new range and
        // filters the next time it is opened.
        _resumenCargado = false;
        _productosDetalleCargado = false;
        _listasYReglasCargado = false;
        _cajerosCargado = false;
        _metodosYCategoriasCargado = false;

        try
        {
            // 1. Cargar siempre KPIs de resumen (es rápido)
            await CargarKpisAsync();

            // 2. Cargar la pestaña activa actual de forma forzada
            await CargarPestanaEspecificaAsync(TipoReporteActivo);

            // Tab titles show counts of the newly loaded collections, so they are announced after
            // loading.
            NotificarTotalesCantidad();
        }
        catch (Exception ex)
        {
            // Any failure in the KPI or tab load ends here; whatever loaded before the failure
            // stays visible under the alert.
            MostrarAlerta("Error al cargar estadísticas: " + ex.Message);
        }
        finally
        {
            EstaCargando = false;
        }
    }

    private async Task CargarPestanaActivaSiEsNecesarioAsync()
    {
        // The flag for the active tab decides whether it loads; a type not listed maps to false
        // and loads nothing.
        bool necesita = TipoReporteActivo switch
        {
            TipoReporteAnalitico.ResumenEjecutivo => !_resumenCargado,
            TipoReporteAnalitico.ProductosVendidosDetalle => !_productosDetalleCargado,
            TipoReporteAnalitico.ListasDePrecios or TipoReporteAnalitico.TiposDePrecio => !_listasYReglasCargado,
            TipoReporteAnalitico.VentasPorCajero => !_cajerosCargado,
            TipoReporteAnalitico.FormasDePago or TipoReporteAnalitico.Categorias or TipoReporteAnalitico.VentasPorHora => !_metodosYCategoriasCargado,
            _ => false
        };

        if (!necesita) return;

        // Loading is switched on and a yield given before the fetch so the spinner shows first.
        EstaCargando = true;
        await Task.Yield();

        try
        {
            await CargarPestanaEspecificaAsync(TipoReporteActivo);
            NotificarTotalesCantidad();
        }
        catch (Exception ex)
        {
            // Errors are shown as a banner and not rethrown, which is what lets the change handler
            // discard this task.
            MostrarAlerta("Error al cargar reporte: " + ex.Message);
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Maps each report type to its loader; types that share data share a loader, and an unlisted
    /// type does nothing.
    /// </summary>
    private async Task CargarPestanaEspecificaAsync(TipoReporteAnalitico tipo)
    {
        switch (tipo)
        {
            case TipoReporteAnalitico.ResumenEjecutivo:
                await CargarResumenEjecutivoAsync();
                break;
            case TipoReporteAnalitico.ProductosVendidosDetalle:
                await CargarReporteProductosDetalleAsync();
                break;
            case TipoReporteAnalitico.ListasDePrecios:
            case TipoReporteAnalitico.TiposDePrecio:
                await CargarReporteListasYReglasAsync();
                break;
            case TipoReporteAnalitico.VentasPorCajero:
                await CargarReporteCajerosAsync();
                break;
            case TipoReporteAnalitico.FormasDePago:
            case TipoReporteAnalitico.Categorias:
            case TipoReporteAnalitico.VentasPorHora:
                await CargarReporteMetodosYCategoriasAsync();
                break;
        }
    }

    /// <summary>
    /// New instances replace the old collections so each bound property raises its change; Kpis
    /// becomes an empty DTO, so SinDatos turns true once loading ends if no KPIs arrive.
    /// </summary>
    private void LimpiarDatosActuales()
    {
        TopProductos = new ObservableCollection<DtoTopProductoReporte>();
        VentasFormasPago = new ObservableCollection<DtoVentaPorFormaPago>();
        VentasCategorias = new ObservableCollection<DtoVentaPorCategoria>();
        VentasHoras = new ObservableCollection<DtoVentaPorHora>();
        VentasListasPrecio = new ObservableCollection<DtoVentaPorListaPrecio>();
        VentasTiposPrecio = new ObservableCollection<DtoVentaPorTipoPrecio>();
        ProductosDetalle = new ObservableCollection<DtoProductoVendidoDetalle>();
        ProductosDetalleFiltrados = new ObservableCollection<DtoProductoVendidoDetalle>();
        VentasCajeros = new ObservableCollection<DtoVentaPorCajero>();
        Kpis = new DtoKpisReporte();
        NotificarTotalesCantidad();
    }

    private async Task CargarKpisAsync()
    {
        // Only the range and the branch filter are sent; product, category and payment filters do
        // not change the KPIs.
        var kpisResp = await _servicioReportes.ObtenerKpisAsync(FechaInicio, FechaFin, _sucursalIdFiltro);
        // On failure the empty KPIs set by LimpiarDatosActuales remain.
        if (kpisResp.IsExito && kpisResp.Datos is not null)
        {
            Kpis = kpisResp.Datos;
        }
    }

    private async Task CargarResumenEjecutivoAsync()
    {
        // A product filter raises the server limit from 10 to 200 rows, and the result is then
        // narrowed here to that product id.
        int limit = string.IsNullOrWhiteSpace(_productoIdFiltro) ? 10 : 200;

        // The four queries start together and are awaited as a group; if any throws, WhenAll
        // rethrows and none of the results is applied.
        var tTop = _servicioReportes.ObtenerTopProductosAsync(FechaInicio, FechaFin, limit, _sucursalIdFiltro, _productoIdFiltro, _categoriaIdFiltro);
        var tFP = _servicioReportes.ObtenerVentasPorFormaPagoAsync(FechaInicio, FechaFin, _sucursalIdFiltro);
        var tCat = _servicioReportes.ObtenerVentasPorCategoriaAsync(FechaInicio, FechaFin, _sucursalIdFiltro, _categoriaIdFiltro);
        var tHoras = _servicioReportes.ObtenerVentasPorHoraAsync(FechaInicio, FechaFin, _sucursalIdFiltro);

        await Task.WhenAll(tTop, tFP, tCat, tHoras);

        // Reading Result is non-blocking here because WhenAll has already completed every task.
        if (tTop.Result.IsExito && tTop.Result.Datos != null)
        {
            var filtrados = tTop.Result.Datos;
            // A product filter takes precedence over a category filter. Category narrowing
            // compares the row's category name with the name found in CategoriasFiltro, so a
            // category missing from that list leaves the rows unfiltered.
            if (!string.IsNullOrWhiteSpace(_productoIdFiltro))
            {
                filtrados = filtrados.Where(p => p.ProductoId == _productoIdFiltro);
            }
            else if (!string.IsNullOrWhiteSpace(_categoriaIdFiltro))
            {
                var cat = CategoriasFiltro.FirstOrDefault(c => c.CategoriaId == _categoriaIdFiltro);
                if (cat != null)
                    filtrados = filtrados.Where(p => string.Equals(p.Categoria, cat.Nombre, StringComparison.OrdinalIgnoreCase));
            }
            TopProductos = new ObservableCollection<DtoTopProductoReporte>(filtrados);
        }

        if (tFP.Result.IsExito && tFP.Result.Datos != null)
        {
            var filtrados = tFP.Result.Datos;
            // The payment method filter is applied only here on the client; the service call does
            // not receive it.
            if (_formaPagoFiltro != null)
            {
                filtrados = filtrados.Where(f => f.FormaPago == _formaPagoFiltro.Value);
            }
            VentasFormasPago = new ObservableCollection<DtoVentaPorFormaPago>(filtrados);
        }

        if (tCat.Result.IsExito && tCat.Result.Datos != null)
        {
            var filtrados = tCat.Result.Datos;
            // The category id is sent to the service and applied again to the returned rows.
            if (!string.IsNullOrWhiteSpace(_categoriaIdFiltro))
            {
                filtrados = filtrados.Where(c => c.CategoriaId == _categoriaIdFiltro);
            }
            VentasCategorias = new ObservableCollection<DtoVentaPorCategoria>(filtrados);
        }

        if (tHoras.Result.IsExito && tHoras.Result.Datos != null)
        {
            VentasHoras = new ObservableCollection<DtoVentaPorHora>(tHoras.Result.Datos);
        }

        // This loader also fills the payment, category and hour series, so that tab's flag is set
        // too and it will not fetch again.
        _resumenCargado = true;
        _metodosYCategoriasCargado = true;
    }

    private async Task CargarReporteProductosDetalleAsync()
    {
        // Product and category filters are applied by the service; the free-text filter is applied
        // afterwards in memory.
        var prodResp = await _servicioReportes.ObtenerProductosVendidosDetalleAsync(FechaInicio, FechaFin, _sucursalIdFiltro, _productoIdFiltro, _categoriaIdFiltro);
        if (prodResp.IsExito && prodResp.Datos is not null)
        {
            ProductosDetalle = new ObservableCollection<DtoProductoVendidoDetalle>(prodResp.Datos);
            AplicarFiltroProductosDetalle();
        }
        // The flag is set even when the response fails, so reopening the tab does not retry until
        // the next full reload.
        _productosDetalleCargado = true;
    }

    private async Task CargarReporteListasYReglasAsync()
    {
        // Only the range and branch are sent, so the product, category and payment filters do not
        // affect these two tabs.
        var tListas = _servicioReportes.ObtenerVentasPorListaPrecioAsync(FechaInicio, FechaFin, _sucursalIdFiltro);
        var tTipos = _servicioReportes.ObtenerVentasPorTipoPrecioAsync(FechaInicio, FechaFin, _sucursalIdFiltro);

        // Both queries run in parallel; one exception from either skips both assignments.
        await Task.WhenAll(tListas, tTipos);

        if (tListas.Result.IsExito && tListas.Result.Datos != null)
        {
            VentasListasPrecio = new ObservableCollection<DtoVentaPorListaPrecio>(tListas.Result.Datos);
        }
        if (tTipos.Result.IsExito && tTipos.Result.Datos != null)
        {
            VentasTiposPrecio = new ObservableCollection<DtoVentaPorTipoPrecio>(tTipos.Result.Datos);
        }

        _listasYReglasCargado = true;
    }

    private async Task CargarReporteCajerosAsync()
    {
        // Cashier totals are scoped by range and branch only.
        var cajerosResp = await _servicioReportes.ObtenerVentasPorCajeroAsync(FechaInicio, FechaFin, _sucursalIdFiltro);
        if (cajerosResp.IsExito && cajerosResp.Datos is not null)
        {
            VentasCajeros = new ObservableCollection<DtoVentaPorCajero>(cajerosResp.Datos);
        }
        // Marked loaded even on an unsuccessful response, as with the other loaders.
        _cajerosCargado = true;
    }

    private async Task CargarReporteMetodosYCategoriasAsync()
    {
        // Same three series and the same client-side payment and category narrowing as the
        // executive summary, without the top products query.
        var tFP = _servicioReportes.ObtenerVentasPorFormaPagoAsync(FechaInicio, FechaFin, _sucursalIdFiltro);
        var tCat = _servicioReportes.ObtenerVentasPorCategoriaAsync(FechaInicio, FechaFin, _sucursalIdFiltro, _categoriaIdFiltro);
        var tHoras = _servicioReportes.ObtenerVentasPorHoraAsync(FechaInicio, FechaFin, _sucursalIdFiltro);

        await Task.WhenAll(tFP, tCat, tHoras);

        if (tFP.Result.IsExito && tFP.Result.Datos != null)
        {
            var filtrados = tFP.Result.Datos;
            if (_formaPagoFiltro != null)
            {
                filtrados = filtrados.Where(f => f.FormaPago == _formaPagoFiltro.Value);
            }
            VentasFormasPago = new ObservableCollection<DtoVentaPorFormaPago>(filtrados);
        }

        if (tCat.Result.IsExito && tCat.Result.Datos != null)
        {
            var filtrados = tCat.Result.Datos;
            if (!string.IsNullOrWhiteSpace(_categoriaIdFiltro))
            {
                filtrados = filtrados.Where(c => c.CategoriaId == _categoriaIdFiltro);
            }
            VentasCategorias = new ObservableCollection<DtoVentaPorCategoria>(filtrados);
        }

        if (tHoras.Result.IsExito && tHoras.Result.Datos != null)
        {
            VentasHoras = new ObservableCollection<DtoVentaPorHora>(tHoras.Result.Datos);
        }

        _metodosYCategoriasCargado = true;
    }

    private void NotificarTotalesCantidad()
    {
        // TotalProductosDetalleCantidad is absent here because AplicarFiltroProductosDetalle
        // announces it.
        OnPropertyChanged(nameof(TotalTopProductosCantidad));
        OnPropertyChanged(nameof(TotalCajerosCantidad));
        OnPropertyChanged(nameof(TotalListasPrecioCantidad));
        OnPropertyChanged(nameof(TotalReglasPrecioCantidad));
    }

    private void MostrarAlerta(string mensaje)
    {
        // The message is set before the flag so the banner never appears with the previous text.
        MensajeAlerta = mensaje;
        TieneAlerta = true;
    }

    // ==========================================================
    // CENTRO DE FILTRADO UNIFICADO
    // ==========================================================
    private string? _sucursalIdFiltro;
    /// <summary>
    /// These fields are what the queries read; the combobox properties below reach them only
    /// through AplicarFiltrosAsync, LimpiarFiltrosAsync, QuitarFiltroAsync or the branch sync, so
    /// moving a combobox changes nothing until one of those runs.
    /// </summary>
    private string? _productoIdFiltro;
    private string? _categoriaIdFiltro;
    /// <summary>
    /// A null payment method means no client-side narrowing of the payment series.
    /// </summary>
    private FormaPago? _formaPagoFiltro;

    /// <summary>
    /// One chip per filter key, kept in step by ActualizarChip and the clear and remove methods.
    /// </summary>
    public ObservableCollection<FiltroActivoItem> FiltrosActivos { get; } = new();

    // Colecciones para mapeo de opciones de filtro avanzado
    public ObservableCollection<Sucursal> SucursalesFiltro { get; } = new();
    /// <summary>
    /// Filled in the background by CargarProductosFiltroAsync, so it may still be empty just after
    /// the first report appears.
    /// </summary>
    public ObservableCollection<DtoProductoCatalogo> ProductosFiltro { get; } = new();
    public ObservableCollection<Categoria> CategoriasFiltro { get; } = new();
    /// <summary>
    /// Fixed options for the payment method combobox; each DTO carries only its FormaPago value.
    /// </summary>
    public ObservableCollection<DtoVentaPorFormaPago> FormasPagoFiltro { get; } = new()
    {
        new DtoVentaPorFormaPago { FormaPago = FormaPago.Efectivo },
        new DtoVentaPorFormaPago { FormaPago = FormaPago.Tarjeta },
        new DtoVentaPorFormaPago { FormaPago = FormaPago.TarjetaDebito },
        new DtoVentaPorFormaPago { FormaPago = FormaPago.TarjetaCredito },
        new DtoVentaPorFormaPago { FormaPago = FormaPago.Transferencia },
        new DtoVentaPorFormaPago { FormaPago = FormaPago.Credito },
        new DtoVentaPorFormaPago { FormaPago = FormaPago.Vales }
    };

    private async Task CargarSucursalesFiltroAsync()
    {
        if (_repositorioNegocio == null) return;
        try
        {
            // Inactive branches are dropped, so a filter id pointing to an inactive branch finds
            // no match in SucursalesFiltro.
            var sucursales = await _repositorioNegocio.ListarSucursalesAsync(null, false);
            SucursalesFiltro.Clear();
            foreach (var sucursal in sucursales.Where(s => s.Activo)) SucursalesFiltro.Add(sucursal);

            // The default branch is the session's global active branch, falling back to its own
            // branch; with neither, no branch filter is set and all branches are queried.
            var idGlobal = !string.IsNullOrWhiteSpace(_sesion?.SucursalGlobalActivaId) ? _sesion.SucursalGlobalActivaId : _sesion?.SucursalId;
            if (!string.IsNullOrWhiteSpace(idGlobal))
            {
                SucursalFiltroSeleccionadaId = idGlobal;
                _sucursalIdFiltro = idGlobal;
                var s = SucursalesFiltro.FirstOrDefault(x => x.SucursalId == idGlobal);
                // If that branch is not among the active ones, the name and selection are null and
                // ActualizarChip removes a removable chip instead of adding one.
                ActualizarChip("sucursal", s?.Nombre, s?.SucursalId, s);
            }
            // The display name depends on SucursalesFiltro, which has just changed, so it is
            // announced even when no default was applied.
            OnPropertyChanged(nameof(SucursalFiltroSeleccionadaNombre));
        }
        catch (Exception ex)
        {
            // Failures are only logged; the screen keeps working with an empty branch list.
            Serilog.Log.Warning(ex, "No se pudieron cargar sucursales para filtro de reportes.");
        }
    }

    /// <summary>
    /// Falls back to "Todas las sucursales" when no branch matches, including when the selected id
    /// is null.
    /// </summary>
    public string SucursalFiltroSeleccionadaNombre =>
        SucursalesFiltro.FirstOrDefault(s => s.SucursalId == SucursalFiltroSeleccionadaId)?.Nombre ?? "Todas las sucursales";

    /// <summary>
    /// A blank id becomes null, which means all branches. When no branch matches, the selection
    /// passed to ActualizarChip is null, so a removable chip is dropped and a locked one is kept;
    /// the report then reloads with the new branch.
    /// </summary>
    public async Task SincronizarSucursalGlobalAsync(string? id)
    {
        string? idFiltro = string.IsNullOrWhiteSpace(id) ? null : id;
        SucursalFiltroSeleccionadaId = idFiltro;
        _sucursalIdFiltro = idFiltro;
        var suc = SucursalesFiltro.FirstOrDefault(s => s.SucursalId == idFiltro);
        ActualizarChip("sucursal", suc?.Nombre ?? "Todas las sucursales", idFiltro, suc);
        OnPropertyChanged(nameof(SucursalFiltroSeleccionadaNombre));
        await CargarReporteAsync();
    }

    private async Task CargarProductosFiltroAsync()
    {
        if (_servicioCatalogo == null) return;
        try
        {
            // The list is copied with ToList before switching to the dispatcher, so the UI
            // callback only adds items already in memory.
            var respuesta = await _servicioCatalogo.ListarProductosAsync();
            if (respuesta.IsExito && respuesta.Datos != null)
            {
                var productos = respuesta.Datos.ToList();
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher != null)
                {
                    // Background priority keeps the bulk insert behind rendering; with no
                    // Application, the list stays empty.
                    await dispatcher.InvokeAsync(() =>
                    {
                        ProductosFiltro.Clear();
                        foreach (var p in productos) ProductosFiltro.Add(p);
                    }, DispatcherPriority.Background);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudieron cargar productos para filtro de reportes.");
        }
    }

    private async Task CargarCategoriasFiltroAsync()
    {
        if (_servicioCatalogo == null) return;
        try
        {
            // Unlike the product list, categories are filled directly on the caller's context,
            // because InicializarAsync awaits them before the first report.
            var respuesta = await _servicioCatalogo.ListarCategoriasAsync();
            if (respuesta.IsExito && respuesta.Datos != null)
            {
                CategoriasFiltro.Clear();
                foreach (var c in respuesta.Datos) CategoriasFiltro.Add(c);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudieron cargar categorias para filtro de reportes.");
        }
    }

    // ==========================================================
    // PROPIEDADES VINCULADAS A COMBOBOX
    // ==========================================================
    [ObservableProperty] private string? _sucursalFiltroSeleccionadaId;
    /// <summary>
    /// The three selections below only change what the comboboxes show; AplicarFiltrosAsync turns
    /// them into query filters and chips.
    /// </summary>
    [ObservableProperty] private DtoProductoCatalogo? _productoFiltroSeleccionado;
    [ObservableProperty] private Categoria? _categoriaFiltroSeleccionada;
    [ObservableProperty] private FormaPago? _formaPagoFiltroSeleccionada;

    // Aplica los filtros seleccionados y recarga el reporte
    public async Task AplicarFiltrosAsync()
    {
        // Users who cannot switch branches are forced back to the session branch, whatever the
        // combobox holds.
        if (!PuedeCambiarSucursal)
        {
            if (!string.IsNullOrWhiteSpace(_sesion?.SucursalId))
            {
                SucursalFiltroSeleccionadaId = _sesion.SucursalId;
            }
        }

        var sucursalSeleccionada = SucursalesFiltro.FirstOrDefault(s => s.SucursalId == SucursalFiltroSeleccionadaId);
        ActualizarChip("sucursal", sucursalSeleccionada?.Nombre, sucursalSeleccionada?.SucursalId, sucursalSeleccionada);
        ActualizarChip("producto", ProductoFiltroSeleccionado?.Nombre, ProductoFiltroSeleccionado?.ProductoId, ProductoFiltroSeleccionado);
        ActualizarChip("categoria", CategoriaFiltroSeleccionada?.Nombre, CategoriaFiltroSeleccionada?.CategoriaId, CategoriaFiltroSeleccionada);
        // The nullable payment value serves as both value and selection, so a cleared combobox
        // removes the chip.
        ActualizarChip("forma_pago", FormaPagoFiltroSeleccionada.HasValue ? ObtenerNombreFormaPago(FormaPagoFiltroSeleccionada.Value) : null, FormaPagoFiltroSeleccionada, FormaPagoFiltroSeleccionada);

        // A selection not found in the list means all branches for users who may switch, but the
        // session branch for those who may not; for example, a cleared combobox under a locked
        // user still queries the session branch.
        _sucursalIdFiltro = sucursalSeleccionada?.SucursalId ?? (PuedeCambiarSucursal ? null : _sesion?.SucursalId);
        _productoIdFiltro = ProductoFiltroSeleccionado?.ProductoId;
        _categoriaIdFiltro = CategoriaFiltroSeleccionada?.CategoriaId;
        _formaPagoFiltro = FormaPagoFiltroSeleccionada;

        await CargarReporteAsync();
    }

    /// <summary>
    /// All four filters reset and every chip is removed, the branch chip included; a locked user
    /// still queries the session branch.
    /// </summary>
    public async Task LimpiarFiltrosAsync()
    {
        ProductoFiltroSeleccionado = null;
        CategoriaFiltroSeleccionada = null;
        FormaPagoFiltroSeleccionada = null;

        _productoIdFiltro = null;
        _categoriaIdFiltro = null;
        _formaPagoFiltro = null;

        FiltrosActivos.Clear();

        if (PuedeCambiarSucursal)
        {
            SucursalFiltroSeleccionadaId = null;
            _sucursalIdFiltro = null;
        }
        else
        {
            SucursalFiltroSeleccionadaId = _sesion?.SucursalId;
            _sucursalIdFiltro = _sesion?.SucursalId;
        }

        await CargarReporteAsync();
    }

    /// <summary>
    /// The key of the removed chip decides which filter to clear; a locked branch chip returns
    /// without any reload, and an unknown key just reloads.
    /// </summary>
    public async Task QuitarFiltroAsync(FiltroActivoItem item)
    {
        switch (item.Clave)
        {
            case "sucursal":
                if (!PuedeCambiarSucursal) return;
                SucursalFiltroSeleccionadaId = null;
                _sucursalIdFiltro = null;
                break;
            case "producto":
                ProductoFiltroSeleccionado = null;
                _productoIdFiltro = null;
                break;
            case "categoria":
                CategoriaFiltroSeleccionada = null;
                _categoriaIdFiltro = null;
                break;
            case "forma_pago":
                FormaPagoFiltroSeleccionada = null;
                _formaPagoFiltro = null;
                break;
        }

        await CargarReporteAsync();
    }

    /// <summary>
    /// Adds, updates or removes the chip for one filter key. A null selection or text removes the
    /// chip, except that the branch chip stays when the user cannot switch branches.
    /// </summary>
    private void ActualizarChip(string clave, string? valorTexto, object? valor, object? seleccion)
    {
        var chipExistente = FiltrosActivos.FirstOrDefault(f => f.Clave == clave);

        if (seleccion is null || valorTexto is null)
        {
            if (chipExistente != null)
            {
                if (clave == "sucursal" && !PuedeCambiarSucursal)
                {
                    return;
                }
                FiltrosActivos.Remove(chipExistente);
            }
            return;
        }

        // Known keys get a readable label; any other key is used as its own label.
        var etiqueta = clave switch
        {
            "sucursal" => "Sucursal",
            "producto" => "Artículo",
            "categoria" => "Categoría",
            "forma_pago" => "Forma de Pago",
            "cajero" => "Cajero",
            _ => clave
        };

        // Only the branch chip can be made non-removable, and only for users without the switch
        // permission.
        bool esRemovible = clave != "sucursal" || PuedeCambiarSucursal;

        if (chipExistente != null)
        {
            chipExistente.ValorTexto = valorTexto;
            chipExistente.Valor = valor;
            chipExistente.EsRemovible = esRemovible;
            
            // Reinsertar el chip para forzar la actualización del binding
            var idx = FiltrosActivos.IndexOf(chipExistente);
            // Removing and reinserting at the same index keeps the chip's position while raising
            // collection change events.
            FiltrosActivos.RemoveAt(idx);
            FiltrosActivos.Insert(idx, chipExistente);
        }
        else
        {
            FiltrosActivos.Add(new FiltroActivoItem
            {
                Clave = clave,
                Etiqueta = etiqueta,
                ValorTexto = valorTexto,
                Valor = valor,
                EsRemovible = esRemovible
            });
        }
    }

    private static string ObtenerNombreFormaPago(FormaPago fp)
    {
        // Values not listed fall back to the enum name.
        return fp switch
        {
            FormaPago.Efectivo => "Efectivo",
            FormaPago.Tarjeta => "Tarjeta Bancaria",
            FormaPago.TarjetaDebito => "Tarjeta de Débito",
            FormaPago.TarjetaCredito => "Tarjeta de Crédito",
            FormaPago.Transferencia => "Transferencia / SPEI",
            FormaPago.Credito => "Crédito a Cliente",
            FormaPago.Vales => "Vales de Despensa",
            _ => fp.ToString()
        };
    }

    [RelayCommand]
    public async Task ExportarCsvAsync()
    {
        // Configurar SaveFileDialog para guardar el archivo CSV
        var sfd = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Archivos CSV (*.csv)|*.csv",
            FileName = $"Reporte_GalneRen_{FechaInicio:yyyyMMdd}_{FechaFin:yyyyMMdd}.csv",
            Title = "Guardar Reporte de Ventas en CSV"
        };

        // A cancelled dialog returns without any export or loading state.
        if (sfd.ShowDialog() == true)
        {
            EstaCargando = true;
            try
            {
                Serilog.Log.Information("[Reportes] Iniciando exportación de ventas a CSV: {Ruta}", sfd.FileName);
                // The export uses only the range and branch filter; the chosen file path is passed
                // to the service, which writes the file.
                var respuesta = await _servicioReportes.ExportarVentasCsvAsync(FechaInicio, FechaFin, sfd.FileName, _sucursalIdFiltro);

                if (respuesta.IsExito)
                {
                    Serilog.Log.Information("[Reportes] CSV generado exitosamente en {Ruta}", sfd.FileName);
                    // The alert banner doubles as the success message, showing the saved path.
                    MostrarAlerta("Reporte exportado exitosamente a:\n" + sfd.FileName);
                }
                else
                {
                    Serilog.Log.Warning("[Reportes] Error al exportar CSV: {Mensaje}", respuesta.Mensaje);
                    MostrarAlerta(respuesta.Mensaje);
                }
            }
            finally
            {
                // Loading is cleared even if the service throws; the exception still leaves the
                // command.
                EstaCargando = false;
            }
        }
    }

    [RelayCommand]
    public async Task ImprimirTicketResumenAsync()
    {
        EstaCargando = true;
        try
        {
            // Prints the summary for the current range and branch with no confirmation step;
            // exceptions propagate after loading is cleared.
            var respuesta = await _servicioReportes.ImprimirResumenEjecutivoAsync(FechaInicio, FechaFin, _sucursalIdFiltro);
            if (respuesta.IsExito)
            {
                MostrarAlerta("Reporte ejecutivo enviado a la impresora térmica con éxito.");
            }
            else
            {
                MostrarAlerta(respuesta.Mensaje);
            }
        }
        finally
        {
            EstaCargando = false;
        }
    }
}
