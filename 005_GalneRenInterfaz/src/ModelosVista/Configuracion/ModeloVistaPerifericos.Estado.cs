using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Reactive.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Servicios;
using System.Drawing.Printing;
using System.IO.Ports;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// Modelo de vista para la pestaña de Configuración de Hardware (Periféricos).
/// Se organiza mediante pestañas laterales y cuenta con vistas previas dinámicas en tiempo real.
/// </summary>
public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
{
    // ==========================================================
    // PROPIEDADES BIOMÉTRICO (LECTOR DE HUELLA HARDWARE)
    // ==========================================================
    [ObservableProperty]
    private string _lectorHuellaTextoEstado = "Detectando...";

    [ObservableProperty]
    private string _lectorHuellaVariante = "neutro";

    [ObservableProperty]
    private string _lectorHuellaModelo = "DigitalPersona U.are.U";

    [ObservableProperty]
    private string _lectorHuellaSerie = string.Empty;

    [ObservableProperty]
    private string _mensajePruebaHuella = "Haz clic en 'Probar Lectura' y apoya cualquier dedo sobre el cristal cuando encienda la luz azul.";

    private readonly List<DtoMarcajeChecador> _cacheMarcajesChecador = new();

    [ObservableProperty]
    private ObservableCollection<DtoReporteAsistenciaDia> _reporteAsistencias = new();

    [ObservableProperty]
    private ObservableCollection<DtoMarcajeChecador> _marcajesCrudos = new();

    [ObservableProperty]
    private ObservableCollection<DtoUsuarioChecador> _usuariosChecador = new();

    [ObservableProperty]
    private DateTime _fechaInicioAsistencia = DateTime.Today.AddDays(-7);

    [ObservableProperty]
    private DateTime _fechaFinAsistencia = DateTime.Today;

    [ObservableProperty]
    private string _horaEntradaFiltro = "";

    [ObservableProperty]
    private int _toleranciaMinutosFiltro = 10;

    [ObservableProperty]
    private bool _noHayReporteAsistencias = true;

    [ObservableProperty]
    private bool _noHayMarcajesCrudos = true;

    [ObservableProperty]
    private bool _noHayUsuariosChecador = true;

    /// <summary>
    /// Configuración del checador biométrico de red.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EtiquetaTarjetaChecador))]
    [NotifyPropertyChangedFor(nameof(ValorTarjetaChecador))]
    [NotifyPropertyChangedFor(nameof(SubtextoTarjetaChecador))]
    [NotifyPropertyChangedFor(nameof(TituloVacioReporte))]
    [NotifyPropertyChangedFor(nameof(MensajeVacioReporte))]
    [NotifyPropertyChangedFor(nameof(TextoAccionVacioReporte))]
    [NotifyPropertyChangedFor(nameof(IconoAccionVacioReporte))]
    private DtoDispositivoChecador _checadorConfig = new();

    [ObservableProperty]
    private string _mensajeEstadoChecador = "Módulo opcional. Activa la casilla de integración solo si cuentas con un checador biométrico en tu red local (LAN).";

    [ObservableProperty]
    private string _varianteEstadoChecador = "info";

    /// <summary>
    /// Coleccion observable de impresoras locales instaladas detectadas en Windows.
    /// </summary>
    public ObservableCollection<string> ImpresorasInstaladas { get; } = new();

    /// <summary>
    /// Colección observable de puertos COM ocupados o disponibles en el catálogo de Windows.
    /// </summary>
    public ObservableCollection<string> PuertosComDisponibles { get; } = new();

    /// <summary>
    /// Variables dinámicas disponibles para los editores de plantillas agrupadas por pestaña.
    /// </summary>
    public ObservableCollection<VariableDisponibleDto> VariablesDisponibles { get; } = new();

    // ==========================================================
    // ENRUTAMIENTO NAVEGACIÓN INTERNA SUBMENÚ
    // ==========================================================
    /// <summary>
    /// Indica si se debe mostrar la subsección de Hardware (Impresora, Báscula, Cajón).
    /// </summary>
    [ObservableProperty]
    private bool _mostrarHardware = true;

    // Each sub-section command shows its own panel and hides the other three.
    [RelayCommand]
    private void VerHardware() => MostrarSeccion(hardware: true);

    [RelayCommand]
    private void VerDisenoTickets() => MostrarSeccion(disenoTickets: true);

    [RelayCommand]
    private void VerTerminalBancaria() => MostrarSeccion(terminalBancaria: true);

    [RelayCommand]
    private void VerChecador() => MostrarSeccion(checador: true);

    private void MostrarSeccion(bool hardware = false, bool disenoTickets = false, bool terminalBancaria = false, bool checador = false)
    {
        MostrarHardware = hardware;
        MostrarDisenoTickets = disenoTickets;
        MostrarTerminalBancaria = terminalBancaria;
        MostrarChecador = checador;
    }

    // ==========================================================
    // PROVEEDOR DE LA TERMINAL BANCARIA / CHECADOR BIOMÉTRICO (v3.59.16+)
    // ==========================================================
    /// <summary>
    /// Proveedor de terminal Cobro<->Terminal y checador biometrico. Cambiar entre Off, Acuda Net (POS/red) y Soft Clever (ECR/USB).
    /// </summary>
    [ObservableProperty]
    private ProveedorTerminalPago _terminalProveedor = ProveedorTerminalPago.MercadoPago;

    /// <summary>
    /// Identificador del dispositivo asignado en la central de Mercado Pago.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTerminalPagoVinculada))]
    [NotifyPropertyChangedFor(nameof(DispositivoIdTexto))]
    [NotifyPropertyChangedFor(nameof(TerminalNombreTexto))]
    [NotifyPropertyChangedFor(nameof(EstadoTerminalBancoTexto))]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoTerminalBanco))]
    [NotifyPropertyChangedFor(nameof(IconoEstadoTerminalBanco))]
    [NotifyPropertyChangedFor(nameof(EsMismaTerminalVinculada))]
    [NotifyPropertyChangedFor(nameof(PuedeGuardarVinculacion))]
    [NotifyPropertyChangedFor(nameof(TextoBotonVincular))]
    private string _terminalDeviceId = string.Empty;

    /// <summary>
    /// Alias amigable del dispositivo (ej. Caja Principal).
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TerminalNombreTexto))]
    [NotifyPropertyChangedFor(nameof(EstadoTerminalBancoTexto))]
    private string _terminalNombre = string.Empty;

    /// <summary>
    /// Tiempo de espera en segundos para los intentos de cobro (60-180).
    /// </summary>
    [ObservableProperty]
    private int _terminalTimeout = 90;

    /// <summary>
    /// Indica si el cobro se dispara de forma automática al seleccionar tarjeta en terminal.
    /// </summary>
    [ObservableProperty]
    private bool _terminalCobroAutomatico = true;

    /// <summary>
    /// Indica si se delega la impresión del voucher térmico a la terminal física.
    /// </summary>
    [ObservableProperty]
    private bool _terminalImprimirVoucher = true;

    /// <summary>
    /// Token de acceso personal (PAT) de Mercado Pago para consultar y configurar dispositivos.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TokenMercadoPagoEnmascarado))]
    [NotifyPropertyChangedFor(nameof(TieneCambiosTokenPendientes))]
    [NotifyPropertyChangedFor(nameof(TieneCuentaMercadoPagoConectada))]
    [NotifyPropertyChangedFor(nameof(TipoVinculacionCuentaTexto))]
    [NotifyPropertyChangedFor(nameof(EstadoCuentaOAuthTexto))]
    [NotifyPropertyChangedFor(nameof(SubtituloCuentaOAuthTexto))]
    [NotifyPropertyChangedFor(nameof(TieneTerminalPagoVinculada))]
    [NotifyPropertyChangedFor(nameof(DispositivoIdTexto))]
    [NotifyPropertyChangedFor(nameof(TerminalNombreTexto))]
    [NotifyPropertyChangedFor(nameof(EstadoTerminalBancoTexto))]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoTerminalBanco))]
    [NotifyPropertyChangedFor(nameof(IconoEstadoTerminalBanco))]
    private string _tokenMercadoPago = string.Empty;
    private string _tokenMercadoPagoOriginal = string.Empty;

    /// <summary>Texto de estado vivo del flujo OAuth mostrado al cajero mientras el backend espera.</summary>
    [ObservableProperty]
    private string _textoEstadoOAuth = "Esperando autorización en el navegador...";

    /// <summary>Detalle secundario del estado actual del OAuth (qué pasa, qué hacer si algo falla).</summary>
    [ObservableProperty]
    private string _subtextoEstadoOAuth = "Inicia sesión y autoriza en Mercado Pago. Si cerraste la ventana por error, puedes cancelar aquí para volver a intentar.";

    /// <summary>Indica si el botón de "Cancelar vinculación" es visible (durante espera del OAuth).</summary>
    [ObservableProperty]
    private bool _puedeCancelarOAuth = true;

    /// <summary>Colección de las terminales reportadas por Mercado Pago Point API.</summary>
    public ObservableCollection<DtoDispositivoTerminal> TerminalesDetectadas { get; } = new();

    /// <summary>
    /// Tipo de conexión de la impresora térmica seleccionada.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsImpresoraWindows))]
    [NotifyPropertyChangedFor(nameof(EsImpresoraRed))]
    [NotifyPropertyChangedFor(nameof(EsImpresoraActiva))]
    [NotifyPropertyChangedFor(nameof(EsImpresoraDesactivada))]
    private TipoConexionImpresora _tipoConexionImpresora = TipoConexionImpresora.WindowsSpooler;

    /// <summary>
    /// Nombre del dispositivo o impresora seleccionada actualmente.
    /// </summary>
    [ObservableProperty]
    private string _impresoraSeleccionada = string.Empty;

    /// <summary>
    /// Dirección IP de la impresora por Red.
    /// </summary>
    [ObservableProperty]
    private string _direccionIpRed = string.Empty;

    /// <summary>
    /// Puerto TCP/IP (usualmente 9100).
    /// </summary>
    [ObservableProperty]
    private int _puertoTcpRed = 9100;

    /// <summary>
    /// Ancho del papel térmico (58mm u 80mm).
    /// </summary>
    [ObservableProperty]
    private AnchoPapelImpresora _anchoPapel = AnchoPapelImpresora.Mm80;

    /// <summary>
    /// Indica si se envía el comando de corte parcial de papel automático.
    /// </summary>
    [ObservableProperty]
    private bool _cortarPapel = true;

    // ==========================================================
    // PROPIEDADES DISEÑO DE TICKETS E IMPRESIÓN
    // ==========================================================
    [ObservableProperty]
    private string _encabezadoVenta = "{LOGO}\n{NEGOCIO}";

    [ObservableProperty]
    private string _pieVenta = "!Gracias por su preferencia!";

    [ObservableProperty]
    private string _encabezadoCorte = "{LOGO}\n{NEGOCIO}\n{TIPO_CORTE}\nCONTROL INTERNO Y AUDITORIA DE CAJA";

    [ObservableProperty]
    private string _pieCorte = "Documento de control contable y administrativo.\nVálido únicamente con firmas de conformidad.";

    [ObservableProperty]
    private string _encabezadoMovimiento = "{LOGO}\n{NEGOCIO}\nVALE DE CAJA - CONTROL INTERNO";

    [ObservableProperty]
    private string _pieMovimiento = "Comprobante de movimiento de efectivo en caja chica.\nEntregado por: ________________  Recibido por: ________________";

    // Comprobante de Vale de Envase (v3.52.0+)
    [ObservableProperty]
    private string _encabezadoValeEnvase = "{LOGO}\n{NEGOCIO}\n{SUCURSAL}\nVALE DE ENVASE RETORNABLE";

    [ObservableProperty]
    private string _pieValeEnvase = "Presenta este comprobante para la devolucion de tu dinero.\nValido por {DIAS_VIGENCIA}. Vence: {FECHA_VENCIMIENTO}.\nCanje exclusivo en: {SUCURSAL_CANJE}.";

    // Pestañas Diseño de Tickets (v3.49.0+)
    [ObservableProperty]
    private string _tituloPlantillaActiva = "Ticket de Venta al Público";

    [ObservableProperty]
    private string _encabezadoTicket = "{LOGO}\n{NEGOCIO}";

    [ObservableProperty]
    private string _pieTicket = "!Gracias por su preferencia!";

    [ObservableProperty]
    private string _tipoTicketPreview = "venta";

    [ObservableProperty]
    private bool _esPreviewVenta = true;

    /// <summary>
    /// Controla si los comprobantes de movimiento de inventario (entradas, ajustes, transferencias) 
    /// se imprimen ticket desglosado o se acumulan en hoja carta A4/Oficio.
    /// </summary>
    [ObservableProperty]
    private ModoImpresionInventario _modoImpresionInventario = ModoImpresionInventario.Automatico;

    [ObservableProperty]
    private string _encabezadoResolvido = string.Empty;

    [ObservableProperty]
    private string _pieResolvido = string.Empty;

    [ObservableProperty]
    private double _anchoSimuladorTicket = 340.0;

    [ObservableProperty]
    private string _separadorTicket = "------------------------------------------------";

    [ObservableProperty]
    private string _separadorDobleTicket = "================================================";

    // ==========================================================
    // PROPIEDADES CAJON DE EFECTIVO (RJ11)
    // ==========================================================
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsCajonActivo))]
    [NotifyPropertyChangedFor(nameof(EsCajonDesactivado))]
    private bool _cajonHabilitado = true;

    [ObservableProperty]
    private string _puertoComCajon = string.Empty;

    [ObservableProperty]
    private string _secuenciaHexCajon = "1B,70,00,19,FA";

    [ObservableProperty]
    private bool _abrirSoloEnEfectivo = true;

    // ==========================================================
    // PROPIEDADES BÁSCULA (RUPTURA SERIAL REDUCTION CONNECT)
    // ==========================================================
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsBasculaActiva))]
    [NotifyPropertyChangedFor(nameof(EsBasculaDesactivada))]
    [NotifyPropertyChangedFor(nameof(EsBasculaSerial))]
    [NotifyPropertyChangedFor(nameof(EsBasculaSimulador))]
    private TipoBascula _tipoBascula = TipoBascula.Simulador;

    [ObservableProperty]
    private string _puertoComBascula = "COM1";

    [ObservableProperty]
    private int _baudiosBascula = 9600;

    [ObservableProperty]
    private string _pesoDisplay = "0.000 kg";

    [ObservableProperty]
    private decimal _pesoSimuladoInput = 1.250m;

    // ==========================================================
    // PROPIEDADES LECTOR DE CÓDIGOS DE BARRAS
    // ==========================================================
    [ObservableProperty]
    private string _codigoEscaneadoPrueba = string.Empty;

    [ObservableProperty]
    private string _ultimoCodigoLeido = "Ningún código escaneado aún";

    [ObservableProperty]
    private string _detalleLecturaLector = "Conecte su escáner USB o Bluetooth y lea cualquier código de barras.";

    /// <summary>
    /// Constructor del Modelo de Vista inyectando las interfaces de configuración, hardware y sesión.
    /// </summary>
    /// <param name="servicioConfiguracion">Servicio de configuración gráfica de periféricos.</param>
    /// <param name="servicioImpresion">Servicio físico de impresión térmica.</param>
    /// <param name="servicioCajon">Servicio físico del cajón de dinero.</param>
    /// <param name="servicioBascula">Servicio de conexión y lectura de la báscula en serie.</param>
    /// <param name="sesion">Sesión de usuario activa.</param>
    public ModeloVistaPerifericos(
        IServicioConfiguracionPerifericos servicioConfiguracion,
        IServicioImpresion servicioImpresion,
        IServicioCajonDinero servicioCajon,
        IServicioBascula servicioBascula,
        IAppSesion sesion,
        IProveedorVariablesTicket? proveedorVariables = null,
        IServicioNotificacionCambios? notificador = null,
        IServicioConfiguracionPasarelas? servicioPasarelas = null,
        IFabricaTerminalPago? fabricaTerminal = null,
        IServicioOAuthMercadoPago? servicioOAuth = null,
        IServicioControlAsistencia? servicioAsistencia = null,
        IServicioExportacion? servicioExportacion = null,
        IServicioBiometria? servicioBiometria = null)
    {
        _servicioConfiguracion = servicioConfiguracion;
        _servicioImpresion = servicioImpresion;
        _servicioCajon = servicioCajon;
        _servicioBascula = servicioBascula;
        _sesion = sesion;
        // Ticket variables fall back to a local provider, so the preview works even when none is
        // injected; the other optional services may stay null.
        _proveedorVariables = proveedorVariables ?? new ProveedorVariablesTicket();
        _notificador = notificador;
        _servicioPasarelas = servicioPasarelas;
        _fabricaTerminal = fabricaTerminal;
        _servicioOAuth = servicioOAuth;
        _servicioAsistencia = servicioAsistencia;
        _servicioExportacion = servicioExportacion;
        _servicioBiometria = servicioBiometria;

        // Suscripción reactiva al cambio de cualquier entidad o credenciales en runtime
        if (_notificador != null)
        {
            // Session changes can alter permissions and register, so the dependent labels are
            // refreshed and the active tab is checked again.
            _notificador.SesionUsuarioCambiada += () =>
            {
                OnPropertyChanged(nameof(TerminalActualTexto));
                OnPropertyChanged(nameof(PuedeConfigurarHardware));
                OnPropertyChanged(nameof(PuedeDisenarTickets));
                AsegurarPestanaPermitida();
            };
        }

        // Suscripción en tiempo real al flujo de peso de la báscula
        _servicioBascula.FlujoPeso.Subscribe(peso =>
        {
            // The scale stream may push from a non-UI thread, so both properties are set through
            // the WPF dispatcher; the null checks skip the update when no Application is running.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                PesoActual = peso;
                // N3 fixes three decimals, so a reading of 1.25 shows as "1.250 kg" and matches
                // the initial "0.000 kg" text.
                PesoDisplay = $"{peso:N3} kg";
            });
        });

        // Devices are scanned before the variables and preview are built, so the preview starts
        // from the detected printer list.
        RefrescarDispositivosDelSistema();
        CargarVariablesDisponibles();
        ActualizarPreview();
    }

    /// <inheritdoc />
    public async Task OnActivarAsync()
    {
        // Permissions can change between visits, so the visible tab is checked on every
        // activation, before any data loads.
        OnPropertyChanged(nameof(PuedeConfigurarHardware));
        OnPropertyChanged(nameof(PuedeDisenarTickets));
        AsegurarPestanaPermitida();

        // The full load runs once; later activations only rescan hardware so unsaved edits on
        // screen are kept.
        if (!_datosCargados)
        {
            await CargarConfiguracionAsync();
            // The flag is set only after the load returns, so an exception during the first load
            // lets the next activation try again.
            _datosCargados = true;
        }
        else
        {
            RefrescarDispositivosDelSistema();
        }
    }

    private void AsegurarPestanaPermitida()
    {
        // When the user cannot configure hardware but can design tickets, the view moves them off
        // the hardware or terminal tab; the return prevents the second check from switching back.
        if (MostrarHardware || MostrarTerminalBancaria)
        {
            if (!PuedeConfigurarHardware && PuedeDisenarTickets)
            {
                VerDisenoTickets();
                return;
            }
        }

        // The reverse case sends a user without ticket design rights to the hardware tab, but only
        // when they are allowed to see it.
        if (MostrarDisenoTickets && !PuedeDisenarTickets && PuedeConfigurarHardware)
        {
            VerHardware();
        }
    }

    /// <summary>
    /// Fuerza el refresco del catálogo de impresoras instaladas y puertos COM del sistema operativo.
    /// </summary>
    public void RefrescarDispositivosDelSistema()
    {
        // The flag stays raised while lists and selections are rebuilt, and the finally block
        // lowers it even if the refresh throws, so handlers that check it are not left muted.
        _cargandoConfiguracion = true;
        try
        {
            RefrescarDispositivosDelSistemaInterno();
        }
        finally
        {
            _cargandoConfiguracion = false;
        }
    }

    /// <summary>
    /// Lógica interna para el refresco de dispositivos evitando recursión en los eventos.
    /// </summary>
    private void RefrescarDispositivosDelSistemaInterno()
    {
        // Selections are captured first because clearing the bound collections can make the view
        // reset the selected values.
        string seleccionAnteriorImpresora = ImpresoraSeleccionada;
        string seleccionAnteriorBascula = PuertoComBascula;
        string seleccionAnteriorCajon = PuertoComCajon;

        // Leer nombres de impresoras en el SO
        var impresorasNuevas = new List<string>();
        try
        {
            foreach (string impresora in PrinterSettings.InstalledPrinters)
                impresorasNuevas.Add(impresora);
        }
        catch { }

        // Actualizar solo si la lista cambió para evitar refrescos innecesarios
        if (!ImpresorasInstaladas.SequenceEqual(impresorasNuevas))
        {
            ImpresorasInstaladas.Clear();
            foreach (var imp in impresorasNuevas)
                ImpresorasInstaladas.Add(imp);
        }

        // Restaurar selección si el dispositivo sigue conectado
        if (!string.IsNullOrEmpty(seleccionAnteriorImpresora) && ImpresorasInstaladas.Contains(seleccionAnteriorImpresora))
        {
            ImpresoraSeleccionada = seleccionAnteriorImpresora;
        }
        else if (ImpresorasInstaladas.Count > 0 && string.IsNullOrEmpty(ImpresoraSeleccionada) && TipoConexionImpresora != TipoConexionImpresora.RedTcp)
        {
            // Por defecto seleccionar la primera impresora física disponible o desactivar
            var defaultPrinter = ImpresorasInstaladas.FirstOrDefault(p => !EsImpresoraVirtual(p));
            if (!string.IsNullOrEmpty(defaultPrinter))
            {
                ImpresoraSeleccionada = defaultPrinter;
            }
            else
            {
                // This branch runs only when nothing was selected before, so a printer the user
                // had chosen is never disabled here.
                TipoConexionImpresora = TipoConexionImpresora.Ninguna;
            }
        }

        // Leer puertos seriales del sistema (COM/USB)
        var puertosNuevos = new List<string>();
        try
        {
            foreach (string port in SerialPort.GetPortNames())
                puertosNuevos.Add(port);
        }
        catch { }

        if (!PuertosComDisponibles.SequenceEqual(puertosNuevos))
        {
            PuertosComDisponibles.Clear();
            foreach (var p in puertosNuevos)
                PuertosComDisponibles.Add(p);
        }

        if (!string.IsNullOrEmpty(seleccionAnteriorBascula) && PuertosComDisponibles.Contains(seleccionAnteriorBascula))
        {
            PuertoComBascula = seleccionAnteriorBascula;
        }
        else if (PuertosComDisponibles.Count > 0 && string.IsNullOrEmpty(PuertoComBascula))
        {
            PuertoComBascula = PuertosComDisponibles[0];
        }

        if (!string.IsNullOrEmpty(seleccionAnteriorCajon) && PuertosComDisponibles.Contains(seleccionAnteriorCajon))
        {
            PuertoComCajon = seleccionAnteriorCajon;
        }
        else if (PuertosComDisponibles.Count > 0 && string.IsNullOrEmpty(PuertoComCajon))
        {
            PuertoComCajon = PuertosComDisponibles[0];
        }
    }

    private static bool EsImpresoraVirtual(string nombre)
    {
        // Blank names count as virtual so they are never chosen as the default printer.
        if (string.IsNullOrWhiteSpace(nombre)) return true;
        // Matching is case-insensitive and by substring, so "Microsoft Print to PDF" and "AnyDesk
        // Printer" are both excluded.
        var lower = nombre.Trim().ToLowerInvariant();
        return lower.Contains("pdf") || lower.Contains("xps") || lower.Contains("onenote") ||
               lower.Contains("fax") || lower.Contains("writer") || lower.Contains("virtual") ||
               lower.Contains("anydesk");
    }

    /// <summary>
    /// Carga de forma asíncrona las configuraciones de periféricos del negocio y sincroniza los dispositivos del sistema.
    /// </summary>
    [RelayCommand]
    public async Task CargarConfiguracionAsync()
    {
        string negocioId = _sesion.NegocioId;
        // Without a business in the session nothing is loaded and the constructor defaults remain.
        if (string.IsNullOrEmpty(negocioId)) return;

        // Assignments below raise change notifications; the flag marks them as loading rather than
        // user edits.
        _cargandoConfiguracion = true;
        try
        {
            var resultado = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocioId, _sesion.CajaId);
            if (resultado.IsExito && resultado.Datos != null)
            {
            var config = resultado.Datos;

            // 1. Cargar Impresora
            TipoConexionImpresora = config.Impresora.TipoConexion;
            // For network printers the saved name field holds the IP address; for other types it
            // holds the Windows printer name.
            if (config.Impresora.TipoConexion == TipoConexionImpresora.RedTcp)
            {
                DireccionIpRed = config.Impresora.NombreOIp;
            }
            else
            {
                if (!string.IsNullOrWhiteSpace(config.Impresora.NombreOIp))
                {
                    ImpresoraSeleccionada = config.Impresora.NombreOIp;
                }
                else if (ImpresorasInstaladas.Count > 0 && string.IsNullOrEmpty(ImpresoraSeleccionada))
                {
                    ImpresoraSeleccionada = ImpresorasInstaladas[0];
                }
            }
            PuertoTcpRed = config.Impresora.PuertoTcp;
            AnchoPapel = config.Impresora.AnchoPapel;
            CortarPapel = config.Impresora.CortarPapel;
            ModoImpresionVenta = config.Impresora.ModoImpresionVenta;
            ModoImpresionInventario = config.Impresora.ModoImpresionInventario;
            ImprimirComprobanteMovimientoInventarioPorDefecto = config.Impresora.ImprimirComprobanteMovimientoInventarioPorDefecto;
            // The sale header prefers the newer field, then the older custom header, then the
            // built-in template.
            EncabezadoVenta = !string.IsNullOrWhiteSpace(config.Impresora.EncabezadoVenta) ? config.Impresora.EncabezadoVenta : (!string.IsNullOrWhiteSpace(config.Impresora.EncabezadoPersonalizado) ? config.Impresora.EncabezadoPersonalizado : "{LOGO}\n{NEGOCIO}");
            // Unlike the header, the older footer is used even when blank; only null falls through
            // to the default text.
            PieVenta = !string.IsNullOrWhiteSpace(config.Impresora.PieVenta) ? config.Impresora.PieVenta : (config.Impresora.PiePersonalizado ?? "!Gracias por su preferencia!");

            EncabezadoCorte = !string.IsNullOrWhiteSpace(config.Impresora.EncabezadoCorte) ? config.Impresora.EncabezadoCorte : "{LOGO}\n{NEGOCIO}\n{TIPO_CORTE}\nCONTROL INTERNO Y AUDITORIA DE CAJA";
            // PieCorte keeps an empty saved footer as empty; only null restores the default.
            PieCorte = config.Impresora.PieCorte ?? "Documento de control contable y administrativo.\nVálido únicamente con firmas de conformidad.";
            EncabezadoMovimiento = !string.IsNullOrWhiteSpace(config.Impresora.EncabezadoMovimiento) ? config.Impresora.EncabezadoMovimiento : "{LOGO}\n{NEGOCIO}\nVALE DE CAJA - CONTROL INTERNO";
            // This fallback differs from the field initializer, so a business with no saved footer
            // gets the signature layout shown here, not the initial one.
            PieMovimiento = !string.IsNullOrWhiteSpace(config.Impresora.PieMovimiento) ? config.Impresora.PieMovimiento : "Documento oficial de control interno y almacén.\nVálido únicamente con firmas de conformidad y sello.\n\n_____________________        _____________________\n   ENTREGÓ / OPERADOR           AUTORIZÓ / SUPERVISOR";
            EncabezadoValeEnvase = !string.IsNullOrWhiteSpace(config.Impresora.EncabezadoValeEnvase) ? config.Impresora.EncabezadoValeEnvase : "{LOGO}\n{NEGOCIO}\n{SUCURSAL}\nVALE DE ENVASE RETORNABLE";
            PieValeEnvase = !string.IsNullOrWhiteSpace(config.Impresora.PieValeEnvase) ? config.Impresora.PieValeEnvase : "Presenta este comprobante para la devolucion de tu dinero.\nValido por {DIAS_VIGENCIA}. Vence: {FECHA_VENCIMIENTO}.\nCanje exclusivo en: {SUCURSAL_CANJE}.";

            // Cargar plantilla activa del comprobante seleccionado
            CargarPlantillaActiva(TipoComprobanteSeleccionado);

            // 2. Cargar Cajón RJ11
            CajonHabilitado = config.Cajon.Habilitado;
            ModoAperturaCajon = config.Cajon.Modo;
            // A null port becomes an empty string so the device scan can later fill it with the
            // first available port.
            PuertoComCajon = config.Cajon.PuertoCom ?? string.Empty;
            SecuenciaHexCajon = config.Cajon.SecuenciaHex;
            AbrirSoloEnEfectivo = config.Cajon.AbrirSoloEnEfectivo;

            // 3. Cargar Báscula
            TipoBascula = config.Bascula.Tipo;
            MarcaBascula = config.Bascula.Marca;
            PuertoComBascula = config.Bascula.PuertoCom;
            BaudiosBascula = config.Bascula.Baudios;

            // 4. Cargar Terminal de Pago (v3.59.16+)
            TerminalProveedor = config.TerminalPago.Proveedor;
            TerminalDeviceId = config.TerminalPago.DeviceId;
            TerminalNombre = config.TerminalPago.NombreTerminal;
            TerminalTimeout = config.TerminalPago.TimeoutSegundos;
            TerminalCobroAutomatico = config.TerminalPago.CobroAutomaticoAlSeleccionarTarjeta;
            TerminalImprimirVoucher = config.TerminalPago.ImprimirVoucherEnTerminal;
            TerminalHabilitada = config.TerminalPago.Habilitado;

            // Vincular peso simulado
            _servicioBascula.PesoSimulado = PesoSimuladoInput;

            // The preview is rebuilt once after all fields are loaded, since the loading flag may
            // suppress updates made along the way.
            ActualizarPreview();

            // Biometric setup waits for the configuration so it runs with the loaded settings; if
            // it throws, the finally block still clears the loading flag.
            await InicializarBiometriaAsync();
            }
        }
        finally
        {
            _cargandoConfiguracion = false;
        }
    }

    /// <summary>
    /// Saves the screen's peripheral settings for this register (the reverse of
    /// CargarConfiguracionAsync). Values the screen does not edit keep what is stored.
    /// </summary>
    private async Task AutoGuardarOpcionesAsync(string mensajeToast)
    {
        string negocioId = _sesion.NegocioId;
        if (string.IsNullOrEmpty(negocioId)) return;

        // The template in the editor is written back first, so unsaved header or footer edits are
        // stored too.
        GuardarPlantillaActiva(TipoComprobanteSeleccionado);

        var leido = await _servicioConfiguracion.ObtenerConfiguracionAsync(negocioId, _sesion.CajaId);
        var config = leido.Datos ?? new ConfiguracionPerifericos();

        config.Impresora.TipoConexion = TipoConexionImpresora;
        config.Impresora.NombreOIp = TipoConexionImpresora == TipoConexionImpresora.RedTcp ? DireccionIpRed : ImpresoraSeleccionada ?? string.Empty;
        config.Impresora.PuertoTcp = PuertoTcpRed;
        config.Impresora.AnchoPapel = AnchoPapel;
        config.Impresora.CortarPapel = CortarPapel;
        config.Impresora.ModoImpresionVenta = ModoImpresionVenta;
        config.Impresora.ModoImpresionInventario = ModoImpresionInventario;
        config.Impresora.ImprimirComprobanteMovimientoInventarioPorDefecto = ImprimirComprobanteMovimientoInventarioPorDefecto;
        config.Impresora.EncabezadoVenta = EncabezadoVenta;
        config.Impresora.PieVenta = PieVenta;
        config.Impresora.EncabezadoCorte = EncabezadoCorte;
        config.Impresora.PieCorte = PieCorte;
        config.Impresora.EncabezadoMovimiento = EncabezadoMovimiento;
        config.Impresora.PieMovimiento = PieMovimiento;
        config.Impresora.EncabezadoValeEnvase = EncabezadoValeEnvase;
        config.Impresora.PieValeEnvase = PieValeEnvase;

        config.Cajon.Habilitado = CajonHabilitado;
        config.Cajon.Modo = ModoAperturaCajon;
        config.Cajon.PuertoCom = string.IsNullOrWhiteSpace(PuertoComCajon) ? null : PuertoComCajon;
        config.Cajon.SecuenciaHex = SecuenciaHexCajon;
        config.Cajon.AbrirSoloEnEfectivo = AbrirSoloEnEfectivo;

        config.Bascula.Tipo = TipoBascula;
        config.Bascula.Marca = MarcaBascula;
        config.Bascula.PuertoCom = PuertoComBascula;
        config.Bascula.Baudios = BaudiosBascula;

        config.TerminalPago.Proveedor = TerminalProveedor;
        config.TerminalPago.DeviceId = TerminalDeviceId;
        config.TerminalPago.NombreTerminal = TerminalNombre;
        config.TerminalPago.TimeoutSegundos = TerminalTimeout;
        config.TerminalPago.CobroAutomaticoAlSeleccionarTarjeta = TerminalCobroAutomatico;
        config.TerminalPago.ImprimirVoucherEnTerminal = TerminalImprimirVoucher;
        config.TerminalPago.Habilitado = TerminalHabilitada;

        var resultado = await _servicioConfiguracion.GuardarConfiguracionAsync(negocioId, config, _sesion.CajaId);
        if (resultado.IsExito)
        {
            _notificador?.NotificarPreferenciasModificadas();
            MostrarExito(mensajeToast);
        }
        else
        {
            MostrarError(resultado.Mensaje);
        }
    }

    /// <summary>
    /// Queues AutoGuardarOpcionesAsync 500 ms after the last change. Values assigned while the
    /// configuration loads are not written back.
    /// </summary>
    private void ProgramarAutoGuardadoOpciones(string mensajeToast)
    {
        if (_cargandoConfiguracion) return;

        _ctsAutoGuardado?.Cancel();
        _ctsAutoGuardado = new CancellationTokenSource();
        var token = _ctsAutoGuardado.Token;

        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(500, token);
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => AutoGuardarOpcionesAsync(mensajeToast)).Task.Unwrap();
            }
            catch (TaskCanceledException) { }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Error al guardar la configuración de periféricos.");
            }
        }, token);
    }
}
