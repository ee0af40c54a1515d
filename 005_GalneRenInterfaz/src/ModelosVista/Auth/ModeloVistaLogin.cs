/*
 * View model for the login screen. InicializarAsync fills the screen: it shows the business name
 * and logo (falling back to the newest cached image), reads the local terminal configuration and
 * loads the cash registers. It then picks the register to log in with, from the admin mode,
 * hardware-id-checked preferences, a name match or a fallback. It writes that choice back to the
 * local file and starts fingerprint listening. The PIN keypad, the user/password form and a
 * detected fingerprint each send the selected register's CajaId to an authentication call, guarded
 * by _estaAutenticando. Success stops fingerprint capture and raises LoginExitoso; failure shows
 * an inline message or the error modal.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Auth;

public partial class ModeloVistaLogin : ModeloVistaBase
{
    /// <summary>
    /// Required dependencies; the four below are optional, and when one is null the steps that use
    /// it are skipped rather than failing.
    /// </summary>
    private readonly IServicioAuth _servicioAuth;
    private readonly IServicioConfiguracion _servicioConfiguracion;
    /// <summary>
    /// Preference lookups (unlink marks, hardware-id bindings, licenses) also require a non-null
    /// business from ObtenerNegocioAsync.
    /// </summary>
    private readonly IRepositorioPreferencias? _repositorioPreferencias;
    private readonly IServicioLicencia? _servicioLicencia;
    private readonly IServicioSincronizacionLan? _servicioSincronizacionLan;
    private readonly IServicioBiometria? _servicioBiometria;

    /// <summary>
    /// Shown until InicializarAsync replaces it with RazonSocial, or with Nombre when RazonSocial
    /// is blank.
    /// </summary>
    [ObservableProperty]
    private string _nombreNegocio = "GalneRen";

    [ObservableProperty]
    private bool _lectorHuellaDisponible;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLogo))]
    private string _logoPath = string.Empty;

    /// <summary>
    /// Computed on each read and touches the disk, so InicializarAsync raises its change explicitly
    /// after setting LogoPath, even when the path string did not change.
    /// </summary>
    public bool TieneLogo => !string.IsNullOrWhiteSpace(LogoPath) && System.IO.File.Exists(LogoPath);

    /// <summary>
    /// Raw digits entered on the keypad, capped at four by AgregarDigitoPin; each change must be
    /// followed by ActualizarSlotsPin so the slots and mask stay in step.
    /// </summary>
    [ObservableProperty]
    private string _pin = string.Empty;

    [ObservableProperty]
    private string _pinMascara = string.Empty;

    /// <summary>
    /// Slot N is true once N digits are entered, e.g. Pin "12" lights slots 1 and 2 and leaves 3
    /// and 4 off.
    /// </summary>
    [ObservableProperty]
    private bool _pinSlot1;

    [ObservableProperty]
    private bool _pinSlot2;

    [ObservableProperty]
    private bool _pinSlot3;

    [ObservableProperty]
    private bool _pinSlot4;

    [ObservableProperty]
    private string _username = string.Empty;

    [ObservableProperty]
    private string _password = string.Empty;

    /// <summary>
    /// Starts in PIN mode; AlternarModo flips between the keypad and the user/password form.
    /// </summary>
    [ObservableProperty]
    private bool _modoPin = true;

    /// <summary>
    /// Rebuilt on every InicializarAsync call and may hold entries that are not in the database:
    /// the admin station, a provisional register or the default "CAJA01".
    /// </summary>
    public ObservableCollection<Caja> Cajas { get; } = new();

    /// <summary>
    /// Its CajaId is sent with every login attempt; while it is null, PIN and password logins stop
    /// at the "Caja No Disponible" modal and fingerprint samples are ignored.
    /// </summary>
    [ObservableProperty]
    private Caja? _cajaSeleccionada;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    private bool _tieneError;

    // Modal de error bonito
    [ObservableProperty]
    private bool _mostrarModalError;

    /// <summary>
    /// These modal fields are set together by MostrarModalErrorConMensaje.
    /// </summary>
    [ObservableProperty]
    private string _tituloModalError = "Acceso Denegado";

    [ObservableProperty]
    private string _subtituloModalError = "Verifica tus credenciales";

    [ObservableProperty]
    private string _detalleTecnicoError = string.Empty;

    /// <summary>
    /// True only when a non-blank technical detail was supplied, so the copy action has something
    /// to copy.
    /// </summary>
    [ObservableProperty]
    private bool _tieneDetalleTecnico;

    // Terminal fija configurada
    [ObservableProperty]
    private bool _tieneTerminalFija;

    [ObservableProperty]
    private string _terminalFijaNombre = string.Empty;

    [ObservableProperty]
    private bool _mostrarAvisoSinCajas;

    [ObservableProperty]
    private string _mensajeAvisoSinCajas = string.Empty;

    /// <summary>
    /// Copied from the local configuration during initialization; it also gates the retry-sync
    /// button in the error modal.
    /// </summary>
    [ObservableProperty]
    private bool _esCajaAdicional;

    /// <summary>
    /// Computed in MostrarModalErrorConMensaje from EsCajaAdicional and the message text.
    /// </summary>
    [ObservableProperty]
    private bool _puedeReintentarSyncEnModal;

    // Loading fullscreen
    [ObservableProperty]
    private string _mensajeCargando = "Verificando credenciales...";

    /// <summary>
    /// Plain field, not observable: the re-entry guard shared by the PIN, password and fingerprint
    /// paths. It is set before the service call, reset on failure and left true on success, so
    /// nothing can start a second login while the host reacts to LoginExitoso.
    /// </summary>
    private bool _estaAutenticando;

    // Error inline en el panel de credenciales
    [ObservableProperty]
    private bool _tieneErrorCredencial;

    /// <summary>
    /// Inline message under the credential inputs; editing the username or password clears it.
    /// </summary>
    [ObservableProperty]
    private string _mensajeErrorCredencial = string.Empty;

    /// <summary>
    /// Raised with the session DTO after fingerprint capture has been stopped; EstaCargando and
    /// _estaAutenticando stay true afterwards.
    /// </summary>
    public event Action<DtoUsuarioSesion>? LoginExitoso;

    /// <summary>
    /// Only stores the dependencies; no loading happens until InicializarAsync is called.
    /// </summary>
    public ModeloVistaLogin(
        IServicioAuth servicioAuth, 
        IServicioConfiguracion servicioConfiguracion,
        IRepositorioPreferencias? repositorioPreferencias = null,
        IServicioLicencia? servicioLicencia = null,
        IServicioSincronizacionLan? servicioSincronizacionLan = null,
        IServicioBiometria? servicioBiometria = null)
    {
        _servicioAuth = servicioAuth;
        _servicioConfiguracion = servicioConfiguracion;
        _repositorioPreferencias = repositorioPreferencias;
        _servicioLicencia = servicioLicencia;
        _servicioSincronizacionLan = servicioSincronizacionLan;
        _servicioBiometria = servicioBiometria;
    }

    /// <summary>
    /// Typing in either field hides a previous inline rejection.
    /// </summary>
    partial void OnUsernameChanged(string value)
    {
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;
    }

    partial void OnPasswordChanged(string value)
    {
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;
    }

    /// <summary>
    /// Can be called again (ReintentarCargaAsync does so); Cajas is cleared and rebuilt each time,
    /// and the finally block clears EstaCargando on every exit, including the early return in admin
    /// mode.
    /// </summary>
    public async Task InicializarAsync()
    {
        // Reset so the screen accepts input again when it is reinitialized after a login attempt
        // that left the guard set.
        _estaAutenticando = false;
        EstaCargando = true;
        try
        {
            // When this returns null, the name and logo keep their current values and every
            // preference-based step below is skipped.
            var negocio = await _servicioConfiguracion.ObtenerNegocioAsync();
            if (negocio != null)
            {
                NombreNegocio = !string.IsNullOrWhiteSpace(negocio.RazonSocial) ? negocio.RazonSocial : negocio.Nombre;
                LogoPath = negocio.LogoPath ?? string.Empty;
                // Raised explicitly because TieneLogo also depends on whether the file exists,
                // which LogoPath's own notification does not cover when the value is unchanged.
                OnPropertyChanged(nameof(TieneLogo));
            }

            // Si no hay logo en BD local, buscar en caché de imágenes descargado del servidor principal
            if (!TieneLogo)
            {
                try
                {
                    // Fallback location under the user's LocalApplicationData, used only when the
                    // stored logo path is blank or missing on disk.
                    var carpetaCache = System.IO.Path.Combine(
                        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                        "GalneRen", "Imagenes", "Negocio");
                    if (System.IO.Directory.Exists(carpetaCache))
                    {
                        var extensionesValidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
                        // Picks the most recently written image, matching extensions
                        // case-insensitively; e.g. with logo.PNG older than logo.webp, logo.webp
                        // wins.
                        var archivoLogo = System.IO.Directory.GetFiles(carpetaCache)
                            .Where(f => extensionesValidas.Contains(System.IO.Path.GetExtension(f)))
                            .OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f))
                            .FirstOrDefault();
                        if (!string.IsNullOrEmpty(archivoLogo) && System.IO.File.Exists(archivoLogo))
                        {
                            LogoPath = archivoLogo;
                            OnPropertyChanged(nameof(TieneLogo));
                        }
                    }
                }
                catch { /* Caché de imagen opcional — fallo silencioso */ }
            }

            // 1. Cargar configuración local de la terminal y detectar si es Servidor Admin o Caja Adicional
            string? terminalCajaId = null;
            string? terminalCajaNombre = null;
            string? terminalSucursalId = null;
            bool esServidorAdmin = false;
            try
            {
                // If loading throws, the ids stay null and esServidorAdmin stays false, so the
                // code continues as a normal register.
                var configLocal = ConfiguracionConexionLocal.Cargar();
                terminalCajaId = configLocal.TerminalCajaId;
                terminalCajaNombre = configLocal.TerminalCajaNombre;
                terminalSucursalId = configLocal.TerminalSucursalId;
                // Admin mode requires a server role and no register id; e.g. role Servidor with
                // TerminalCajaId "C1" is not admin and goes through the fixed-register path
                // instead.
                esServidorAdmin = (string.Equals(configLocal.RolEstacion, RolEstacion.Servidor.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) || 
                                   string.Equals(configLocal.RolEstacion, RolEstacion.ServidorAdministrativo.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)) && 
                                  string.IsNullOrEmpty(terminalCajaId);
                EsCajaAdicional = configLocal.EsCajaAdicional;
            }
            catch { /* Config local opcional */ }

            // 2. Cargar todas las cajas de la base de datos
            var cajasBD = await _servicioConfiguracion.ListarCajasDisponiblesAsync(terminalSucursalId);
            // Cleared first so repeated initializations do not duplicate entries.
            Cajas.Clear();
            foreach (var caja in cajasBD)
            {
                Cajas.Add(caja);
            }
            
            // 3. Evaluar modalidad administrativa
            if (esServidorAdmin)
            {
                // Synthetic entry placed first and selected; the return skips the fixed-register
                // logic, the no-register notice and fingerprint listening.
                var cajaAdmin = new Caja { CajaId = "SERVIDOR_ADMIN", Nombre = EsCajaAdicional ? "Estación Administrativa (Red)" : "Estación Administrativa (Servidor)", Prefijo = "ADM" };
                Cajas.Insert(0, cajaAdmin);
                CajaSeleccionada = cajaAdmin;
                TieneTerminalFija = true;
                TerminalFijaNombre = "Estación Administrativa";
                return;
            }
            else
            {
                // Loaded again outside any inner try, so a failure here reaches the outer catch
                // and shows the error modal.
                var configLocalActual = ConfiguracionConexionLocal.Cargar();

                // 4. Si es una PC cliente con caja fija configurada localmente, priorizar y combinar
                // VALIDACIÓN CRÍTICA: Solo confiar en las preferencias de la base de datos si pertenecen a esta máquina física (HWID coincide)
                // y NO han sido marcadas como desvinculadas en los ajustes del Servidor Admin
                if (configLocalActual.EsCajaAdicional && _repositorioPreferencias != null && negocio != null)
                {
                    // The locally stored register is trusted only if the preferences confirm it
                    // belongs to this machine's hardware id and neither the machine nor the
                    // register was marked as unlinked.
                    var hwidCheck = GalneRen.Nucleo.Seguridad.GeneradorHardwareId.ObtenerHardwareId();
                    
                    // Verificar si fue desvinculada explícitamente
                    var fechaDesvinculadaHwid = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, $"terminal_desvinculada_{hwidCheck}");
                    // Lookups keyed by register id are skipped when no register id is stored
                    // locally, leaving those values null.
                    var fechaDesvinculadaCaja = !string.IsNullOrEmpty(terminalCajaId) 
                        ? await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, $"terminal_caja_{terminalCajaId}_desvinculada") 
                        : null;

                    // Verificar si la preferencia de esta caja en la nube pertenece a este HWID
                    var cajaAsignadaHwid = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, $"terminal_hwid_{hwidCheck}");
                    // The register's recorded hardware id is compared below with this machine's.
                    var cajaHwidDeCaja = !string.IsNullOrEmpty(terminalCajaId) 
                        ? await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, $"terminal_caja_{terminalCajaId}_hwid") 
                        : null;

                    bool invalidaPorCajaOtraPC = false;
                    // Conflict when this hardware id is bound to a different register, e.g. the
                    // preference says "C2" while the local file says "C1"; the comparison trims
                    // and ignores case.
                    if (!string.IsNullOrWhiteSpace(cajaAsignadaHwid) && !string.IsNullOrEmpty(terminalCajaId) && !string.Equals(cajaAsignadaHwid.Trim(), terminalCajaId.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        invalidaPorCajaOtraPC = true;
                    }

                    // Any one condition discards the local register: a non-blank unlink mark for
                    // the machine or the register, a binding to another register, or a register
                    // bound to a different hardware id.
                    bool preferenciaDeOtraMaquina = !string.IsNullOrWhiteSpace(fechaDesvinculadaHwid) || !string.IsNullOrWhiteSpace(fechaDesvinculadaCaja) || invalidaPorCajaOtraPC ||
                                                    (!string.IsNullOrWhiteSpace(cajaHwidDeCaja) && !string.Equals(cajaHwidDeCaja.Trim(), hwidCheck.Trim(), StringComparison.OrdinalIgnoreCase));

                    // The local file is rewritten without the register id and name; the sucursal
                    // id is kept, and a save failure is ignored.
                    if (preferenciaDeOtraMaquina)
                    {
                        terminalCajaId = null;
                        terminalCajaNombre = null;
                        // Limpiar el archivo local preventivamente
                        try
                        {
                            configLocalActual.TerminalCajaId = null;
                            configLocalActual.TerminalCajaNombre = null;
                            configLocalActual.Guardar();
                        }
                        catch { }
                    }
                }

                // This runs for any non-admin terminal without a register id, not only for
                // additional registers: first the hardware-id binding is tried, then, on the
                // primary server, the stored default register.
                if (string.IsNullOrEmpty(terminalCajaId) && _repositorioPreferencias != null && negocio != null)
                {
                    var hwidActual = GalneRen.Nucleo.Seguridad.GeneradorHardwareId.ObtenerHardwareId();
                    terminalCajaId = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, $"terminal_hwid_{hwidActual}");
                    
                    if (string.IsNullOrEmpty(terminalCajaId) && configLocalActual.EsServidorPrincipal)
                    {
                        // Siendo Servidor Principal, consultamos la caja predeterminada en el repositorio (persistida desde la pestaña de Cajas)
                        terminalCajaId = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, "terminal_caja_id");
                    }
                }

                // Exact, case-sensitive id match against the loaded list.
                var cajaFija = !string.IsNullOrEmpty(terminalCajaId)
                    ? Cajas.FirstOrDefault(c => c.CajaId == terminalCajaId)
                    : null;

                // Si no hay ID exacto pero sí conocemos el nombre de la caja fija, hacer match flexible
                if (cajaFija == null && !string.IsNullOrWhiteSpace(terminalCajaNombre) && Cajas.Count > 0)
                {
                    // Name match ignoring case, preferring a register in the same sucursal; the
                    // second query drops the sucursal condition.
                    cajaFija = Cajas.FirstOrDefault(c => string.Equals(c.Nombre, terminalCajaNombre, StringComparison.OrdinalIgnoreCase) 
                                                      && !string.IsNullOrEmpty(terminalSucursalId) 
                                                      && string.Equals(c.SucursalId, terminalSucursalId, StringComparison.OrdinalIgnoreCase))
                              ?? Cajas.FirstOrDefault(c => string.Equals(c.Nombre, terminalCajaNombre, StringComparison.OrdinalIgnoreCase));
                }

                // Hacer match inteligente con fallback: buscar caja con número "1" si no hay match exacto
                if (cajaFija == null && Cajas.Count > 0)
                {
                    // Falls back to the first register whose name contains "1", else the first in
                    // the list; e.g. ["Caja Norte", "Caja 1"] gives "Caja 1". After this step
                    // cajaFija is null only when Cajas is empty.
                    cajaFija = Cajas.FirstOrDefault(c => c.Nombre.Contains("1", StringComparison.OrdinalIgnoreCase))
                               ?? Cajas.FirstOrDefault();
                }

                // SALVAVIDAS DEFINITIVO: Si es Caja Adicional, tiene ID de terminal asignado pero la lista de cajas está vacía (sin red),
                // crear un objeto Caja provisional in-memory para forzar la visualización del modo Terminal Fija sin fallar
                if (cajaFija == null && configLocalActual.EsCajaAdicional && 
                    !string.IsNullOrEmpty(terminalCajaId) && Cajas.Count == 0)
                {
                    // Built in memory when no list could be loaded but an id is known, so the
                    // fixed-terminal view still shows; its name defaults to "Caja".
                    var nombreProvisional = !string.IsNullOrWhiteSpace(terminalCajaNombre) ? terminalCajaNombre : "Caja";
                    cajaFija = new Caja 
                    { 
                        CajaId = terminalCajaId, 
                        Nombre = nombreProvisional, 
                        Prefijo = "C"
                    };
                }

                // Add the register to the list if it is missing, as the provisional one always is,
                // so the selector can show it.
                if (cajaFija != null)
                {
                    // Si la caja fija no está en la lista local, agregarla para que exista en el pool/selector
                    if (!Cajas.Any(c => c.CajaId == cajaFija.CajaId))
                    {
                        Cajas.Add(cajaFija);
                    }
                    CajaSeleccionada = cajaFija;
                    TieneTerminalFija = true;
                    TerminalFijaNombre = cajaFija.Nombre;

                    // 5. Sincronizar siempre la configuración local de la terminal con la caja detectada desde BD/Red
                    // ¡No preservar si pertenece a otra máquina rezagada, sino reemplazarla con la caja real!
                    try
                    {
                        var configLocal = ConfiguracionConexionLocal.Cargar();
                        // The file is saved only when the id or name differs, or when a known
                        // sucursal differs, so an unchanged terminal does not rewrite it on every
                        // start.
                        bool cajaCambia = configLocal.TerminalCajaId != cajaFija.CajaId || 
                                          configLocal.TerminalCajaNombre != cajaFija.Nombre;
                        bool sucursalCambia = !string.IsNullOrEmpty(cajaFija.SucursalId) && 
                                              configLocal.TerminalSucursalId != cajaFija.SucursalId;

                        if (cajaCambia || sucursalCambia)
                        {
                            configLocal.TerminalCajaId = cajaFija.CajaId;
                            configLocal.TerminalCajaNombre = cajaFija.Nombre;
                            if (!string.IsNullOrEmpty(cajaFija.SucursalId))
                            {
                                configLocal.TerminalSucursalId = cajaFija.SucursalId;
                                // A blank sucursal name on the register keeps the name already in
                                // the file.
                                configLocal.TerminalSucursalNombre = !string.IsNullOrWhiteSpace(cajaFija.SucursalNombre) ? cajaFija.SucursalNombre : configLocal.TerminalSucursalNombre;
                            }
                            configLocal.Guardar();
                        }
                    }
                    catch { /* Guardado de configuración local de terminal opcional */ }

                    // Reactivar licencia local si fue limpiada pero la preferencia en BD sigue presente
                    if (_repositorioPreferencias != null && _servicioLicencia != null && negocio != null)
                    {
                        try
                        {
                            // Preference keyed per register; activation is attempted only when the
                            // local license reports unlicensed, and the stored value is trimmed
                            // first.
                            var licenciaPref = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                                negocio.NegocioId, $"licencia_caja_{cajaFija.CajaId}");
                            if (!string.IsNullOrWhiteSpace(licenciaPref) && !_servicioLicencia.EstaLicenciado)
                            {
                                Log.Information("[Licencia] Reactivada desde preferencia remota en BD para caja {CajaId}", cajaFija.CajaId);
                                await _servicioLicencia.ActivarLicenciaAsync(licenciaPref.Trim());
                            }
                        }
                        catch { /* Lectura de licencia remota opcional */ }
                    }
                }
                else
                {
                    // Reached only with an empty list, where a default "Caja Principal" is added
                    // and selected without marking the terminal as fixed.
                    TieneTerminalFija = false;
                    if (Cajas.Count == 0)
                    {
                        var cajaPrincipal = new Caja { CajaId = "CAJA01", Nombre = "Caja Principal", Prefijo = "C" };
                        Cajas.Add(cajaPrincipal);
                    }
                    CajaSeleccionada = Cajas.FirstOrDefault();
                }
            }

            // Configurar mensaje de aviso de cajas si no hay ninguna caja conectada y perteneciente a la sucursal de la PC
            MostrarAvisoSinCajas = !TieneTerminalFija && (Cajas.Count == 0 || CajaSeleccionada == null);
            if (MostrarAvisoSinCajas)
            {
                MensajeAvisoSinCajas = "No logramos conectar con la computadora central para cargar las cajas. " +
                                       "Verifica que la Caja Principal esté encendida y conectada a la red de tu negocio.";
            }

            // Iniciar escucha biométrica en segundo plano si el lector está físicamente disponible
            if (_servicioBiometria != null)
            {
                try
                {
                    // The reader counts as available only when the call succeeds, returns data and
                    // reports Conectado.
                    var estadoLector = await _servicioBiometria.ObtenerEstadoLectorAsync();
                    LectorHuellaDisponible = estadoLector.EsExitoso && estadoLector.Datos != null && estadoLector.Datos.Conectado;
                    if (LectorHuellaDisponible)
                    {
                        // Removing before adding keeps exactly one subscription across repeated
                        // initializations.
                        _servicioBiometria.HuellaDetectadaEnSegundoPlano -= OnHuellaDetectadaEnLogin;
                        _servicioBiometria.HuellaDetectadaEnSegundoPlano += OnHuellaDetectadaEnLogin;
                        await _servicioBiometria.IniciarCapturaEnSegundoPlanoAsync();
                    }
                }
                catch { /* Detección de lector opcional omitida */ }
            }
        }
        catch (Exception ex)
        {
            // Any failure outside the inner guarded steps, such as loading registers, ends in the
            // modal titled "Inicio de Sesión" with a translated message and technical detail.
            var msgAmigable = TraductorErrores.TraducirMensajeAmigable(ex, "No se pudo comunicar con el sistema para cargar las cajas disponibles");
            var detalleTec = TraductorErrores.ObtenerDetalleTecnico(ex);
            MostrarModalErrorConMensaje("Inicio de Sesión", msgAmigable, detalleTec);
        }
        finally
        {
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Recarga forzada: primero pull del catálogo desde el servidor, luego inicialización normal.
    /// </summary>
    [RelayCommand]
    public async Task ReintentarCargaAsync()
    {
        // EstaCargando is cleared before re-initializing, and InicializarAsync sets it again; a
        // download failure is ignored so the retry still reloads from local data.
        EstaCargando = true;
        try
        {
            // 1. Descargar catálogo del servidor
            if (_servicioSincronizacionLan != null)
            {
                try
                {
                    await _servicioSincronizacionLan.DescargarCatalogoServidorALocalAsync(null);
                }
                catch { /* Si no hay servidor disponible, continuar con datos locales */ }
            }
        }
        finally
        {
            EstaCargando = false;
        }

        // 2. Re-inicializar con los datos frescos
        await InicializarAsync();
    }

    /// <summary>
    /// Mask example: Pin "123" gives "●  ●  ●", one dot per digit joined by two spaces.
    /// </summary>
    private void ActualizarSlotsPin()
    {
        PinSlot1 = Pin.Length >= 1;
        PinSlot2 = Pin.Length >= 2;
        PinSlot3 = Pin.Length >= 3;
        PinSlot4 = Pin.Length >= 4;

        PinMascara = string.Join("  ", Pin.Select(_ => "●"));
    }

    [RelayCommand]
    private async Task AgregarDigitoPinAsync(string digito)
    {
        // Keys are ignored once four digits are entered or while a load or login is in progress;
        // the digit string is appended as received.
        if (Pin.Length >= 4 || EstaCargando || _estaAutenticando) return;
        
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;

        Pin += digito;
        ActualizarSlotsPin();
        TieneError = false;

        // The fourth digit submits automatically; EstaCargando is set before the 140 ms pause so
        // further key presses are dropped until the result arrives.
        if (Pin.Length == 4)
        {
            EstaCargando = true;
            MensajeCargando = "Verificando PIN...";
            await Task.Delay(140);
            await IniciarSesionConPinAsync();
        }
    }

    [RelayCommand]
    private void BorrarDigitoPin()
    {
        if (EstaCargando || _estaAutenticando) return;
        
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;

        if (Pin.Length > 0)
        {
            // Removes only the last character; an empty PIN is left as is.
            Pin = Pin[..^1];
            ActualizarSlotsPin();
            TieneError = false;
        }
    }

    [RelayCommand]
    private void LimpiarPin()
    {
        if (EstaCargando || _estaAutenticando) return;
        
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;

        Pin = string.Empty;
        ActualizarSlotsPin();
    }

    [RelayCommand]
    public void CerrarModalError()
    {
        MostrarModalError = false;
    }

    [RelayCommand]
    public void CopiarDetalleError()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(DetalleTecnicoError))
            {
                Clipboard.SetText(DetalleTecnicoError);
            }
        }
        catch { /* Copiar al portapapeles es un complemento no-crítico */ }
    }

    /// <summary>
    /// Central way to show the modal; other paths such as MostrarError and the initialization catch
    /// go through it.
    /// </summary>
    public void MostrarModalErrorConMensaje(string titulo, string mensaje, string? detalleTecnico = null)
    {
        TituloModalError = titulo;
        MensajeError = mensaje;
        DetalleTecnicoError = detalleTecnico ?? string.Empty;
        TieneDetalleTecnico = !string.IsNullOrWhiteSpace(detalleTecnico);
        TieneError = true;
        // The retry-sync button appears only on additional registers and only when the message
        // mentions retrying, local storage or the server, matched case-insensitively.
        PuedeReintentarSyncEnModal = EsCajaAdicional && (
            mensaje.Contains("Reintentar conexión", StringComparison.OrdinalIgnoreCase) ||
            mensaje.Contains("almacenamiento local", StringComparison.OrdinalIgnoreCase) ||
            mensaje.Contains("servidor", StringComparison.OrdinalIgnoreCase)
        );
        MostrarModalError = true;
    }

    [RelayCommand]
    public async Task ReintentarSyncDesdeModalAsync()
    {
        // The modal closes first so the loading state of the reload is visible.
        MostrarModalError = false;
        await ReintentarCargaAsync();
    }

    // ========== Autenticación ==========

    [RelayCommand]
    private async Task IniciarSesionConPinAsync()
    {
        // Also reached through the PIN command itself, so it guards against a second call during
        // an automatic submit.
        if (_estaAutenticando) return;
        if (string.IsNullOrWhiteSpace(Pin))
        {
            MostrarModalErrorConMensaje("PIN Vacío", "Por favor ingresa tu PIN de 4 dígitos.");
            return;
        }

        if (CajaSeleccionada == null)
        {
            // Cleared here because the automatic submit from AgregarDigitoPin set EstaCargando
            // before calling; otherwise the keypad would stay locked.
            EstaCargando = false;
            MostrarModalErrorConMensaje("Caja No Disponible", "Esta computadora no tiene una caja de cobro asignada.\n\n• Si es una computadora adicional: verifica que la computadora central esté encendida y conectada a la misma red de tu negocio (Wi-Fi o cable).\n• Si es un equipo nuevo: ingresa a la configuración del sistema para asignarle una caja a esta máquina.");
            return;
        }

        _estaAutenticando = true;
        // The id is read before any await, so the attempt uses the register selected at
        // submission.
        var cajaId = CajaSeleccionada.CajaId;
        MensajeCargando = "Verificando PIN...";
        EstaCargando = true;
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;

        try
        {
            // On success the flags stay set and the loading overlay remains until the host handles
            // LoginExitoso.
            var resultado = await _servicioAuth.IniciarSesionConPinAsync(Pin, cajaId);
            if (resultado.IsExito && resultado.Datos != null)
            {
                MensajeCargando = "Cargando punto de venta...";
                await DetenerEscuchaBiometriaAsync();
                LoginExitoso?.Invoke(resultado.Datos);
            }
            else
            {
                _estaAutenticando = false;
                EstaCargando = false;
                // A rejected PIN is cleared so the keypad starts over, and the reason appears
                // inline rather than in the modal.
                Pin = string.Empty;
                ActualizarSlotsPin();
                
                TieneErrorCredencial = true;
                MensajeErrorCredencial = resultado.Mensaje ?? "PIN no reconocido. Inténtalo de nuevo.";
            }
        }
        catch (Exception ex)
        {
            _estaAutenticando = false;
            EstaCargando = false;
            Pin = string.Empty;
            ActualizarSlotsPin();
            var msgAmigable = TraductorErrores.TraducirMensajeAmigable(ex, "Ocurrió un problema de comunicación al verificar tus credenciales");
            var detalleTec = TraductorErrores.ObtenerDetalleTecnico(ex);
            MostrarModalErrorConMensaje("Error al Entrar", msgAmigable, detalleTec);
        }
    }

    [RelayCommand]
    private async Task IniciarSesionConPasswordAsync()
    {
        // Same guard and register check as the PIN path; the password is kept after a rejection so
        // it can be corrected.
        if (_estaAutenticando) return;
        if (string.IsNullOrWhiteSpace(Username) || string.IsNullOrWhiteSpace(Password))
        {
            MostrarModalErrorConMensaje("Datos Incompletos", "Por favor ingresa tanto tu usuario como tu contraseña.");
            return;
        }

        if (CajaSeleccionada == null)
        {
            MostrarModalErrorConMensaje("Caja No Disponible", "Esta computadora no tiene una caja de cobro asignada.\n\n• Si es una computadora adicional: verifica que la computadora central esté encendida y conectada a la misma red de tu negocio (Wi-Fi o cable).\n• Si es un equipo nuevo: ingresa a la configuración del sistema para asignarle una caja a esta máquina.");
            return;
        }

        _estaAutenticando = true;
        var cajaId = CajaSeleccionada.CajaId;
        MensajeCargando = "Verificando credenciales...";
        EstaCargando = true;
        TieneErrorCredencial = false;
        MensajeErrorCredencial = string.Empty;

        try
        {
            // Any exception is treated as a communication problem and shown in the modal with
            // technical detail; a rejection is shown inline.
            var resultado = await _servicioAuth.IniciarSesionConPasswordAsync(Username, Password, cajaId);
            if (resultado.IsExito && resultado.Datos != null)
            {
                MensajeCargando = "Cargando punto de venta...";
                await DetenerEscuchaBiometriaAsync();
                LoginExitoso?.Invoke(resultado.Datos);
            }
            else
            {
                _estaAutenticando = false;
                EstaCargando = false;
                TieneErrorCredencial = true;
                MensajeErrorCredencial = resultado.Mensaje ?? "Usuario o contraseña incorrectos.";
            }
        }
        catch (Exception ex)
        {
            _estaAutenticando = false;
            EstaCargando = false;
            var msgAmigable = TraductorErrores.TraducirMensajeAmigable(ex, "Ocurrió un problema de comunicación al verificar tus credenciales");
            var detalleTec = TraductorErrores.ObtenerDetalleTecnico(ex);
            MostrarModalErrorConMensaje("Error al Entrar", msgAmigable, detalleTec);
        }
    }

    [RelayCommand]
    private void AlternarModo()
    {
        // Switching mode also hides any open error modal.
        ModoPin = !ModoPin;
        TieneError = false;
        MensajeError = string.Empty;
        MostrarModalError = false;
    }

    /// <summary>
    /// Routes base-class errors into the modal so they are visible on this screen.
    /// </summary>
    public override void MostrarError(string mensaje)
    {
        base.MostrarError(mensaje);
        MostrarModalErrorConMensaje("Aviso del Sistema", mensaje);
    }

    // ========== Biometría ==========

    private async void OnHuellaDetectadaEnLogin(object? sender, DtoCapturaHuella e)
    {
        // Samples are dropped while busy, when empty or when no register is selected; this is an
        // async void event handler, so exceptions must not escape.
        if (_estaAutenticando || EstaCargando || e.BytesMuestra == null || e.BytesMuestra.Length == 0) return;
        if (CajaSeleccionada == null) return;

        // Work is marshalled to the WPF dispatcher so property updates run on the UI thread; the
        // guard is checked again there because another login may have started in the meantime.
        await Application.Current.Dispatcher.InvokeAsync(async () =>
        {
            if (_estaAutenticando) return;
            _estaAutenticando = true;
            EstaCargando = true;
            MensajeCargando = "Identificando huella biométrica...";
            TieneErrorCredencial = false;
            MensajeErrorCredencial = string.Empty;

            try
            {
                // The null-forgiving use holds because this handler is subscribed only when the
                // biometric service is present; the register is read again at this point.
                var resultado = await _servicioBiometria!.IniciarSesionConHuellaAsync(e.BytesMuestra, CajaSeleccionada!.CajaId);
                if (resultado.EsExitoso && resultado.Datos != null)
                {
                    MensajeCargando = "Cargando punto de venta...";
                    await DetenerEscuchaBiometriaAsync();
                    LoginExitoso?.Invoke(resultado.Datos);
                }
                else
                {
                    _estaAutenticando = false;
                    EstaCargando = false;
                    TieneErrorCredencial = true;
                    MensajeErrorCredencial = resultado.Mensaje ?? "Huella no reconocida. Intenta de nuevo o ingresa con tu PIN.";
                }
            }
            catch (Exception ex)
            {
                // Unlike the PIN and password paths, this modal carries no technical detail.
                _estaAutenticando = false;
                EstaCargando = false;
                var msgAmigable = TraductorErrores.TraducirMensajeAmigable(ex, "Ocurrió un error al identificar la huella digital");
                MostrarModalErrorConMensaje("Error al Entrar", msgAmigable);
            }
        });
    }

    /// <summary>
    /// Unsubscribes before stopping so no further samples trigger logins; failures are ignored so a
    /// successful login is never blocked by the reader.
    /// </summary>
    public async Task DetenerEscuchaBiometriaAsync()
    {
        if (_servicioBiometria != null)
        {
            try
            {
                _servicioBiometria.HuellaDetectadaEnSegundoPlano -= OnHuellaDetectadaEnLogin;
                await _servicioBiometria.DetenerCapturaEnSegundoPlanoAsync();
            }
            catch { }
        }
    }
}
