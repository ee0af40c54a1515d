/*
 * Backs a sales ticket history window. It loads up to 300 sale summaries for the session's branch
 * over a date range picked by a period key, then narrows them in memory by register, status,
 * payment method and free text, recomputing the period totals each time. Selecting a ticket starts
 * a background load of its card terminal audit record and its full detail, which is cached by
 * ticket id, and then resolves the receipt header and footer for an on-screen preview. Reprint,
 * cancellation and return commands act on the selected ticket and are gated by session
 * permissions. A successful cancellation drops the cached detail, prints a cancellation slip
 * without waiting for it, and reloads the list. Business, branch and printer settings are fetched
 * once into cache fields shared by the preview and both print paths, and InicializarAsync is the
 * entry point that raises the permission-based notifications and loads the first period.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;
using GalneRen.Interfaz.Controles;
using Wpf.Ui.Controls;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

/// <summary>
/// ViewModel para la ventana de Historial y Cancelación de Tickets
/// </summary>
public partial class ModeloVistaHistorialTickets : ObservableObject
{
    /// <summary>
    /// The first four dependencies are required. The last three may be null, and each method that
    /// uses one checks it first and skips that feature when it is null.
    /// </summary>
    private readonly IServicioVenta _servicioVenta;
    private readonly IServicioImpresion _servicioImpresion;
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IAppSesion _appSesion;
    /// <summary>
    /// Never null after construction, because the constructor supplies a default provider when none
    /// is passed.
    /// </summary>
    private readonly IProveedorVariablesTicket _proveedorVariables;
    private readonly IServicioConfiguracionPerifericos? _servicioConfiguracionPerifericos;
    private readonly IServicioCaja? _servicioCaja;
    private readonly IRepositorioTransaccionesTerminal? _repositorioTransacciones;

    // Caché de configuración para la plantilla del ticket
    private Negocio? _negocioCache;
    /// <summary>
    /// Filled by AsegurarConfiguracionPlantillaAsync or by ImprimirTicketCancelacionAsync, and
    /// never cleared, so the first loaded branch is reused for the window's lifetime.
    /// </summary>
    private Sucursal? _sucursalCache;
    /// <summary>
    /// Only AsegurarConfiguracionPlantillaAsync sets this. It holds the peripheral printer settings
    /// when they can be read, and a default ConfiguracionImpresora otherwise.
    /// </summary>
    private ConfiguracionImpresora? _configImpCache;

    // Delegado para devoluciones de mercancía
    public Func<string, Task>? SolicitarDevolucionTicket;

    // Caché de detalles comerciales
    private readonly Dictionary<string, DtoTicketCobrado> _cacheDetallesTickets = new(StringComparer.OrdinalIgnoreCase);

    // Datos principales
    [ObservableProperty]
    private ObservableCollection<DtoResumenTicketVenta> _tickets = new();

    /// <summary>
    /// AplicarFiltro rebuilds this as a new collection rather than mutating it, so bindings see a
    /// whole-property change. Tickets keeps the raw server results that every filter pass starts
    /// from.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<DtoResumenTicketVenta> _ticketsFiltrados = new();

    /// <summary>
    /// Every change also runs OnTicketSeleccionadoChanged, which starts the detail and terminal
    /// audit load for the new value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTicketSeleccionado))]
    [NotifyPropertyChangedFor(nameof(PuedeDevolverMercancia))]
    private DtoResumenTicketVenta? _ticketSeleccionado;

    /// <summary>
    /// Passed straight to CancelarVentaAsync. AbrirDialogoCancelacion presets it to true when the
    /// ticket has no cash payment, so the user only has to confirm returning cash on cash tickets.
    /// </summary>
    [ObservableProperty]
    private bool _confirmoDevolucionEfectivo;

    /// <summary>
    /// Guards AbrirDevolucionVentaAsync against a second call while the return delegate is still
    /// running.
    /// </summary>
    [ObservableProperty]
    private bool _estaAbriendoDevolucion;

    /// <summary>
    /// Comes from the detail cache or from ConsultarTicketAsync. It is null when nothing is
    /// selected or the lookup failed.
    /// </summary>
    [ObservableProperty]
    private DtoTicketCobrado? _detalleTicketSeleccionado;

    // Filtros
    [ObservableProperty]
    private string _textoFiltro = string.Empty;

    /// <summary>
    /// CambiarPeriodoAsync sets both bounds. FechaFin is the last tick of its day, so the range
    /// includes the whole final day.
    /// </summary>
    [ObservableProperty]
    private DateTime _fechaInicio = DateTime.Today;

    [ObservableProperty]
    private DateTime _fechaFin = DateTime.Today;

    /// <summary>
    /// Holds the lowercased period key. An unrecognised key is stored but leaves both dates as they
    /// were.
    /// </summary>
    [ObservableProperty]
    private string _periodoActivo = "hoy"; // hoy, ayer, semana, mes, todos

    /// <summary>
    /// Only "actual" (case-insensitive) restricts the list to the session's register. Any other
    /// value shows every register.
    /// </summary>
    [ObservableProperty]
    private string _filtroCaja = "actual"; // actual, todas

    [ObservableProperty]
    private string _filtroEstado = "todos"; // todos, cobrado, cancelado

    /// <summary>
    /// Empty, "todas" or any unrecognised value applies no payment filter.
    /// </summary>
    [ObservableProperty]
    private string _filtroFormaPago = "todas"; // todas, efectivo, tarjeta, transferencia

    // Selector de columnas visibles
    [ObservableProperty]
    private bool _mostrarColumnaFolio = true;

    [ObservableProperty]
    private bool _mostrarColumnaFecha = true;

    [ObservableProperty]
    private bool _mostrarColumnaCaja = true;

    [ObservableProperty]
    private bool _mostrarColumnaCajero = true;

    [ObservableProperty]
    private bool _mostrarColumnaArticulos = true;

    [ObservableProperty]
    private bool _mostrarColumnaPago = true;

    [ObservableProperty]
    private bool _mostrarColumnaTotal = true;

    [ObservableProperty]
    private bool _mostrarColumnaEstado = true;

    /// <summary>
    /// Sets all eight column visibility flags back to true.
    /// </summary>
    [RelayCommand]
    private void RestablecerColumnas()
    {
        MostrarColumnaFolio = true;
        MostrarColumnaFecha = true;
        MostrarColumnaCaja = true;
        MostrarColumnaCajero = true;
        MostrarColumnaArticulos = true;
        MostrarColumnaPago = true;
        MostrarColumnaTotal = true;
        MostrarColumnaEstado = true;
    }

    // Resumen / Estadísticas del período
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalMontoPeriodoFormato))]
    private decimal _totalMontoPeriodo;

    /// <summary>
    /// When true, TotalMontoPeriodoFormato shows a fixed mask instead of the amount. It is read
    /// once in InicializarAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TotalMontoPeriodoFormato))]
    private bool _esCorteCiegas;

    /// <summary>
    /// This count includes cancelled tickets, unlike the amount total.
    /// </summary>
    [ObservableProperty]
    private int _totalTicketsPeriodo;

    [ObservableProperty]
    private int _totalTicketsCanceladosPeriodo;

    /// <summary>
    /// Counts both full and partial returns, the same way the "devueltos" status filter selects
    /// them.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneDevueltosPeriodo))]
    private int _totalTicketsDevueltosPeriodo;

    // Estado de carga y alertas
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SinTickets))]
    [NotifyPropertyChangedFor(nameof(TieneTickets))]
    private bool _estaCargando;

    /// <summary>
    /// Set only for the duration of ReimprimirTicketAsync.
    /// </summary>
    [ObservableProperty]
    private bool _estaImprimiendo;

    /// <summary>
    /// Shared banner text written by MostrarAlerta and by CopiarIdTransaccionTerminal.
    /// CargarTicketsAsync clears it at the start of each load.
    /// </summary>
    [ObservableProperty]
    private string? _mensajeAlerta;

    [ObservableProperty]
    private bool _esAlertaError;

    // Propiedades de dependencia calculadas
    public string TotalMontoPeriodoFormato => EsCorteCiegas ? "••••••" : ManejadorMonedaGalneRen.AFormatoMoneda(TotalMontoPeriodo);
    /// <summary>
    /// True when at least one ticket in the filtered list has a full or partial return.
    /// </summary>
    public bool TieneDevueltosPeriodo => TotalTicketsDevueltosPeriodo > 0;

    /// <summary>
    /// Stays false while loading so the empty-state placeholder does not flash. Because this is
    /// computed, the code raises its change notification by hand wherever TicketsFiltrados or
    /// EstaCargando change.
    /// </summary>
    public bool SinTickets => !EstaCargando && (TicketsFiltrados == null || TicketsFiltrados.Count == 0);
    public bool TieneTickets => !SinTickets;

    /// <summary>
    /// Both flags depend only on TransaccionTerminalSeleccionada and are notified from that
    /// property.
    /// </summary>
    public bool TieneTransaccionTerminal => TransaccionTerminalSeleccionada != null;
    public bool TieneReciboDigital => !string.IsNullOrWhiteSpace(TransaccionTerminalSeleccionada?.UrlReciboDigital);
    
    /// <summary>
    /// The preview sets both. TieneLogo also requires the header template to ask for a logo and the
    /// file to exist on disk.
    /// </summary>
    [ObservableProperty] private string? _rutaLogo;
    [ObservableProperty] private bool _tieneLogo;

    /// <summary>
    /// A null provider, which includes having no terminal transaction at all, gives the generic
    /// title. Unlisted providers get the generic terminal title.
    /// </summary>
    public string TituloAuditoriaTerminal => TransaccionTerminalSeleccionada?.Proveedor switch
    {
        null => "Auditoría de Pago",
        GalneRen.Nucleo.Dominio.Enumeraciones.ProveedorTerminalPago.MercadoPago => "Auditoría Mercado Pago Point",
        GalneRen.Nucleo.Dominio.Enumeraciones.ProveedorTerminalPago.Clip => "Auditoría Clip Total",
        GalneRen.Nucleo.Dominio.Enumeraciones.ProveedorTerminalPago.Getnet => "Auditoría Getnet",
        _ => "Auditoría Terminal Bancaria"
    };
    /// <summary>
    /// Converts the stored centavo amount with ACantidadPesos before formatting it, and shows
    /// "$0.00" when there is no transaction.
    /// </summary>
    public string MontoTerminalFormato => TransaccionTerminalSeleccionada != null 
        ? ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(TransaccionTerminalSeleccionada.MontoCentavos)) 
        : "$0.00";
        
    /// <summary>
    /// A zero or negative commission counts as no commission.
    /// </summary>
    public bool TieneComisionTerminal => TransaccionTerminalSeleccionada != null && TransaccionTerminalSeleccionada.ComisionCentavos > 0;
    public string ComisionTerminalFormato => TransaccionTerminalSeleccionada != null 
        ? ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(TransaccionTerminalSeleccionada.ComisionCentavos)) 
        : "$0.00";
        
    /// <summary>
    /// A minus sign is added only for a positive commission. Zero, a negative value or no
    /// transaction all give "$0.00".
    /// </summary>
    public string TextoComisionTerminalFormato => TransaccionTerminalSeleccionada == null 
        ? "$0.00"
        : (TransaccionTerminalSeleccionada.ComisionCentavos > 0
            ? "-" + ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(TransaccionTerminalSeleccionada.ComisionCentavos))
            : "$0.00");
        
    /// <summary>
    /// Uses the net amount that the transaction entity calculates, converted from centavos the same
    /// way as the gross amount.
    /// </summary>
    public string MontoNetoTerminalFormato => TransaccionTerminalSeleccionada != null 
        ? ManejadorMonedaGalneRen.AFormatoMoneda(ManejadorMonedaGalneRen.ACantidadPesos(TransaccionTerminalSeleccionada.MontoNetoCentavosCalculado)) 
        : "$0.00";
        
    /// <summary>
    /// Each falls back to fixed display text when there is no transaction or the value is null.
    /// </summary>
    public string TarjetaTerminalFormato => TransaccionTerminalSeleccionada?.ResumenTarjeta ?? "Tarjeta";
    public string TerminalTerminalFormato => TransaccionTerminalSeleccionada?.TerminalDetalleVisible ?? "Point Smart";

    // Error interno del diálogo
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneErrorDialogo))]
    private string? _mensajeErrorDialogo;
    /// <summary>
    /// Drives the error line inside the cancellation dialog, separately from the window's alert
    /// banner.
    /// </summary>
    public bool TieneErrorDialogo => !string.IsNullOrWhiteSpace(MensajeErrorDialogo);

    public bool TieneTicketSeleccionado => TicketSeleccionado != null;

    /// <summary>
    /// Every terminal-derived display property is notified from this single field, so setting it
    /// once refreshes the whole audit panel.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTransaccionTerminal))]
    [NotifyPropertyChangedFor(nameof(TieneReciboDigital))]
    [NotifyPropertyChangedFor(nameof(MontoTerminalFormato))]
    [NotifyPropertyChangedFor(nameof(ComisionTerminalFormato))]
    [NotifyPropertyChangedFor(nameof(MontoNetoTerminalFormato))]
    [NotifyPropertyChangedFor(nameof(TarjetaTerminalFormato))]
    [NotifyPropertyChangedFor(nameof(TerminalTerminalFormato))]
    [NotifyPropertyChangedFor(nameof(TieneComisionTerminal))]
    [NotifyPropertyChangedFor(nameof(TextoComisionTerminalFormato))]
    [NotifyPropertyChangedFor(nameof(TituloAuditoriaTerminal))]
    private GalneRen.Nucleo.Dominio.Entidades.TransaccionTerminal? _transaccionTerminalSeleccionada;

    // Validación de permisos desde la sesión activa
    public bool TienePermisoDevoluciones => !_appSesion.EstaAutenticado || _appSesion.TienePermiso("ventas.devolucion");
    /// <summary>
    /// Both permission properties return true when no user is authenticated, so only an
    /// authenticated session is restricted by its permission list.
    /// </summary>
    public bool TienePermisoReimprimir => !_appSesion.EstaAutenticado || _appSesion.TienePermiso("ventas.reimprimir_ticket");

    /// <summary>
    /// A ticket that is cancelled or fully returned cannot be returned again. A partial return
    /// still allows a return of the remaining items.
    /// </summary>
    public bool PuedeDevolverMercancia => 
        TicketSeleccionado != null && !TicketSeleccionado.EstaCancelado && !TicketSeleccionado.EstaDevuelto && TienePermisoDevoluciones;

    /// <summary>
    /// Returned tickets can still be reprinted; only cancelled ones are blocked.
    /// </summary>
    public bool PuedeReimprimirTicket => TicketSeleccionado != null && !TicketSeleccionado.EstaCancelado && TienePermisoReimprimir;

    /// <summary>
    /// Any return at all, full or partial, blocks cancellation. Permission is handled through
    /// RequierePinSupervisor rather than checked here.
    /// </summary>
    public bool PuedeCancelarTicket => 
        TicketSeleccionado != null && !TicketSeleccionado.EstaCancelado && !TicketSeleccionado.EstaDevuelto && !TicketSeleccionado.TieneDevolucionParcial;

    /// <summary>
    /// Unlike the two permission properties above, this asks the session directly and does not look
    /// at EstaAutenticado.
    /// </summary>
    public bool RequierePinSupervisor => !_appSesion.TienePermiso("ventas.cancelar_ticket");

    public string ToolTipBotonCancelar
    {
        get
        {
            // The partial-return message takes priority over the PIN wording, matching the rule
            // that makes PuedeCancelarTicket false in that case.
            bool tieneDevolucionParcial = TicketSeleccionado?.TieneDevolucionParcial ?? false;
            if (tieneDevolucionParcial)
            {
                return "Este ticket tiene devoluciones parciales; utilice 'Devolver' para procesar los artículos restantes.";
            }
            return RequierePinSupervisor
                ? "Cancelar ticket emitido (Requiere PIN de supervisor)"
                : "Cancelar esta venta y reingresar productos al inventario";
        }
    }

    /// <summary>
    /// Set to true after a successful cancellation and never reset in this class, so whoever opened
    /// the window can tell whether data changed.
    /// </summary>
    public bool HuboCambios { get; set; }

    /// <summary>
    /// The permission check comes first and shows an alert. The state guards after it return
    /// silently, because the button should already be disabled in those cases.
    /// </summary>
    [RelayCommand]
    public async Task AbrirDevolucionVentaAsync()
    {
        if (!TienePermisoDevoluciones)
        {
            MostrarAlerta("No cuentas con permiso para realizar devoluciones de mercancía.", esError: true);
            return;
        }

        // Checking EstaAbriendoDevolucion stops a double click from opening two returns while the
        // first delegate is still awaited.
        if (TicketSeleccionado == null || TicketSeleccionado.EstaCancelado || TicketSeleccionado.EstaDevuelto || EstaAbriendoDevolucion) return;

        bool confirmar = ModalConfirmacionGalneRen.Preguntar(
            titulo: "Devolución de Mercancía",
            mensaje: $"¿Deseas realizar la devolución de mercancía para el ticket {TicketSeleccionado.Folio}?\n\nPodrás seleccionar los artículos y cantidades que el cliente desea devolver.",
            esDestructivo: false,
            textoConfirmar: "Iniciar Devolución",
            textoCancelar: "Volver",
            iconoPersonalizado: SymbolRegular.Reply24);

        // The confirmation modal blocks until the user answers, so nothing below runs unless the
        // user chose to start the return.
        if (!confirmar) return;

        try
        {
            EstaAbriendoDevolucion = true;
            // When no handler is attached, the confirmed return does nothing. Either way, the
            // finally block resets the flag even if the handler throws, and the exception still
            // propagates.
            if (SolicitarDevolucionTicket != null)
            {
                await SolicitarDevolucionTicket(TicketSeleccionado.Folio);
            }
        }
        finally
        {
            EstaAbriendoDevolucion = false;
        }
    }

    // Modal de cancelación
    [ObservableProperty]
    private bool _mostrarDialogoCancelacion;

    [ObservableProperty]
    private string _motivoCancelacion = string.Empty;

    [ObservableProperty]
    private string _pinSupervisor = string.Empty;

    // Propiedades para la plantilla del ticket
    [ObservableProperty]
    private string _encabezadoResolvido = string.Empty;

    [ObservableProperty]
    private string _pieResolvido = string.Empty;

    /// <summary>
    /// These defaults assume 48-column paper. The preview recomputes both separators from the
    /// printer's paper width.
    /// </summary>
    [ObservableProperty]
    private string _separadorTicket = new string('-', 48);

    [ObservableProperty]
    private string _separadorDobleTicket = new string('=', 48);

    /// <summary>
    /// This is only a placeholder. The preview replaces it with 275 or 315 depending on the paper
    /// width.
    /// </summary>
    [ObservableProperty]
    private double _anchoSimuladorTicket = 340.0;

    /// <summary>
    /// These display names are placeholders until the template configuration has loaded.
    /// </summary>
    [ObservableProperty]
    private string _nombreNegocio = "GalneRen";

    [ObservableProperty]
    private string _nombreSucursal = "Sucursal Principal";

    [ObservableProperty]
    private string _cajaNombre = "Caja 1";

    public ModeloVistaHistorialTickets(
        IServicioVenta servicioVenta,
        IServicioImpresion servicioImpresion,
        IRepositorioNegocio repositorioNegocio,
        IAppSesion appSesion,
        IProveedorVariablesTicket? proveedorVariables = null,
        IServicioConfiguracionPerifericos? servicioConfiguracionPerifericos = null,
        IServicioCaja? servicioCaja = null,
        IRepositorioTransaccionesTerminal? repositorioTransacciones = null)
    {
        _servicioVenta = servicioVenta;
        _servicioImpresion = servicioImpresion;
        _repositorioNegocio = repositorioNegocio;
        _appSesion = appSesion;
        // Falls back to the core ticket variable provider, so template resolution always has a
        // provider.
        _proveedorVariables = proveedorVariables ?? new Nucleo.Servicios.ProveedorVariablesTicket();
        _servicioConfiguracionPerifericos = servicioConfiguracionPerifericos;
        _servicioCaja = servicioCaja;
        _repositorioTransacciones = repositorioTransacciones;
    }

    /// <summary>
    /// The permission and cancel-related properties read session state and have no backing field to
    /// notify them, so they are announced explicitly here. The blind-cut flag is read before
    /// loading, so the total is masked from the first display; a failed result leaves it false.
    /// </summary>
    [RelayCommand]
    public async Task InicializarAsync()
    {
        OnPropertyChanged(nameof(RequierePinSupervisor));
        OnPropertyChanged(nameof(ToolTipBotonCancelar));
        OnPropertyChanged(nameof(TienePermisoDevoluciones));
        OnPropertyChanged(nameof(TienePermisoReimprimir));
        OnPropertyChanged(nameof(PuedeDevolverMercancia));
        OnPropertyChanged(nameof(PuedeReimprimirTicket));

        if (_servicioCaja != null)
        {
            var corteCiegasResult = await _servicioCaja.EsCorteCiegasActivadoAsync();
            EsCorteCiegas = corteCiegasResult.EsExitoso && corteCiegasResult.Datos;
        }

        // Template configuration and the first ticket load start together, and both are awaited
        // before initialisation finishes.
        var tareaPlantilla = AsegurarConfiguracionPlantillaAsync();
        var tareaCarga = CambiarPeriodoAsync("hoy");

        await Task.WhenAll(tareaPlantilla, tareaCarga);
    }

    /// <summary>
    /// "semana" spans today and the six days before it, which gives seven calendar days.
    /// </summary>
    [RelayCommand]
    public async Task VerUltimos7DiasAsync()
    {
        await CambiarPeriodoAsync("semana");
    }

    [RelayCommand]
    public async Task CambiarPeriodoAsync(string? periodo)
    {
        // A null period becomes "hoy". Lowercasing lets "Hoy" or "HOY" from a binding hit the same
        // case.
        PeriodoActivo = periodo?.ToLowerInvariant() ?? "hoy";
        var hoy = DateTime.Today;

        // With "mes" on day 15 of a month, FechaInicio is midnight on day 1 and FechaFin is the
        // last tick of day 15. A key that matches no case keeps the previous dates but still
        // reloads.
        switch (PeriodoActivo)
        {
            case "hoy":
                FechaInicio = hoy;
                // Adding a day and subtracting one tick gives 23:59:59.9999999 today, an inclusive
                // end for the range.
                FechaFin = hoy.AddDays(1).AddTicks(-1);
                break;
            case "ayer":
                FechaInicio = hoy.AddDays(-1);
                // For "ayer", the end is the last tick before today's midnight, so no ticket from
                // today is included.
                FechaFin = hoy.AddTicks(-1);
                break;
            case "semana":
                FechaInicio = hoy.AddDays(-6);
                FechaFin = hoy.AddDays(1).AddTicks(-1);
                break;
            case "mes":
                FechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
                FechaFin = hoy.AddDays(1).AddTicks(-1);
                break;
            case "todos":
                FechaInicio = hoy.AddMonths(-6); 
                FechaFin = hoy.AddDays(1).AddTicks(-1);
                break;
        }

        await CargarTicketsAsync();
    }

    /// <summary>
    /// The EstaCargando guard makes overlapping calls return at once. That is why
    /// ConfirmarCancelacionAsync clears the flag before it calls this method.
    /// </summary>
    [RelayCommand]
    public async Task CargarTicketsAsync()
    {
        if (EstaCargando) return;

        EstaCargando = true;
        MensajeAlerta = null;
        OnPropertyChanged(nameof(SinTickets));
        OnPropertyChanged(nameof(TieneTickets));
        await Task.Yield(); // Permitir que el hilo de la UI se actualice con el spinner

        try
        {
            // At most 300 rows come back for the branch and range. Every in-memory filter and
            // total works on those rows only.
            var resultado = await _servicioVenta.ObtenerHistorialVentasAsync(
                _appSesion.SucursalId,
                FechaInicio,
                FechaFin,
                limite: 300);

            if (resultado.EsExitoso && resultado.Datos != null)
            {
                // AplicarFiltro may already move the selection to the first visible ticket when
                // the old object is not in the new list. The lookup below then matches by TicketId
                // against whatever is selected at that point.
                Tickets = new ObservableCollection<DtoResumenTicketVenta>(resultado.Datos);
                AplicarFiltro();
                
                // Restaurar ticket seleccionado si existe
                if (TicketSeleccionado != null)
                {
                    var restaurado = TicketsFiltrados.FirstOrDefault(t => t.TicketId == TicketSeleccionado.TicketId);
                    // This falls back to the first visible ticket, or null when the filtered list
                    // is empty. Each real change starts a new detail load.
                    TicketSeleccionado = restaurado ?? TicketsFiltrados.FirstOrDefault();
                }
                else
                {
                    TicketSeleccionado = TicketsFiltrados.FirstOrDefault();
                }
            }
            else
            {
                // A failed result keeps the previous list on screen and only shows the service
                // message or a default one.
                MostrarAlerta(resultado.Mensaje ?? "No se pudieron cargar los tickets", esError: true);
            }
        }
        catch (Exception ex)
        {
            // Any exception is logged and shown in the banner, and the finally block still clears
            // the loading state.
            Log.Error(ex, "Error al cargar historial de tickets");
            MostrarAlerta("Error inesperado: " + ex.Message, esError: true);
        }
        finally
        {
            // The loading flag is cleared before the empty-state properties are re-raised, so
            // SinTickets reflects the final list.
            EstaCargando = false;
            OnPropertyChanged(nameof(SinTickets));
            OnPropertyChanged(nameof(TieneTickets));
        }
    }

    /// <summary>
    /// The generated hook only runs when the new value differs from the old one. The two properties
    /// raised here that lack NotifyPropertyChangedFor on the field need these explicit
    /// notifications.
    /// </summary>
    partial void OnTicketSeleccionadoChanged(DtoResumenTicketVenta? value)
    {
        OnPropertyChanged(nameof(TieneTicketSeleccionado));
        OnPropertyChanged(nameof(PuedeReimprimirTicket));
        OnPropertyChanged(nameof(PuedeDevolverMercancia));
        OnPropertyChanged(nameof(PuedeCancelarTicket));
        // This call is deliberately not awaited, since a property change cannot await. Fast
        // selection changes can overlap, and a load whose ticket is no longer selected discards
        // its results.
        _ = CargarDetalleTicketAsync(value);
    }

    /// <summary>
    /// Each filter property change re-runs the whole filter chain immediately, including the totals
    /// and the selection check.
    /// </summary>
    partial void OnTextoFiltroChanged(string value) => AplicarFiltro();
    partial void OnFiltroCajaChanged(string value) => AplicarFiltro();
    partial void OnFiltroEstadoChanged(string value) => AplicarFiltro();
    partial void OnFiltroFormaPagoChanged(string value) => AplicarFiltro();

    /// <summary>
    /// Drops one cached detail so the next selection of that ticket fetches it again. Blank ids are
    /// ignored, and keys compare case-insensitively.
    /// </summary>
    public void LimpiarCacheTicket(string ticketId)
    {
        if (!string.IsNullOrWhiteSpace(ticketId))
        {
            _cacheDetallesTickets.Remove(ticketId);
        }
    }

    /// <summary>
    /// Unlike the selection hook, this awaits the reload. It drops the cache entry first so the
    /// service is queried again.
    /// </summary>
    public async Task RefrescarDetalleSeleccionadoAsync()
    {
        if (TicketSeleccionado != null)
        {
            _cacheDetallesTickets.Remove(TicketSeleccionado.TicketId);
            await CargarDetalleTicketAsync(TicketSeleccionado);
        }
    }

    /// <summary>
    /// Each filter adds a lazy Where on top of the previous one, so all conditions must hold
    /// together. Nothing is evaluated until ToList runs.
    /// </summary>
    private void AplicarFiltro()
    {
        IEnumerable<DtoResumenTicketVenta> resultados = Tickets;

        // 1. Filtro por caja
        if (string.Equals(FiltroCaja, "actual", StringComparison.OrdinalIgnoreCase))
        {
            // When the session has a register id, a ticket matches by id or, if the session also
            // has a name, by name. With only a name, it matches by name. With neither, "actual"
            // filters nothing.
            if (!string.IsNullOrWhiteSpace(_appSesion.CajaId))
            {
                resultados = resultados.Where(t => 
                    string.Equals(t.CajaId, _appSesion.CajaId, StringComparison.OrdinalIgnoreCase) ||
                    (!string.IsNullOrWhiteSpace(_appSesion.CajaNombre) && string.Equals(t.CajaNombre, _appSesion.CajaNombre, StringComparison.OrdinalIgnoreCase)));
            }
            else if (!string.IsNullOrWhiteSpace(_appSesion.CajaNombre))
            {
                resultados = resultados.Where(t => string.Equals(t.CajaNombre, _appSesion.CajaNombre, StringComparison.OrdinalIgnoreCase));
            }
        }

        // 2. Filtro por estado
        string cobradoStr = EstadoTicket.Cobrado.ObtenerDescripcion();
        string canceladoStr = EstadoTicket.Cancelado.ObtenerDescripcion();
        string devueltoStr = EstadoTicket.Devuelto.ObtenerDescripcion();

        // Status descriptions come from the enum at run time, so FiltroEstado values must match
        // those descriptions, apart from the two literal return keys.
        if (string.Equals(FiltroEstado, cobradoStr, StringComparison.OrdinalIgnoreCase))
        {
            resultados = resultados.Where(t => string.Equals(t.Estado, cobradoStr, StringComparison.OrdinalIgnoreCase));
        }
        else if (string.Equals(FiltroEstado, canceladoStr, StringComparison.OrdinalIgnoreCase))
        {
            resultados = resultados.Where(t => string.Equals(t.Estado, canceladoStr, StringComparison.OrdinalIgnoreCase));
        }
        else if (string.Equals(FiltroEstado, devueltoStr, StringComparison.OrdinalIgnoreCase) || 
                 string.Equals(FiltroEstado, "devuelto", StringComparison.OrdinalIgnoreCase) || 
                 string.Equals(FiltroEstado, "devueltos", StringComparison.OrdinalIgnoreCase))
        {
            // The returned filter includes partial returns, not just tickets whose status is fully
            // returned.
            resultados = resultados.Where(t => t.EstaDevuelto || t.TieneDevolucionParcial);
        }

        // 3. Filtro por forma de pago
        if (!string.IsNullOrWhiteSpace(FiltroFormaPago) && !string.Equals(FiltroFormaPago, "todas", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(FiltroFormaPago, "tarjeta", StringComparison.OrdinalIgnoreCase))
            {
                // Tickets flagged EsMercadoPago count as card payments whatever their FormasPago
                // text says. Matching is by substring, so a ticket whose text names both cash and
                // card appears under either filter.
                resultados = resultados.Where(t => t.EsMercadoPago || (t.FormasPago?.ToLowerInvariant().Contains("tarjeta") ?? false));
            }
            else if (string.Equals(FiltroFormaPago, "efectivo", StringComparison.OrdinalIgnoreCase))
            {
                resultados = resultados.Where(t => t.FormasPago?.ToLowerInvariant().Contains("efectivo") ?? false);
            }
            else if (string.Equals(FiltroFormaPago, "transferencia", StringComparison.OrdinalIgnoreCase))
            {
                resultados = resultados.Where(t => t.FormasPago?.ToLowerInvariant().Contains("transferencia") ?? false);
            }
        }

        // 4. Filtro por texto
        if (!string.IsNullOrWhiteSpace(TextoFiltro))
        {
            // The search term is trimmed and lowercased. The total is matched against its
            // two-decimal text in the current culture, so with a period separator 150 becomes
            // "150.00" and a search for "150.0" finds it.
            var search = TextoFiltro.Trim().ToLowerInvariant();
            resultados = resultados.Where(t =>
                t.Folio.ToLowerInvariant().Contains(search) ||
                t.CajaNombre.ToLowerInvariant().Contains(search) ||
                t.CajeroNombre.ToLowerInvariant().Contains(search) ||
                t.ClienteNombre.ToLowerInvariant().Contains(search) ||
                t.Total.ToString("F2").Contains(search) ||
                t.Estado.ToLowerInvariant().Contains(search) ||
                (t.FormasPago?.ToLowerInvariant().Contains(search) ?? false) ||
                (t.ListaPrecioNombre?.ToLowerInvariant().Contains(search) ?? false));
        }

        // Materialising once stops the totals and counts below from re-running the filter chain.
        // For visible tickets of 100, a cancelled 50 and 25, the amount is 125, the count is 3 and
        // the cancelled count is 1.
        var lista = resultados.ToList();
        TicketsFiltrados = new ObservableCollection<DtoResumenTicketVenta>(lista);

        // Calcular resumen
        TotalMontoPeriodo = lista.Where(t => !t.EstaCancelado).Sum(t => t.Total);
        TotalTicketsPeriodo = lista.Count;
        TotalTicketsCanceladosPeriodo = lista.Count(t => t.EstaCancelado);
        TotalTicketsDevueltosPeriodo = lista.Count(t => t.EstaDevuelto || t.TieneDevolucionParcial);

        // Validar que el ticket seleccionado siga visible
        if (TicketSeleccionado == null || !TicketsFiltrados.Contains(TicketSeleccionado))
        {
            // When the selection is filtered out or there is none, the first visible ticket is
            // chosen. An empty list gives null, which clears the detail pane through
            // CargarDetalleTicketAsync.
            TicketSeleccionado = TicketsFiltrados.FirstOrDefault();
        }

        // TicketsFiltrados was replaced, so the computed empty-state properties must be re-raised
        // by hand.
        OnPropertyChanged(nameof(SinTickets));
        OnPropertyChanged(nameof(TieneTickets));
    }

    /// <summary>
    /// Consulta y carga en memoria el detalle comercial completo del ticket seleccionado.
    /// </summary>
    private async Task CargarDetalleTicketAsync(DtoResumenTicketVenta? ticket)
    {
        // A null ticket or a blank id clears every detail-related property so the preview pane
        // empties.
        if (ticket == null || string.IsNullOrWhiteSpace(ticket.TicketId))
        {
            DetalleTicketSeleccionado = null;
            TransaccionTerminalSeleccionada = null;
            EncabezadoResolvido = string.Empty;
            PieResolvido = string.Empty;
            return;
        }

        // Cargar auditoría bancaria de la terminal
        if (_repositorioTransacciones != null)
        {
            try
            {
                // After each await, the ticket is compared by reference with the current
                // selection. A load for a ticket that is no longer selected exits without writing
                // anything. A reloaded object for the same ticket counts as a different selection.
                var transaccion = await _repositorioTransacciones.ObtenerPorTicketIdAsync(ticket.TicketId);
                if (!ReferenceEquals(ticket, TicketSeleccionado)) return;
                TransaccionTerminalSeleccionada = transaccion;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error al consultar auditoria bancaria de terminal para el ticket {TicketId}", ticket.TicketId);
                // A failed audit lookup only clears the terminal panel. The detail load below
                // still runs.
                if (ReferenceEquals(ticket, TicketSeleccionado)) TransaccionTerminalSeleccionada = null;
            }
        }
        else
        {
            // Without the repository, the audit panel always stays empty.
            TransaccionTerminalSeleccionada = null;
        }

        // This repeats the stale check after the catch branch, which does not return when the
        // selection has moved.
        if (!ReferenceEquals(ticket, TicketSeleccionado)) return;

        // A cache hit skips the service call but still rebuilds the preview, because the cached
        // detail carries no preview text.
        if (_cacheDetallesTickets.TryGetValue(ticket.TicketId, out var detalleCache))
        {
            DetalleTicketSeleccionado = detalleCache;
            await ActualizarPlantillaPreviewAsync(ticket, detalleCache);
            return;
        }

        try
        {
            var resultado = await _servicioVenta.ConsultarTicketAsync(ticket.TicketId);
            if (!ReferenceEquals(ticket, TicketSeleccionado)) return;
            if (resultado.EsExitoso && resultado.Datos != null)
            {
                DetalleTicketSeleccionado = resultado.Datos;
                // Only successful results are cached, so a failed lookup is retried the next time
                // the ticket is selected.
                _cacheDetallesTickets[ticket.TicketId] = resultado.Datos;
            }
            else
            {
                DetalleTicketSeleccionado = null;
            }

            // The preview is built even when the detail is null. Detail-only variables then use
            // their fallbacks, such as "$ 0.00" for change.
            await ActualizarPlantillaPreviewAsync(ticket, DetalleTicketSeleccionado);
        }
        catch (Exception ex)
        {
            // On an exception, only the detail is cleared. The preview header and footer from
            // earlier keep their values.
            Log.Error(ex, "Error al consultar detalle del ticket {TicketId}", ticket.TicketId);
            if (ReferenceEquals(ticket, TicketSeleccionado)) DetalleTicketSeleccionado = null;
        }
    }

    /// <summary>
    /// Returns at once when all three caches are set. Otherwise the business and branch lookups run
    /// concurrently.
    /// </summary>
    private async Task AsegurarConfiguracionPlantillaAsync()
    {
        if (_negocioCache != null && _sucursalCache != null && _configImpCache != null)
            return;

        try
        {
            var tareaNegocio = _repositorioNegocio.ObtenerNegocioAsync();
            var tareaSucursal = _repositorioNegocio.ObtenerSucursalPrincipalAsync();

            await Task.WhenAll(tareaNegocio, tareaSucursal);

            // Both tasks have already completed, so these awaits just unwrap their results or
            // rethrow their exceptions.
            var negocio = await tareaNegocio;
            // A null repository result is replaced with a placeholder named from the session, or
            // "GALNEREN" when the session has no name.
            _negocioCache = negocio ?? new Negocio { Nombre = _appSesion.NegocioNombre ?? "GALNEREN" };

            var sucursal = await tareaSucursal;
            _sucursalCache = sucursal ?? new Sucursal { Nombre = _appSesion.SucursalNombre ?? "Sucursal 1" };

            // Starts from default printer settings. The peripheral lookup is skipped when the
            // service is missing or NegocioId is null or empty, and its result is used only when
            // it succeeds and carries printer data.
            _configImpCache = new ConfiguracionImpresora();
            if (_servicioConfiguracionPerifericos != null && !string.IsNullOrEmpty(_negocioCache.NegocioId))
            {
                var configResultado = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(
                    _negocioCache.NegocioId, _appSesion.CajaId);
                if (configResultado.EsExitoso && configResultado.Datos?.Impresora != null)
                {
                    _configImpCache = configResultado.Datos.Impresora;
                }
            }

            // The display names are refreshed here as well as in the preview, so they update even
            // before any ticket is selected.
            NombreNegocio = _negocioCache.Nombre;
            NombreSucursal = _sucursalCache.Nombre;
            CajaNombre = _appSesion.CajaNombre ?? "Caja 1";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al cargar configuracion de plantilla de ticket");
            // On failure, any value already loaded is kept and the rest get fallbacks. With all
            // three caches now set, later calls take the early return and do not retry the
            // repository.
            _negocioCache ??= new Negocio { Nombre = _appSesion.NegocioNombre ?? "GALNEREN" };
            _sucursalCache ??= new Sucursal { Nombre = _appSesion.SucursalNombre ?? "Sucursal 1" };
            _configImpCache ??= new ConfiguracionImpresora();
        }
    }

    /// <summary>
    /// Shared by the cached and fetched detail paths. The stale-selection check after the
    /// configuration await stops an older ticket from overwriting the preview.
    /// </summary>
    private async Task ActualizarPlantillaPreviewAsync(DtoResumenTicketVenta ticket, DtoTicketCobrado? detalle)
    {
        try
        {
            await AsegurarConfiguracionPlantillaAsync();
            if (!ReferenceEquals(ticket, TicketSeleccionado)) return;

            // These fallbacks only apply if the caches were still null, which the ensure call
            // above normally prevents.
            var negocio = _negocioCache ?? new Negocio { Nombre = _appSesion.NegocioNombre ?? "GALNEREN" };
            var sucursal = _sucursalCache ?? new Sucursal { Nombre = _appSesion.SucursalNombre ?? "Sucursal 1" };
            var config = _configImpCache ?? new ConfiguracionImpresora();

            NombreNegocio = negocio.Nombre;
            NombreSucursal = sucursal.Nombre;
            CajaNombre = _appSesion.CajaNombre ?? "Caja 1";

            // The effective logo path comes from the business logo setting. Whether the logo is
            // shown is decided below.
            var rutaLogoEfectiva = ManejadorImagenesGalneRen.ObtenerRutaLogoEfectiva(negocio.LogoPath);
            RutaLogo = rutaLogoEfectiva;

            // Calcular ancho del simulador y separadores en base a AnchoPapel
            int columnas = config.AnchoPapel == AnchoPapelImpresora.Mm58 ? 32 : 48;
            // 58 mm paper gives 32-column separators and a 275-wide simulator. Any other paper
            // width gives 48 columns and 315.
            AnchoSimuladorTicket = config.AnchoPapel == AnchoPapelImpresora.Mm58 ? 275 : 315;
            SeparadorTicket = new string('-', columnas);
            SeparadorDobleTicket = new string('=', columnas);

            // Construir diccionario de variables con datos reales del ticket
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["{LOGO}"] = string.Empty,
                ["{NEGOCIO}"] = negocio.Nombre,
                ["{SUCURSAL}"] = sucursal.Nombre,
                ["{RFC}"] = negocio.Rfc ?? string.Empty,
                ["{DIRECCION}"] = sucursal.Direccion ?? string.Empty,
                ["{TELEFONO}"] = sucursal.Telefono ?? string.Empty,
                ["{CAJERO}"] = ticket.CajeroNombre,
                ["{CAJA}"] = CajaNombre,
                ["{FECHA}"] = ticket.Fecha.ToString("dd/MM/yyyy"),
                ["{HORA}"] = ticket.Fecha.ToString("HH:mm"),
                ["{FOLIO}"] = ticket.Folio,
                ["{TOTAL}"] = ticket.TotalFormato,
                ["{SUBTOTAL}"] = ticket.SubtotalFormato,
                ["{DESCUENTO}"] = ticket.DescuentoFormato,
                ["{FORMAPAGO}"] = ticket.FormasPago,
                ["{CAMBIO}"] = detalle != null ? detalle.CambioFormato : "$ 0.00",
                ["{ARTICULOS}"] = ticket.CantidadArticulos.ToString(),
                ["{CLIENTE}"] = ticket.ClienteNombre,
                ["{TARIFA}"] = string.IsNullOrWhiteSpace(ticket.ListaPrecioNombre) ? (detalle?.ListaPrecioNombre ?? "PRECIO GENERAL") : ticket.ListaPrecioNombre,
                ["{LISTA_PRECIOS}"] = string.IsNullOrWhiteSpace(ticket.ListaPrecioNombre) ? (detalle?.ListaPrecioNombre ?? "PRECIO GENERAL") : ticket.ListaPrecioNombre,
                ["{LISTA_PRECIO}"] = string.IsNullOrWhiteSpace(ticket.ListaPrecioNombre) ? (detalle?.ListaPrecioNombre ?? "PRECIO GENERAL") : ticket.ListaPrecioNombre
            };

            // In the variable map above, {LOGO} resolves to empty because the logo is drawn
            // separately through RutaLogo and TieneLogo. The three price-list keys share one
            // value: the summary's list name, else the detail's, else "PRECIO GENERAL".
            string encabezado = config.ObtenerEncabezado(TipoComprobanteTicket.Venta);
            string pie = config.ObtenerPie(TipoComprobanteTicket.Venta);

            // The header asks for a logo through either the brace or the bracket placeholder,
            // checked case-insensitively.
            bool tieneVariableLogo = !string.IsNullOrWhiteSpace(encabezado)
                                     && (encabezado.Contains("{LOGO}", StringComparison.OrdinalIgnoreCase)
                                         || encabezado.Contains("[LOGO]", StringComparison.OrdinalIgnoreCase));

            // The logo is shown only when the template asks for it, a path exists, and the file is
            // present on disk.
            TieneLogo = tieneVariableLogo
                        && !string.IsNullOrWhiteSpace(rutaLogoEfectiva)
                        && File.Exists(rutaLogoEfectiva);

            // Both header and footer resolve against the same variable map for the sale receipt
            // type.
            EncabezadoResolvido = _proveedorVariables.ResolverPlantilla(encabezado, TipoComprobanteTicket.Venta, variables);
            PieResolvido = _proveedorVariables.ResolverPlantilla(pie, TipoComprobanteTicket.Venta, variables);

            if (!string.IsNullOrWhiteSpace(EncabezadoResolvido))
            {
                // Removes bracketed logo markers that survived resolution, then trims any blank
                // lines they leave at the edges.
                EncabezadoResolvido = EncabezadoResolvido.Replace("[LOGO NEGOCIO]", string.Empty, StringComparison.OrdinalIgnoreCase)
                                                         .Replace("[LOGO]", string.Empty, StringComparison.OrdinalIgnoreCase)
                                                         .Trim();
            }

            if (string.IsNullOrWhiteSpace(PieResolvido))
            {
                // An empty footer gets a fixed thank-you line so the preview never ends bare.
                PieResolvido = "!Gracias por su preferencia!";
            }
        }
        catch (Exception ex)
        {
            // Errors are only logged, and the header and footer keep whatever they showed before.
            Log.Warning(ex, "No se pudo resolver plantilla de ticket para preview");
        }
    }

    /// <summary>
    /// Does nothing when there is no transaction or no external id, so no alert appears in that
    /// case.
    /// </summary>
    [RelayCommand]
    public void CopiarIdTransaccionTerminal()
    {
        if (TransaccionTerminalSeleccionada != null && !string.IsNullOrWhiteSpace(TransaccionTerminalSeleccionada.IdTransaccionExterna))
        {
            System.Windows.Clipboard.SetText(TransaccionTerminalSeleccionada.IdTransaccionExterna);
            MensajeAlerta = "[OK] ID de pago de Mercado Pago copiado al portapapeles";
            EsAlertaError = false;
        }
    }

    [RelayCommand]
    public void AbrirReciboDigitalTerminal()
    {
        // UseShellExecute hands the URL to the system's default handler. If that fails, the error
        // is only logged and the user sees nothing.
        if (TransaccionTerminalSeleccionada != null && !string.IsNullOrWhiteSpace(TransaccionTerminalSeleccionada.UrlReciboDigital))
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(TransaccionTerminalSeleccionada.UrlReciboDigital) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo abrir el recibo digital de la terminal");
            }
        }
    }

    /// <summary>
    /// Checks run in this order: permission, cancelled, then missing selection. The cancelled check
    /// tolerates null, so a missing selection reaches the third message.
    /// </summary>
    [RelayCommand]
    public async Task ReimprimirTicketAsync()
    {
        if (!TienePermisoReimprimir)
        {
            MostrarAlerta("No cuentas con permiso para reimprimir tickets de venta.", esError: true);
            return;
        }

        if (TicketSeleccionado?.EstaCancelado ?? false)
        {
            MostrarAlerta("No se puede reimprimir un ticket cancelado.", esError: true);
            return;
        }

        if (TicketSeleccionado == null)
        {
            MostrarAlerta("Seleccione un ticket para reimprimir", esError: true);
            return;
        }

        // Asegurar que tenemos el detalle del ticket
        if (DetalleTicketSeleccionado == null)
        {
            // The selection's background load may not have finished, so the detail is loaded here
            // and awaited before printing.
            await CargarDetalleTicketAsync(TicketSeleccionado);
        }

        // Still null means the load failed or the selection changed during the await.
        if (DetalleTicketSeleccionado == null)
        {
            MostrarAlerta("No se pudieron cargar los datos del ticket para imprimir", esError: true);
            return;
        }

        EstaImprimiendo = true;
        try
        {
            // Fusionar cliente del ticket resumen (si el detalle no lo lleva)
            if (!string.IsNullOrWhiteSpace(TicketSeleccionado.ClienteNombre))
            {
                // The summary's client name replaces an empty or generic "PÚBLICO EN GENERAL"
                // name. The with expression builds a copy, so the cached detail keeps the original
                // name while the displayed one changes.
                if (string.IsNullOrWhiteSpace(DetalleTicketSeleccionado.ClienteNombre) || 
                    DetalleTicketSeleccionado.ClienteNombre == "PÚBLICO EN GENERAL")
                {
                    DetalleTicketSeleccionado = DetalleTicketSeleccionado with { ClienteNombre = TicketSeleccionado.ClienteNombre };
                }
            }

            // Configuration is ensured again because a reprint can start before any preview has
            // loaded it.
            await AsegurarConfiguracionPlantillaAsync();

            var negocio = _negocioCache ?? new Negocio { Nombre = _appSesion.NegocioNombre };
            var sucursal = _sucursalCache ?? new Sucursal { Nombre = _appSesion.SucursalNombre };

            // The null argument is passed as is, and esCopia marks the printout as a copy.
            var resultado = await _servicioImpresion.ImprimirTicketVentaAsync(
                DetalleTicketSeleccionado,
                negocio,
                sucursal,
                null,
                esCopia: true);

            // A failed print result is shown as a warning with the service message rather than
            // thrown.
            if (resultado.EsExitoso)
            {
                MostrarAlerta($"Copia del ticket {TicketSeleccionado.Folio} enviada a impresión.", false);
            }
            else
            {
                MostrarAlerta($"Aviso de impresión: {resultado.Mensaje}", true);
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the print service land in the banner, and the finally block clears
            // the printing flag.
            Log.Error(ex, "Error al reimprimir ticket {Folio}", TicketSeleccionado.Folio);
            MostrarAlerta("Error al enviar a impresora: " + ex.Message, true);
        }
        finally
        {
            EstaImprimiendo = false;
        }
    }

    /// <summary>
    /// Imprime automáticamente el ticket de cancelación (Ticket de Devolución) en segundo plano.
    /// </summary>
    private async Task ImprimirTicketCancelacionAsync()
    {
        // The selection, detail and reason are read before the first await, so a later reload or
        // dialog reset cannot change what gets printed.
        var ticket = TicketSeleccionado;
        var detalle = DetalleTicketSeleccionado;
        var motivo = MotivoCancelacion.Trim();
        if (ticket == null) return;

        try
        {
            // Asegurar que tenemos el detalle del ticket
            if (detalle == null)
            {
                // A missing detail is fetched directly. The result is neither cached nor written
                // to the selection properties.
                var resultadoDetalle = await _servicioVenta.ConsultarTicketAsync(ticket.TicketId);
                if (resultadoDetalle.EsExitoso && resultadoDetalle.Datos != null)
                {
                    detalle = resultadoDetalle.Datos;
                }
            }

            // Without a detail nothing is printed and nothing is logged.
            if (detalle == null) return;

            // Fusionar cliente del ticket resumen (si el detalle no lo lleva)
            if (!string.IsNullOrWhiteSpace(ticket.ClienteNombre))
            {
                if (detalle == null || 
                    string.IsNullOrWhiteSpace(detalle.ClienteNombre) || 
                    detalle.ClienteNombre == "PÚBLICO EN GENERAL")
                {
                    if (detalle != null)
                    {
                        detalle = detalle with { ClienteNombre = ticket.ClienteNombre };
                    }
                }
            }

            // Each cache is filled directly when empty. If the repository returns null, the slip
            // is skipped silently by the check below.
            if (_negocioCache == null)
            {
                _negocioCache = await _repositorioNegocio.ObtenerNegocioAsync();
            }

            if (_sucursalCache == null)
            {
                _sucursalCache = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
            }

            if (_negocioCache != null && _sucursalCache != null)
            {
                // The cancellation time falls back to now and the cancelling user falls back to
                // the session user when the summary lacks them. Items come from the detail.
                var datosCancelacion = new DtoTicketCancelacionImpresion
                {
                    TicketId = ticket.TicketId,
                    Folio = ticket.Folio,
                    Fecha = ticket.Fecha,
                    FechaCancelacion = ticket.CanceladoEn ?? DateTime.Now,
                    NegocioId = _negocioCache.NegocioId,
                    NegocioNombre = _negocioCache.Nombre,
                    SucursalNombre = _sucursalCache.Nombre,
                    CajaId = ticket.CajaId,
                    CajaNombre = ticket.CajaNombre,
                    CajeroNombre = ticket.CajeroNombre,
                    ClienteNombre = ticket.ClienteNombre,
                    Subtotal = ticket.Subtotal,
                    Descuento = ticket.Descuento,
                    Total = ticket.Total,
                    FormaPago = ticket.FormasPago,
                    MotivoCancelacion = motivo,
                    CanceladoPorNombre = ticket.CanceladoPorNombre ?? _appSesion.UsuarioNombre,
                    Partidas = detalle?.Partidas ?? Array.Empty<DtoItemTicket>()
                };

                var resultado = await _servicioImpresion.ImprimirTicketCancelacionAsync(
                    datosCancelacion,
                    _negocioCache,
                    _sucursalCache);

                // A failed print only produces a log warning. The user has already been told the
                // cancellation succeeded.
                if (!resultado.EsExitoso)
                {
                    Log.Warning("No se pudo imprimir ticket de cancelación {Folio}: {Mensaje}", 
                        ticket.Folio, resultado.Mensaje);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al preparar impresión de cancelación {Folio}", ticket.Folio);
        }
    }

    /// <summary>
    /// Guard messages are shown before the dialog opens, so an invalid ticket never reaches the
    /// confirm step.
    /// </summary>
    [RelayCommand]
    public void AbrirDialogoCancelacion()
    {
        if (TicketSeleccionado == null)
        {
            MostrarAlerta("Seleccione un ticket para cancelar", esError: true);
            return;
        }

        if (TicketSeleccionado.EstaCancelado)
        {
            MostrarAlerta("Este ticket ya se encuentra cancelado.", esError: true);
            return;
        }

        if (TicketSeleccionado.EstaDevuelto)
        {
            MostrarAlerta("No se puede cancelar un ticket devuelto en su totalidad.", esError: true);
            return;
        }

        // Limpiar
        MotivoCancelacion = string.Empty;
        PinSupervisor = string.Empty;
        // Tickets without a cash payment start with the cash confirmation already true, so only
        // cash tickets ask the user to confirm returning money.
        ConfirmoDevolucionEfectivo = !TicketSeleccionado.TienePagoEfectivo;
        MensajeErrorDialogo = null;
        MostrarDialogoCancelacion = true;
    }

    /// <summary>
    /// Closing only hides the dialog and clears its error. The reason and PIN are reset on the next
    /// opening instead.
    /// </summary>
    [RelayCommand]
    public void CerrarDialogoCancelacion()
    {
        MostrarDialogoCancelacion = false;
        MensajeErrorDialogo = null;
    }

    [RelayCommand]
    public async Task ConfirmarCancelacionAsync()
    {
        // Validation errors stay inside the dialog, and the dialog stays open so the user can
        // correct them.
        if (TicketSeleccionado == null) return;

        if (string.IsNullOrWhiteSpace(MotivoCancelacion))
        {
            MensajeErrorDialogo = "Debe especificar el motivo de la cancelación.";
            return;
        }

        // The PIN is required only when the session lacks the cancel permission.
        if (RequierePinSupervisor && string.IsNullOrWhiteSpace(PinSupervisor))
        {
            MensajeErrorDialogo = "Debe ingresar el PIN de un supervisor o administrador autorizado.";
            return;
        }

        // EstaCargando drives the spinner. It also makes CargarTicketsAsync return early, which is
        // why it is cleared before the reload below.
        EstaCargando = true;
        MensajeErrorDialogo = null;

        try
        {
            // These values are captured before the service call, because the reload afterwards
            // replaces TicketSeleccionado.
            var ticketIdCancelado = TicketSeleccionado.TicketId;
            var folioCancelado = TicketSeleccionado.Folio;
            var fueCobradoConTerminal = TicketSeleccionado.FueCobradoConTerminal;

            // The PIN is sent trimmed only when required, otherwise as null. The cash confirmation
            // flag is forwarded unchanged.
            var resultado = await _servicioVenta.CancelarVentaAsync(
                ticketIdCancelado,
                MotivoCancelacion.Trim(),
                RequierePinSupervisor ? PinSupervisor.Trim() : null,
                ConfirmoDevolucionEfectivo);

            if (resultado.EsExitoso)
            {
                HuboCambios = true;
                _cacheDetallesTickets.Remove(ticketIdCancelado); // Invalidate cache for canceled ticket
                MostrarDialogoCancelacion = false;

                string mensajeExito = fueCobradoConTerminal 
                    ? $"Ticket {folioCancelado} cancelado. Stock restituido. Recuerde procesar la devolucion en Mercado Pago si aplica."
                    : $"Ticket {folioCancelado} cancelado exitosamente y stock restituido.";

                MostrarAlerta(mensajeExito, esError: false);

                // The cancellation slip is printed fire-and-forget so the list reloads without
                // waiting on the printer. It captures the selected ticket and its detail before the
                // reload below can replace that selection. Print failures are only logged
                // and never reach the user.
                var tareaImpresion = ImprimirTicketCancelacionAsync();
                // The wrapper only awaits the already-started print task, so any fault is logged
                // instead of going unobserved.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await tareaImpresion;
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error al imprimir ticket de cancelación {Folio}", folioCancelado);
                    }
                });

                // Cleared here so the reload is not swallowed by CargarTicketsAsync's EstaCargando
                // guard.
                EstaCargando = false;

                await CargarTicketsAsync();
                
                // Reseleccionar detalle actualizado
                if (TicketSeleccionado != null && TicketSeleccionado.TicketId == ticketIdCancelado)
                {
                    // The cache entry was removed above, so this fetches the post-cancellation
                    // detail and preview when the cancelled ticket is still selected.
                    await CargarDetalleTicketAsync(TicketSeleccionado);
                }
            }
            else
            {
                // On a failed cancellation the dialog stays open, and the same message appears
                // both inside it and in the window banner.
                MensajeErrorDialogo = resultado.Mensaje ?? "No se pudo cancelar el ticket.";
                MostrarAlerta(resultado.Mensaje ?? "No se pudo cancelar el ticket", esError: true);
            }
        }
        catch (Exception ex)
        {
            // The selection is read with a null check because an exception thrown after the reload
            // could find no ticket selected.
            Log.Error(ex, "Error al cancelar ticket {Folio}", TicketSeleccionado?.Folio);
            MensajeErrorDialogo = "Error inesperado: " + ex.Message;
            MostrarAlerta("Error inesperado: " + ex.Message, esError: true);
        }
        finally
        {
            // Also covers the failure and exception paths, which never reach the earlier reset.
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Writes the text and the error flag together, so the banner style always matches the latest
    /// message.
    /// </summary>
    private void MostrarAlerta(string mensaje, bool esError)
    {
        MensajeAlerta = mensaje;
        EsAlertaError = esError;
    }
}
