// Losing copies of ModeloVistaOrganizacion members, moved out of the pieces named below.
// Each member here also stands, in the copy that binds, in a piece that is built.
// This file is left out of the build (see the .csproj left-out list).

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion
{
    // ===== From ModeloVistaOrganizacion.10.cs =====
    /// <summary>
    /// Every tab change rebuilds the tab-dependent state through RefrescarEstadoPestana. Setting
    /// the same index again raises no change, so nothing is refreshed.
    /// </summary>
    partial void OnIndicePestanaChanged(int value)
    {
        RefrescarEstadoPestana();
    }

    [ObservableProperty]
    private bool _mostrarTextoAcciones = true;

    /// <summary>
    /// Toggling whether action labels show also goes through RefrescarEstadoPestana, so tab state
    /// stays consistent with the label mode.
    /// </summary>
    partial void OnMostrarTextoAccionesChanged(bool value)
    {
        RefrescarEstadoPestana();
    }

    [ObservableProperty]
    private string _planNombre = "PLAN LOCAL";

    [ObservableProperty]
    private string _subtextoPlanActivo = "Plan activo del terminal";

    [ObservableProperty]
    private int _maxSucursales = 1;

    [ObservableProperty]
    private int _sucursalesUsadas = 0;

    /// <summary>
    /// The metric strings are separate from their counts and limits. Changing MaxSucursales or
    /// SucursalesUsadas does not update this text by itself; it must be set alongside them, for
    /// example 1 used of 3 gives "1 de 3".
    /// </summary>
    [ObservableProperty]
    private string _metricaSucursales = "0 de 1";

    [ObservableProperty]
    private int _maxCajas = 0;

    [ObservableProperty]
    private int _cajasUsadas = 0;

    [ObservableProperty]
    private string _metricaCajas = "0 de 1 por sucursal";

    [ObservableProperty]
    private string _etiquetaTarjetaCajas = "CAJAS POR SUCURSAL";

    [ObservableProperty]
    private string _modalidadCajasTexto = "Multicaja";

    /// <summary>
    /// EsMonocaja, EsMulticaja and EsCajaAdicional are independent flags. Nothing here keeps them
    /// exclusive, and all start false.
    /// </summary>
    [ObservableProperty]
    private bool _esMonocaja = false;

    [ObservableProperty]
    private bool _esMulticaja = false;

    [ObservableProperty]
    private bool _esCajaAdicional = false;

    [ObservableProperty]
    private int _maxUsuarios = 1;

    [ObservableProperty]
    private int _usuariosUsados = 0;

    [ObservableProperty]
    private string _metricaUsuarios = "0 de 1";

    // ── Soporte / Cobertura de Atención ──
    [ObservableProperty]
    private string _soporteVigenteTexto = "Soporte vigente";

    [ObservableProperty]
    private string _detalleSoporteTexto = "Cobertura activa. Renovación garantizada.";

    [ObservableProperty]
    private string _hardwareIdTerminal = "A3F8-D2E9-B7C1";

    // ── Licencia ──
    [ObservableProperty]
    private string _estadoLicenciaTexto = "● Licencia no activa";

    [ObservableProperty]
    private string _vigenciaLicenciaTexto = "Sin vigencia registrada";

    [ObservableProperty]
    private string _cajaAutorizadaTexto = "—";

    [ObservableProperty]
    private string _addonsActivosTexto = "Sin add-ons activos";

    [ObservableProperty]
    private bool _modalActivarLicenciaVisible = false;

    [ObservableProperty]
    private string _claveLicenciaInput = "";

    [ObservableProperty]
    private string _mensajeResultadoActivacion = "";

    [ObservableProperty]
    private bool _esErrorActivacion = false;

    [ObservableProperty]
    private bool _esModoPrueba = false;

    // ===== From ModeloVistaOrganizacion.11.cs =====
    // ============================================================
    // Propiedades de estado de prueba de licencia
    // ============================================================

    /// <summary>
    /// Dias restantes de prueba gratuita.
    /// </summary>
    [ObservableProperty]
    private int _diasRestantesPrueba;

    /// <summary>
    /// Tickets restantes de prueba gratuita.
    /// </summary>
    [ObservableProperty]
    private int _ticketsRestantesPrueba;

    /// <summary>
    /// Tickets emitidos a la fecha en prueba.
    /// </summary>
    [ObservableProperty]
    private int _ticketsEmitidosPrueba;

    /// <summary>
    /// Cantidad maxima de tickets en prueba.
    /// </summary>
    [ObservableProperty]
    private int _maxTicketsPrueba;

    /// <summary>
    /// Porcentaje de dias usados en el periodo de prueba (0-100).
    /// </summary>
    [ObservableProperty]
    private double _progresoDiasPrueba;

    /// <summary>
    /// Porcentaje de tickets usados en el periodo de prueba (0-100).
    /// </summary>
    [ObservableProperty]
    private double _progresoTicketsPrueba;

    /// <summary>
    /// Fecha de expiracion de prueba descriptiva para el banner.
    /// </summary>
    [ObservableProperty]
    private string _fechaExpiracionPruebaTexto = "...";

    // ============================================================
    // Propiedades de identidad del equipo
    // ============================================================

    /// <summary>
    /// Nombre del equipo para mostrar en la UI.
    /// </summary>
    [ObservableProperty]
    private string _nombreEquipoFisico = "...";

    /// <summary>
    /// Usuario de Windows logueado.
    /// </summary>
    [ObservableProperty]
    private string _usuarioWindowsFisico = "...";

    /// <summary>
    /// Regimen fiscal del SAT a utilizar.
    /// </summary>
    [ObservableProperty]
    private string _negocioRegimenFiscal = "601";

    /// <summary>
    /// Giro o actividad del negocio.
    /// </summary>
    [ObservableProperty]
    private string _negocioGiro = string.Empty;

    /// <summary>
    /// Ruta del archivo del logo para los tickets.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLogo))]
    private string _negocioLogoPath = string.Empty;

    /// <summary>
    /// Mensaje final impreso al calce de los tickets tipo origen.
    /// </summary>
    [ObservableProperty]
    private string _ticketMensajePie = "¡Gracias por su compra!";

    /// <summary>
    /// Indica si se esta guardando los datos del negocio.
    /// </summary>
    [ObservableProperty]
    private bool _guardandoDatosNegocio;

    // ============================================================
    // Propiedades: Impresora de Caja
    // ============================================================

    /// <summary>
    /// Nombre exacto de la impresora de caja.
    /// </summary>
    [ObservableProperty]
    private string _formCajaImpresoraNombre = "POS USB (Posicion: COM3)";

    /// <summary>
    /// Tipo de bascula de caja.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormCajaBasculaEsSerial))]
    [NotifyPropertyChangedFor(nameof(FormCajaBasculaEsActiva))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarBascula))]
    private string _formCajaBasculaTipo = "SERIAL";

    /// <summary>
    /// Marca de la bascula seleccionada.
    /// </summary>
    [ObservableProperty]
    private string _formCajaBasculaMarca = "OHAUS";

    /// <summary>
    /// Puerto COM de la bascula.
    /// </summary>
    [ObservableProperty]
    private string _formCajaBasculaPuertoCom = "COM4";

    // ===== From ModeloVistaOrganizacion.12.cs =====
    /// <summary>
    /// The toolkit generates a public FormCajaCajonModo property from this field, and only writes
    /// through that property raise change notifications. "NO_APLICA" is the starting mode, so any
    /// code checking the mode must use that exact spelling.
    /// </summary>
    [ObservableProperty] private string _formCajaCajonModo = "NO_APLICA";

    [ObservableProperty] private bool _formCajaCajonSoloEfectivo = false;

    // Campos de vinculacion de equipo
    [ObservableProperty] private string _formCajaEquipoVinculadoInfo = "";

    [ObservableProperty] private string _formCajaHwid = "";

    [ObservableProperty] private string _formCajaNombreEquipo = "";

    [ObservableProperty] private bool _formCajaTieneEquipoVinculado = false;

    [ObservableProperty] private string _formCajaLicenciaToken = "";

    /// <summary>
    /// Starts false, so the empty-role state stays hidden until something sets it after loading.
    /// </summary>
    [ObservableProperty] private bool _noHayRoles = false;

    [ObservableProperty] private bool _modalRolVisible = false;

    [ObservableProperty] private bool _esEdicionRol = false;

    [ObservableProperty] private bool _formRolEsSistema = false;

    // ==================== PROPIEDADES OBSERVABLES - MODAL ELIMINAR ROL ====================

    [ObservableProperty] private bool _modalEliminarRolVisible = false;

    /// <summary>
    /// The totals start at zero and are not computed from any list here. They change only when code
    /// assigns them.
    /// </summary>
    [ObservableProperty] private int _totalRoles = 0;

    [ObservableProperty] private int _totalSucursales = 0;

    /// <summary>
    /// "Todas" is the starting filter value, so any code comparing the filter must use that exact
    /// spelling.
    /// </summary>
    [ObservableProperty] private string _filtroEstadoSucursales = "Todas";

    [ObservableProperty] private bool _noHaySucursales = false;

    [ObservableProperty] private bool _modalSucursalVisible = false;

    [ObservableProperty] private bool _esEdicionSucursal = false;

    // ===== From ModeloVistaOrganizacion.13.cs =====
        /// <summary>
        /// Indica si la sucursal es principal.
        /// </summary>
        [ObservableProperty]
        private bool _formSucursalEsPrincipal = false;

        /// <summary>
        /// Lista de precio por defecto de la sucursal.
        /// </summary>
        [ObservableProperty]
        private string? _formSucursalListaPrecioDefaultId = null;

        /// <summary>
        /// Indica si se deben replicar precios automáticamente.
        /// </summary>
        [ObservableProperty]
        private bool _formReplicarPrecios = false;

        /// <summary>
        /// ID de la sucursal origen para replicar precios (null = toda la red).
        /// </summary>
        [ObservableProperty]
        private string? _formSucursalOrigenId = null;

        /// <summary>
        /// Indica si hay sucursales disponibles para replicar.
        /// </summary>
        [ObservableProperty]
        private bool _tieneSucursalesParaReplicar = false;

        /// <summary>
        /// Indica si se debe mostrar la sección de replicación.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarSeccionReplicacion = false;

        /// <summary>
        /// Indica si se debe crear una caja inicial al guardar.
        /// </summary>
        [ObservableProperty]
        private bool _formSucursalCrearCajaInicial = false;

        /// <summary>
        /// Indica si el modal de detalle de sucursal está visible.
        /// </summary>
        [ObservableProperty]
        private bool _modalDetalleSucursalVisible = false;

        /// <summary>
        /// Indica si no hay cajas asociadas para mostrar empty state.
        /// </summary>
        [ObservableProperty]
        private bool _noHayCajasDetalle = false;

        /// <summary>
        /// Indica si no hay usuarios asignados para mostrar empty state.
        /// </summary>
        [ObservableProperty]
        private bool _noHayUsuariosDetalle = false;

        /// <summary>
        /// Filtro de estado seleccionado para mostrar usuarios.
        /// </summary>
        [ObservableProperty]
        private string _filtroEstadoUsuarios = "Activos";

        /// <summary>
        /// Indica si no hay usuarios para mostrar empty state.
        /// </summary>
        [ObservableProperty]
        private bool _noHayUsuarios = false;

        /// <summary>
        /// Indica si el modal de usuario está visible.
        /// </summary>
        [ObservableProperty]
        private bool _modalUsuarioVisible = false;

        /// <summary>
        /// Indica si se está editando un usuario existente.
        /// </summary>
        [ObservableProperty]
        private bool _esEdicionUsuario = false;

        /// <summary>
        /// Rol del usuario en el formulario.
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioRol = string.Empty;

    // ===== From ModeloVistaOrganizacion.Cambios.cs =====
    /// <summary>ID de la sucursal del usuario en modo edición.</summary>
    [ObservableProperty]
    private string _formUsuarioSucursalId = "";

    /// <summary>Sucursales disponibles para el formulario de usuarios.</summary>
    [ObservableProperty]
    private ObservableCollection<Sucursal> _sucursalesParaUsuario = [];

    // ===== From ModeloVistaOrganizacion.9.cs =====
        /// <summary>
        /// Default prompt shown until the enrollment flow writes a step-specific instruction.
        /// </summary>
        [ObservableProperty]
        private string _instruccionEnrolamiento = "Siga las instrucciones del lector";

        /// <summary>
        /// Initial status text, shown before the first capture.
        /// </summary>
        [ObservableProperty]
        private string _mensajeEstadoEnrolamiento = "Listo para comenzar";

        /// <summary>
        /// Filtro de estado activo/inactivo/todas.
        /// </summary>
        [ObservableProperty]
        private string _filtroEstadoCajas = "Todas";

        /// <summary>
        /// Sucursal seleccionada en el filtro de cajas.
        /// </summary>
        [ObservableProperty]
        private Sucursal? _sucursalFiltroCajasSeleccionada;

        /// <summary>
        /// ID de la sucursal asignada a la terminal.
        /// </summary>
        [ObservableProperty]
        private string _sucursalTerminalId = "";

        /// <summary>
        /// Starts as an empty string, like SucursalTerminalId above, rather than null, so bindings
        /// always receive a string.
        /// </summary>
        [ObservableProperty]
        private string _cajaTerminalId = "";

        /// <summary>
        /// Placeholder text that stays in place until a station value is written.
        /// </summary>
        [ObservableProperty]
        private string _estacionAsignadaTexto = "Sin estación asignada";

        [ObservableProperty]
        private bool _mostrarColumnaImpresoraCaja;

        [ObservableProperty]
        private bool _mostrarColumnaBasculaCaja;

        [ObservableProperty]
        private bool _mostrarColumnaCajonCaja;

        /// <summary>
        /// ID de la caja que se está editando en el modal (vacío si es nueva).
        /// </summary>
        [ObservableProperty]
        private string _formCajaId = "";

        /// <summary>
        /// Nombre de la caja en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private string _formCajaNombre = "";

        /// <summary>
        /// Prefijo de la caja en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private string _formCajaPrefijo = "";

        /// <summary>
        /// Secuencial de la caja en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private int _formCajaSecuencial;

        /// <summary>
        /// Sucursal seleccionada en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private string _formCajaSucursalId = "";

    // ===== From ModeloVistaOrganizacion.Comandos.cs =====
    /// <summary>
    /// Picks the drawer route by priority: a named printer always wins, then the SiemotON serial
    /// port, and otherwise a network printer addressed by the Siemot port field.
    /// </summary>
    [RelayCommand]
    public async Task ProbarCajonCajaAsync()
    {
        if (_servicioCajonDinero == null) { MostrarError("El servicio de cajón de dinero no está disponible."); return; }
        await EjecutarSeguroAsync(async () =>
        {
            // This check runs inside EjecutarSeguroAsync, so it is only reached when the drawer
            // service exists.
            if (!FormCajaCajonActivo)
            {
                MostrarError("Active primero la casilla 'Activar disparo de cajón automático' antes de probar el cajón.");
                return;
            }

            string? portaImpresora = FormCajaImpresoraNombre;
            if (!string.IsNullOrWhiteSpace(portaImpresora))
            {
                var cfgImp = new ConfiguracionImpresora
                {
                    TipoConexion = TipoConexionImpresora.Windows,
                    NombreOIp = portaImpresora,
                    AnchoPapel = string.Equals(FormCajaImpresoraAncho, "58mm", System.StringComparison.OrdinalIgnoreCase) ? AnchoPapelImpresora.Ancho58mm : AnchoPapelImpresora.Ancho80mm
                };
                // The drawer is opened only after a successful connect, because AbrirAsync relies
                // on that connection.
                var resCajon = await _servicioCajonDinero.ConectarAsync(FormCajaCajonProtocolo, portaImpresora, cfgImp);
                if (!resCajon.IsExito) { MostrarError($"No se pudo conectar con la impresora: {resCajon.Mensaje}"); return; }
                var resAbrir = await _servicioCajonDinero.AbrirAsync();
                MostrarResultado(resAbrir, "✓ Cajón de dinero abierto en modo ESC/POS exitosamente.", "Error al probar el cajón:");
            }
            else if (FormCajaCajonProtocolo == ProtocoloCajonDinero.SiemotON)
            {
                // SiemotON uses its own port and baud settings and opens through AbrirCajonAsync
                // rather than AbrirAsync.
                var cfg = new ConfiguracionCajonMonedas { Protocolo = ProtocoloCajonDinero.SiemotON, Puerto = FormCajaCajonPuertoSiemot, Baudios = FormCajaCajonBaudiosSiemot };
                var resCajon = await _servicioCajonDinero.ConectarAsync(ProtocoloCajonDinero.SiemotON, FormCajaCajonPuertoSiemot, cfg);
                if (!resCajon.IsExito) { MostrarError($"No se pudo conectar con el puerto {FormCajaCajonPuertoSiemot}: {resCajon.Mensaje}"); return; }
                var resAbrir = await _servicioCajonDinero.AbrirCajonAsync();
                MostrarResultado(resAbrir, "✓ Cajón ON abierto correctamente usando el protocolo físico ON.", "Error al probar el cajón:");
            }
            else
            {
                // In this branch the Siemot port field holds a network host or IP for the printer,
                // not a COM port.
                var cfgImp = new ConfiguracionImpresora
                {
                    TipoConexion = TipoConexionImpresora.Red,
                    NombreOIp = FormCajaCajonPuertoSiemot,
                    AnchoPapel = AnchoPapelImpresora.Ancho80mm
                };
                var resCajon = await _servicioCajonDinero.ConectarAsync(FormCajaCajonProtocolo, FormCajaCajonPuertoSiemot, cfgImp);
                if (!resCajon.IsExito) { MostrarError($"No se pudo conectar con el cajón {FormCajaCajonProtocolo}: {resCajon.Mensaje}"); return; }
                var resAbrir = await _servicioCajonDinero.AbrirAsync();
                MostrarResultado(resAbrir, $"✓ Disparo de pulso físico enviado exitosamente al protocolo {FormCajaCajonProtocolo}.", "Error al probar el cajón:");
            }
        }, "Ocurrió un error al procesar la solicitud");
    }

    // ===== From ModeloVistaOrganizacion.Usuarios.cs =====
    // ============================================================
    // MÉTODOS DE ENROLAMIENTO BIOMÉTRICO (Huellas)
    // ============================================================

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private OpcionDedoMano _dedoSeleccionadoOpcion;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _aliasDedoEnrolamiento;

    // ===== From ModeloVistaOrganizacion.cs =====
    /// <summary>
    /// All dependencies come through the constructor; the notifier is passed to the base class and
    /// also kept here.
    /// </summary>
    public ModeloVistaOrganizacion(
        IRepositorioNegocio repositorioNegocio,
        IRepositorioUsuario repositorioUsuario,
        IServicioLicencia servicioLicencia,
        IRepositorioPreferencias repositorioPreferencias,
        IAppSesion sesion,
        IRepositorioRol repositorioRol,
        IServicioConfiguracionPerifericos servicioConfiguracionPerifericos,
        IServicioImpresion servicioImpresion,
        IServicioBascula servicioBascula,
        IServicioCajonDinero servicioCajonDinero,
        IServicioCaja servicioCaja,
        IServicioEstadoConexion servicioEstado,
        IServicioSincronizacionLan servicioSincronizacionLan,
        IServicioNotificacionCambios notificador,
        IRepositorioListasPrecio repositorioListas,
        IServicioBiometria servicioBiometria)
        : base(notificador)
    {
        _repositorioNegocio = repositorioNegocio;
        _repositorioUsuario = repositorioUsuario;
        _servicioLicencia = servicioLicencia;
        _repositorioPreferencias = repositorioPreferencias;
        _sesion = sesion;
        _repositorioRol = repositorioRol;
        _servicioConfiguracionPerifericos = servicioConfiguracionPerifericos;
        _servicioImpresion = servicioImpresion;
        _servicioBascula = servicioBascula;
        _servicioCajonDinero = servicioCajonDinero;
        _servicioCaja = servicioCaja;
        _servicioEstado = servicioEstado;
        _servicioSincronizacionLan = servicioSincronizacionLan;
        _notificador = notificador;
        _repositorioListas = repositorioListas;
        _servicioBiometria = servicioBiometria;
    }

    // ===== From ModeloVistaOrganizacion.Cambios.cs (body of OnNegocioRegimenFiscalChanged calling EjecutarGuardarDatosNegocioAsync, which exists nowhere; the hook calls AutoGuardarRegimenFiscal of .CajonYRegimen, which does this job) =====
        // Cancelling the previous source is what makes the pause restart on every change; the old
        // source is replaced without being disposed.
        _ctsAutoGuardadoRegimen?.Cancel();
        _ctsAutoGuardadoRegimen = new CancellationTokenSource();
        var token = _ctsAutoGuardadoRegimen.Token;
        _ = Task.Run(async () =>
        {
            // The 1.5 s delay collapses rapid edits into one save; each change cancels the prior
            // token, so only the last value within the pause is saved, silently and with the
            // refresh deferred.
            try { await Task.Delay(1500, token); if (!token.IsCancellationRequested) await EjecutarGuardarDatosNegocioAsync(silencioso: true, diferirRefresco: true); }
            catch (TaskCanceledException) { }
        }, token);

    // ===== From ModeloVistaOrganizacion.GuardadoCaja.cs (inline register save in GuardarCajaAsync, against the old Caja members (FolioPrefijo, FecHoraRegistro); GuardarCajaFormularioAsync of .FormularioCaja does this save against the current Caja, with its peripherals and licence) =====
            // A missing or unknown CajaId creates a new register with a new GUID and registration
            // time. Otherwise the existing record is overwritten and reactivated.
            GalneRen.Nucleo.Dominio.Entidades.Caja? cajaExistente = await _repositorioNegocio.ObtenerCajaPorIdAsync(CajaId ?? string.Empty);
            if (cajaExistente == null)
            {
                cajaExistente = new GalneRen.Nucleo.Dominio.Entidades.Caja { CajaId = Guid.NewGuid().ToString(), FecHoraRegistro = DateTime.UtcNow };
            }

            cajaExistente.Nombre = nombreNormalizado;
            cajaExistente.SucursalId = FormCajaSucursalId;
            cajaExistente.FolioPrefijo = prefijoNormalizado;
            cajaExistente.FolioSecuencial = FormCajaSecuencial;
            cajaExistente.FecHoraEdicion = DateTime.UtcNow;
            cajaExistente.Activo = true;

            await _repositorioNegocio.GuardarCajaAsync(cajaExistente);
            MostrarExito($"[OK] Caja '{cajaExistente.Nombre}' y su folio de venta ('{cajaExistente.FolioPrefijo}') fueron guardados correctamente.");
            await CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);

    // ===== From ModeloVistaOrganizacion.Usuarios.cs (pending fingerprints saved as CredencialBiometrica rows through a biometric repository that exists nowhere; IServicioBiometria.GuardarHuellaEnroladaAsync stores them, as ModeloVistaOrganizacion.GuardadoAjeno does) =====
                    foreach (var huellaBytes in _huellasPendientesNuevo)
                    {
                        var credBio = new Nucleo.Dominio.Entidades.CredencialBiometrica
                        {
                            UsuarioId = nuevoUsuario.UsuarioId,
                            TipoBiometrico = Nucleo.Dominio.Enumeraciones.TipoBiometrico.Huella,
                            DatosBiometricos = huellaBytes,
                            Origen = Nucleo.Dominio.Enumeraciones.OrigenBiometrico.Digital,
                            Activo = true,
                            CreadoEn = DateTime.UtcNow
                        };
                        await _repositorioBiometrico.GuardarCredencialAsync(credBio);
                    }

    // ===== From ModeloVistaOrganizacion.Usuarios.cs (UsuarioEnModalEnrolamientoHuella exists nowhere, and Usuario has no CredencialBiometrica: the test below always came out true, so both modals close) =====
                await _repositorioUsuario.ActualizarUsuarioAsync(usuario);
                UsuarioEnModalEnrolamientoHuella = usuario;

    // ===== From ModeloVistaOrganizacion.Usuarios.cs (same) =====
                UsuarioEnModalEnrolamientoHuella = nuevoUsuario;
                MostrarExito

    // ===== From ModeloVistaOrganizacion.Usuarios.cs (same) =====
            // Closes both modals only when there is no user to enrol or that user's credential
            // does not report an available fingerprint; a null anywhere in the chain yields true
            // through the ?? fallback. Either way the enrolment reference is cleared afterwards.
            if (!UsuarioEnModalEnrolamientoHuella?.CredencialBiometrica?.TieneHuealDisponible ?? true)
            {
                ModalUsuarioVisible = false;
                ModalEnrolamientoHuellaVisible = false;
                UsuarioEnModalEnrolamientoHuella = null;
            }
            else
            {
                UsuarioEnModalEnrolamientoHuella = null;
            }
}
