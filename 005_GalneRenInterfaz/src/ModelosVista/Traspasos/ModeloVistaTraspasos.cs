/*
 * Runs the inventory transfer screen between branches. It loads every transfer of the session's
 * business into a private list, marks which in-transit ones this branch may receive, and feeds a
 * filtered, grid-bound collection from that list by state and by a debounced multi-word text
 * search. The new-transfer dialog loads the active branches and requires at least two. It keeps
 * origin and destination distinct, loads the origin's stock, and builds lines that are checked
 * against that stock before dispatch. Receipt, cancellation and printing act on a chosen transfer
 * and then reload the list and the stock. Change notifications only mark data as stale, and the
 * reload happens on the next activation.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Traspasos;

public partial class ModeloVistaTraspasos : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Required service for listing, next folio, dispatch, detail, receipt, cancellation and print
    /// data; the other dependencies below are optional and may be null.
    /// </summary>
    private readonly IServicioTraspaso _servicioTraspaso;
    private readonly IServicioInventario _servicioInventario;
    /// <summary>
    /// When null, dispatch skips printing and ImprimirGuiaTraspasoAsync returns without doing
    /// anything.
    /// </summary>
    private readonly IServicioImpresion? _servicioImpresion;
    /// <summary>
    /// Without this repository the new-transfer dialog shows an error and does not open.
    /// </summary>
    private readonly IRepositorioNegocio? _repositorioNegocio;
    /// <summary>
    /// Its events only set the stale flag or move the origin selection; receipt also calls it to
    /// announce a stock change.
    /// </summary>
    private readonly IServicioNotificacionCambios? _notificador;
    /// <summary>
    /// When null, all three permission properties are false, so creating, receiving and cancelling
    /// are refused, and ids sent to the services fall back to empty strings.
    /// </summary>
    private readonly IAppSesion? _appSesion;

    /// <summary>
    /// Set after the first successful pass of OnActivarAsync so later activations skip reloading
    /// unless a stale flag is raised.
    /// </summary>
    private bool _datosCargados;
    /// <summary>
    /// Raised by the notifier's stock and branch events; OnActivarAsync reloads and clears it.
    /// </summary>
    private bool _banderaSuciaStock;

    // Banderas de conteos globales para las Cards de resumen
    [ObservableProperty] private int _conteoTraspasosEnTransito;
    /// <summary>
    /// Counts are taken over the full unfiltered list in CargarTraspasosAsync, so they do not
    /// change when filters change.
    /// </summary>
    [ObservableProperty] private int _conteoTotalTraspasos;
    [ObservableProperty] private int _conteoTraspasosCompletados;

    // Estado del traspaso seleccionado
    [ObservableProperty] private DtoTraspaso? _traspasoSeleccionado;
    /// <summary>
    /// Message shown inside the dialogs; each assignment is followed by a manual change notice for
    /// TieneTraspasoError because that computed property is not raised by the generated setter.
    /// </summary>
    [ObservableProperty] private string? _traspasoError;
    /// <summary>
    /// Replaced on every text change so only the latest search can publish its result.
    /// </summary>
    private CancellationTokenSource? _ctsBusquedaTraspaso;
    /// <summary>
    /// A third reason for OnActivarAsync to reload; it is cleared there together with the other
    /// flags.
    /// </summary>
    private bool _requiereRecarga;

    // Filtros
    private List<DtoTraspaso> _todosLosTraspasos = new();
    /// <summary>
    /// What the grid shows; ReemplazarTodo swaps its whole content with the output of
    /// FiltrarTraspasosMemoria over _todosLosTraspasos.
    /// </summary>
    public ColeccionObservableLotes<DtoTraspaso> TraspasosFiltrados { get; } = new();

    [ObservableProperty]
    private string _filtroTraspasoEstado = "todos";

    /// <summary>
    /// Every change restarts the debounced search in OnFiltroTraspasoTextoChanged instead of
    /// filtering at once.
    /// </summary>
    [ObservableProperty]
    private string _filtroTraspasoTexto = string.Empty;

    // Control de visibilidad de columnas del DataGrid
    [ObservableProperty] private bool _mostrarColumnaFolio = true;
    [ObservableProperty] private bool _mostrarColumnaEstado = true;
    [ObservableProperty] private bool _mostrarColumnaOrigen = true;
    [ObservableProperty] private bool _mostrarColumnaDestino = true;
    [ObservableProperty] private bool _mostrarColumnaTotalArticulos = true;
    [ObservableProperty] private bool _mostrarColumnaTotalLineas = true;
    [ObservableProperty] private bool _mostrarColumnaFechaEnvio = true;
    [ObservableProperty] private bool _mostrarColumnaUsuarioEnvio = true;
    [ObservableProperty] private bool _mostrarColumnaFechaRecepcion;
    [ObservableProperty] private bool _mostrarColumnaUsuarioRecepcion;
    [ObservableProperty] private bool _mostrarColumnaValorTotal;
    [ObservableProperty] private bool _mostrarColumnaNotasEnvio;
    [ObservableProperty] private bool _mostrarColumnaNotasRecepcion;
    [ObservableProperty] private bool _mostrarColumnaAcciones = true;

    /// <summary>
    /// Derived from TraspasoError, so it needs the explicit notices raised next to each assignment
    /// of that field.
    /// </summary>
    public bool TieneTraspasoError => !string.IsNullOrWhiteSpace(TraspasoError);

    /// <summary>
    /// Restores the same visibility as the field initializers above: identity, route, totals,
    /// sending data and actions shown; reception data, value and notes hidden.
    /// </summary>
    [RelayCommand]
    public void RestablecerColumnasDefault()
    {
        MostrarColumnaFolio = true;
        MostrarColumnaEstado = true;
        MostrarColumnaOrigen = true;
        MostrarColumnaDestino = true;
        MostrarColumnaTotalArticulos = true;
        MostrarColumnaTotalLineas = true;
        MostrarColumnaFechaEnvio = true;
        MostrarColumnaUsuarioEnvio = true;
        MostrarColumnaFechaRecepcion = false;
        MostrarColumnaUsuarioRecepcion = false;
        MostrarColumnaValorTotal = false;
        MostrarColumnaNotasEnvio = false;
        MostrarColumnaNotasRecepcion = false;
        MostrarColumnaAcciones = true;
    }

    /// <summary>
    /// Counts the filtered rows, so it follows the active filters, unlike ConteoTotalTraspasos.
    /// </summary>
    public int TotalTraspasosRegistrados => TraspasosFiltrados.Count;

    // Diálogo de Nuevo Traspaso
    [ObservableProperty] private bool _mostrarModalNuevoTraspaso;
    /// <summary>
    /// Fallback folio shown until the service supplies one; it is also restored whenever the
    /// service fails or returns a blank value.
    /// </summary>
    [ObservableProperty] private string _folioPrevisto = "TRP-S01-000001";

    /// <summary>
    /// Active branches loaded when the dialog opens; the destination list is rebuilt from it each
    /// time the origin changes.
    /// </summary>
    private List<Sucursal> _todasLasSucursales = new();
    public ObservableCollection<Sucursal> SucursalesOrigenDisponibles { get; } = new();
    public ObservableCollection<Sucursal> SucursalesDestinoDisponibles { get; } = new();

    /// <summary>
    /// Setting the origin fires OnSucursalOrigenSeleccionadaChanged, which rebuilds destinations
    /// and starts loading stock and the next folio for that branch.
    /// </summary>
    [ObservableProperty] private Sucursal? _sucursalOrigenSeleccionada;
    [ObservableProperty] private Sucursal? _sucursalDestinoSeleccionada;
    [ObservableProperty] private string _notaNuevoTraspaso = string.Empty;

    // Productos disponibles de la sucursal origen con su stock actual
    public ColeccionObservableLotes<DtoStockProducto> ProductosDisponibles { get; } = new();

    // Partidas a traspasar en la lista actual
    public ObservableCollection<DtoPartidaTraspasoItem> PartidasNuevoTraspaso { get; } = new();

    /// <summary>
    /// Changing the product resets both quantities to 1 and may turn off packaging mode, see
    /// OnProductoParaAgregarTraspasoChanged.
    /// </summary>
    [ObservableProperty] private DtoStockProducto? _productoParaAgregarTraspaso;
    [ObservableProperty] private decimal _cantidadParaAgregarTraspaso = 1m;

    // Soporte de empaques en origen (cajas, fardos, costales)
    [ObservableProperty] private bool _traspasarPorEmpaque;
    /// <summary>
    /// Only counts when TraspasarPorEmpaque is on and the product has multiple packaging; otherwise
    /// CantidadParaAgregarTraspaso is used.
    /// </summary>
    [ObservableProperty] private decimal _cantidadEmpaquesParaAgregar = 1m;

    /// <summary>
    /// False when no product is chosen, which also turns the packaging branch of
    /// CantidadTotalCalculada off.
    /// </summary>
    public bool ProductoTieneEmpaqueMultiple => ProductoParaAgregarTraspaso?.TieneEmpaqueMultiple ?? false;

    /// <summary>
    /// With EmpaqueCompra null the label uses "Caja"; for 24 units per pack it reads like "Empaque
    /// (Caja de 24 pz)", where the unit text is the product's own.
    /// </summary>
    public string EtiquetaEmpaque => ProductoTieneEmpaqueMultiple
        ? $"Empaque ({ProductoParaAgregarTraspaso!.EmpaqueCompra ?? "Caja"} de {ProductoParaAgregarTraspaso.CantidadPorEmpaque:N0} {ProductoParaAgregarTraspaso.UnidadMedida})"
        : "Por Empaque";

    /// <summary>
    /// Units the current inputs would add: in packaging mode 3 packs of 12 give 36, otherwise the
    /// loose quantity is used as is. Its change notices are raised by the partial handlers further
    /// down.
    /// </summary>
    public decimal CantidadTotalCalculada => TraspasarPorEmpaque && ProductoTieneEmpaqueMultiple
        ? CantidadEmpaquesParaAgregar * (ProductoParaAgregarTraspaso?.CantidadPorEmpaque ?? 1m)
        : CantidadParaAgregarTraspaso;

    // Diálogo de Detalle de Traspaso
    [ObservableProperty] private bool _mostrarModalDetalleTraspaso;
    /// <summary>
    /// Flags that open the dialogs; receipt and cancellation close the detail dialog as well when
    /// they succeed.
    /// </summary>
    [ObservableProperty] private bool _mostrarModalConfirmarRecepcion;
    [ObservableProperty] private bool _mostrarModalCancelarTraspaso;
    [ObservableProperty] private string _notaRecepcionTraspaso = string.Empty;
    [ObservableProperty] private string _motivoCancelacionTraspaso = string.Empty;

    /// <summary>
    /// Only the transfer and inventory services are required; each optional dependency switches off
    /// the feature that uses it.
    /// </summary>
    public ModeloVistaTraspasos(
        IServicioTraspaso servicioTraspaso,
        IServicioInventario servicioInventario,
        IServicioImpresion? servicioImpresion = null,
        IRepositorioNegocio? repositorioNegocio = null,
        IServicioNotificacionCambios? notificador = null,
        IAppSesion? appSesion = null)
    {
        _servicioTraspaso = servicioTraspaso;
        _servicioInventario = servicioInventario;
        _servicioImpresion = servicioImpresion;
        _repositorioNegocio = repositorioNegocio;
        _notificador = notificador;
        _appSesion = appSesion;
        // Titles shown by the base view model's header.
        TituloModulo = "Traspasos de Inventario";
        SubtituloModulo = "Control y trazabilidad de mercancía enviada y recibida entre sucursales de tu negocio";

        // Subscriptions are only made when a notifier is given; without one, data is reloaded only
        // on first activation or after an action of this screen.
        if (_notificador != null)
        {
            // Stock and branch changes do not reload here; they mark data stale so the next
            // OnActivarAsync refreshes it.
            _notificador.StockModificado += () => _banderaSuciaStock = true;
            _notificador.SucursalesModificadas += () => _banderaSuciaStock = true;
            // When the global branch changes, the dialog's origin follows it, but only once the
            // origin list has been filled by opening the dialog and only if that branch is in it
            // and not already selected.
            _notificador.SucursalGlobalCambiada += (id) =>
            {
                if (SucursalesOrigenDisponibles.Count > 0)
                {
                    var match = SucursalesOrigenDisponibles.FirstOrDefault(s => string.Equals(s.SucursalId, id, StringComparison.OrdinalIgnoreCase));
                    if (match != null && SucursalOrigenSeleccionada?.SucursalId != match.SucursalId)
                    {
                        // The assignment runs through the application dispatcher, so the origin
                        // change and the handlers it fires run on the UI thread; with no current
                        // application nothing happens.
                        System.Windows.Application.Current?.Dispatcher?.InvokeAsync(() =>
                        {
                            SucursalOrigenSeleccionada = match;
                        });
                    }
                }
            };
        }
    }

    /// <summary>
    /// Called when the screen becomes visible; reloads only on the first visit or when a stale flag
    /// is set.
    /// </summary>
    public async Task OnActivarAsync()
    {
        if (!_datosCargados || _banderaSuciaStock || _requiereRecarga)
        {
            // Transfers load first, then stock for the dialog's origin, falling back inside
            // CargarProductosStockAsync to the session branch when no origin is chosen yet.
            await CargarTraspasosAsync();
            await CargarProductosStockAsync(SucursalOrigenSeleccionada?.SucursalId);
            // Both loaders catch their own exceptions, so the flags are cleared even when a load
            // only showed an error.
            _datosCargados = true;
            _banderaSuciaStock = false;
            _requiereRecarga = false;
        }
    }

    /// <summary>
    /// Waits 120 ms only when there is text, so clearing the search filters at once; a newer
    /// keystroke cancels the wait, and the resulting OperationCanceledException is swallowed below.
    /// </summary>
    private async Task EjecutarFiltroTraspasosDebouncedAsync(CancellationToken cancellationToken)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(FiltroTraspasoTexto))
            {
                await Task.Delay(120, cancellationToken);
            }

            // Checked again after the delay so a cancelled run never starts filtering.
            if (cancellationToken.IsCancellationRequested) return;

            // Filtering runs on the thread pool over the list reference taken now; a reload
            // assigns a new list rather than editing this one.
            var filtrados = await Task.Run(() => FiltrarTraspasosMemoria(_todosLosTraspasos, FiltroTraspasoTexto, FiltroTraspasoEstado), cancellationToken);

            // A keystroke that arrived during filtering makes this result stale, so it is dropped
            // before reaching the grid.
            if (cancellationToken.IsCancellationRequested) return;

            // The continuation resumes on the captured context, so the bound collection is
            // replaced where the keystroke handler started.
            TraspasosFiltrados.ReemplazarTodo(filtrados);
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Rebuilds destinations as the active branches whose id differs from the origin, ignoring
    /// case; with A, B and C and origin B the list becomes A and C.
    /// </summary>
    private void ActualizarSucursalesDestinoDisponibles()
    {
        var origenId = SucursalOrigenSeleccionada?.SucursalId;
        SucursalesDestinoDisponibles.Clear();

        var destinosValidos = _todasLasSucursales
            .Where(s => s.Activo && !string.Equals(s.SucursalId, origenId, StringComparison.OrdinalIgnoreCase));
        foreach (var s in destinosValidos)
        {
            SucursalesDestinoDisponibles.Add(s);
        }

        // Si el destino sigue siendo el mismo que el origen, o está vacío, forzar el primero disponible
        if (SucursalDestinoSeleccionada == null || string.Equals(SucursalDestinoSeleccionada.SucursalId, origenId, StringComparison.OrdinalIgnoreCase))
        {
            // A destination that is empty or equal to the new origin moves to the first valid one,
            // for example from B to A; if no other branch exists it becomes null.
            SucursalDestinoSeleccionada = SucursalesDestinoDisponibles.FirstOrDefault();
        }
    }

    /// <summary>
    /// Synchronous version used for state changes and after a reload, reading the current text and
    /// state filters.
    /// </summary>
    private void AplicarFiltrosTraspasos()
    {
        var filtrados = FiltrarTraspasosMemoria(_todosLosTraspasos, FiltroTraspasoTexto, FiltroTraspasoEstado);
        TraspasosFiltrados.ReemplazarTodo(filtrados);
    }

    partial void OnFiltroTraspasoEstadoChanged(string value) => AplicarFiltrosTraspasos();

    /// <summary>
    /// Each text change cancels and disposes the previous token source and starts a new debounced
    /// run that is not awaited.
    /// </summary>
    partial void OnFiltroTraspasoTextoChanged(string value)
    {
        // Cancelar cualquier tarea debounced pendiente del filtro anterior
        _ctsBusquedaTraspaso?.Cancel();
        _ctsBusquedaTraspaso?.Dispose();
        _ctsBusquedaTraspaso = new CancellationTokenSource();
        var token = _ctsBusquedaTraspaso.Token;

        _ = EjecutarFiltroTraspasosDebouncedAsync(token);
    }

    /// <summary>
    /// A null origin is ignored, leaving destinations, stock and folio as they were.
    /// </summary>
    partial void OnSucursalOrigenSeleccionadaChanged(Sucursal? value)
    {
        if (value == null) return;

        // Al cambiar origen, actualizar destinos válidos y refrescar la lista de productos y su folio previsto
        ActualizarSucursalesDestinoDisponibles();
        // Neither load is awaited; when AbrirNuevoTraspasoAsync sets the origin these run
        // alongside the awaited loads it performs afterwards.
        _ = CargarProductosStockAsync(value.SucursalId);
        _ = ActualizarFolioPrevistoAsync(value.SucursalId);
    }

    [RelayCommand]
    public void FiltrarTraspasosPorEstado(string estado)
    {
        // A null argument from the view falls back to showing every state.
        FiltroTraspasoEstado = estado ?? "todos";
    }

    /// <summary>
    /// Reloads every transfer of the session's business; an empty business id is sent when there is
    /// no session.
    /// </summary>
    [RelayCommand]
    public async Task CargarTraspasosAsync()
    {
        // EstaCargando stays true for the whole call and is reset in finally, even on failure.
        EstaCargando = true;

        try
        {
            var resultado = await _servicioTraspaso.ListarTraspasosAsync(new DtoFiltroTraspasos
            {
                NegocioId = _appSesion?.NegocioId ?? string.Empty
            });

            if (resultado.IsExito && resultado.Datos != null)
            {
                // The receipt rule uses the session's SucursalId as the local branch.
                var sucursalGlobalActual = _appSesion?.SucursalId;
                _todosLosTraspasos = resultado.Datos.ToList();

                foreach (var t in _todosLosTraspasos)
                {
                    // Receivable means in transit, not sent from this branch, and addressed to it.
                    // With branch S2, a transfer S1→S2 qualifies, while S2→S3 and S1→S3 do not;
                    // with no branch in session the destination test is skipped.
                    t.PuedeRecibirseEnEstaSucursal =
                        t.EsEnTransito &&
                        !string.Equals(t.SucursalOrigenId, sucursalGlobalActual, StringComparison.OrdinalIgnoreCase) &&
                        (string.IsNullOrWhiteSpace(sucursalGlobalActual) ||
                         string.Equals(t.SucursalDestinoId, sucursalGlobalActual, StringComparison.OrdinalIgnoreCase));
                }

                // Calcular conteos globales totales
                ConteoTotalTraspasos = _todosLosTraspasos.Count;
                ConteoTraspasosEnTransito = _todosLosTraspasos.Count(t => t.Estado == EstadoTraspaso.EnTransito);
                ConteoTraspasosCompletados = _todosLosTraspasos.Count(t => t.Estado == EstadoTraspaso.Completado);

                // Reapplies the current filters to the new list so the grid keeps the user's
                // search.
                AplicarFiltrosTraspasos();
            }
            else
            {
                // On a failed result the previous list and counts stay as they were.
                MostrarError(resultado.Mensaje ?? "No se pudieron obtener los traspasos.");
            }
        }
        catch (Exception ex)
        {
            MostrarError($"Error al consultar traspasos: {ex.Message}");
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Pure, static filter shared by the synchronous and background paths: state first, then text,
    /// both over the same source sequence.
    /// </summary>
    private static List<DtoTraspaso> FiltrarTraspasosMemoria(IEnumerable<DtoTraspaso> origen, string? busqueda, string? filtroEstado)
    {
        var resultado = origen;

        // Filtro por Estado
        if (!string.Equals(filtroEstado, "todos", StringComparison.OrdinalIgnoreCase))
        {
            // Case-insensitive parse, so "entransito" also matches EstadoTraspaso.EnTransito; an
            // unknown name leaves the state unfiltered.
            if (Enum.TryParse<EstadoTraspaso>(filtroEstado, true, out var est))
            {
                resultado = resultado.Where(t => t.Estado == est);
            }
        }

        // Filtro por Búsqueda (Folio, Origen, Destino, Usuario)
        if (!string.IsNullOrWhiteSpace(busqueda))
        {
            // The term and every searched field go through the same normalizer and lowercasing, so
            // both sides compare in the same form.
            var termino = NormalizadorTextoGalneRen.NormalizarParaBusqueda(busqueda.Trim()).ToLowerInvariant();
            // The search is split into words on spaces; blank runs are dropped.
            var tokens = termino.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            if (tokens.Length > 0)
            {
                resultado = resultado.Where(t =>
                {
                    var folioNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(t.Folio ?? string.Empty).ToLowerInvariant();
                    var origNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(t.SucursalOrigenNombre ?? string.Empty).ToLowerInvariant();
                    var destNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(t.SucursalDestinoNombre ?? string.Empty).ToLowerInvariant();
                    var usuNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(t.UsuarioEnvioNombre ?? string.Empty).ToLowerInvariant();
                    var notaNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(t.NotaEnvio ?? string.Empty).ToLowerInvariant();

                    // Every word must appear in at least one of folio, origin name, destination
                    // name, sender name or sending note. "centro 0012" matches a transfer whose
                    // origin contains "centro" and whose folio contains "0012".
                    return tokens.All(tok =>
                        folioNorm.Contains(tok, StringComparison.Ordinal) ||
                        origNorm.Contains(tok, StringComparison.Ordinal) ||
                        destNorm.Contains(tok, StringComparison.Ordinal) ||
                        usuNorm.Contains(tok, StringComparison.Ordinal) ||
                        notaNorm.Contains(tok, StringComparison.Ordinal));
                });
            }
        }

        // ToList runs the deferred filters here, which inside Task.Run keeps that work off the
        // caller's thread.
        return resultado.ToList();
    }

    /// <summary>
    /// Lists stock for the given branch, else the chosen origin, else the session branch, and keeps
    /// only active products.
    /// </summary>
    public async Task CargarProductosStockAsync(string? sucursalId = null)
    {
        try
        {
            var destinoId = sucursalId ?? SucursalOrigenSeleccionada?.SucursalId ?? _appSesion?.SucursalId;

            var stockRes = await _servicioInventario.ListarStockAsync(sucursalId: destinoId);

            // A failed result leaves the previous product list and shows no message; only
            // exceptions are reported.
            if (stockRes.IsExito && stockRes.Datos != null)
            {
                // Filtrar solo productos activos (filtro estricto de producto)
                var listadoFiltrado = stockRes.Datos
                    .Where(p => p.Activo)
                    .ToList();

                ProductosDisponibles.ReemplazarTodo(listadoFiltrado);
            }
        }
        catch (Exception ex)
        {
            MostrarError($"Error al cargar existencias de productos: {ex.Message}");
        }
    }

    // ==========================================================
    // GESTIÓN DE PERMISOS POR ROL
    // ==========================================================
    public bool PuedeCrearTraspaso => _appSesion != null && _appSesion.EstaAutenticado && _appSesion.TienePermiso("traspasos.crear");
    /// <summary>
    /// Each permission is false without a session or when it is not authenticated, so these also
    /// guard against a missing session.
    /// </summary>
    public bool PuedeRecibirTraspaso => _appSesion != null && _appSesion.EstaAutenticado && _appSesion.TienePermiso("traspasos.recibir");
    public bool PuedeCancelarTraspaso => _appSesion != null && _appSesion.EstaAutenticado && _appSesion.TienePermiso("traspasos.cancelar");

    // ==========================================================
    // LÓGICA DE CREACIÓN DE NUEVO TRASPASO
    // ==========================================================

    [RelayCommand]
    public async Task AbrirNuevoTraspasoAsync()
    {
        // Validar permiso para crear traspasos
        if (!PuedeCrearTraspaso)
        {
            // The permission is checked before any form state is touched, so a refused user leaves
            // the previous dialog data intact.
            MostrarError("[AVISO] No cuentas con permiso para crear traspasos entre sucursales.");
            return;
        }

        // Every input of the dialog is reset before loading; lines left by a closed or dispatched
        // transfer are cleared only here.
        TraspasoError = null;
        OnPropertyChanged(nameof(TieneTraspasoError));
        PartidasNuevoTraspaso.Clear();
        NotaNuevoTraspaso = string.Empty;
        ProductoParaAgregarTraspaso = null;
        CantidadParaAgregarTraspaso = 1m;
        CantidadEmpaquesParaAgregar = 1m;
        TraspasarPorEmpaque = false;
        FolioPrevisto = "TRP-S01-000001";

        // Carga dinámica de la lista de sucursales desde el repositorio
        if (_repositorioNegocio != null)
        {
            try
            {
                // A blank business id becomes null for the repository query.
                var negocioId = string.IsNullOrWhiteSpace(_appSesion?.NegocioId) ? null : _appSesion.NegocioId;
                List<Sucursal> filtradas;

                var sucursalesDb = await _repositorioNegocio.ListarSucursalesAsync(negocioId);
                filtradas = sucursalesDb.Where(s => s.Activo).ToList();

                // Fallback seguro si no se encontraron sucursales bajo el NegocioId activo
                if (filtradas.Count == 0)
                {
                    // When the business query yields no active branch, a second query with a null
                    // id is tried and its active branches are used.
                    var todasDb = await _repositorioNegocio.ListarSucursalesAsync(null);
                    filtradas = todasDb.Where(s => s.Activo).ToList();
                }

                _todasLasSucursales = filtradas;

                // Validar mínimo de 2 sucursales registradas para realizar traspasos
                if (_todasLasSucursales.Count <= 1)
                {
                    // With zero or one active branch the dialog stays closed and an informational
                    // notice names the single branch, or a default name when there is none.
                    var nombreUnica = _todasLasSucursales.FirstOrDefault()?.Nombre ?? "Sucursal Principal";
                    ModalConfirmacionGalneRen.Preguntar(
                        "Se Requieren al Menos 2 Sucursales",
                        $"Tu negocio actualmente cuenta con una sola sucursal activa: \"{nombreUnica}\".\n\n" +
                        "Los traspasos de mercancía se realizan entre dos tiendas diferentes. Para poder utilizar este módulo, necesitas tener registradas al menos dos sucursales (una de origen y otra de destino).\n\n" +
                        "Puedes dar de alta una nueva sucursal en el menú:\nOrganización > Sucursales.",
                        esDestructivo: false,
                        textoConfirmar: "Entendido",
                        textoCancelar: string.Empty,
                        iconoPersonalizado: SymbolRegular.Info24);
                    return;
                }

                // Poblar las ObservableCollections
                SucursalesOrigenDisponibles.Clear();
                // Origins are every active branch; destinations are derived from the chosen
                // origin.
                foreach (var s in _todasLasSucursales)
                {
                    SucursalesOrigenDisponibles.Add(s);
                }

                // Preselección cruzada: Origen = sucursal de la sesión global, Destino = la primera válida
                var sucursalGlobalActual = !string.IsNullOrWhiteSpace(_appSesion?.SucursalGlobalActivaId) ? _appSesion.SucursalGlobalActivaId : _appSesion?.SucursalId;
                // Origin preference is SucursalGlobalActivaId when not blank, else SucursalId,
                // matched without case; with no match the first branch is used.
                SucursalOrigenSeleccionada = _todasLasSucursales.FirstOrDefault(s => string.Equals(s.SucursalId, sucursalGlobalActual, StringComparison.OrdinalIgnoreCase))
                    ?? _todasLasSucursales.FirstOrDefault();

                // Called explicitly, since assigning the same origin as before raises no change
                // handler.
                ActualizarSucursalesDestinoDisponibles();

                // The destination is always reset to the first valid one, so a destination kept
                // from a previous opening does not survive.
                SucursalDestinoSeleccionada = SucursalesDestinoDisponibles.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Any repository failure stops here without opening the dialog.
                MostrarError($"Error al consultar sucursales: {ex.Message}");
                return;
            }
        }
        else
        {
            MostrarError("No se encuentra disponible el repositorio de sucursales.");
            return;
        }

        // Folio and stock are awaited before the dialog is shown, so it opens filled in.
        await ActualizarFolioPrevistoAsync(SucursalOrigenSeleccionada?.SucursalId);
        await CargarProductosStockAsync(SucursalOrigenSeleccionada?.SucursalId);

        MostrarModalNuevoTraspaso = true;
    }

    /// <summary>
    /// Asks the service for the next folio of the origin; a failed or blank result, or an
    /// exception, yields the fallback folio.
    /// </summary>
    public async Task ActualizarFolioPrevistoAsync(string? sucursalOrigenId = null)
    {
        try
        {
            var res = await _servicioTraspaso.ObtenerSiguienteFolioPrevistoAsync(sucursalOrigenId);
            FolioPrevisto = res.IsExito && !string.IsNullOrWhiteSpace(res.Datos)
                ? res.Datos
                : "TRP-S01-000001";
        }
        catch
        {
            FolioPrevisto = "TRP-S01-000001";
        }
    }

    [RelayCommand]
    public void CerrarNuevoTraspaso()
    {
        // Confirmation is asked only when lines exist; an empty dialog closes directly. The lines
        // themselves are kept until the next opening.
        if (PartidasNuevoTraspaso.Count > 0)
        {
            if (!ModalConfirmacionGalneRen.Preguntar(
                "Descartar Traspaso",
                "Tienes productos agregados en la lista de envío.\n\n¿Estás seguro de que deseas salir y descartar este traspaso?",
                esDestructivo: true,
                textoConfirmar: "Descartar",
                textoCancelar: "Continuar Editando",
                iconoPersonalizado: SymbolRegular.Dismiss24))
            {
                return;
            }
        }

        MostrarModalNuevoTraspaso = false;
        TraspasoError = null;
        OnPropertyChanged(nameof(TieneTraspasoError));
    }

    /// <summary>
    /// Raises notices for the properties derived from the product, then resets the inputs.
    /// </summary>
    partial void OnProductoParaAgregarTraspasoChanged(DtoStockProducto? value)
    {
        OnPropertyChanged(nameof(ProductoTieneEmpaqueMultiple));
        OnPropertyChanged(nameof(EtiquetaEmpaque));

        // Resetear estado de empaques al cambiar de producto
        if (value?.TieneEmpaqueMultiple != true)
        {
            // Packaging mode stays on when the new product also has multiple packaging and is
            // turned off for any other product or for null.
            TraspasarPorEmpaque = false;
        }
        CantidadEmpaquesParaAgregar = 1m;
        CantidadParaAgregarTraspaso = 1m;
        // Raised explicitly because setting quantities that are already 1 fires no change handler.
        OnPropertyChanged(nameof(CantidadTotalCalculada));
    }

    /// <summary>
    /// These three handlers keep CantidadTotalCalculada current when any of its inputs change.
    /// </summary>
    partial void OnCantidadParaAgregarTraspasoChanged(decimal value) => OnPropertyChanged(nameof(CantidadTotalCalculada));
    partial void OnTraspasarPorEmpaqueChanged(bool value) => OnPropertyChanged(nameof(CantidadTotalCalculada));

    partial void OnCantidadEmpaquesParaAgregarChanged(decimal value) => OnPropertyChanged(nameof(CantidadTotalCalculada));

    [RelayCommand]
    public void AgregarProductoATraspaso()
    {
        if (ProductoParaAgregarTraspaso == null)
        {
            TraspasoError = "Debe seleccionar un producto del catálogo para agregar.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        // Same rule as CantidadTotalCalculada: 2 packs with 24 per pack give 48, otherwise the
        // loose quantity is taken.
        bool esEmpaque = TraspasarPorEmpaque && ProductoTieneEmpaqueMultiple;
        // EmpaqueCompra null falls back to "Caja" for the line's text.
        string nombreEmp = ProductoParaAgregarTraspaso!.EmpaqueCompra ?? "Caja";
        decimal factor = ProductoParaAgregarTraspaso.CantidadPorEmpaque;
        decimal numEmpaques = CantidadEmpaquesParaAgregar;
        decimal cantTotal = esEmpaque ? numEmpaques * factor : CantidadParaAgregarTraspaso;

        // Zero or negative amounts are rejected before any stock check.
        if (cantTotal <= 0)
        {
            TraspasoError = "La cantidad a traspasar debe ser mayor a cero.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        // Stock comes from the product list loaded for the origin; it is not read again here.
        var stockDisponible = ProductoParaAgregarTraspaso.StockActual;

        // Lines are merged by product id, so a product appears at most once in the list.
        var existente = PartidasNuevoTraspaso.FirstOrDefault(p => p.ProductoId == ProductoParaAgregarTraspaso.ProductoId);
        if (existente != null)
        {
            // The combined amount is checked: 30 already listed plus 48 against a stock of 70
            // gives 78 and is rejected, leaving the line unchanged.
            var suma = existente.Cantidad + cantTotal;
            if (suma > stockDisponible)
            {
                TraspasoError = $"Stock insuficiente en almacén de origen. Disponible: {stockDisponible:N2} {existente.UnidadMedida}.";
                OnPropertyChanged(nameof(TieneTraspasoError));
                return;
            }
            existente.Cantidad = suma;

            // In packaging mode packs accumulate and the note is rewritten: 2 packs plus 1 of 24
            // gives 3 packs over 72 units. A loose addition raises only the quantity and leaves
            // packs and note as they were.
            if (esEmpaque)
            {
                existente.EsPorEmpaque = true;
                existente.NombreEmpaque = nombreEmp;
                existente.CantidadPorEmpaque = factor;
                existente.CantidadEmpaques += numEmpaques;
                existente.Notas = $"{existente.CantidadEmpaques:N0} {nombreEmp} ({suma:N2} {existente.UnidadMedida})";
            }
        }
        else
        {
            // A new line is checked against stock on its own.
            if (cantTotal > stockDisponible)
            {
                TraspasoError = $"Stock insuficiente en almacén de origen. Disponible: {stockDisponible:N2} {ProductoParaAgregarTraspaso.UnidadMedida}.";
                OnPropertyChanged(nameof(TieneTraspasoError));
                return;
            }

            // The line keeps the stock snapshot so dispatch can warn about products it would
            // exhaust; loose lines carry no packs and no note.
            PartidasNuevoTraspaso.Add(new DtoPartidaTraspasoItem
            {
                ProductoId = ProductoParaAgregarTraspaso.ProductoId,
                ProductoNombre = ProductoParaAgregarTraspaso.Nombre,
                CodigoBarras = ProductoParaAgregarTraspaso.CodigoBarras,
                Sku = ProductoParaAgregarTraspaso.Sku,
                UnidadMedida = ProductoParaAgregarTraspaso.UnidadMedida,
                StockDisponible = stockDisponible,
                Cantidad = cantTotal,
                EsPorEmpaque = esEmpaque,
                NombreEmpaque = nombreEmp,
                CantidadPorEmpaque = factor,
                CantidadEmpaques = esEmpaque ? numEmpaques : 0m,
                Notas = esEmpaque
                    ? $"{numEmpaques:N0} {nombreEmp} ({cantTotal:N2} {ProductoParaAgregarTraspaso.UnidadMedida})"
                    : null
            });
        }

        // The error and inputs are cleared only after a line was added or merged; failures above
        // return with the inputs kept.
        TraspasoError = null;
        OnPropertyChanged(nameof(TieneTraspasoError));
        
        // Resetear buscador y cantidad a 1
        ProductoParaAgregarTraspaso = null;
        // Clearing the product just above already ran its change handler; these assignments also
        // switch packaging mode off.
        CantidadParaAgregarTraspaso = 1m;
        CantidadEmpaquesParaAgregar = 1m;
        TraspasarPorEmpaque = false;
    }

    [RelayCommand]
    public void RemoverPartidaTraspaso(DtoPartidaTraspasoItem? item)
    {
        // A null item from the view is ignored, and removal happens only after the user confirms.
        if (item != null)
        {
            if (ModalConfirmacionGalneRen.Preguntar(
                "Quitar Producto",
                $"¿Deseas quitar '{item.ProductoNombre}' ({item.Cantidad:N2} {item.UnidadMedida}) de la lista de envío?",
                esDestructivo: true,
                textoConfirmar: "Quitar",
                textoCancelar: "Conservar",
                iconoPersonalizado: SymbolRegular.Delete24))
            {
                PartidasNuevoTraspaso.Remove(item);
            }
        }
    }

    [RelayCommand]
    public async Task DespacharTraspasoAsync()
    {
        // 1. Validaciones de formulario
        if (SucursalOrigenSeleccionada == null)
        {
            // Validations run in order and the first failure sets the dialog's message and returns
            // without contacting the service.
            TraspasoError = "Debe seleccionar la sucursal de origen del envío.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        if (SucursalDestinoSeleccionada == null)
        {
            TraspasoError = "Debe seleccionar la sucursal de destino del envío.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        // Ids are compared without case, matching how destinations are filtered against the
        // origin.
        if (string.Equals(SucursalOrigenSeleccionada.SucursalId, SucursalDestinoSeleccionada.SucursalId, StringComparison.OrdinalIgnoreCase))
        {
            TraspasoError = "La sucursal de origen y destino deben ser diferentes.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        if (PartidasNuevoTraspaso.Count == 0)
        {
            TraspasoError = "Debe agregar al menos un producto para generar el traspaso.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        // Quantities are checked again because lines can be edited in the list after they were
        // added.
        foreach (var p in PartidasNuevoTraspaso)
        {
            if (p.Cantidad <= 0)
            {
                TraspasoError = $"La cantidad para el producto '{p.ProductoNombre}' debe ser mayor a cero.";
                OnPropertyChanged(nameof(TieneTraspasoError));
                return;
            }
        }

        // Mostrar modal de confirmación de despacho (bloqueante de seguridad operativa)
        var totalUnidadesCalc = PartidasNuevoTraspaso.Sum(p => p.Cantidad);
        // The total sums every line's quantity whatever its unit of measure.
        var listaPartidas = PartidasNuevoTraspaso.ToList();
        // A line exhausts the origin when its stock snapshot minus the amount sent is zero or
        // less: stock 48 sending 48 is listed.
        var partidasAgotadas = listaPartidas.Where(p => (p.StockDisponible - p.Cantidad) <= 0m).ToList();

        // Construir el mensaje preventivo con advertencias de agotamiento total
        string mensajeExtra = string.Empty;
        if (partidasAgotadas.Count > 0)
        {
            // Up to three names are shown and the rest counted: with five exhausted products the
            // text names three and adds " y 2 producto(s) más".
            var nombresAgotados = string.Join(", ", partidasAgotadas.Take(3).Select(p => $"'{p.ProductoNombre}'"));
            if (partidasAgotadas.Count > 3)
            {
                nombresAgotados += $" y {partidasAgotadas.Count - 3} producto(s) más";
            }
            mensajeExtra = $"\n\n[AVISO CRITICO: Al despachar este traspaso, {partidasAgotadas.Count} producto(s) ({nombresAgotados}) quedarán completamente AGOTADOS (Stock: 0.00) en la sucursal de origen '{SucursalOrigenSeleccionada!.Nombre}'.]";
        }

        // The confirmation is styled as destructive only when some product would be exhausted;
        // declining leaves the dialog and lines as they were.
        if (!ModalConfirmacionGalneRen.Preguntar(
            "Confirmar Despacho de Traspaso",
            $"¿Deseas despachar {PartidasNuevoTraspaso.Count} productos con un total de {totalUnidadesCalc:N2} unidades?\n\n" +
            $"• Origen: {SucursalOrigenSeleccionada!.Nombre}\n" +
            $"• Destino: {SucursalDestinoSeleccionada!.Nombre}\n\n" +
            $"Las piezas se descontarán del inventario origen y el envío cambiará a 'En Tránsito'.{mensajeExtra}",
            esDestructivo: partidasAgotadas.Count > 0,
            textoConfirmar: "Sí, Despachar",
            textoCancelar: "Revisar",
            iconoPersonalizado: SymbolRegular.ClipboardTextEdit24))
        {
            return;
        }

        // EstaProcesando covers the service call and the reloads that follow, and is reset in
        // finally.
        EstaProcesando = true;

        try
        {
            // Session values fall back to empty strings; each line sends its id, quantity and
            // packaging note.
            var dtoCrear = new DtoCrearTraspaso
            {
                NegocioId = _appSesion?.NegocioId ?? string.Empty,
                SucursalOrigenId = SucursalOrigenSeleccionada.SucursalId,
                SucursalDestinoId = SucursalDestinoSeleccionada.SucursalId,
                UsuarioEnvioId = _appSesion?.UsuarioId ?? string.Empty,
                NotaEnvio = NotaNuevoTraspaso,
                Partidas = PartidasNuevoTraspaso.Select(p => new DtoCrearTraspasoPartida
                {
                    ProductoId = p.ProductoId,
                    Cantidad = p.Cantidad,
                    Notas = p.Notas
                }).ToList()
            };

            var res = await _servicioTraspaso.DespacharTraspasoAsync(dtoCrear);

            // Success needs both a success flag and data, since the folio and id of the new
            // transfer come from it.
            if (res.IsExito && res.Datos != null)
            {
                MostrarModalNuevoTraspaso = false;
                MostrarExito($"Traspaso {res.Datos.Folio} enviado en tránsito exitosamente.");

                // Printing runs only with a print service, and any error in it is ignored so a
                // print problem does not report an already dispatched transfer as failed.
                if (_servicioImpresion != null)
                {
                    try
                    {
                        var datosImpresion = await _servicioTraspaso.ObtenerDatosImpresionAsync(res.Datos.TraspasoId);
                        if (datosImpresion.IsExito && datosImpresion.Datos != null)
                        {
                            await _servicioImpresion.ImprimirGuiaTraspasoAsync(datosImpresion.Datos);
                        }
                    }
                    catch { }
                }

                // Refrescar grid y productos de la sucursal
                await CargarTraspasosAsync();
                // Reloads the grid and the origin's stock so quantities reflect what was just
                // sent.
                await CargarProductosStockAsync(SucursalOrigenSeleccionada?.SucursalId);
            }
            else
            {
                // On failure the dialog stays open with the service message so the user can adjust
                // and retry.
                TraspasoError = res.Mensaje;
                OnPropertyChanged(nameof(TieneTraspasoError));
            }
        }
        catch (Exception ex)
        {
            TraspasoError = ex.Message;
            OnPropertyChanged(nameof(TieneTraspasoError));
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    // ==========================================================
    // DETALLES Y ACCIONES DEL TRASPASO SELECCIONADO
    // ==========================================================

    [RelayCommand]
    public async Task VerDetalleTraspasoAsync(DtoTraspaso traspaso)
    {
        // Guard for a null row passed by the view.
        if (traspaso == null) return;

        TraspasoSeleccionado = traspaso;
        // The dialog opens with the row's data at once and is replaced by the full record when the
        // query returns.
        MostrarModalDetalleTraspaso = true;

        try
        {
            var res = await _servicioTraspaso.ObtenerTraspasoPorIdAsync(traspaso.TraspasoId);
            if (res.IsExito && res.Datos != null)
            {
                var dto = res.Datos;
                var sucursalGlobalActual = _appSesion?.SucursalId;
                // The fetched object replaces the row's, so the receipt rule from
                // CargarTraspasosAsync is applied to it again.
                dto.PuedeRecibirseEnEstaSucursal =
                    dto.EsEnTransito &&
                    !string.Equals(dto.SucursalOrigenId, sucursalGlobalActual, StringComparison.OrdinalIgnoreCase) &&
                    (string.IsNullOrWhiteSpace(sucursalGlobalActual) ||
                     string.Equals(dto.SucursalDestinoId, sucursalGlobalActual, StringComparison.OrdinalIgnoreCase));

                TraspasoSeleccionado = dto;
            }
        }
        catch (Exception ex)
        {
            // On failure the dialog keeps showing the row's data.
            MostrarError($"Error al consultar los productos del traspaso: {ex.Message}");
        }
    }

    [RelayCommand]
    public void CerrarDetalleTraspaso()
    {
        MostrarModalDetalleTraspaso = false;
    }

    /// <summary>
    /// Confirms with a dialog and then records the receipt directly, after the permission and
    /// branch checks.
    /// </summary>
    [RelayCommand]
    public async Task AbrirConfirmarRecepcionAsync(DtoTraspaso traspaso)
    {
        if (traspaso == null) return;

        if (!PuedeRecibirTraspaso)
        {
            MostrarError("[AVISO] No cuentas con permiso para confirmar la recepción de traspasos.");
            return;
        }

        // Validar que la terminal actual sea la sucursal de destino
        var sucursalGlobalActual = _appSesion?.SucursalId;
        // Branch checks apply only when the session has a branch; without one any authorized user
        // may receive.
        if (!string.IsNullOrWhiteSpace(sucursalGlobalActual))
        {
            // The sending branch is refused first, with guidance to cancel instead if the goods
            // never arrived.
            if (string.Equals(sucursalGlobalActual, traspaso.SucursalOrigenId, StringComparison.OrdinalIgnoreCase))
            {
                ModalConfirmacionGalneRen.Preguntar(
                    "Operación No Permitida",
                    $"Esta computadora está configurada en la sucursal de origen ({traspaso.SucursalOrigenNombre}).\n\n" +
                    "No puedes confirmar la recepción de un envío despachado desde aquí. La recepción física debe ser confirmada en la sucursal de destino.\n\n" +
                    "Si la mercancía no fue entregada, utiliza la opción 'Cancelar Traspaso' para devolver las existencias al almacén de origen.",
                    esDestructivo: false,
                    textoConfirmar: "Entendido",
                    textoCancelar: string.Empty,
                    iconoPersonalizado: SymbolRegular.Warning24);
                return;
            }

            // Any other branch that is not the destination is refused as well.
            if (!string.Equals(sucursalGlobalActual, traspaso.SucursalDestinoId, StringComparison.OrdinalIgnoreCase))
            {
                ModalConfirmacionGalneRen.Preguntar(
                    "Sucursal No Autorizada",
                    $"Este traspaso está dirigido a '{traspaso.SucursalDestinoNombre}'.\n\n" +
                    "Tu equipo actual está configurado en otra sucursal. Solo la sucursal de destino está autorizada para confirmar la llegada e ingreso de la mercancía a su inventario.",
                    esDestructivo: false,
                    textoConfirmar: "Entendido",
                    textoCancelar: string.Empty,
                    iconoPersonalizado: SymbolRegular.Info24);
                return;
            }
        }

        // Mostrar modal de confirmación antes de registrar la recepción
        if (!ModalConfirmacionGalneRen.Preguntar(
            "Confirmar Recepción de Traspaso",
            $"¿Confirmas que recibiste físicamente los productos del traspaso {traspaso.Folio} en '{traspaso.SucursalDestinoNombre}'?\n\n" +
            $"• Sucursal Origen: {traspaso.SucursalOrigenNombre}\n" +
            $"• Sucursal Destino: {traspaso.SucursalDestinoNombre}\n" +
            $"• Mercancía a ingresar: {traspaso.TotalArticulos:N2} unidades ({traspaso.TotalLineas} productos)\n\n" +
            $"Las piezas se ingresarán de inmediato a las existencias locales de esta sucursal y el estado pasará a 'Recibido'.",
            esDestructivo: false,
            textoConfirmar: "Sí, Recibir e Ingresar",
            textoCancelar: "Revisar después",
            iconoPersonalizado: SymbolRegular.Building24))
        {
            return;
        }

        // Reached only after the user confirmed; the receipt note sent is a fixed text.
        EstaProcesando = true;

        try
        {
            var dto = new DtoConfirmarRecepcionTraspaso
            {
                TraspasoId = traspaso.TraspasoId,
                UsuarioRecepcionId = _appSesion?.UsuarioId ?? string.Empty,
                NotaRecepcion = "Recepción física confirmada en destino"
            };

            var res = await _servicioTraspaso.ConfirmarRecepcionAsync(dto);
            // On success both dialogs close, the grid and stock reload, and other views are told
            // that stock changed.
            if (res.IsExito)
            {
                MostrarModalConfirmarRecepcion = false;
                MostrarModalDetalleTraspaso = false;
                MostrarExito($"Traspaso {traspaso.Folio} recibido e ingresado a existencias correctamente.");

                // Refrescar grid y productos
                await CargarTraspasosAsync();
                // Reloads stock for the dialog's origin, or the session branch when none was
                // chosen.
                await CargarProductosStockAsync(SucursalOrigenSeleccionada?.SucursalId);

                // Notificar a todas las pestañas para refrescar existencias en tiempo real
                _notificador?.NotificarStockModificado();
            }
            else
            {
                // Errors of receipt go to the general message, not to the dialog's error field.
                MostrarError(res.Mensaje);
            }
        }
        catch (Exception ex)
        {
            MostrarError($"Error al confirmar recepción: {ex.Message}");
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    /// <summary>
    /// Permission is checked before the null check, so a user without it sees the notice even for a
    /// null row.
    /// </summary>
    [RelayCommand]
    public void AbrirCancelarTraspaso(DtoTraspaso traspaso)
    {
        if (!PuedeCancelarTraspaso)
        {
            MostrarError("[AVISO] No cuentas con permiso para cancelar traspasos.");
            return;
        }

        // Clears the reason and any previous error so the cancel dialog always starts empty.
        if (traspaso != null)
        {
            TraspasoSeleccionado = traspaso;
            MotivoCancelacionTraspaso = string.Empty;
            TraspasoError = null;
            OnPropertyChanged(nameof(TieneTraspasoError));
            MostrarModalCancelarTraspaso = true;
        }
    }

    [RelayCommand]
    public void CerrarCancelarTraspaso()
    {
        // Closing discards the typed reason only on the next opening; here only the error is
        // cleared.
        MostrarModalCancelarTraspaso = false;
        TraspasoError = null;
        OnPropertyChanged(nameof(TieneTraspasoError));
    }

    [RelayCommand]
    public async Task EjecutarCancelarTraspasoAsync()
    {
        // Acts on the transfer stored by AbrirCancelarTraspaso; nothing happens without one.
        if (TraspasoSeleccionado == null) return;

        // Permission is checked again because the command can run from the dialog independently of
        // how it was opened.
        if (!PuedeCancelarTraspaso)
        {
            TraspasoError = "No cuentas con permiso para cancelar traspasos.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        // A reason is required; whitespace alone does not count.
        if (string.IsNullOrWhiteSpace(MotivoCancelacionTraspaso))
        {
            TraspasoError = "Debe especificar el motivo por el cual cancela el traspaso.";
            OnPropertyChanged(nameof(TieneTraspasoError));
            return;
        }

        // Mostrar modal de confirmación preventiva de cancelación
        if (!ModalConfirmacionGalneRen.Preguntar(
            "Cancelar Traspaso de Mercancía",
            $"¿Estás seguro de cancelar definitivamente el traspaso {TraspasoSeleccionado.Folio}?\n\n" +
            $"Motivo: \"{MotivoCancelacionTraspaso}\"\n\n" +
            $"Las piezas se reintegrarán automáticamente al inventario de la sucursal de origen '{TraspasoSeleccionado.SucursalOrigenNombre}'.",
            esDestructivo: true,
            textoConfirmar: "Sí, Cancelar Traspaso",
            textoCancelar: "No, Mantener",
            iconoPersonalizado: SymbolRegular.Warning24))
        {
            return;
        }

        // Reached only after the user confirmed the cancellation.
        EstaProcesando = true;

        try
        {
            var res = await _servicioTraspaso.CancelarTraspasoAsync(
                TraspasoSeleccionado.TraspasoId,
                _appSesion?.UsuarioId ?? string.Empty,
                MotivoCancelacionTraspaso);

            // On success both dialogs close and the grid and stock reload so returned goods show
            // in the origin.
            if (res.IsExito)
            {
                MostrarModalCancelarTraspaso = false;
                MostrarModalDetalleTraspaso = false;
                MostrarExito($"Traspaso {TraspasoSeleccionado.Folio} cancelado y mercancía restituida a origen.");

                // Refrescar grid y productos
                await CargarTraspasosAsync();
                await CargarProductosStockAsync(SucursalOrigenSeleccionada?.SucursalId);
            }
            else
            {
                // On failure the cancel dialog stays open with the service message.
                TraspasoError = res.Mensaje;
                OnPropertyChanged(nameof(TieneTraspasoError));
            }
        }
        catch (Exception ex)
        {
            TraspasoError = ex.Message;
            OnPropertyChanged(nameof(TieneTraspasoError));
        }
        finally
        {
            EstaProcesando = false;
        }
    }

    [RelayCommand]
    public async Task ImprimirGuiaTraspasoAsync(DtoTraspaso? traspaso = null)
    {
        // Uses the row passed by the view, or the transfer selected in the detail dialog when none
        // is given.
        var trp = traspaso ?? TraspasoSeleccionado;
        // Without a transfer or a print service it returns silently.
        if (trp == null || _servicioImpresion == null) return;
        try
        {
            var datos = await _servicioTraspaso.ObtenerDatosImpresionAsync(trp.TraspasoId);
            if (datos.IsExito && datos.Datos != null)
            {
                var res = await _servicioImpresion.ImprimirGuiaTraspasoAsync(datos.Datos);
                // Success and failure of the print service are both reported to the user.
                if (res.IsExito) MostrarExito($"Guía del traspaso {trp.Folio} enviada a impresión.");
                else MostrarError(res.Mensaje);
            }
            else
            {
                MostrarError(datos.Mensaje ?? "No se pudieron obtener datos de impresión.");
            }
        }
        catch (Exception ex)
        {
            MostrarError($"Error al imprimir guía de traspaso: {ex.Message}");
        }
    }
}
