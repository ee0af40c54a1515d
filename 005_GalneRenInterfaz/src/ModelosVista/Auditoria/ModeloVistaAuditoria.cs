/*
 * Drives a two-tab audit screen: inventory movements per warehouse and a security event log. Each
 * tab is loaded from an injected service, cached as a full list, narrowed in memory by a debounced
 * text search, and can be exported as semicolon-separated CSV. Filter setters and commands funnel
 * into CargarAuditoriaInventarioAsync or CargarAuditoriaSeguridadAsync. These turn a named period
 * into UTC bounds, fetch the data, compute summary counters over the whole fetched set and publish
 * the text-filtered subset. Change notifications only raise the _requiereRecarga flags, which
 * OnActivarAsync and CargarPestanaActivaAsync check when a tab is shown. The permission properties
 * all return true when no session is injected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Auditoria;

/// <summary>
/// Modelo de vista unificado que centraliza la auditoría de inventario
/// y la bitácora de seguridad.
/// </summary>
public partial class ModeloVistaAuditoria : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Source of both the warehouse list and the global inventory movements; its result objects
    /// expose Datos, and for warehouses also IsExito.
    /// </summary>
    private readonly IServicioInventario _servicioInventario;
    private readonly IRepositorioAuditoria _repositorioAuditoria;
    /// <summary>
    /// Optional; when null, every permission property in this class evaluates to true and no
    /// session warehouse is used as a fallback.
    /// </summary>
    private readonly IAppSesion? _appSesion;
    /// <summary>
    /// Optional; without it the constructor subscribes to nothing, so the reload flags are only
    /// raised by a warehouse change.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificador;

    /// <summary>
    /// Set only after the first OnActivarAsync has loaded warehouses and the active tab. Until
    /// then, warehouse selection changes and warehouse-catalog notifications do not trigger
    /// reloads, which avoids a second fetch during the initial load.
    /// </summary>
    private bool _datosCargados;

    /// <summary>
    /// Listado de sucursales de almacén disponibles.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DtoSucursalAlmacen> _sucursalesAlmacen = new();

    /// <summary>
    /// Sucursal de almacén activa para los filtros.
    /// Al cambiar, se recarga el historial de movimientos de inventario.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneMultiplesAlmacenes))]
    [NotifyPropertyChangedFor(nameof(SucursalActivaNombre))]
    private DtoSucursalAlmacen? _sucursalSeleccionada;

    /// <summary>Nombre legible de la sucursal/almacén actualmente en contexto.</summary>
    public string SucursalActivaNombre =>
        SucursalSeleccionada?.Nombre ?? "Almacén Principal";

    /// <summary>
    /// <c>true</c> si existen al menos 2 sucursales de almacén registradas en el catálogo.
    /// Controla la visibilidad del ComboBox de switcher en la vista.
    /// </summary>
    public bool TieneMultiplesAlmacenes => SucursalesAlmacen.Count > 1;

    /// <summary>
    /// <c>true</c> si la sesión activa tiene el permiso `inventario.cambiar_sucursal` o es Administrador.
    /// Controla si el operador puede alternar entre los almacenes disponibles.
    /// </summary>
    public bool PuedeCambiarAlmacen =>
        _appSesion is null ||
        _appSesion.TieneRol(RolUsuario.Admin) ||
        _appSesion.TienePermiso("inventario.cambiar_sucursal");

    /// <summary>
    /// <c>true</c> si se debe mostrar el selector de almacén activo en la barra de herramientas.
    /// Se oculta cuando no hay múltiples almacenes o no se tiene permiso.
    /// </summary>
    public bool MostrarSelectorAlmacen =>
        TieneMultiplesAlmacenes && PuedeCambiarAlmacen;

    // ==========================================
    // Control de Permisos
    // ==========================================
    
    /// <summary>
    /// <c>true</c> si la sesión activa tiene el permiso `auditoria.ver` o es Administrador.
    /// Permite visualizar movimientos de existencias globales.
    /// </summary>
    public bool PuedeVerAuditoriaInventario => _appSesion is null ||
                                                _appSesion.TieneRol(RolUsuario.Admin) ||
                                                _appSesion.TienePermiso("auditoria.ver");
    
    /// <summary>
    /// <c>true</c> si la sesión activa tiene el permiso `auditoria.seguridad` o es Administrador.
    /// Permite consultar el historial de accesos al sistema y cancelaciones de venta.
    /// </summary>
    public bool PuedeVerAuditoriaSeguridad => _appSesion is null ||
                                               _appSesion.TieneRol(RolUsuario.Admin) ||
                                               _appSesion.TienePermiso("auditoria.seguridad");
    /// <summary>
    /// Called from the selection-change hook. It marks the inventory data stale first, so that if
    /// the security tab is showing, the reload is deferred until the inventory tab is displayed
    /// again through OnActivarAsync or CargarPestanaActivaAsync.
    /// </summary>
    private async Task RecargarPorCambioSucursalAsync()
    {
        _requiereRecargaInventario = true;
        // Tab names are compared ordinally and case-sensitively here, so PestanaActiva must hold
        // exactly "inventario" or "seguridad".
        if (PestanaActiva == "inventario")
            await CargarAuditoriaInventarioAsync();
    }
    
    // ==========================================
    // Filtros y Estado: Auditoría Inventario
    // ==========================================

    [ObservableProperty]
    private string _pestanaActiva = "inventario";

    /// <summary>
    /// Movement type sent to the service as TipoMovimiento; changing it reloads through
    /// OnFiltroAuditoriaTipoChanged when the inventory tab is active.
    /// </summary>
    [ObservableProperty]
    private string _filtroAuditoriaTipo = "todos";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsPeriodoPersonalizadoInventario))]
    private string _filtroAuditoriaRangoFecha = "hoy";

    /// <summary>
    /// Local calendar dates shown in the pickers. For the named periods they are display values
    /// only, because CargarAuditoriaInventarioAsync derives its bounds from the period name
    /// instead.
    /// </summary>
    [ObservableProperty]
    private DateTime? _fechaInicioAuditoria = DateTime.Today;

    [ObservableProperty]
    private DateTime? _fechaFinAuditoria = DateTime.Today;

    /// <summary>
    /// Free-text search applied in memory only; it is never sent to the service.
    /// </summary>
    [ObservableProperty]
    private string _filtroAuditoriaTexto = string.Empty;

    /// <summary>
    /// Full result of the last successful inventory fetch, before text filtering. The in-memory
    /// search always filters from this list, so clearing the search restores every fetched row
    /// without another query.
    /// </summary>
    private List<DtoMovimientoInventarioGlobal> _todosLosMovimientosAuditoria = new();

    /// <summary>Movimientos visibles tras aplicar el filtro de texto en memoria.</summary>
    public ColeccionObservableLotes<DtoMovimientoInventarioGlobal> MovimientosAuditoria { get; } = new();

    /// <summary>
    /// Sum of Cantidad over waste movements in the whole fetched set, not only the visible rows.
    /// The next property sums ImportePerdidaEstimado the same way.
    /// </summary>
    [ObservableProperty]
    private decimal _auditoriaTotalPiezasMermadas;

    [ObservableProperty]
    private decimal _auditoriaTotalPerdidaEstimada;

    /// <summary>
    /// Count of the visible rows after text filtering, so it shrinks as the search narrows, unlike
    /// the waste totals.
    /// </summary>
    [ObservableProperty]
    private int _auditoriaTotalMovimientos;

    [ObservableProperty]
    private bool _auditoriaEstaCargando;

    /// <summary>Visibilidad nombrada por columna para previsualización en tiempo real en la UI sin recarga asíncrona.</summary>
    [ObservableProperty] private bool _mostrarColumnaAuditoriaSku = true;
    /// <summary>
    /// The initial values of these flags must match RestablecerColumnasAuditoriaDefault, which
    /// restores exactly these defaults.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaAuditoriaCodigo = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaCategoria = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaProveedor = false;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaUnidad = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaAntes = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaDespues = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaCosto = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaImporteTotal = false;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaPerdida = false;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaUsuario = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaReferencia = true;
    [ObservableProperty] private bool _mostrarColumnaAuditoriaNota = true;

    /// <summary>
    /// One source per pending search. Each keystroke cancels and replaces it, so only the most
    /// recent search can publish results.
    /// </summary>
    private CancellationTokenSource? _ctsBusquedaAuditoria;

    /// <summary>
    /// Fire-and-forget reload; the discard keeps the setter synchronous while the query runs.
    /// </summary>
    partial void OnFiltroAuditoriaTipoChanged(string value)
    {
        if (PestanaActiva == "inventario")
            _ = CargarAuditoriaInventarioAsync();
    }

    /// <summary>
    /// Debounces typing. For example, typing "abc" quickly starts three searches, the first two are
    /// cancelled during their 120 ms delay, and only the search for "abc" replaces the visible
    /// rows.
    /// </summary>
    partial void OnFiltroAuditoriaTextoChanged(string value)
    {
        // The earlier search already captured its token, so cancelling here makes its
        // IsCancellationRequested checks return before it touches the visible collection.
        _ctsBusquedaAuditoria?.Cancel();
        _ctsBusquedaAuditoria?.Dispose();
        _ctsBusquedaAuditoria = new CancellationTokenSource();
        var token = _ctsBusquedaAuditoria.Token;
        _ = EjecutarFiltroAuditoriaDebouncedAsync(token);
    }

    /// <summary>
    /// Sets the period name and the matching picker dates, then reloads. An unrecognised name, such
    /// as "personalizado", leaves the pickers untouched, so the user's own dates are used by the
    /// load.
    /// </summary>
    [RelayCommand]
    public async Task CambiarPeriodoAuditoriaAsync(string periodo)
    {
        FiltroAuditoriaRangoFecha = periodo;
        var ahora = DateTime.Now;

        switch (periodo?.ToLowerInvariant())
        {
            case "hoy":
                FechaInicioAuditoria = DateTime.Today;
                FechaFinAuditoria = DateTime.Today;
                break;
            case "ayer":
                FechaInicioAuditoria = DateTime.Today.AddDays(-1);
                FechaFinAuditoria = DateTime.Today.AddDays(-1);
                break;
            case "semana":
                // Today minus six days gives seven days including today; for example, if today is
                // the 10th, the range is the 4th through the 10th.
                FechaInicioAuditoria = DateTime.Today.AddDays(-6);
                FechaFinAuditoria = DateTime.Today;
                break;
            case "mes":
                // First day of the current month; DateTime.Now supplies the year and month.
                FechaInicioAuditoria = new DateTime(ahora.Year, ahora.Month, 1);
                FechaFinAuditoria = DateTime.Today;
                break;
            case "todos":
            case "todo":
                FechaInicioAuditoria = new DateTime(2020, 1, 1);
                FechaFinAuditoria = DateTime.Today;
                break;
        }

        // Setting FiltroAuditoriaRangoFecha above also notifies EsPeriodoPersonalizadoInventario
        // before this reload starts.
        await CargarAuditoriaInventarioAsync();
    }

    /// <summary>Debounce de 120ms sobre memoria para obtener el buscador ultra instantáneo.</summary>
    private async Task EjecutarFiltroAuditoriaDebouncedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // An empty or whitespace search skips the delay, so clearing the box shows all cached
            // rows immediately.
            if (!string.IsNullOrWhiteSpace(FiltroAuditoriaTexto))
                await Task.Delay(120, cancellationToken);

            // Task.Delay normally throws when cancelled, but this check also covers cancellation
            // that arrives after the delay completes, or when the delay was skipped.
            if (cancellationToken.IsCancellationRequested) return;

            // Filtering runs on a thread-pool thread so large caches do not block the UI. The
            // cached list reference and the search text are read when the lambda runs.
            var filtrados = await Task.Run(() => 
                FiltrarAuditoriaEnMemoria(_todosLosMovimientosAuditoria, FiltroAuditoriaTexto), cancellationToken);

            // Re-checked after the background work so that a newer keystroke's search wins even if
            // this one finished later.
            if (cancellationToken.IsCancellationRequested) return;

            MovimientosAuditoria.ReemplazarTodo(filtrados);
            // Only the visible count is refreshed; the waste totals depend on the full fetch and
            // stay unchanged.
            AuditoriaTotalMovimientos = MovimientosAuditoria.Count;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// The search text is split on spaces into tokens. A row matches when every token appears,
    /// case-insensitively, in at least one of its text fields.
    /// </summary>
    private static List<DtoMovimientoInventarioGlobal> FiltrarAuditoriaEnMemoria(
        List<DtoMovimientoInventarioGlobal> fuente, string? textoBusqueda)
    {
        // Returns a new list rather than the source, so callers can hand the result to the
        // observable collection without aliasing the cache.
        if (fuente.Count == 0) return new List<DtoMovimientoInventarioGlobal>();
        // A blank search returns a copy of every cached row.
        if (string.IsNullOrWhiteSpace(textoBusqueda)) return fuente.ToList();

        // Example: "tornillo juan" yields two tokens; a row whose ProductoNombre contains
        // "Tornillo" and whose UsuarioNombre contains "Juan" matches, while a row matching only
        // "tornillo" does not. Null fields simply fail their comparison.
        var tokens = textoBusqueda.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fuente.Where(m => 
            tokens.All(t => 
                (m.ProductoNombre?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.Sku?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.CodigoBarras?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.CategoriaNombre?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.ProveedorNombre?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.UsuarioNombre?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.Nota?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.ReferenciaId?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (m.TipoTexto?.Contains(t, StringComparison.OrdinalIgnoreCase) == true)
            )).ToList();
    }

    /// <summary>
    /// Alias command that reloads only the inventory tab.
    /// </summary>
    [RelayCommand]
    public async Task CargarAuditoriaAsync()
    {
        await CargarAuditoriaInventarioAsync();
    }

    /// <summary>
    /// Builds the service filter from the current period, type and warehouse, fetches up to the
    /// Limite, recomputes waste totals over the full result, and publishes the text-filtered
    /// subset. Any exception is reported through MostrarError, and the loading flag is reset in
    /// finally.
    /// </summary>
    [RelayCommand]
    public async Task CargarAuditoriaInventarioAsync()
    {
        // Without permission, both the cache and the visible rows are emptied, so no earlier data
        // stays on screen. The stale flag is left as it was.
        if (!PuedeVerAuditoriaInventario)
        {
            MovimientosAuditoria.Clear();
            _todosLosMovimientosAuditoria.Clear();
            return;
        }

        AuditoriaEstaCargando = true;

        try
        {
            // Null bounds mean the filter sends no date restriction.
            DateTime? fechaInicioUtc = null;
            DateTime? fechaFinUtc = null;

            var hoyLocal = DateTime.Today;
            switch (FiltroAuditoriaRangoFecha?.ToLowerInvariant())
            {
                case "hoy":
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(hoyLocal, hoyLocal);
                    break;
                case "ayer":
                    var d = hoyLocal.AddDays(-1);
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(d, d);
                    break;
                case "semana":
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(hoyLocal.AddDays(-6), hoyLocal);
                    break;
                case "mes":
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(new DateTime(hoyLocal.Year, hoyLocal.Month, 1), hoyLocal);
                    break;
                // Both spellings are accepted because CambiarPeriodoAuditoriaAsync also accepts
                // both.
                case "todo":
                case "todos":
                    fechaInicioUtc = null;
                    fechaFinUtc = null;
                    break;
                // Custom and any unknown period use the pickers. With only a start date, the range
                // ends today. With no start date, even if an end date is set, there is no bound.
                case "personalizado":
                default:
                    if (FechaInicioAuditoria.HasValue && FechaFinAuditoria.HasValue)
                        (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicioAuditoria.Value, FechaFinAuditoria.Value);
                    else if (FechaInicioAuditoria.HasValue)
                        (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicioAuditoria.Value, hoyLocal);
                    else
                    {
                        fechaInicioUtc = null;
                        fechaFinUtc = null;
                    }
                    break;
            }

            // The selected warehouse's id is sent, or an empty string when none is selected. A
            // Limite of 1000 means the totals and the search only see what the service returns
            // under that cap.
            var filtro = new DtoFiltroMovimientosInventario
            {
                SucursalId        = SucursalSeleccionada?.SucursalId ?? string.Empty, // vacío = todos los almacenes
                FechaInicioUtc    = fechaInicioUtc,
                FechaFinUtc       = fechaFinUtc,
                TipoMovimiento    = FiltroAuditoriaTipo,
                TextoBusqueda     = string.Empty, // Se filtra en memoria pura asíncrona
                Limite            = 1000 // Historial ampliado a 1000 registros
            };

            // This call does not check a success flag; a null Datos is treated as an empty result
            // on the next line.
            var resultado = await _servicioInventario.ObtenerMovimientosGlobalesAsync(filtro);
            _todosLosMovimientosAuditoria = (resultado.Datos ?? Array.Empty<DtoMovimientoInventarioGlobal>()).ToList();

            // Calcular totales globales del periodo
            decimal totalPiezasMermadas = 0;
            decimal totalPerdidaEstimada = 0;

            // Example: two waste movements of 3 and 2 pieces with estimated losses of 15 and 10
            // give totals of 5 pieces and 25. All other movement types are ignored.
            foreach (var mov in _todosLosMovimientosAuditoria)
            {
                // A movement is identified as waste by comparing its Tipo string,
                // case-insensitively, with the description text returned by ObtenerDescripcion for
                // TipoMovimientoInventario.Merma.
                if (string.Equals(mov.Tipo, TipoMovimientoInventario.Merma.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                {
                    totalPiezasMermadas += mov.Cantidad;
                    totalPerdidaEstimada += mov.ImportePerdidaEstimado;
                }
            }

            // Refrescar UI inicial
            var listaFiltradaInicial = FiltrarAuditoriaEnMemoria(_todosLosMovimientosAuditoria, FiltroAuditoriaTexto);
            // The current search text is reapplied so that a reload keeps the user's search
            // active.
            MovimientosAuditoria.ReemplazarTodo(listaFiltradaInicial);
            
            AuditoriaTotalMovimientos = MovimientosAuditoria.Count;
            AuditoriaTotalPiezasMermadas = totalPiezasMermadas;
            AuditoriaTotalPerdidaEstimada = totalPerdidaEstimada;
            // The stale flag is cleared only on success; after an exception it keeps its value, so
            // a later activation retries.
            _requiereRecargaInventario = false;
        }
        catch (Exception ex)
        {
            // The previous cache and visible rows are kept when the query fails.
            MostrarError($"Error al consultar auditoría de inventario: {ex.Message}");
        }
        finally
        {
            AuditoriaEstaCargando = false;
        }
    }

    /// <summary>
    /// Used by the view to show the custom date pickers; it is notified whenever
    /// FiltroAuditoriaRangoFecha changes.
    /// </summary>
    public bool EsPeriodoPersonalizadoInventario => 
        string.Equals(FiltroAuditoriaRangoFecha, "personalizado", StringComparison.OrdinalIgnoreCase);

    // ==========================================
    // Filtros y Estado: Bitácora de Seguridad
    // ==========================================

    [ObservableProperty]
    private string _filtroSeguridadAccion = "todos";

    /// <summary>
    /// Same period names and semantics as the inventory range; CargarAuditoriaSeguridadAsync
    /// derives its bounds from this value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsPeriodoPersonalizadoSeguridad))]
    private string _filtroSeguridadRangoFecha = "hoy";

    [ObservableProperty]
    private DateTime? _fechaInicioSeguridad = DateTime.Today;

    [ObservableProperty]
    private DateTime? _fechaFinSeguridad = DateTime.Today;

    [ObservableProperty]
    private string _filtroSeguridadTexto = string.Empty;

    /// <summary>
    /// Full result of the last successful security fetch; the text search filters from it.
    /// </summary>
    private List<DtoEventoAuditoriaSeguridad> _todosLosEventosSeguridad = new();

    /// <summary>Eventos de seguridad visibles tras aplicar el filtro de texto en memoria.</summary>
    public ColeccionObservableLotes<DtoEventoAuditoriaSeguridad> EventosSeguridad { get; } = new();

    [ObservableProperty]
    private int _seguridadTotalEventos;

    /// <summary>
    /// Counters over the whole fetched set. The visible SeguridadTotalEventos is updated by the
    /// search, but these two are not.
    /// </summary>
    [ObservableProperty]
    private int _seguridadTotalCancelaciones;

    [ObservableProperty]
    private int _seguridadTotalSesiones;

    [ObservableProperty]
    private bool _seguridadEstaCargando;

    /// <summary>
    /// Same cancel-and-replace debounce as _ctsBusquedaAuditoria, applied to the security search.
    /// </summary>
    private CancellationTokenSource? _ctsBusquedaSeguridad;

    /// <summary>
    /// Reloads only when the security tab is active; otherwise the new action filter waits for the
    /// next security load.
    /// </summary>
    partial void OnFiltroSeguridadAccionChanged(string value)
    {
        if (PestanaActiva == "seguridad")
            _ = CargarAuditoriaSeguridadAsync();
    }

    /// <summary>
    /// Mirrors OnFiltroAuditoriaTextoChanged: it cancels the pending search and starts a new
    /// debounced one with a fresh token.
    /// </summary>
    partial void OnFiltroSeguridadTextoChanged(string value)
    {
        _ctsBusquedaSeguridad?.Cancel();
        _ctsBusquedaSeguridad?.Dispose();
        _ctsBusquedaSeguridad = new CancellationTokenSource();
        var token = _ctsBusquedaSeguridad.Token;
        _ = EjecutarFiltroSeguridadDebouncedAsync(token);
    }

    /// <summary>
    /// Same period-to-dates mapping as CambiarPeriodoAuditoriaAsync, applied to the security
    /// pickers, followed by a security reload.
    /// </summary>
    [RelayCommand]
    public async Task CambiarPeriodoSeguridadAsync(string periodo)
    {
        FiltroSeguridadRangoFecha = periodo;
        var ahora = DateTime.Now;

        switch (periodo?.ToLowerInvariant())
        {
            case "hoy":
                FechaInicioSeguridad = DateTime.Today;
                FechaFinSeguridad = DateTime.Today;
                break;
            case "ayer":
                FechaInicioSeguridad = DateTime.Today.AddDays(-1);
                FechaFinSeguridad = DateTime.Today.AddDays(-1);
                break;
            case "semana":
                FechaInicioSeguridad = DateTime.Today.AddDays(-6);
                FechaFinSeguridad = DateTime.Today;
                break;
            case "mes":
                FechaInicioSeguridad = new DateTime(ahora.Year, ahora.Month, 1);
                FechaFinSeguridad = DateTime.Today;
                break;
            case "todos":
            case "todo":
                FechaInicioSeguridad = new DateTime(2020, 1, 1);
                FechaFinSeguridad = DateTime.Today;
                break;
        }

        await CargarAuditoriaSeguridadAsync();
    }

    /// <summary>Debounce de 120ms sobre memoria para el buscador de seguridad.</summary>
    private async Task EjecutarFiltroSeguridadDebouncedAsync(CancellationToken cancellationToken)
    {
        try
        {
            // As with inventory, a blank search is applied immediately without waiting for the 120
            // ms delay.
            if (!string.IsNullOrWhiteSpace(FiltroSeguridadTexto))
                await Task.Delay(120, cancellationToken);

            if (cancellationToken.IsCancellationRequested) return;

            var filtrados = await Task.Run(() => 
                FiltrarSeguridadEnMemoria(_todosLosEventosSeguridad, FiltroSeguridadTexto), cancellationToken);

            if (cancellationToken.IsCancellationRequested) return;

            EventosSeguridad.ReemplazarTodo(filtrados);
            SeguridadTotalEventos = EventosSeguridad.Count;
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Same token rule as FiltrarAuditoriaEnMemoria: every space-separated token must appear,
    /// case-insensitively, in at least one of the listed event fields.
    /// </summary>
    private static List<DtoEventoAuditoriaSeguridad> FiltrarSeguridadEnMemoria(
        List<DtoEventoAuditoriaSeguridad> fuente, string? textoBusqueda)
    {
        if (fuente.Count == 0) return new List<DtoEventoAuditoriaSeguridad>();
        if (string.IsNullOrWhiteSpace(textoBusqueda)) return fuente.ToList();

        // Example: "login caja" keeps only events where "login" and "caja" each appear in some
        // field, for instance one in Accion and the other in ModuloTexto.
        var tokens = textoBusqueda.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return fuente.Where(e => 
            tokens.All(t => 
                (e.UsuarioNombre?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (e.Accion?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (e.AccionTexto?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (e.ModuloTexto?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (e.ReferenciaAmigable?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (e.DetalleFormateado?.Contains(t, StringComparison.OrdinalIgnoreCase) == true) ||
                (e.IpMaquina?.Contains(t, StringComparison.OrdinalIgnoreCase) == true)
            )).ToList();
    }

    /// <summary>
    /// Setting the type goes through OnFiltroAuditoriaTipoChanged, so clicking a summary card
    /// reloads when the inventory tab is active.
    /// </summary>
    [RelayCommand]
    public void FiltrarAuditoriaPorTarjeta(string tipo)
    {
        FiltroAuditoriaTipo = tipo;
    }

    /// <summary>
    /// Triggers OnFiltroSeguridadAccionChanged, which reloads only while the security tab is
    /// active.
    /// </summary>
    [RelayCommand]
    public void FiltrarSeguridadPorTarjeta(string accion)
    {
        FiltroSeguridadAccion = accion;
    }

    /// <summary>
    /// Must stay in sync with the field initializers above. Supplier, total amount and loss start
    /// hidden; every other column starts visible.
    /// </summary>
    [RelayCommand]
    public void RestablecerColumnasAuditoriaDefault()
    {
        MostrarColumnaAuditoriaSku = true;
        MostrarColumnaAuditoriaCodigo = true;
        MostrarColumnaAuditoriaCategoria = true;
        MostrarColumnaAuditoriaProveedor = false;
        MostrarColumnaAuditoriaUnidad = true;
        MostrarColumnaAuditoriaAntes = true;
        MostrarColumnaAuditoriaDespues = true;
        MostrarColumnaAuditoriaCosto = true;
        MostrarColumnaAuditoriaImporteTotal = false;
        MostrarColumnaAuditoriaPerdida = false;
        MostrarColumnaAuditoriaUsuario = true;
        MostrarColumnaAuditoriaReferencia = true;
        MostrarColumnaAuditoriaNota = true;
    }

    /// <summary>
    /// Shows the security custom date pickers whenever the period is "personalizado" in any letter
    /// case.
    /// </summary>
    public bool EsPeriodoPersonalizadoSeguridad => 
        string.Equals(FiltroSeguridadRangoFecha, "personalizado", StringComparison.OrdinalIgnoreCase);
    // ==========================================
    // Ciclo de Vida (Pestañas Independientes)
    // ==========================================

    public ModeloVistaAuditoria(
        IServicioInventario servicioInventario, 
        IRepositorioAuditoria repositorioAuditoria, 
        IAppSesion? appSesion = null,
        IServicioNotificacionCambios? notificador = null)
    {
        _servicioInventario = servicioInventario;
        _repositorioAuditoria = repositorioAuditoria;
        _appSesion = appSesion;
        _notificador = notificador;

        // The handlers only raise flags, so reloads happen later, on the UI thread, when the tab
        // is activated. The warehouse catalog is the one exception.
        if (_notificador is not null)
        {
            // Stock and catalog changes affect movement listings, so only the inventory flag is
            // raised.
            _notificador.StockModificado     += () => { _requiereRecargaInventario   = true; };
            _notificador.CatalogoModificado  += () => { _requiereRecargaInventario   = true; };
            _notificador.SesionUsuarioCambiada += () => { _requiereRecargaSeguridad  = true; };
            // A warehouse catalog change marks inventory as stale and, once the first load has
            // completed, re-reads the warehouse list through the WPF dispatcher so that the bound
            // collection is modified on the UI thread.
            _notificador.SucursalesModificadas += () =>
            {
                _requiereRecargaInventario = true;
                // Before the first activation the list is loaded by OnActivarAsync anyway, so
                // nothing is dispatched here.
                if (_datosCargados)
                    _ = System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                    {
                        await CargarSucursalesAlmacenAsync();
                    });
            };
        }
    }

    /// <summary>Cambia el almacén activo y recarga el historial de movimientos del nuevo almacén.</summary>
    partial void OnSucursalSeleccionadaChanged(DtoSucursalAlmacen? value)
    {
        // Null selections, which occur when the list is empty, and changes made during the first
        // load do not trigger a reload.
        if (_datosCargados && value is not null)
        {
            _ = RecargarPorCambioSucursalAsync();
        }
    }

    /// <summary>
    /// Stale-data flags set by the change notifications and by warehouse switches. They are read by
    /// OnActivarAsync and CargarPestanaActivaAsync, and cleared only after a successful load of the
    /// matching tab.
    /// </summary>
    private bool _requiereRecargaInventario = false;
    private bool _requiereRecargaSeguridad  = false;

    /// <summary>
    /// Runs each time the view is shown. It refreshes permission-dependent bindings and may move to
    /// the tab the user can still see. On the first call it loads warehouses and then the active
    /// tab; on later calls it reloads only the active tab, and only when that tab's stale flag is
    /// set.
    /// </summary>
    public async Task OnActivarAsync()
    {
        // Propagar cambio de permisos o sucursal a todos los bindings de esta vista.
        // El setter de SucursalSeleccionada sólo emite PropertyChanged cuando el valor
        // realmente cambia, por lo que se notifican explícitamente los permisos y el selector.
        OnPropertyChanged(nameof(PuedeCambiarAlmacen));
        OnPropertyChanged(nameof(MostrarSelectorAlmacen));
        OnPropertyChanged(nameof(PuedeVerAuditoriaInventario));
        OnPropertyChanged(nameof(PuedeVerAuditoriaSeguridad));

        // Si el operador perdió permiso de inventario pero sigue mostrando su pestaña,
        // forzamos redirección a seguridad o inventario.
        if (PestanaActiva == "inventario" && !PuedeVerAuditoriaInventario && PuedeVerAuditoriaSeguridad)
        {
            // The tab switches only when the other tab is permitted. If neither tab is, the tab is
            // left as it is, and the load methods clear its data.
            PestanaActiva = "seguridad";
        }
        else if (PestanaActiva == "seguridad" && !PuedeVerAuditoriaSeguridad && PuedeVerAuditoriaInventario)
        {
            PestanaActiva = "inventario";
        }

        // Warehouses load first so that SucursalSeleccionada is set before the inventory query
        // reads it. _datosCargados is set last so that the selection assignment during this load
        // does not start a second reload.
        if (!_datosCargados)
        {
            await CargarSucursalesAlmacenAsync();
            await CargarPestanaActivaAsync();
            _datosCargados = true;
            return;
        }

        // Only the visible tab is reloaded; the other tab keeps its flag until it is shown.
        if (PestanaActiva == "inventario" && _requiereRecargaInventario)
            await CargarAuditoriaInventarioAsync();
        else if (PestanaActiva == "seguridad" && _requiereRecargaSeguridad)
            await CargarAuditoriaSeguridadAsync();
    }

    /// <summary>
    /// Checks permission before switching. A denied tab shows an error and leaves PestanaActiva
    /// unchanged. An unknown name is stored, but then nothing loads.
    /// </summary>
    [RelayCommand]
    public async Task CambiarPestanaAsync(string pestana)
    {
        if (pestana == "seguridad" && !PuedeVerAuditoriaSeguridad)
        {
            MostrarError("No tienes permiso para acceder a la bitácora de seguridad.");
            return;
        }
        if (pestana == "inventario" && !PuedeVerAuditoriaInventario)
        {
            MostrarError("No tienes permiso para acceder a los movimientos de inventario.");
            return;
        }

        // Setting PestanaActiva does not load anything by itself, so the explicit load call that
        // follows is required.
        PestanaActiva = pestana;
        await CargarPestanaActivaAsync();
    }

    /// <summary>
    /// Loads the active tab only when its cache is empty or marked stale. Because an empty result
    /// leaves the cache empty, a tab with no data refetches every time it is shown.
    /// </summary>
    private async Task CargarPestanaActivaAsync()
    {
        if (PestanaActiva == "inventario")
        {
            if (_todosLosMovimientosAuditoria.Count == 0 || _requiereRecargaInventario)
                await CargarAuditoriaInventarioAsync();
        }
        else if (PestanaActiva == "seguridad")
        {
            if (_todosLosEventosSeguridad.Count == 0 || _requiereRecargaSeguridad)
                await CargarAuditoriaSeguridadAsync();
        }
    }

    /// <summary>
    /// Replaces the warehouse list and chooses a selection in this order: the previous id, the
    /// session's global warehouse, the one flagged EsSucursalActual, then the first. With an empty
    /// list the selection becomes null, and the inventory query is sent with an empty warehouse id.
    /// </summary>
    [RelayCommand]
    public async Task CargarSucursalesAlmacenAsync()
    {
        try
        {
            var resultado = await _servicioInventario.ObtenerSucursalesAlmacenAsync();
            if (resultado.IsExito && resultado.Datos is not null)
            {
                // Captured by id because the refreshed list holds new DTOs, so the previous object
                // itself cannot be reselected.
                var seleccionPreviaId = SucursalSeleccionada?.SucursalId;

                // Runs only on a successful result with data. On failure, or when an exception is
                // swallowed below, the current list and selection remain as they were.
                SucursalesAlmacen.Clear();
                foreach (var sucursal in resultado.Datos)
                    SucursalesAlmacen.Add(sucursal);

                // Conservar la selección previa si sigue existiendo
                if (!string.IsNullOrWhiteSpace(seleccionPreviaId))
                    SucursalSeleccionada = SucursalesAlmacen.FirstOrDefault(s => s.SucursalId == seleccionPreviaId);

                // Fallback: sucursal activa de sesión → marcada como actual → primera
                if (SucursalSeleccionada == null)
                {
                    // If the session value is blank or does not match any loaded id, porSesion is
                    // null and the next fallback is tried.
                    var idGlobal = _appSesion?.SucursalGlobalActivaId;
                    var porSesion = !string.IsNullOrWhiteSpace(idGlobal)
                        ? SucursalesAlmacen.FirstOrDefault(s => s.SucursalId == idGlobal)
                        : null;

                    // This assignment goes through OnSucursalSeleccionadaChanged, so after the
                    // first activation it can trigger an inventory reload.
                    SucursalSeleccionada = porSesion
                                        ?? SucursalesAlmacen.FirstOrDefault(s => s.EsSucursalActual)
                                        ?? SucursalesAlmacen.FirstOrDefault();
                }

                // Notificar que el estado de visibilidad/disponibilidad del selector ha cambiado
                OnPropertyChanged(nameof(TieneMultiplesAlmacenes));
                OnPropertyChanged(nameof(PuedeCambiarAlmacen));
                OnPropertyChanged(nameof(MostrarSelectorAlmacen));
            }
        }
        catch { /* Silencioso: si falla, el selector conserva su estado actual */ }
    }

    /// <summary>
    /// Mirrors CargarAuditoriaInventarioAsync for the security log: it computes UTC bounds from the
    /// period, fetches with the action filter, counts cancellations and logins over the full set,
    /// then publishes the text-filtered rows.
    /// </summary>
    [RelayCommand]
    public async Task CargarAuditoriaSeguridadAsync()
    {
        // Without permission, the cache and the visible rows are cleared, so that earlier events
        // are not displayed.
        if (!PuedeVerAuditoriaSeguridad)
        {
            EventosSeguridad.Clear();
            _todosLosEventosSeguridad.Clear();
            return;
        }

        SeguridadEstaCargando = true;

        try
        {
            DateTime? fechaInicioUtc = null;
            DateTime? fechaFinUtc = null;

            var hoyLocal = DateTime.Today;
            switch (FiltroSeguridadRangoFecha?.ToLowerInvariant())
            {
                case "hoy":
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(hoyLocal, hoyLocal);
                    break;
                case "ayer":
                    var d = hoyLocal.AddDays(-1);
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(d, d);
                    break;
                case "semana":
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(hoyLocal.AddDays(-6), hoyLocal);
                    break;
                case "mes":
                    (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(new DateTime(hoyLocal.Year, hoyLocal.Month, 1), hoyLocal);
                    break;
                case "todo":
                case "todos":
                    fechaInicioUtc = null;
                    fechaFinUtc = null;
                    break;
                case "personalizado":
                default:
                    if (FechaInicioSeguridad.HasValue && FechaFinSeguridad.HasValue)
                        (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicioSeguridad.Value, FechaFinSeguridad.Value);
                    else if (FechaInicioSeguridad.HasValue)
                        (fechaInicioUtc, fechaFinUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FechaInicioSeguridad.Value, hoyLocal);
                    else
                    {
                        fechaInicioUtc = null;
                        fechaFinUtc = null;
                    }
                    break;
            }

            // No warehouse id is included, so the security log is not scoped to the selected
            // warehouse. Text search stays in memory, as with inventory.
            var filtro = new DtoFiltroAuditoriaSeguridad
            {
                FechaInicioUtc = fechaInicioUtc,
                FechaFinUtc    = fechaFinUtc,
                Accion         = FiltroSeguridadAccion,
                TextoBusqueda  = string.Empty,
                Limite         = 1000 // Ampliado a 1000 registros
            };

            // The repository returns the events directly, with no result wrapper or success flag.
            var resultado = await _repositorioAuditoria.ObtenerEventosSeguridadAsync(filtro);
            _todosLosEventosSeguridad = resultado.ToList();

            int totalCanc = 0;
            int totalSesiones = 0;

            // Counters use substring checks on Accion. An action containing both "cancelad" and
            // "login" would be counted in both totals.
            foreach (var ev in _todosLosEventosSeguridad)
            {
                // Matches both noun and participle forms, for example any action containing
                // "cancelacion" or "cancelado".
                if (ev.Accion.Contains("cancelacion", StringComparison.OrdinalIgnoreCase) || 
                    ev.Accion.Contains("cancelad", StringComparison.OrdinalIgnoreCase))
                {
                    totalCanc++;
                }
                
                if (ev.Accion.Contains("login", StringComparison.OrdinalIgnoreCase))
                {
                    totalSesiones++;
                }
            }

            // The current search text is reapplied, so a reload keeps the user's search.
            var filtradosIniciales = FiltrarSeguridadEnMemoria(_todosLosEventosSeguridad, FiltroSeguridadTexto);
            EventosSeguridad.ReemplazarTodo(filtradosIniciales);

            // SeguridadTotalEventos reflects the visible rows, while the cancellation and login
            // totals come from the whole fetch.
            SeguridadTotalEventos = EventosSeguridad.Count;
            SeguridadTotalCancelaciones = totalCanc;
            SeguridadTotalSesiones = totalSesiones;
            _requiereRecargaSeguridad = false;
        }
        catch (Exception ex)
        {
            MostrarError($"Error al consultar bitácora de seguridad: {ex.Message}");
        }
        finally
        {
            SeguridadEstaCargando = false;
        }
    }

    // ==========================================
    // Exportación a CSV
    // ==========================================

    [RelayCommand]
    public void ExportarAuditoriaCsv()
    {
        // Writes the currently visible inventory rows, after the text search, to a timestamped CSV
        // on the desktop. Permission, empty-list and I/O failures are reported through
        // MostrarError.
        try
        {
            if (!PuedeVerAuditoriaInventario)
            {
                MostrarError("No tienes permiso para exportar movimientos de inventario.");
                return;
            }

            // Checks the visible collection, so a search that hides every row also blocks the
            // export.
            if (MovimientosAuditoria.Count == 0)
            {
                MostrarError("No hay movimientos de auditoría para exportar.");
                return;
            }

            // Semicolon is the column separator, so each text field has its semicolons replaced
            // with commas before it is written.
            var sb = new StringBuilder();
            sb.AppendLine("Fecha y Hora;Tipo;Referencia;SKU;Código de Barras;Producto;Categoría;Proveedor;Movimiento;Unidad;Antes;Después;Costo Unitario;Total;Costo Merma;Usuario;Nota/Motivo");

            // Iterates the visible collection, so the file matches exactly what the search shows.
            foreach (var m in MovimientosAuditoria)
            {
                var fechaLocal = m.OcurridoEn.ToString("dd/MM/yyyy HH:mm:ss");
                // The readable TipoTexto is preferred, with the raw Tipo as fallback, and an empty
                // string when both are null.
                var tipo = (m.TipoTexto ?? m.Tipo ?? "").Replace(";", ",");
                var refVal = (m.ReferenciaId ?? "").Replace(";", ",");
                var sku = (m.Sku ?? "").Replace(";", ",");
                var barcode = (m.CodigoBarras ?? "").Replace(";", ",");
                var nom = (m.ProductoNombre ?? "").Replace(";", ",");
                var cat = (m.CategoriaNombre ?? "").Replace(";", ",");
                var prov = (m.ProveedorNombre ?? "").Replace(";", ",");
                var unidad = (m.UnidadMedida ?? "").Replace(";", ",");
                var nota = (m.Nota ?? "").Replace(";", ",");

                // Numbers use the N2 format of the current culture, for example 1234.5 becomes
                // "1,234.50" under an en-US culture. The header has 17 columns, in this same
                // order.
                sb.AppendLine($"{fechaLocal};{tipo};{refVal};{sku};{barcode};{nom};{cat};{prov};" +
                              $"{m.Cantidad:N2};{unidad};{m.CantidadAntes:N2};{m.CantidadDespues:N2};{m.CostoUnitario:N2};{m.ImporteTotal:N2};{m.ImportePerdidaEstimado:N2};" +
                              $"{m.UsuarioNombre};{nota}");
            }

            // Second-level timestamp in the name, so separate exports normally get distinct files;
            // an export in the same second would overwrite the earlier file.
            var filename = $"GalneRen_Auditoria_Inventario_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename);

            // Passing Encoding.UTF8 makes File.WriteAllText write a UTF-8 byte-order mark before
            // the text.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            MostrarExito($"Archivo exportado en el Escritorio:\n{Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            MostrarError($"Error al exportar CSV: {ex.Message}");
        }
    }

    [RelayCommand]
    public void ExportarSeguridadCsv()
    {
        try
        {
            // Same flow as the inventory export: the permission check, then the empty check on the
            // visible events, then a semicolon-separated write to the desktop.
            if (!PuedeVerAuditoriaSeguridad)
            {
                MostrarError("No tienes permiso para exportar la bitácora de seguridad.");
                return;
            }

            if (EventosSeguridad.Count == 0)
            {
                MostrarError("No hay eventos de seguridad para exportar.");
                return;
            }

            // Seven columns, written in the same order by the row builder below.
            var sb = new StringBuilder();
            sb.AppendLine("Fecha y Hora;Acción;Módulo;Usuario;Referencia;Detalle de Operación;Equipo");

            foreach (var s in EventosSeguridad)
            {
                var fechaLocal = s.OcurridoEn.ToString("dd/MM/yyyy HH:mm:ss");
                var accion = (s.AccionTexto ?? s.Accion).Replace(";", ",");
                var modulo = (s.ModuloTexto ?? "").Replace(";", ",");
                // Fills missing values with readable placeholders: "Sistema" for no user, "-" for
                // missing reference or detail, and empty for a missing machine address.
                var usuario = (s.UsuarioNombre ?? "Sistema").Replace(";", ",");
                var refVal = (s.ReferenciaAmigable ?? "-").Replace(";", ",");
                var detalle = (s.DetalleFormateado ?? "-").Replace(";", ",");
                var ip = (s.IpMaquina ?? "").Replace(";", ",");

                sb.AppendLine($"{fechaLocal};{accion};{modulo};{usuario};{refVal};{detalle};{ip}");
            }

            // Uses a distinct file prefix from the inventory export, with the same second-level
            // timestamp.
            var filename = $"GalneRen_Auditoria_Seguridad_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), filename);

            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
            MostrarExito($"Archivo exportado en el Escritorio:\n{Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            MostrarError($"Error al exportar CSV de seguridad: {ex.Message}");
        }
    }
}
