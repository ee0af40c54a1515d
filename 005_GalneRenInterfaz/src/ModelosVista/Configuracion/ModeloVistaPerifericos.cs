/*
 * Backs a peripherals settings view by holding injected services for printing, the cash drawer,
 * the scale, payment gateways, biometrics and attendance, along with the observable state the view
 * binds to. The fingerprint section reads the reader's status and turns it into a status text and
 * a colour variant. Its test capture races the reader against a 12-second delay, then refreshes
 * that status. The attendance commands share one order: check the date range, filter entries
 * already cached in memory if there are any, and otherwise sync with the clock only when it is
 * active and has a non-blank IP.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;
using Wpf.Ui;
using Wpf.Ui.Appearance;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaPerifericos : ModeloVistaBase, GalneRen.Nucleo.Contratos.IActivableVista
{
    #region Campos privados
    private readonly IServicioConfiguracionPerifericos _servicioConfiguracion;
    private readonly IServicioImpresion _servicioImpresion;
    private readonly IServicioCajonDinero _servicioCajon;
    private readonly IServicioBascula _servicioBascula;
    private readonly IAppSesion _sesion;
    private readonly IProveedorVariablesTicket? _proveedorVariables;
    private readonly IServicioNotificacionCambios? _notificador;
    private readonly IServicioConfiguracionPasarelas _servicioPasarelas;
    private readonly IFabricaTerminalPago _fabricaTerminal;
    private readonly IServicioOAuthMercadoPago _servicioOAuth;
    /// <summary>
    /// Optional; every attendance command shown returns at once when it is null.
    /// </summary>
    private readonly IServicioControlAsistencia? _servicioAsistencia;
    private readonly IServicioExportacion? _servicioExportacion;
    /// <summary>
    /// Optional; when null, the status refresh shows a neutral "not available" state and the test
    /// capture reports that the service is not initialised.
    /// </summary>
    private readonly IServicioBiometria? _servicioBiometria;

    private bool _cargandoConfiguracion;
    private bool _datosCargados;
    private CancellationTokenSource? _ctsAutoGuardado;
    #endregion

    #region Propiedades observables
    [ObservableProperty]
    private bool _mostrarTerminalBancaria;

    [ObservableProperty]
    private bool _mostrarDisenoTickets;

    [ObservableProperty]
    private bool _mostrarChecador;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTerminalPagoVinculada))] // 🔥 Auto-notificar botón guardar
    private bool _terminalHabilitada;

    private string? _pasarelaId;

    [ObservableProperty]
    private bool _estaConectandoOAuth;

    [ObservableProperty]
    private bool _mostrarCredencialesAvanzadas;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TipoVinculacionCuentaTexto))]
    private bool _esCuentaOAuth;

    /// <summary>
    /// Seven computed properties derive from the sandbox flag. Any new property that reads it must
    /// be added to this list, or the view will keep showing stale environment text after the mode
    /// changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsModoProduccion))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeAmbiente))]
    [NotifyPropertyChangedFor(nameof(VarianteBadgeAmbiente))]
    [NotifyPropertyChangedFor(nameof(IconoBadgeAmbiente))]
    [NotifyPropertyChangedFor(nameof(TituloAmbienteTexto))]
    [NotifyPropertyChangedFor(nameof(MensajeAmbienteOperativo))]
    [NotifyPropertyChangedFor(nameof(SubtituloCuentaOAuthTexto))]
    private bool _modoSandbox;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarAvisoSinTerminalesDetectadas))]
    [NotifyPropertyChangedFor(nameof(PlaceholderSelectorTerminales))]
    private bool _estaBuscandoTerminales;

    [ObservableProperty]
    private bool _estaProbandoConexion;

    private bool _interrumpiendoCambioModo;

    /// <summary>
    /// Every computed property that reads the selected terminal is listed here, so the button text,
    /// the detail labels and whether saving is allowed refresh together when the selection changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTerminalSeleccionada))]
    [NotifyPropertyChangedFor(nameof(EsMismaTerminalVinculada))]
    [NotifyPropertyChangedFor(nameof(PuedeGuardarVinculacion))]
    [NotifyPropertyChangedFor(nameof(TextoBotonVincular))]
    [NotifyPropertyChangedFor(nameof(TerminalSeleccionadaDetalleTexto))]
    [NotifyPropertyChangedFor(nameof(TerminalSeleccionadaIdTexto))]
    private DtoDispositivoTerminal? _terminalSeleccionada;

    private TipoComprobanteTicket _tipoAnterior = TipoComprobanteTicket.Venta;

    [ObservableProperty]
    private bool _esPreviewCorte;

    [ObservableProperty]
    private bool _esPreviewMovimiento;

    [ObservableProperty]
    private bool _esPreviewValeEnvase;

    [ObservableProperty]
    private ModoImpresionTicketVenta _modoImpresionVenta;

    [ObservableProperty]
    private bool _imprimirComprobanteMovimientoInventarioPorDefecto = true;

    [ObservableProperty]
    private string? _rutaLogo;

    [ObservableProperty]
    private bool _tieneLogo;

    [ObservableProperty]
    private ModoAperturaCajon _modoAperturaCajon;

    [ObservableProperty]
    private MarcaBascula _marcaBascula;

    [ObservableProperty]
    private decimal _pesoActual;

    [ObservableProperty]
    private int _contadorLecturasLector;

    [ObservableProperty]
    private bool _lectorOperativo = true;

    [ObservableProperty]
    private bool _esError;

    private CancellationTokenSource? _ctsOAuth;
    #endregion

    #region Propiedades Observables Biométricas
    [ObservableProperty]
    private bool _lectorHuellaConectado;

    [ObservableProperty]
    private bool _estaProbandoLectorHuella;
    #endregion

    #region Comandos Biométricos (Hardware DigitalPersona)

    /// <summary>
    /// Performs only one status refresh; no other setup happens here.
    /// </summary>
    public async Task InicializarBiometriaAsync()
    {
        await ActualizarEstadoLectorHuellaAsync();
    }
    
    [RelayCommand]
    public async Task ActualizarEstadoLectorHuellaAsync()
    {
        // Sets a neutral state and returns before the try block, so a missing service never shows
        // up as an error.
        if (_servicioBiometria is null) 
        {
            LectorHuellaTextoEstado = "No disponible";
            LectorHuellaVariante = "neutro";
            LectorHuellaConectado = false;
            return;
        }

        // Exceptions from the query are caught below and turned into a danger state, so the
        // command never faults the view.
        try
        {
            var res = await _servicioBiometria.ObtenerEstadoLectorAsync();
            if (res.EsExitoso && res.Datos is not null)
            {
                var info = res.Datos;
                // A blank model gets a default label, but the switch below overwrites the model
                // for the driver-missing and fallback states. The reported model therefore
                // survives only for Listo and Capturando.
                LectorHuellaModelo = string.IsNullOrWhiteSpace(info.Modelo) 
                    ? "DigitalPersona U.are.U" 
                    : info.Modelo;
                LectorHuellaSerie = info.NumeroSerie ?? string.Empty;
                LectorHuellaConectado = info.Conectado;

                // Capturando counts as ready, so a reader already busy still shows success. Every
                // state not listed, disconnected or otherwise, falls to the default warning.
                switch (info.Estado)
                {
                    case EstadoHardwareLector.Listo:
                    case EstadoHardwareLector.Capturando:
                        LectorHuellaTextoEstado = "Listo y Conectado";
                        LectorHuellaVariante = "exito";
                        break;
                    case EstadoHardwareLector.DriverNoInstalado:
                        LectorHuellaTextoEstado = "Driver no instalado";
                        LectorHuellaVariante = "peligro";
                        LectorHuellaModelo = "Driver no detectado (Instalar DigitalPersona RTE)";
                        break;
                    default:
                        LectorHuellaTextoEstado = "Desconectado";
                        LectorHuellaVariante = "advertencia";
                        LectorHuellaModelo = "Sin lector detectado (Compatible: DigitalPersona U.are.U 4500/5100)";
                        break;
                }
            }
            else
            {
                // A failed result or null data resets only the status and the connected flag. The
                // model and serial keep whatever the last successful read set.
                LectorHuellaTextoEstado = "Desconectado";
                LectorHuellaVariante = "advertencia";
                LectorHuellaConectado = false;
            }
        }
        catch
        {
            LectorHuellaTextoEstado = "Error al consultar";
            LectorHuellaVariante = "peligro";
            LectorHuellaConectado = false;
        }
    }

    [RelayCommand]
    public async Task ProbarLecturaLectorHuellaAsync()
    {
        if (_servicioBiometria is null)
        {
            MensajePruebaHuella = "Servicio biométrico no inicializado.";
            return;
        }

        // Stops re-entry, so a second click during a running capture does nothing instead of
        // starting another capture.
        if (EstaProbandoLectorHuella) return;

        EstaProbandoLectorHuella = true;
        MensajePruebaHuella = "Luz azul activa. Apoya cualquier dedo sobre el cristal del lector ahora...";

        try
        {
            // The token and the delay both run 12 seconds, so the delay task ends around then
            // either way. Task.WhenAny returns it without throwing even if it ended through
            // cancellation.
            var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            
            var tareaCaptura = _servicioBiometria.CapturarMuestraEnrolamientoAsync(1);
            
            var tareaTimeout = Task.Delay(12000, cts.Token);
            
            var completada = await Task.WhenAny(tareaCaptura, tareaTimeout);
            
            // The reference comparison tells which task finished first; only a finished capture is
            // read.
            if (completada == tareaCaptura)
            {
                // The capture has already completed, so this await returns at once. Any exception
                // it faulted with is rethrown here and handled by the catch below.
                var res = await tareaCaptura;
                if (res.EsExitoso && res.Datos is not null)
                {
                    // Any quality other than Buena or Excelente, including values added later to
                    // the enum, is reported as Insuficiente.
                    string calidadTexto = res.Datos.Calidad switch
                    {
                        CalidadHuella.Buena => "Buena",
                        CalidadHuella.Excelente => "Excelente",
                        _ => "Insuficiente"
                    };
                    MensajePruebaHuella = $"[OK] Captura exitosa. Calidad: {calidadTexto}. El sensor óptico opera con precisión.";
                }
                else
                {
                    // Uses the service's own message when it has one, otherwise a generic
                    // no-valid-print text.
                    MensajePruebaHuella = $"[AVISO] {res.Mensaje ?? "No se detectó una huella válida."}";
                }
            }
            else
            {
                MensajePruebaHuella = "[INFO] Tiempo de espera agotado. No se detectó ningún dedo colocado en el lector.";
            }
        }
        catch (Exception ex)
        {
            MensajePruebaHuella = $"[ERROR] Error durante la prueba: {ex.Message}";
        }
        finally
        {
            // The flag is cleared before the refresh so the button comes back even if the refresh
            // is slow. The refresh then runs after success, a timeout or an error alike.
            EstaProbandoLectorHuella = false;
            await ActualizarEstadoLectorHuellaAsync();
        }
    }
    #endregion

    #region Campos de Asistencia / Checador
    [ObservableProperty]
    private int _subPestanaAsistencia; // 0: Reporte, 1: Crudo, 2: Configuración

    [ObservableProperty]
    private int _totalMarcajesPeriodo;

    [ObservableProperty]
    private double _totalHorasPeriodo;
    
    [ObservableProperty]
    private bool _estaSincronizandoChecador;

    [ObservableProperty]
    private bool _estaProbandoChecador;

    [ObservableProperty]
    private DtoEstadoChecador? _estadoChecador;
    #endregion

    #region Getters Calculados Bindables
    /// <summary>
    /// These are plain computed getters, so the view sees new values only when a change
    /// notification is raised for them.
    /// </summary>
    public string EtiquetaTarjetaChecador => !ChecadorConfig.Activo ? "CHECADOR (OPCIONAL)" : "CHECADOR VINCULADO";
    public string ValorTarjetaChecador => !ChecadorConfig.Activo ? "Opcional / Inactivo" : ChecadorConfig.Modelo;
    public string SubtextoTarjetaChecador => !ChecadorConfig.Activo ? "Sin checador configurado" : $"IP: {ChecadorConfig.Ip}";

    /// <summary>
    /// Three cases: an inactive clock gives the not-configured title. An active clock with an empty
    /// cache says nothing is downloaded. An active clock with cached entries means the filter
    /// matched nothing in the chosen dates.
    /// </summary>
    public string TituloVacioReporte => !ChecadorConfig.Activo ? "Reloj checador no configurado" : (_cacheMarcajesChecador.Count == 0 ? "Sin datos descargados en memoria" : "No hay marcajes en el período seleccionado");
    public string MensajeVacioReporte => !ChecadorConfig.Activo ? "Para consultar el reporte de asistencia, configure y vincule primero su reloj checador Anviz en la red local." :
                                        (_cacheMarcajesChecador.Count == 0 ? "Pulsa 'Consultar del Checador' para actualizar las checadas directamente del dispositivo a la memoria sin saturar la base de datos." :
                                        "No se encontraron checadas en las fechas seleccionadas. Puedes ampliar el rango 'Desde / Hasta' o volver a consultar.");
    /// <summary>
    /// Uses the same Activo split as EjecutarAccionVacioReporteAsync, so the button label matches
    /// what clicking it does.
    /// </summary>
    public string TextoAccionVacioReporte => !ChecadorConfig.Activo ? "Configurar Checador" : "Consultar del Checador";
    public string IconoAccionVacioReporte => !ChecadorConfig.Activo ? "Settings24" : "ArrowSync24";
    #endregion

    #region Comandos Asistencia / Checador
    [RelayCommand]
    public async Task CargarDatosAsistenciaAsync()
    {
        if (_servicioAsistencia is null) return;
        // The configuration must load first, because the tab choice below reads ChecadorConfig.
        await CargarConfiguracionChecadorAsync();
        
        // Si el checador no está vinculado o no está configurado, mostrar directamente la subpestaña de configuración
        if (!ChecadorConfig.Activo || (!ChecadorConfig.UltimaSincronizacionUtc.HasValue && (ChecadorConfig.Modelo == "Auto-detectar" || string.IsNullOrWhiteSpace(ChecadorConfig.Modelo))))
        {
            // For example, Activo true with no UltimaSincronizacionUtc and Modelo "Auto-detectar"
            // or blank lands here. Activo true with any recorded sync time goes to the report
            // instead.
            SubPestanaAsistencia = 2;
        }
        else
        {
            SubPestanaAsistencia = 0; // Pestaña Reporte Mensual
            // On load, only the existing cache is filtered; no device sync is started here.
            if (_cacheMarcajesChecador.Count > 0)
            {
                AplicarFiltrosEnMemoria();
            }
        }
    }
    
    [RelayCommand]
    public void IrAConfiguracionChecador()
    {
        SubPestanaAsistencia = 2;
    }

    [RelayCommand]
    public async Task EjecutarAccionVacioReporteAsync()
    {
        if (!ChecadorConfig.Activo)
        {
            SubPestanaAsistencia = 2;
        }
        else
        {
            // Runs when the clock is active, so the empty-state button fetches data instead of
            // opening settings.
            await SincronizarChecadorAsync();
        }
    }

    [RelayCommand]
    public async Task ConsultarReporteAsistenciaAsync()
    {
        if (_servicioAsistencia is null) return;

        // Stops before touching the configuration, so an invalid range saves nothing.
        if (FechaInicioAsistencia > FechaFinAsistencia)
        {
            MostrarError("La fecha inicial ('Desde') no puede ser posterior a la fecha final ('Hasta').");
            return;
        }

        // Guardar parámetros
        if (ChecadorConfig.HoraEntradaEsperada != HoraEntradaFiltro || ChecadorConfig.ToleranciaMinutos != ToleranciaMinutosFiltro)
        {
            // The filter values are copied into the configuration only when they differ. The save
            // then runs on the thread pool without being awaited, so the report continues at once
            // and the save's outcome is not observed here.
            ChecadorConfig.HoraEntradaEsperada = HoraEntradaFiltro;
            ChecadorConfig.ToleranciaMinutos = ToleranciaMinutosFiltro;
            // Local copies fix the service and the configuration instance that the background save
            // will use.
            var serv = _servicioAsistencia;
            var conf = ChecadorConfig;
            _ = Task.Run(async () => await serv.GuardarConfiguracionChecadorAsync(conf));
        }

        // The raw-entries tab is handed to the history command, which runs its own date check and
        // uses the same cache.
        if (SubPestanaAsistencia == 1) // Pestaña Marcajes Crudos
        {
            await ConsultarHistorialMarcajesAsync();
            return;
        }

        // Si ya tenemos marcajes descargados del checador en memoria RAM, filtrarlos al instante sin red
        if (_cacheMarcajesChecador.Count > 0)
        {
            AplicarFiltrosEnMemoria();
            return;
        }

        // Si no hay caché local, realizar la sincronización automática
        if (ChecadorConfig.Activo && !string.IsNullOrWhiteSpace(ChecadorConfig.Ip))
        {
            // Syncs only when the clock is active and has a non-blank IP, because the device is
            // reached at that address.
            await SincronizarChecadorAsync();
        }
        else
        {
            // Limpiar la tabla
            ReporteAsistencias = [];
            // Totals are zeroed and the empty flag set, so the view shows the empty-state card
            // instead of old figures.
            TotalHorasPeriodo = 0;
            TotalMarcajesPeriodo = 0;
            NoHayReporteAsistencias = true;
        }
    }

    [RelayCommand]
    public async Task ConsultarHistorialMarcajesAsync()
    {
        // Follows the report command's flow for the raw-entries view, without saving the filter
        // parameters.
        if (_servicioAsistencia is null) return;

        if (FechaInicioAsistencia > FechaFinAsistencia)
        {
            MostrarError("La fecha inicial ('Desde') no puede ser posterior a la fecha final ('Hasta').");
            return;
        }

        // Shares the cache and filter routine with the report, so one sync fills both tabs.
        if (_cacheMarcajesChecador.Count > 0)
        {
            AplicarFiltrosEnMemoria();
            return;
        }

        if (ChecadorConfig.Activo && !string.IsNullOrWhiteSpace(ChecadorConfig.Ip))
        {
            await SincronizarChecadorAsync();
        }
        else
        {
            // An empty collection plus the flag makes the raw-entries view show its empty state.
            MarcajesCrudos = [];
            NoHayMarcajesCrudos = true;
        }
    }
    #endregion
}
