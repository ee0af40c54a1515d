/*
 * Holds the bindable state for the business and system configuration screen: appearance, checkout
 * design templates, taxes, checkout shortcuts, business data, stock and costing rules, station
 * network, cloud sync, remote link and backups. The constructor stores its dependencies and fills
 * the font and scale lists. It subscribes to theme and sync-state changes, loads the network
 * settings synchronously and then starts CargarConfiguracionAsync without awaiting it, so the
 * constructor returns before stored values arrive. That load resolves the business id and reads
 * string preferences by key, mostly parsing them as booleans that accept "true" in any case or
 * "1". It then pulls shortcuts, payment methods and design settings, keeping
 * _cargandoConfiguracion true until it finishes or fails.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Reactive.Disposables;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.ModelosVista.Configuracion
{
    /// <summary>
    /// Modelo de vista para la configuración del negocio y preferencias del sistema.
    /// </summary>
    public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
    {
        /// <summary>
        /// Collects subscriptions made in the constructor so they can be released together; the
        /// sync state stream subscription is added here.
        /// </summary>
        private readonly CompositeDisposable _disposables = new();

        /// <summary>
        /// Filled once in the constructor from the typography service's list.
        /// </summary>
        public ObservableCollection<string> FuentesDisponibles { get; } = new();
        /// <summary>
        /// Each pair is the scale key plus a display name built in the constructor, for example
        /// "extra_grande" paired with "Extra Grande"; an unknown key is shown as it is.
        /// </summary>
        public ObservableCollection<KeyValuePair<string, string>> PerfilesEscalaDisponibles { get; } = new();

        /// <summary>
        /// Replaced in the constructor by the theme service's current theme, so this value only
        /// matters before that assignment.
        /// </summary>
        [ObservableProperty]
        private string _temaActual = "oscuro";

        /// <summary>
        /// Replaced by the typography service's primary font once the business id is resolved
        /// during loading.
        /// </summary>
        [ObservableProperty]
        private string _fuentePrimariaSeleccionada = "Segoe UI Variable";

        /// <summary>
        /// Key into PerfilesEscalaDisponibles; replaced by the typography service's scale profile
        /// during loading.
        /// </summary>
        [ObservableProperty]
        private string _perfilEscalaSeleccionado = "normal";

        /// <summary>
        /// Baseline network values kept apart from the bound RolEstacion, ServidorFirebird,
        /// PuertoFirebird and RutaBdFirebird properties; the port default comes from
        /// ConfiguracionConexionLocal.
        /// </summary>
        private string _rolEstacionOriginal = "servidor";
        private string _servidorFirebirdOriginal = "127.0.0.1";
        private int _puertoFirebirdOriginal = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;
        private string _rutaBdFirebirdOriginal = @"C:\GalneRen\Datos\galneren_server.fdb";

        [ObservableProperty]
        private bool _esMensajeExito = true;

        // == PLANTILLAS DE DISEÑO DE COBRO ==
        public ObservableCollection<DefinicionPlantillaDisenoCobro> PlantillasDisenoDisponibles { get; } = new();

        /// <summary>
        /// Changing the template key raises change notifications for the four EsPlantilla flags, so
        /// bindings that depend on the selected template re-read them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsPlantillaMostradorRapido))]
        [NotifyPropertyChangedFor(nameof(EsPlantillaCatalogoVisual))]
        [NotifyPropertyChangedFor(nameof(EsPlantillaMenuTactil))]
        [NotifyPropertyChangedFor(nameof(EsPlantillaConveniencia))]
        private string _clavePlantillaDisenoSeleccionada = "catalogo_visual";

        /// <summary>
        /// Starts as an empty DTO so bindings have an object before
        /// CargarConfiguracionDisenoCobroAsync runs.
        /// </summary>
        [ObservableProperty]
        private DtoPreferenciaDisenoCobro _preferenciaDisenoCobro = new();

        [ObservableProperty]
        private int _topeAccesosRapidosDiseno = 10;

        public ObservableCollection<ItemBannerPublicidad> BannersPublicidad { get; } = new();

        /// <summary>
        /// Filled by RecargarImpuestosAsync during loading, and only once a business id is known.
        /// </summary>
        public ObservableCollection<Impuesto> Impuestos { get; } = new();

        /// <summary>
        /// Inputs of the tax form; the defaults give code "IVA" at 16.00 percent with an empty
        /// name.
        /// </summary>
        [ObservableProperty]
        private string _nuevoImpuestoNombre = string.Empty;

        [ObservableProperty]
        private string _nuevoImpuestoCodigo = "IVA";

        [ObservableProperty]
        private decimal _nuevoImpuestoPorcentaje = 16.00M;

        /// <summary>
        /// Title and button text start in add mode for the tax form.
        /// </summary>
        [ObservableProperty]
        private string _tituloFormularioImpuesto = "Agregar Nueva Tasa";

        [ObservableProperty]
        private string _textoBotonGuardarImpuesto = "Guardar Tasa";

        /// <summary>
        /// Filled by CargarFormasPagoConfiguracionAsync near the end of loading.
        /// </summary>
        public ObservableCollection<FormaPagoPersonalizada> FormasPagoConfigurables { get; } = new();
        /// <summary>
        /// Copied from ConfiguracionAtajosCobro.TeclasPermitidas when the instance is created,
        /// giving the choices offered for each shortcut.
        /// </summary>
        public ObservableCollection<string> TeclasDisponibles { get; } = new(GalneRen.Nucleo.Dominio.Entidades.ConfiguracionAtajosCobro.TeclasPermitidas);

        /// <summary>
        /// Shortcut defaults stay in place unless the shortcut service returns a successful result
        /// with data during loading.
        /// </summary>
        [ObservableProperty]
        private string _atajoCobrar = "F5";

        [ObservableProperty]
        private string _atajoBuscar = "F3";

        [ObservableProperty]
        private string _atajoArticuloComun = "Insert";

        [ObservableProperty]
        private string _atajoHistorialTickets = "F4";

        [ObservableProperty]
        private string _atajoEnEspera = "F6";

        [ObservableProperty]
        private string _atajoEntradaEfectivo = "F7";

        [ObservableProperty]
        private string _atajoSalidaGasto = "F8";

        [ObservableProperty]
        private string _atajoBascula = "F9";

        [ObservableProperty]
        private string _atajoVerificadorPrecios = "F10";

        [ObservableProperty]
        private string _atajoCancelarTicket = "Alt + B";

        [ObservableProperty]
        private string _atajoBloquear = "F12";

        [ObservableProperty]
        private string _atajoAbrirCajon = "Alt + C";

        /// <summary>
        /// The modal shortcut defaults reuse keys from the main screen defaults: F6 here, and F4
        /// for the credit modal below.
        /// </summary>
        [ObservableProperty]
        private string _atajoModalTarjeta = "F6";

        [ObservableProperty]
        private string _atajoModalCredito = "F4";

        [ObservableProperty]
        private string _atajoConfirmarCobro = "Enter";

        /// <summary>
        /// Filled from the business record, preferring RazonSocial over Nombre.
        /// </summary>
        [ObservableProperty]
        private string _nombreComercial = string.Empty;

        [ObservableProperty]
        private string _rfc = string.Empty;

        [ObservableProperty]
        private string _telefono = string.Empty;

        [ObservableProperty]
        private string _direccion = string.Empty;

        /// <summary>
        /// Setting the logo path also notifies TieneLogo.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneLogo))]
        private string _logoPath = string.Empty;

        /// <summary>
        /// Loading keeps this true when the preference is missing; only a stored value other than
        /// "true" or "1" turns it off.
        /// </summary>
        [ObservableProperty]
        private bool _alertaStockInsuficiente = true;

        /// <summary>
        /// Unlike the stock alert, loading sets this to false when the preference is missing, so
        /// the true default lasts only until loading runs.
        /// </summary>
        [ObservableProperty]
        private bool _cobroAutomaticoEnvase = true;

        /// <summary>
        /// Loading falls back to 7 whenever the stored value is missing, not numeric, or not
        /// positive.
        /// </summary>
        [ObservableProperty]
        private int _diasVigenciaVales = 7;

        /// <summary>
        /// After loading this holds only "ultimo_costo" or "costo_promedio".
        /// </summary>
        [ObservableProperty]
        private string _metodoCosteo = "ultimo_costo";

        /// <summary>
        /// After loading this holds only "sobre_costo" or "sobre_venta".
        /// </summary>
        [ObservableProperty]
        private string _metodoCalculoMargen = "sobre_costo"; // Fallback por defecto

        /// <summary>
        /// Starts empty; CargarConfiguracionRedSincrona runs in the constructor and again after the
        /// preferences load.
        /// </summary>
        [ObservableProperty]
        private string _rolEstacion = string.Empty;

        [ObservableProperty]
        private string _servidorFirebird = string.Empty;

        [ObservableProperty]
        private int _puertoFirebird = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

        [ObservableProperty]
        private string _rutaBdFirebird = @"C:\GalneRen\Datos\galneren_server.fdb";

        [ObservableProperty]
        private string _usuarioFirebird = "SYSDBA";

        [ObservableProperty]
        private string _passwordFirebird = "<FIREBIRD_PASSWORD>";

        /// <summary>
        /// Replaced during loading only when there is no API token and an active link is found on
        /// the principal station.
        /// </summary>
        [ObservableProperty]
        private string _textoDiagnosticoMatriz = "Sin enlace remoto configurado";

        [ObservableProperty]
        private string _ipMatrizVpn = string.Empty;

        [ObservableProperty]
        private string _ipVpnAsignada = string.Empty;

        /// <summary>
        /// Loading also uses this default when the provider preference is missing.
        /// </summary>
        [ObservableProperty]
        private string _proveedorVpn = "WIREGUARD";

        [ObservableProperty]
        private string _cuentaNubeEmail = string.Empty;

        [ObservableProperty]
        private string _subredVpnTienda = string.Empty;

        /// <summary>
        /// Placeholder text; replaced only when a stored sync timestamp parses.
        /// </summary>
        [ObservableProperty]
        private string _ultimaSincronizacionTexto = "Próximamente";

        [ObservableProperty]
        private string _estadoConexionTexto = "En desarrollo";

        [ObservableProperty]
        private string _apiUrl = string.Empty;

        /// <summary>
        /// Changing the token notifies four dependent cloud properties. An empty token also means
        /// sync can be enabled only through a cloud license.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneTokenNube))]
        [NotifyPropertyChangedFor(nameof(TieneEnlaceNubeConfigurado))]
        [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
        [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
        private string _apiToken = string.Empty;

        [ObservableProperty]
        private string _apiRefreshToken = string.Empty;

        [ObservableProperty]
        private int _intervaloSegundos = 15;

        /// <summary>
        /// Shown until ActualizarInfoRespaldosAsync runs during loading.
        /// </summary>
        [ObservableProperty]
        private string _fechaUltimoRespaldo = "Consultando...";

        [ObservableProperty]
        private string _mensajeProgresoRespaldo = string.Empty;

        [ObservableProperty]
        private string _mensajeProgresoRestauracion = string.Empty;

        /// <summary>
        /// Setting the plan name also notifies TextoBadgeLicenciaNube.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TextoBadgeLicenciaNube))]
        private string _nombrePlanCloud = string.Empty;

        [ObservableProperty]
        private string _resumenDatosNube = "Sin consultar";

        public ObservableCollection<DtoArchivoRespaldo> HistorialRespaldos { get; } = new();

        [ObservableProperty]
        private string _textoPasoActualNube = string.Empty;

        public ObservableCollection<ItemProgresoSubidaNube> PasosSubidaNube { get; } = new();

        /// <summary>
        /// Twelve services are required. The rest default to null, so code using them has to allow
        /// for their absence, as the notifier and remote-link checks do.
        /// </summary>
        public ModeloVistaConfiguracion(IRepositorioPreferencias repositorioPreferencias, IRepositorioNegocio repositorioNegocio, IRepositorioImpuesto repositorioImpuesto, IServicioSincronizacion servicioSincronizacion, IClienteApiNube clienteApiNube, IServicioTema servicioTema, IServicioTipografia servicioTipografia, IAppSesion sesion, IServicioCaja servicioCaja, IServicioEstadoConexion servicioEstadoConexion, IServicioRespaldo servicioRespaldo, IServicioAtajosCobro servicioAtajosCobro, IServicioFormaPago? servicioFormaPago = null, IServicioDisenoCobro? servicioDisenoCobro = null, ICatalogoPlantillasDisenoCobro? catalogoPlantillasDisenoCobro = null, GalneRen.Nucleo.Contratos.IServicioNotificacionCambios? notificador = null, IServicioConfiguracion? servicioConfiguracion = null, IServicioLicencia? servicioLicencia = null, IServicioEnlaceVpn? servicioEnlaceVpn = null, IRepositorioCatalogo? repositorioCatalogo = null, IRepositorioUnidadMedida? repositorioUnidadMedida = null, IRepositorioCliente? repositorioCliente = null, IRepositorioProveedor? repositorioProveedor = null, IRepositorioVenta? repositorioVenta = null, IServicioCatalogo? servicioCatalogo = null, IRepositorioCaja? repositorioCaja = null, IRepositorioCompras? repositorioCompras = null, IRepositorioUsuario? repositorioUsuario = null, IRepositorioInventario? repositorioInventario = null)
        {
            _repositorioPreferencias = repositorioPreferencias;
            _repositorioNegocio = repositorioNegocio;
            _repositorioImpuesto = repositorioImpuesto;
            _servicioSincronizacion = servicioSincronizacion;
            _clienteApiNube = clienteApiNube;
            _servicioTema = servicioTema;
            _servicioTipografia = servicioTipografia;
            _sesion = sesion;
            _servicioDisenoCobro = servicioDisenoCobro;
            _catalogoPlantillasDisenoCobro = catalogoPlantillasDisenoCobro;
            _notificador = notificador;
            _servicioConfiguracion = servicioConfiguracion;
            _servicioLicencia = servicioLicencia;
            _servicioEnlaceVpn = servicioEnlaceVpn;
            _repositorioCatalogo = repositorioCatalogo;
            _repositorioUnidadMedida = repositorioUnidadMedida;
            _repositorioCliente = repositorioCliente;
            _repositorioProveedor = repositorioProveedor;
            _repositorioVenta = repositorioVenta;
            _servicioCatalogo = servicioCatalogo;
            _repositorioCaja = repositorioCaja;
            _repositorioCompras = repositorioCompras;
            _repositorioUsuario = repositorioUsuario;
            _repositorioInventario = repositorioInventario;

            // The session-change handler is attached only when a notifier was supplied; it
            // refreshes NombreCaja and the permission-related properties.
            if (_notificador != null)
            {
                _notificador.SesionUsuarioCambiada += () => 
                {
                    OnPropertyChanged(nameof(NombreCaja));
                    NotificarPermisosConfiguracion();
                };
            }

            // Fonts are copied once here rather than bound to the service's list.
            foreach (var fuente in _servicioTipografia.FuentesDisponibles)
            {
                FuentesDisponibles.Add(fuente);
            }

            foreach (var kvp in _servicioTipografia.PerfilesEscala)
            {
                // Known scale keys get a capitalised display name, for example "compacto" becomes
                // "Compacto"; any other key is shown unchanged.
                var nombreAmigable = kvp.Key switch
                {
                    "compacto" => "Compacto",
                    "normal" => "Normal",
                    "grande" => "Grande",
                    "extra_grande" => "Extra Grande",
                    "accesible" => "Accesible",
                    _ => kvp.Key
                };
                PerfilesEscalaDisponibles.Add(new KeyValuePair<string, string>(kvp.Key, nombreAmigable));
            }

            _servicioCaja = servicioCaja;
            _servicioEstadoConexion = servicioEstadoConexion;
            _servicioRespaldo = servicioRespaldo;
            _servicioAtajosCobro = servicioAtajosCobro;
            _servicioFormaPago = servicioFormaPago;

            // The theme is set once from the service now, and the TemaCambiado handler keeps it in
            // step afterwards, raising EsTemaOscuro and EsTemaClaro so theme-dependent bindings
            // update.
            TemaActual = _servicioTema.TemaActual;
            _servicioTema.TemaCambiado += t =>
            {
                TemaActual = t;
                OnPropertyChanged(nameof(EsTemaOscuro));
                OnPropertyChanged(nameof(EsTemaClaro));
            };

            // Each sync state pushed by the stream goes through ActualizarEstadoDesdeStream; the
            // subscription is kept in _disposables so it can be released.
            var suscripcionSync = _servicioSincronizacion.EstadoSyncStream.Subscribe(estado =>
            {
                ActualizarEstadoDesdeStream(estado);
            });
            _disposables.Add(suscripcionSync);

            // Network settings load synchronously first, so they are filled before the constructor
            // returns. The rest loads asynchronously, and the discarded task is safe to ignore
            // because CargarConfiguracionAsync catches its own exceptions.
            CargarConfiguracionRedSincrona();
            _ = CargarConfiguracionAsync();
        }

        /// <summary>
        /// Fills every section from the business record, stored preferences and services, in a
        /// fixed order; each step assumes the earlier ones, for example SyncHabilitado reads
        /// ApiToken.
        /// </summary>
        private async Task CargarConfiguracionAsync()
        {
            // Marks a load in progress; the finally block resets it on success, failure and the
            // early return.
            _cargandoConfiguracion = true;
            try
            {
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                if (negocio is not null)
                {
                    // RazonSocial wins when it has non-blank text, otherwise Nombre is used; a
                    // blank RazonSocial with Nombre "Tienda" shows "Tienda".
                    NombreComercial = !string.IsNullOrWhiteSpace(negocio.RazonSocial) ? negocio.RazonSocial : negocio.Nombre;
                    Rfc = negocio.Rfc ?? string.Empty;
                    Telefono = negocio.Telefono ?? string.Empty;
                    LogoPath = negocio.LogoPath ?? string.Empty;
                    OnPropertyChanged(nameof(TieneLogo));
                }

                // The session's business id takes precedence, with the record's id as fallback. If
                // both are empty the method returns, leaving everything after this point at its
                // defaults, while the business fields already read stay filled.
                var negocioId = string.IsNullOrEmpty(_sesion.NegocioId) ? negocio?.NegocioId : _sesion.NegocioId;
                if (string.IsNullOrEmpty(negocioId))
                {
                    return;
                }

                await RecargarImpuestosAsync(negocioId);

                // Theme and typography are re-read from their services so the screen shows what is
                // active, not the field defaults.
                TemaActual = _servicioTema.TemaActual;
                OnPropertyChanged(nameof(EsTemaOscuro));
                OnPropertyChanged(nameof(EsTemaClaro));

                FuentePrimariaSeleccionada = _servicioTipografia.FuentePrimaria;
                PerfilEscalaSeleccionado = _servicioTipografia.PerfilEscala;

                var direccion = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "negocio_direccion");
                Direccion = direccion ?? string.Empty;

                // Boolean preferences use one rule: "true" in any case or "1" is true, and
                // anything else, including a missing value, is false. "TRUE" gives true; "yes"
                // gives false.
                var corteCiegasStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "caja_corte_ciegas");
                CorteCiegas = string.Equals(corteCiegasStr, "true", StringComparison.OrdinalIgnoreCase) || corteCiegasStr == "1";
                var ventaSinStockStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "ventas_permitir_venta_sin_stock");
                PermitirVentaSinStock = string.Equals(ventaSinStockStr, "true", StringComparison.OrdinalIgnoreCase) || ventaSinStockStr == "1";

                var alertaStockStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "ventas_alerta_stock_insuficiente");
                // This flag inverts the missing-value case: null counts as true, so only a stored
                // value other than "true" or "1" disables the alert.
                AlertaStockInsuficiente = alertaStockStr is null || string.Equals(alertaStockStr, "true", StringComparison.OrdinalIgnoreCase) || alertaStockStr == "1";

                var recargasActivasStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "pos_recargas_activas");
                RecargasActivasPuntoVenta = string.Equals(recargasActivasStr, "true", StringComparison.OrdinalIgnoreCase) || recargasActivasStr == "1";

                var pantallaCompletaStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "app_pantalla_completa");
                PantallaCompletaActiva = string.Equals(pantallaCompletaStr, "true", StringComparison.OrdinalIgnoreCase) || pantallaCompletaStr == "1";

                var metodoCosteoStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "inventario_metodo_costeo");
                // Any value other than "costo_promedio", including null, becomes "ultimo_costo";
                // the two Es flags are raised so radio-style bindings update.
                MetodoCosteo = string.Equals(metodoCosteoStr, "costo_promedio", StringComparison.OrdinalIgnoreCase) ? "costo_promedio" : "ultimo_costo";
                OnPropertyChanged(nameof(EsMetodoUltimoCosto));
                OnPropertyChanged(nameof(EsMetodoCostoPromedio));

                var metodoMargenStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "catalogo_metodo_calculo_margen");
                // Any value other than "sobre_venta" becomes "sobre_costo"; the description of the
                // active method is refreshed along with the flags.
                MetodoCalculoMargen = string.Equals(metodoMargenStr, "sobre_venta", StringComparison.OrdinalIgnoreCase) ? "sobre_venta" : "sobre_costo";
                OnPropertyChanged(nameof(EsMetodoMargenSobreCosto));
                OnPropertyChanged(nameof(EsMetodoMargenSobreVenta));
                OnPropertyChanged(nameof(DescripcionMetodoCalculoMargenActivo));

                var cobroAutomaticoEnvaseStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "envases_cobro_automatico");
                // Only "1" or "true" enable automatic container charging; CobroManualEnvase is
                // then set to the opposite so the two options never agree.
                CobroAutomaticoEnvase = string.Equals(cobroAutomaticoEnvaseStr, "1", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(cobroAutomaticoEnvaseStr, "true", StringComparison.OrdinalIgnoreCase);
                CobroManualEnvase = !CobroAutomaticoEnvase;

                var diasVigenciaStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "dias_vigencia_vale_envase");
                // "30" gives 30, while "0", "-5", "abc" or a missing value give 7.
                DiasVigenciaVales = int.TryParse(diasVigenciaStr, out var diasVigencia) && diasVigencia > 0 ? diasVigencia : 7;

                var apiUrl = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_url");
                ApiUrl = apiUrl ?? string.Empty;

                var apiToken = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_token");
                ApiToken = apiToken ?? string.Empty;

                var apiRefresh = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_refresh_token");
                ApiRefreshToken = apiRefresh ?? string.Empty;

                var tienePlan = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_plan_cloud_activo");
                // This step can only switch the plan flag on; when the preference is absent or
                // false the current value is kept.
                if (string.Equals(tienePlan, "true", StringComparison.OrdinalIgnoreCase) || tienePlan == "1")
                {
                    TienePlanCloudActivo = true;
                }

                // Sync counts as enabled only if it was stored as enabled and there is either a
                // cloud license or a non-blank token. A stored "1" with no token and no license
                // gives false.
                var syncHabilitadoStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_habilitado");
                var habilitadoPersistido = string.Equals(syncHabilitadoStr, "true", StringComparison.OrdinalIgnoreCase) || syncHabilitadoStr == "1";
                SyncHabilitado = habilitadoPersistido && (TieneLicenciaNube || !string.IsNullOrWhiteSpace(ApiToken));
                OnPropertyChanged(nameof(VarianteEstadoNube));
                OnPropertyChanged(nameof(TextoBadgeEstadoNube));
                OnPropertyChanged(nameof(PuedeSincronizarNube));
                OnPropertyChanged(nameof(PuedeProbarConexionNube));

                var ipVpn = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_vpn_ip_asignada");
                IpVpnAsignada = ipVpn ?? string.Empty;

                var subredVpn = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_vpn_subred");
                SubredVpnTienda = subredVpn ?? string.Empty;

                var ipMatriz = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_vpn_matriz_ip");
                IpMatrizVpn = ipMatriz ?? string.Empty;

                var proveedorVpn = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_vpn_proveedor");
                ProveedorVpn = proveedorVpn ?? "WIREGUARD";

                var emailConfigurado = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_api_email");
                CuentaNubeEmail = emailConfigurado ?? string.Empty;

                // The assigned address is preferred and the matrix address is the fallback;
                // without a remote-link service the link counts as inactive.
                var ipParaValidar = !string.IsNullOrWhiteSpace(IpVpnAsignada) ? IpVpnAsignada : IpMatrizVpn;
                EsEnlaceVpnActivo = _servicioEnlaceVpn != null && _servicioEnlaceVpn.ValidarTunelRealmenteActivo(ipParaValidar);

                // With a token, two cloud queries are started in the background and not awaited,
                // so their results can arrive after this method ends.
                if (!string.IsNullOrWhiteSpace(ApiToken))
                {
                    CargarDatosVpnDesdeNubeEnSegundoPlanoAsync(ApiUrl, ApiToken);
                    ConsultarEstadoCuentaCloudAsync();
                }
                else
                {
                    // Without a token, only a principal station whose tunnel checks as active is
                    // shown as online, with the matrix address in the diagnostic text.
                    if (EsEnlaceVpnActivo && EsCajaPrincipal)
                    {
                        EstadoEnlaceMatriz = GalneRen.Nucleo.Dominio.DTOs.EstadoEnlaceMatriz.EnLinea;
                        TextoDiagnosticoMatriz = $"Computadora Principal lista para recibir Cajas Adicionales ({IpMatrizVpn})";
                        NotificarEstadoEnlaceMatriz();
                    }
                }

                // Network settings are reloaded after the remote-link values are known, and the
                // license-dependent properties are raised so their bindings re-read.
                CargarConfiguracionRedSincrona();
                OnPropertyChanged(nameof(EsLicenciaMonocaja));
                OnPropertyChanged(nameof(EsLicenciaMulticaja));
                OnPropertyChanged(nameof(EsLicenciaPrueba));
                OnPropertyChanged(nameof(TituloModalidadLicencia));
                OnPropertyChanged(nameof(DescripcionModalidadLicencia));
                OnPropertyChanged(nameof(DescripcionOpcionCajaPrincipal));
                OnPropertyChanged(nameof(MaxCajasLicencia));

                // The current sync state is applied directly instead of waiting for the stream's
                // next value.
                var estadoActual = _servicioSincronizacion.EstadoActual;
                ActualizarEstadoDesdeStream(estadoActual);

                var ultimaSyncStr = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "sync_ultima_sincronizacion_utc");
                // The stored text is parsed keeping its time kind, converted to local time and
                // shown as day/month/year with 24-hour time; when parsing fails the placeholder
                // stays.
                if (DateTime.TryParse(ultimaSyncStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var ultimaSync))
                {
                    UltimaSincronizacionTexto = ultimaSync.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                }

                await ActualizarInfoRespaldosAsync();

                // The shortcut fields change only when the result is successful and carries data;
                // the property names differ in two places, BuscarArticulo feeding AtajoBuscar and
                // ModalConfirmar feeding AtajoConfirmarCobro.
                var cobro = await _servicioAtajosCobro.ObtenerConfiguracionAsync(negocioId);
                if (cobro.EsExitoso && cobro.Datos is not null)
                {
                    AtajoCobrar = cobro.Datos.Cobrar;
                    AtajoBuscar = cobro.Datos.BuscarArticulo;
                    AtajoArticuloComun = cobro.Datos.ArticuloComun;
                    AtajoHistorialTickets = cobro.Datos.HistorialTickets;
                    AtajoEnEspera = cobro.Datos.EnEspera;
                    AtajoEntradaEfectivo = cobro.Datos.EntradaEfectivo;
                    AtajoSalidaGasto = cobro.Datos.SalidaGasto;
                    AtajoBascula = cobro.Datos.Bascula;
                    AtajoVerificadorPrecios = cobro.Datos.VerificadorPrecios;
                    AtajoCancelarTicket = cobro.Datos.CancelarTicket;
                    AtajoBloquear = cobro.Datos.Bloquear;
                    AtajoAbrirCajon = cobro.Datos.AbrirCajon;
                    AtajoModalTarjeta = cobro.Datos.ModalTarjeta;
                    AtajoModalCredito = cobro.Datos.ModalCredito;
                    AtajoConfirmarCobro = cobro.Datos.ModalConfirmar;
                }

                // Payment methods load before the checkout design settings, and both are awaited
                // in turn.
                await CargarFormasPagoConfiguracionAsync();
                await CargarConfiguracionDisenoCobroAsync();
            }
            catch (Exception ex)
            {
                // Any failure aborts the remaining steps, leaving those sections at their
                // defaults, and is shown as a non-success message.
                MostrarMensaje($"Error al cargar configuración: {ex.Message}", false);
            }
            finally
            {
                // Reset here so a failure or the early return never leaves the load flag set.
                _cargandoConfiguracion = false;
            }
        }

    }
}
