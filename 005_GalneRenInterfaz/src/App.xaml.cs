/*
 * Runs the desktop application's startup and shutdown. OnStartup sets a Spanish (Mexico) culture
 * and a rolling Serilog file log, hooks the three unhandled-exception events, and builds and
 * starts a generic host whose container RegistrarServicios fills. It then moves through stages in
 * a fixed order: theme and typography, engine and data-folder checks, the first-use activation
 * wizard, a connectivity loop, database migration with retries, background catalog and image work,
 * and finally the login dialog that reveals the main window. A stage either logs a failure and
 * continues, or calls Shutdown and returns when the user cancels. The _host field is the shared
 * state: the static Services property reads it, and OnExit uses it to close the session, stop the
 * engine, flush the log and dispose the host.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GalneRen.Datos.ConexionBD;
using GalneRen.Interfaz.ModelosVista.Configuracion;
using GalneRen.Interfaz.Vistas;
using GalneRen.Interfaz.Vistas.Auth;
using GalneRen.Interfaz.Vistas.Configuracion;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace GalneRen.Interfaz
{
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Stays null until OnStartup builds the host. OnExit and the static Services accessor both
        /// allow for that null.
        /// </summary>
        private IHost? _host;

        /// <summary>
        /// Static way into the container for code that has no injected provider. It yields null
        /// when the current Application is not an App, or when the host has not been built yet.
        /// </summary>
        public static IServiceProvider? Services => (Current as App)?._host?.Services;

        public App()
        {
            // When GALNEREN_CAPTURAR_MANUALES equals "1" after trimming, WPF rendering is forced
            // to software for the whole process. The same variable is checked again after login,
            // where it starts the automatic capture run.
            if (System.Environment.GetEnvironmentVariable("GALNEREN_CAPTURAR_MANUALES")?.Trim() == "1")
            {
                RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
            }
        }

        /// <summary>
        /// The startup override is async void, so the awaits below return to the WPF dispatcher. An
        /// exception that escapes every local try is rethrown there. Each early exit below calls
        /// Shutdown with an exit code and then returns, so no later stage runs after a cancelled
        /// dialog.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Explicit shutdown keeps the process alive while the splash and the modal dialogs
            // open and close before any main window exists. With the default mode, closing the
            // first of those windows would end the application. The mode switches to
            // OnMainWindowClose only inside the successful-login handler.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;

            try
            {
                // es-MX with a forced day/month/year short date is set on the current thread and
                // as the default for threads that have no culture of their own. This keeps
                // formatting and parsing in Task.Run work the same as on the UI thread.
                var culturaEspanol = new System.Globalization.CultureInfo("es-MX");
                culturaEspanol.DateTimeFormat.ShortDatePattern = "dd/MM/yyyy";
                System.Threading.Thread.CurrentThread.CurrentCulture = culturaEspanol;
                System.Threading.Thread.CurrentThread.CurrentUICulture = culturaEspanol;
                System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culturaEspanol;
                System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culturaEspanol;

                // WPF bindings format values with the element's Language, not the thread culture,
                // so the default Language of every FrameworkElement is overridden with the same
                // tag. Any failure in this block is swallowed, and startup continues with whatever
                // culture settings were already applied.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(
                        System.Windows.Markup.XmlLanguage.GetLanguage(culturaEspanol.IetfLanguageTag)
                    )
                );
            }
            catch { }

            // Log files go under the per-user local application data folder, in GalneRen\logs. The
            // file name is used as a template to which Serilog adds the date.
            string dirLogs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "logs");
            string logFile = Path.Combine(dirLogs, "galneren-.log");

            // Daily files named from the "galneren-" template with a date suffix. Each file is
            // capped at 10 MB (10 * 1024 * 1024 bytes) and rolls over within the day, with 30
            // files kept.
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .WriteTo.File(
                    logFile,
                    rollingInterval: Serilog.RollingInterval.Day,
                    retainedFileCountLimit: 30,
                    fileSizeLimitBytes: 10 * 1024 * 1024,
                    rollOnFileSizeLimit: true,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            Log.Information("=== GalneRen iniciando ===");

            // Handlers are attached right after the logger exists, so every later failure can be
            // written to the file. Each handler reacts differently; they are defined at the end of
            // the class.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            this.DispatcherUnhandledException += OnDispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;

            // UseSerilog routes Microsoft.Extensions.Logging output into the static Serilog logger
            // configured above. RegistrarServicios runs during Build and reads the saved
            // connection settings at that moment, so the data services start with the values on
            // disk before any wizard changes them.
            _host = Host.CreateDefaultBuilder()
                .UseSerilog()
                .ConfigureServices(RegistrarServicios)
                .Build();

            // Starts any registered hosted services before the UI stages continue.
            await _host.StartAsync();

            try
            {
                // This first theme load takes no business id, so it can run before the database is
                // known to be reachable. A failure only affects the look and is logged as a
                // warning. Theme and typography are loaded again later with the business id, and
                // again after login with the till id.
                var srvTema = _host.Services.GetRequiredService<IServicioTema>();
                await srvTema.CargarTemaGuardadoAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo inicializar el tema visual inicial.");
            }

            try
            {
                var srvTipografia = _host.Services.GetRequiredService<IServicioTipografia>();
                await srvTipografia.CargarTipografiaGuardadaAsync();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo inicializar la tipografía inicial.");
            }

            // Connection settings are read from local storage. The configurado flag decides
            // whether this is a first run, which controls when the splash appears and whether the
            // activation wizard opens first.
            var configConexion = ConfiguracionConexionLocal.Cargar();
            bool configurado = configConexion.DeterminarSiEstaConfigurado();

            VentanaSplashGalneRen? splash = null;
            if (configurado)
            {
                // On a station that is already configured, the splash appears at once. Its message
                // names the server address for an additional till and refers to local services
                // otherwise.
                splash = new VentanaSplashGalneRen();
                splash.Show();
                splash.ActualizarEstado(configConexion.EsCajaAdicional
                    ? $"Conectando con la Caja Principal ({configConexion.ServidorFirebird})..."
                    : "Iniciando sistema y servicios locales...");
            }

            try
            {
                // Pre-check before any wizard: if the database file path has a directory part,
                // that directory's permissions are handled first, and then the engine is asked to
                // be running. Blocking work goes to the thread pool through Task.Run so the splash
                // keeps repainting.
                string dirDatos = Path.GetDirectoryName(configConexion.RutaBdFirebird) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(dirDatos))
                {
                    await Task.Run(() => GestorMotorFirebird.AsegurarPermisosDirectorioDatos(dirDatos));
                }

                // GetService returns null for an unregistered type, so this step is skipped rather
                // than failing when the engine manager is absent.
                var gestorFb = _host.Services.GetService<GestorMotorFirebird>();
                if (gestorFb != null)
                {
                    await Task.Run(() => gestorFb.AsegurarMotorActivoAsync(configConexion));
                }

                // VPN auto-connect at this point runs only for an additional till whose server
                // value starts with one of the two 10.x prefixes checked here. Any other server
                // value, or a blank one, skips it.
                var srvVpnArranque = _host.Services.GetService<IServicioEnlaceVpn>();
                if (srvVpnArranque != null && configConexion.EsCajaAdicional &&
                    !string.IsNullOrWhiteSpace(configConexion.ServidorFirebird) &&
                    (configConexion.ServidorFirebird.StartsWith("10.100.") || configConexion.ServidorFirebird.StartsWith("10.110.")))
                {
                    await Task.Run(() => srvVpnArranque.IntentarAutoConectarSiConfiguradoAsync());
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the pre-check is only logged. The connectivity stage below
                // runs the engine check again and reports any problem to the user.
                Log.Warning(ex, "No se pudo asegurar el motor Firebird previo a la verificación de configuración.");
            }

            // Set only when the activation wizard has just linked this station as an additional
            // till. It lets both the staff sync and the background catalog download be skipped
            // later.
            bool catalogoYaDescargado = false;

            if (!configurado)
            {
                Log.Information("El sistema no está configurado (primer uso). Iniciando VistaActivacion sin crear BD prematura...");

                // The activation view is resolved from the container. Any dialog result other than
                // true, whether cancel or a closed window, ends the application with exit code 0.
                var vistaActivacionInicial = _host.Services.GetRequiredService<VistaActivacion>();

                if (vistaActivacionInicial.ShowDialog() != true)
                {
                    Log.Information("Asistente de activación cancelado por el usuario. Cerrando GalneRen.");
                    Shutdown(0);
                    return;
                }

                // The wizard saves new settings, so they are reloaded here. The host's connection
                // services still hold the Build-time values until the Reconfigurar calls below.
                configConexion = ConfiguracionConexionLocal.Cargar();
                if (configConexion.EsCajaAdicional)
                {
                    catalogoYaDescargado = true;
                    Log.Information("Vinculacion como Cliente LAN completada en asistente. Catalogo local listo, no se requiere sincronizacion de arranque.");
                }

                // No splash was shown for an unconfigured station, so it is created now that the
                // wizard has closed.
                splash = new VentanaSplashGalneRen();
                splash.Show();
                splash.ActualizarEstado(configConexion.EsCajaAdicional
                    ? "Verificando terminal con la computadora central..."
                    : "Iniciando sistema y servicios locales...");
            }

            var srvLicencia = _host.Services.GetService<IServicioLicencia>();
            // Rule between license and role: a station licensed as an additional till may not run
            // as the main server. When that combination is found, the role is reset to "cliente",
            // a server value that EsHostLocal accepts is cleared, and the settings are saved
            // again.
            if (srvLicencia != null && srvLicencia.EstaLicenciado && srvLicencia.EsLicenciaCajaAdicional && configConexion.EsServidorPrincipal)
            {
                Log.Warning("Manipulación de configuración detectada: Terminal con licencia de Caja Adicional configurada como Servidor. Restaurando a Cliente.");
                configConexion.RolEstacion = "cliente";
                
                if (ConfiguracionConexionLocal.EsHostLocal(configConexion.ServidorFirebird))
                {
                    configConexion.ServidorFirebird = string.Empty;
                }
                
                configConexion.Guardar();
            }

            try
            {
                // Points the already-built connection and status services at the current settings,
                // because they were created from the values read at Build time. The
                // null-conditional calls skip services that are not registered, and an exception
                // here is only logged.
                _host.Services.GetService<IConexionReconfigurable>()?.Reconfigurar(
                    configConexion.ServidorFirebird,
                    configConexion.PuertoFirebird,
                    configConexion.RutaBdFirebird,
                    configConexion.UsuarioFirebird,
                    configConexion.PasswordFirebird);

                _host.Services.GetService<IServicioEstadoConexion>()?.ReconfigurarServidor(
                    configConexion.ServidorFirebird,
                    configConexion.PuertoFirebird,
                    configConexion.RolEstacion,
                    configConexion.TerminalCajaId);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error al sincronizar conexiones tras inicialización.");
            }

            // Stays null if the stage below throws. The later user-count check treats null the
            // same way as a failed probe.
            ResultadoOperacion<bool>? resultadoConexion = null;
            try
            {
                var gestorFb = _host.Services.GetService<GestorMotorFirebird>();
                // Server and port are read from the live connection object, so they reflect the
                // Reconfigurar call above rather than the raw settings.
                var (servidorFb, puertoFb) = _host.Services.GetRequiredService<ConexionBDFirebird>().ObtenerServidorYPuerto();
                // The splash text depends on state: unconfigured, additional till, or main/local
                // station.
                if (!configConexion.EstaConfigurado)
                {
                    splash?.ActualizarEstado("Configurando nuevo equipo...");
                }
                else if (configConexion.EsCajaAdicional)
                {
                    splash?.ActualizarEstado("Enlazando con la Caja Principal...");
                }
                else
                {
                    splash?.ActualizarEstado("Iniciando servicios locales...");
                }

                if (gestorFb != null)
                {
                    // The engine is checked a second time because the wizard or the role rule may
                    // have changed the settings since the pre-check.
                    await Task.Run(() => gestorFb.AsegurarMotorActivoAsync(configConexion));
                }
                // Probes only whether the server and port are reachable. The database itself is
                // opened later, in the migration stage.
                resultadoConexion = await Task.Run(() => GalneRen.Datos.ConexionBD.ValidadorServidorFirebird.ProbarConectividadAsync(servidorFb, puertoFb));
                if (resultadoConexion.IsExito)
                {
                    var srvEstado = _host.Services.GetService<IServicioEstadoConexion>();
                    srvEstado?.ForzarComprobacionAsync(); // Fire and forget
                }

                // Repeats until the probe succeeds or the user leaves the loop. Each pass hides
                // the splash and shows the requirement dialog, which has four outcomes: cancel
                // shuts down, offline breaks out, client setup re-runs activation in Terminal
                // mode, and any other confirmation retries. Only the last two probe again and feed
                // a new result back into the loop condition.
                while (!resultadoConexion.IsExito)
                {
                    splash?.Hide();
                    Log.Warning("Servicio Firebird no disponible en {Servidor}:{Puerto}: {Mensaje}", servidorFb, puertoFb, resultadoConexion.Mensaje);

                    var ventanaReq = new VentanaRequerimientoFirebird(servidorFb, puertoFb, resultadoConexion.Mensaje, configConexion);
                    if (ventanaReq.ShowDialog() != true)
                    {
                        Log.Information("El usuario canceló la configuración de Firebird. Saliendo de GalneRen.");
                        splash?.Close();
                        Shutdown(0);
                        return;
                    }

                    if (ventanaReq.ContinuarModoOffline)
                    {
                        Log.Information("Usuario solicitó iniciar en Modo Offline / Contingencia Firebird local.");
                        var srvEstado = _host.Services.GetService<IServicioEstadoConexion>();
                        // Offline mode marks the status service as Desconectado and drops the
                        // splash completely. Later stages then run with splash null, so their
                        // status updates do nothing.
                        srvEstado?.ActualizarEstado(EstadoConexionServidor.Desconectado, "Iniciando en Modo Offline (Servidor central no alcanzado en arranque)");
                        splash?.Close();
                        splash = null;
                        break;
                    }
                    else if (ventanaReq.AbrirComoCliente)
                    {
                        Log.Information("Usuario solicitó configurar terminal cliente LAN en red.");
                        var vistaActivacion = _host.Services.GetRequiredService<VistaActivacion>();
                        if (vistaActivacion.DataContext is ModeloVistaActivacion mv)
                        {
                            // Executing EstablecerModoCommand with "Terminal" preselects the
                            // client mode before the view opens. It does so only when the
                            // DataContext is the expected view model.
                            mv.EstablecerModoCommand.Execute("Terminal");
                        }

                        if (vistaActivacion.ShowDialog() != true)
                        {
                            Log.Information("Configuración de terminal cliente cancelada.");
                            splash?.Close();
                            Shutdown(0);
                            return;
                        }

                        // After client setup, the settings are reloaded, the local server and port
                        // used by the probe are replaced, and both host services are pointed at
                        // the new values, as in the earlier synchronization. Then the new server
                        // is probed.
                        configConexion = ConfiguracionConexionLocal.Cargar();
                        servidorFb = configConexion.ServidorFirebird;
                        puertoFb = configConexion.PuertoFirebird;

                        _host.Services.GetService<IConexionReconfigurable>()?.Reconfigurar(
                            configConexion.ServidorFirebird,
                            configConexion.PuertoFirebird,
                            configConexion.RutaBdFirebird,
                            configConexion.UsuarioFirebird,
                            configConexion.PasswordFirebird);

                        _host.Services.GetService<IServicioEstadoConexion>()?.ReconfigurarServidor(
                            configConexion.ServidorFirebird,
                            configConexion.PuertoFirebird,
                            configConexion.RolEstacion,
                            configConexion.TerminalCajaId);

                        resultadoConexion = await GalneRen.Datos.ConexionBD.ValidadorServidorFirebird.ProbarConectividadAsync(servidorFb, puertoFb);
                    }
                    else
                    {
                        // Plain retry: make sure the engine runs with unchanged settings, then
                        // probe the same server and port again.
                        if (gestorFb != null)
                        {
                            await gestorFb.AsegurarMotorActivoAsync(configConexion);
                        }
                        resultadoConexion = await GalneRen.Datos.ConexionBD.ValidadorServidorFirebird.ProbarConectividadAsync(servidorFb, puertoFb);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception anywhere in the connectivity stage is logged and the splash is
                // discarded. Startup still continues into the migration stage.
                Log.Error(ex, "Error al comprobar disponibilidad de Firebird.");
                splash?.Close();
                splash = null;
            }

            // Mecanismo de reintentos con esperas para usuarios reportando que al primer intento les aparece
            // error de conexion, y al reintentar manualmente funciona perfecto
            const int MaximosReintentos = 5;
            // MigrarAsync is tried up to MaximosReintentos times, with a 1500 ms pause after each
            // failed attempt below the limit. Trace: attempts 1 to 4 fail and each waits 1.5 s,
            // about 6 s in total. When attempt 5 fails, the requirement dialog opens instead of a
            // fifth pause.
            bool dbInicializadaExitosamente = false;
            int intentoDb = 0;

            while (!dbInicializadaExitosamente)
            {
                try
                {
                    // Attempts are counted from 1. Any value above 1 switches the splash to the
                    // waiting message and logs the retry number.
                    intentoDb++;

                    if (intentoDb > 1)
                    {
                        splash?.ActualizarEstado("Iniciando almacenamiento local (esperando respuesta del motor)...");
                        Log.Information("[ARRANQUE] Reintentando inicialización de base de datos ({Intento}/{Max})...", intentoDb, MaximosReintentos);
                    }
                    else
                    {
                        splash?.ActualizarEstado("Cargando componentes del sistema...");
                    }

                    var migrador = _host.Services.GetRequiredService<MigradorBaseDatos>();
                    // The migrator is resolved from the container and runs on the thread pool.
                    // Only a run that completes without an exception sets the flag that ends the
                    // loop.
                    await Task.Run(() => migrador.MigrarAsync());

                    dbInicializadaExitosamente = true;
                }
                catch (Exception exDb)
                {
                    Exception exRetardada = exDb;

                    // Below the limit, the failure is logged as a warning with the attempt number,
                    // and the loop pauses before trying again.
                    if (intentoDb < MaximosReintentos)
                    {
                        Log.Warning(exRetardada,
                            "[ARRANQUE] Motor de datos no listo aún ({Intento}/{Max}): {Mensaje}. Pausando 1.5s...",
                            intentoDb, MaximosReintentos, exRetardada.Message);
                        await Task.Delay(1500);
                    }
                    else
                    {
                        // At the limit the user decides. Offline leaves the loop with the database
                        // as it is. Retry sets intentoDb to 0, so the next pass counts as attempt
                        // 1 and gets five fresh tries. Cancel shuts down with code 0. The server
                        // and port shown come again from the live connection object.
                        splash?.Hide();
                        Log.Warning(exRetardada, "[ARRANQUE] Motor de datos no respondió tras {Max} intentos.", MaximosReintentos);

                        var (srvArr, purArr) = _host.Services.GetRequiredService<ConexionBDFirebird>().ObtenerServidorYPuerto();
                        var ventana = new VentanaRequerimientoFirebird(srvArr, purArr, "El servicio de datos de GalneRen tardó en responder durante el arranque.", configConexion);

                        if (ventana.ShowDialog() == true)
                        {
                            if (ventana.ContinuarModoOffline)
                            {
                                Log.Information("Usuario solicitó continuar en modo offline tras reintentos.");
                                _host.Services.GetService<IServicioEstadoConexion>()?.ActualizarEstado(EstadoConexionServidor.Desconectado, "Iniciando en Modo Offline");
                                // Se interrumpe el bucle de reintentos y se termina el arranque con la base local actual.
                                break;
                            }
                            else
                            {
                                // Reintentar con contador reseteado
                                intentoDb = 0;
                                // The splash was hidden for the dialog and is shown again for the
                                // new round of attempts.
                                splash?.Show();
                            }
                        }
                        else
                        {
                            Log.Information("Usuario canceló el asistente de inicialización de datos. Saliendo de GalneRen.");
                            splash?.Close();
                            Shutdown(0);
                            return;
                        }
                    }
                }
            }

            try
            {
                // The connectivity monitor starts after the migration stage, whether migration
                // succeeded or the user chose offline.
                _host.Services.GetService<IMonitorConectividadServidor>()?.Iniciar();

                // Additional-till branch: first decide whether the local database needs a quick
                // staff sync before login, then start background catalog and image work.
                if (configConexion.EsCajaAdicional)
                {
                    bool requiereSincronizacionInicial = false;

                    if (catalogoYaDescargado)
                    {
                        Log.Information("Catalogo ya descargado en asistente. Se omite sincronizacion de arranque.");
                    }
                    else
                    {
                        try
                        {
                            // Users are counted only when the connectivity probe succeeded; a null
                            // or failed result leaves the sync flag false. The count covers
                            // active, non-deleted rows in auth_usuarios on the backup connection,
                            // and zero means the local copy needs staff and station data.
                            if (resultadoConexion?.IsExito == true)
                            {
                                var respaldo = _host.Services.GetService<ConexionBDFirebirdRespaldo>();
                                if (respaldo != null)
                                {
                                    // await using disposes the connection when the enclosing block
                                    // ends, so it is closed before the sync below starts.
                                    await using var conn = await respaldo.AbrirConexionAsync();
                                    int conteo = await Dapper.SqlMapper.ExecuteScalarAsync<int>(conn,
                                        "SELECT COUNT(*) FROM auth_usuarios WHERE activo = 1 AND eliminado_en IS NULL;");
                                    requiereSincronizacionInicial = conteo == 0;
                                }
                            }
                        }
                        catch (Exception exConteo)
                        {
                            // If the count fails, the sync is treated as not needed, and the
                            // station continues to login with the data it already has.
                            Log.Debug(exConteo, "No se pudo verificar el conteo de usuarios locales en arranque.");
                            requiereSincronizacionInicial = false;
                        }

                        if (requiereSincronizacionInicial)
                        {
                            try
                            {
                                // This sync is awaited, so login waits until the staff data
                                // arrives or the attempt fails. A failure is only logged.
                                splash?.ActualizarEstado("Sincronizando personal con la computadora central...");
                                var srvSync = _host.Services.GetService<IServicioSincronizacionLan>();
                                if (srvSync != null)
                                {
                                    Log.Information("Base local de contingencia sin usuarios: sincronizando informacion base desde el Servidor Central...");
                                    await srvSync.SincronizarPersonalYEstacionAsync();
                                }
                            }
                            catch (Exception exSync)
                            {
                                Log.Warning(exSync, "Sincronizacion inicial rapida en terminal cliente omitida o servidor offline.");
                            }
                        }
                    }

                    // Background task that is not awaited. The full catalog download runs only
                    // when neither the wizard nor the staff sync covered this start. Missing
                    // product images are then fetched, and orphaned ones removed, in the per-user
                    // Imagenes\Productos folder. Exceptions are logged inside the task and never
                    // reach startup.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            if (!catalogoYaDescargado && !requiereSincronizacionInicial)
                            {
                                var srvSync = _host.Services.GetService<IServicioSincronizacionLan>();
                                if (srvSync != null)
                                {
                                    await srvSync.DescargarCatalogoServidorALocalAsync();
                                }
                            }

                            var servicioCatalogo = _host.Services.GetService<IServicioCatalogo>();
                            if (servicioCatalogo != null)
                            {
                                string carpetaProductos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Imagenes", "Productos");
                                await servicioCatalogo.PrecargarImagenesFaltantesAsync(carpetaProductos);
                                await servicioCatalogo.DepurarImagenesLocalesHuerfanasAsync(carpetaProductos);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Actualizacion secundaria en terminal cliente omitida.");
                        }
                    });
                }
                else if (configConexion.EsServidorPrincipal)
                {
                    // Main-server branch: local product images are first pushed into the database,
                    // then missing ones are fetched and orphans removed, all in the background. A
                    // station that is neither an additional till nor the main server starts no
                    // image work.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var servicioCatalogo = _host.Services.GetService<IServicioCatalogo>();
                            if (servicioCatalogo != null)
                            {
                                string carpetaProductos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Imagenes", "Productos");

                                await servicioCatalogo.SincronizarImagenesLocalesHaciaBdAsync(carpetaProductos);
                                await servicioCatalogo.PrecargarImagenesFaltantesAsync(carpetaProductos);
                                await servicioCatalogo.DepurarImagenesLocalesHuerfanasAsync(carpetaProductos);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, "Sincronizacion inicial de imagenes de catalogo hacia Firebird omitida.");
                        }
                    });
                }

                Log.Information("Estructuras locales aseguradas y monitor de red iniciado correctamente.");
            }
            catch (Exception ex)
            {
                // Any exception in this stage is treated as fatal. The error window shows the log
                // path with the technical detail, and the process exits with code 1.
                splash?.Close();
                Log.Fatal(ex, "Error crítico al inicializar almacenamiento del sistema.");
                MostrarErrorCritico("Error de Inicialización",
                    $"No se pudo iniciar el servicio de almacenamiento local de GalneRen.\n\nDetalle técnico guardado en: {logFile}\n\nContacta al soporte técnico.",
                    ex.ToString());
                Shutdown(1);
                return;
            }

            try
            {
                splash?.ActualizarEstado("Preparando el punto de venta...");

                // Last stage before login: load the business record and check whether any user
                // exists, each on the thread pool.
                var servicioConfig = _host.Services.GetRequiredService<IServicioConfiguracion>();
                var servicioTema = _host.Services.GetRequiredService<IServicioTema>();
                var repoUsuario = _host.Services.GetRequiredService<IRepositorioUsuario>();

                bool yaExisteUsuarioLocal = await Task.Run(() => repoUsuario.ExisteAlgunUsuarioAsync());
                var negocioActual = await Task.Run(() => servicioConfig.ObtenerNegocioAsync());

                // A main server with no business record or no user opens the activation wizard
                // again, even though the connection is already configured. Cancelling shuts down
                // with code 0. Afterwards the settings and the business are reloaded, and the
                // hidden splash comes back.
                if (configConexion.EsServidorPrincipal && (negocioActual == null || !yaExisteUsuarioLocal))
                {
                    Log.Information("Servidor Principal sin negocio o usuarios registrados en BD. Iniciando Asistente de Activacion...");
                    splash?.Hide();

                    var asistente = _host.Services.GetRequiredService<VistaActivacion>();
                    if (asistente.ShowDialog() != true)
                    {
                        Log.Information("Asistente de activacion cancelado por el usuario. Cerrando GalneRen.");
                        Shutdown(0);
                        return;
                    }

                    configConexion = ConfiguracionConexionLocal.Cargar();
                    negocioActual = await servicioConfig.ObtenerNegocioAsync();

                    if (splash != null)
                    {
                        splash.Show();
                        splash.ActualizarEstado("Iniciando sistema y servicios locales...");
                    }
                }

                // When the business has no tax entries, default data is seeded for the country
                // whose currency code matches the business currency, ignoring case. For example, a
                // stored "usd" matches an entry with CodigoMoneda "USD". If no entry matches, the
                // first entry of PaisesLATAM.Lista is used.
                if (negocioActual != null)
                {
                    var repoImpuesto = _host.Services.GetRequiredService<IRepositorioImpuesto>();
                    var catalogoImpuestos = await repoImpuesto.ListarPorNegocioAsync(negocioActual.NegocioId);
                    if (!catalogoImpuestos.Any())
                    {
                        var infoPaisPred = PaisesLATAM.Lista.FirstOrDefault(p => p.CodigoMoneda.Equals(negocioActual.Moneda, StringComparison.OrdinalIgnoreCase))
                                           ?? PaisesLATAM.Lista[0];
                        await servicioConfig.InicializarDatosPorDefectoAsync(negocioActual.NegocioId, infoPaisPred.Codigo);
                    }
                }

                // The theme is reloaded with the business id, which may be null. Unlike the
                // typography call below, an exception here is not caught locally and goes to the
                // outer catch, which ends startup with code 1.
                await servicioTema.CargarTemaGuardadoAsync(negocioActual?.NegocioId);
                try
                {
                    var srvTipogr = _host.Services.GetRequiredService<IServicioTipografia>();
                    await srvTipogr.CargarTipografiaGuardadaAsync(negocioActual?.NegocioId);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "No se pudo cargar la tipografía del negocio.");
                }
                VentanaPrincipal? ventanaPrincipal = null;
                try
                {
                    Log.Information("[ARRANQUE] Inicializando componentes principales de interfaz...");
                    splash?.ActualizarEstado("Cargando punto de venta...");
                    // The main window and the payment view are resolved ahead of login. The
                    // payment view's instance is discarded here. If resolving throws, the main
                    // window is requested once more, and a second failure goes to the outer catch.
                    ventanaPrincipal = _host.Services.GetRequiredService<VentanaPrincipal>();
                    _ = _host.Services.GetRequiredService<GalneRen.Interfaz.Vistas.Cobro.VistaCobro>();

                    Log.Information("[ARRANQUE] Componentes principales inicializados.");
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "[ARRANQUE] Advertencia al precalentar componentes principales.");
                    ventanaPrincipal ??= _host.Services.GetRequiredService<VentanaPrincipal>();
                }

                if (splash != null)
                {
                    try
                    {
                        Log.Information("[ARRANQUE] Cerrando splash screen...");
                        // The splash fades out before the login dialog appears. If the fade
                        // throws, the window is closed directly, and in every case the reference
                        // is cleared.
                        await splash.DesvanecerYCerrarAsync();
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[ARRANQUE] Error al cerrar splash.");
                        try { splash.Close(); } catch { }
                    }
                    finally
                    {
                        splash = null;
                    }
                }

                Log.Information("Mostrando pantalla de inicio de sesión...");
                var ventanaLogin = _host.Services.GetRequiredService<VistaLogin>();
                // Handler given to the login view, taking the new session. It applies the theme
                // and typography for the business and till, makes the prepared window the
                // MainWindow, and shows the user and till names. The window starts at opacity 0
                // and fades in over 320 ms with a cubic ease-out.
                ventanaLogin.AlIniciarSesionExitosoAsync = async sesion =>
                {
                    await servicioTema.CargarTemaGuardadoAsync(sesion.NegocioId, sesion.CajaId);
                    try
                    {
                        var srvTipografiaCaja = _host.Services.GetRequiredService<IServicioTipografia>();
                        await srvTipografiaCaja.CargarTipografiaGuardadaAsync(sesion.NegocioId, sesion.CajaId);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "No se pudo cargar la tipografía de la caja.");
                    }

                    MainWindow = ventanaPrincipal;
                    // Until this line shutdown is explicit. From here on, closing the main window
                    // ends the application.
                    ShutdownMode = ShutdownMode.OnMainWindowClose;
                    ventanaPrincipal.ActualizarUsuario(sesion.Nombre, sesion.CajaNombre);

                    // Animacion de entrada
                    ventanaPrincipal.Opacity = 0;
                    ventanaPrincipal.Show();
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(320),
                        EasingFunction = new System.Windows.Media.Animation.CubicEase
                        {
                            EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut
                        }
                    };
                    ventanaPrincipal.BeginAnimation(FrameworkElement.OpacityProperty, fadeIn);

                    // In capture mode, a background task waits 2.5 s, runs CapturadorManuales on
                    // the UI dispatcher, and then shuts down with code 0 whether the captures
                    // succeeded or failed.
                    if (Environment.GetEnvironmentVariable("GALNEREN_CAPTURAR_MANUALES")?.Trim() == "1")
                    {
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await Task.Delay(2500); // Dejar que la interfaz se estabilice por completo
                                // InvokeAsync with an async lambda produces a task wrapped in a
                                // task. Unwrap makes the await last until the captures themselves
                                // finish, not just until they start.
                                await ventanaPrincipal.Dispatcher.InvokeAsync(async () =>
                                {
                                    await GalneRen.Interfaz.Servicios.CapturadorManuales.EjecutarCapturasAsync(ventanaPrincipal, _host.Services);
                                    await Task.CompletedTask;
                                }).Task.Unwrap();
                            }
                            catch (Exception ex)
                            {
                                Log.Error(ex, "[MANUALES] Error en ejecucion de CapturadorManuales.");
                            }
                            finally
                            {
                                await ventanaPrincipal.Dispatcher.InvokeAsync(() => Shutdown(0));
                            }
                        });
                    }
                };

                // Startup continues only when the dialog returns true and a session was set. If
                // either is missing, the application ends with code 0.
                if (ventanaLogin.ShowDialog() != true || ventanaLogin.SesionIniciada == null)
                {
                    Log.Information("Inicio de sesión cancelado. Cerrando GalneRen.");
                    Shutdown(0);
                    return;
                }

                var sesionIniciada = ventanaLogin.SesionIniciada;
                Log.Information("Sesión iniciada con éxito para usuario: {Usuario} en caja: {Caja}",
                    sesionIniciada.Nombre, sesionIniciada.CajaNombre);

                // Background VPN check for the signed-in business. It stops early when a service
                // is missing, the business id is blank, no sync token is stored, or
                // sync_vpn_detenido_manual is "true" in any casing. Otherwise it tries three steps
                // in order: accept a tunnel that is already active, try the configured
                // auto-connect, or register the device and start a tunnel from the returned
                // configuration text.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        var srvVpn = _host.Services.GetService<IServicioEnlaceVpn>();
                        var repoPref = _host.Services.GetService<IRepositorioPreferencias>();
                        if (srvVpn == null || repoPref == null || string.IsNullOrWhiteSpace(sesionIniciada.NegocioId)) return;

                        var tokenNube = await repoPref.ObtenerPreferenciaAsync(sesionIniciada.NegocioId, "sync_api_token");
                        var detenidoManual = await repoPref.ObtenerPreferenciaAsync(sesionIniciada.NegocioId, "sync_vpn_detenido_manual");
                        
                        if (string.IsNullOrWhiteSpace(tokenNube) || string.Equals(detenidoManual, "true", StringComparison.OrdinalIgnoreCase))
                        {
                            return; // No configurado o detenido manualmente por el técnico
                        }

                        var ipAsignada = await repoPref.ObtenerPreferenciaAsync(sesionIniciada.NegocioId, "sync_vpn_ip_asignada");

                        // 1. Primero validamos el estado físico en Windows hacia la IP asignada
                        if (srvVpn.ValidarTunelRealmenteActivo(ipAsignada))
                        {
                            Log.Information("[VPN] Enlace de sucursales ya se encuentra activo en Windows ({Ip}).", ipAsignada);
                            return;
                        }

                        // 2. Si no responde, intentamos la conexión automática configurada
                        var resInicioBoot = await srvVpn.IntentarAutoConectarSiConfiguradoAsync(ipAsignada);
                        if (resInicioBoot.IsExito)
                        {
                            await repoPref.GuardarPreferenciaAsync(sesionIniciada.NegocioId, "sync_vpn_activo", "true");
                            Log.Information("[VPN] Enlace de sucursales iniciado automáticamente al abrir GalneRen.");
                            return;
                        }

                        // 3. Si falla, se registra o evalúa el dispositivo para obtener una configuración nueva
                        var urlApi = GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(await repoPref.ObtenerPreferenciaAsync(sesionIniciada.NegocioId, "sync_api_url"));
                        // The role sent at registration follows the station kind: terminal_caja
                        // for an additional till, servidor_firebird otherwise. The stored token is
                        // trimmed before it is sent.
                        var rolInferidoBoot = configConexion.EsCajaAdicional ? "terminal_caja" : "servidor_firebird";
                        var dispRes = await srvVpn.RegistrarOEvaluarDispositivoAsync(urlApi, tokenNube.Trim(), Environment.MachineName, rolInferidoBoot);
                        if (dispRes.IsExito && dispRes.Datos != null && !string.IsNullOrWhiteSpace(dispRes.Datos.ConfigTexto))
                        {
                            var inicioRes = await srvVpn.IniciarTunelVpnAsync(dispRes.Datos.ConfigTexto, "GalneRen-VPN");
                            var activoAhora = srvVpn.ValidarTunelRealmenteActivo(dispRes.Datos.IpAsignada);
                            // The saved active flag comes from a fresh tunnel check against the
                            // returned IP, not from the start result, which is only logged. The
                            // returned IP is stored for the next start's first check.
                            await repoPref.GuardarPreferenciaAsync(sesionIniciada.NegocioId, "sync_vpn_activo", activoAhora ? "true" : "false");
                            await repoPref.GuardarPreferenciaAsync(sesionIniciada.NegocioId, "sync_vpn_ip_asignada", dispRes.Datos.IpAsignada);
                            Log.Information("[VPN] Resultado activación automática en arranque: {Ok} ({Msg})", activoAhora, inicioRes.Mensaje);
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "[VPN] Verificación automática de enlace en arranque omitida.");
                    }
                });
            }
            catch (Exception ex)
            {
                // Any exception not handled inside the login stage is logged as fatal, shown in
                // the error window, and ends startup with code 1.
                Log.Fatal(ex, "Error durante el flujo de arranque de GalneRen.");
                MostrarErrorCritico("Error de Inicialización", "No se pudo iniciar el flujo de autenticación.", ex.ToString());
                Shutdown(1);
            }
        }

        /// <summary>
        /// Runs the shutdown steps synchronously so they finish before the process ends.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            Log.Information("=== GalneRen cerrando ===");

            try
            {
                var srvAuth = _host?.Services.GetService<IServicioAuth>();
                if (srvAuth != null)
                {
                    // Closing the session runs on the thread pool and is blocked on. Its
                    // continuations then do not need the UI thread that this call is holding.
                    Task.Run(() => srvAuth.CerrarSesionAsync()).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error al registrar cierre de sesión en OnExit.");
            }

            try
            {
                // Engine shutdown is left to the manager. A failure is logged and does not stop
                // the remaining exit steps.
                _host?.Services.GetService<GestorMotorFirebird>()?.DetenerMotorSiEsProcesoLocal();
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Error al liberar gestor de Firebird.");
            }

            // The log is flushed and closed at this point, before the host is stopped.
            Log.CloseAndFlush();
            if (_host != null)
            {
                // The field is copied to a local for the lambda. StopAsync runs on the pool and is
                // waited on before the host is disposed.
                var host = _host;
                Task.Run(() => host.StopAsync()).GetAwaiter().GetResult();
                _host.Dispose();
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Runs during host Build and loads the connection settings itself, apart from OnStartup,
        /// so the data services are registered with the values on disk at that moment. Modules are
        /// added in this order: data, peripherals, LAN sync, core, then UI services, view models
        /// and views.
        /// </summary>
        private static void RegistrarServicios(IServiceCollection servicios)
        {
            var configConexion = ConfiguracionConexionLocal.Cargar();

            // Infraestructura de Datos
            GalneRen.Datos.InyeccionDependencias.AddDatosGalneRen(servicios,
                configConexion.ServidorFirebird,
                configConexion.PuertoFirebird,
                configConexion.RutaBdFirebird,
                configConexion.UsuarioFirebird,
                configConexion.PasswordFirebird);

            // Servicios de Periféricos y Hardware
            GalneRen.Perifericos.InyeccionDependencias.AddPerifericosGalneRen(servicios);

            // Servicios de Sincronizacion LAN
            GalneRen.Sincronizacion.InyeccionDependencias.AddSincronizacionGalneRen(servicios);

            // Lógica de Negocio (Dominio / UseCases)
            GalneRen.Nucleo.InyeccionDependencias.AddNucleoServicios(servicios);

            // Servicios de la Interfaz de Usuario
            ConfiguracionDI.AddInterfazServicios(servicios);

            // ModelosVista
            ConfiguracionDI.AddModelosVistaGalneRen(servicios);

            // Vistas
            ConfiguracionDI.AddVistasGalneRen(servicios);
        }

        /// <summary>
        /// Exceptions on the UI thread are logged, shown in the error window, and marked handled.
        /// Marking them handled keeps the application running instead of letting WPF end it.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Excepción no capturada en el hilo de UI.");
            MostrarErrorCritico("Error Inesperado",
                "Ocurrió un error inesperado en GalneRen.\nEl sistema intentará continuar.",
                e.Exception.ToString());
            e.Handled = true;
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // An application-domain exception cannot be cancelled here, so this handler only logs
            // it with the IsTerminating flag. If ExceptionObject is not an Exception, the as-cast
            // gives null and the entry has no exception attached.
            Log.Fatal(e.ExceptionObject as Exception, "Excepción no capturada (dominio). Terminando={Termina}", e.IsTerminating);
        }

        private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            Log.Error(e.Exception, "Task exception no observada.");
            // After logging, SetObserved marks the faulted task's exception as seen, so the
            // runtime treats it as handled.
            e.SetObserved();
        }

        private static void MostrarErrorCritico(string titulo, string mensaje, string? detalleTecnico = null)
        {
            // Single funnel for fatal and unexpected errors. The optional technical detail is
            // passed on to the error window unchanged.
            Vistas.VentanaError.Mostrar(titulo, mensaje, detalleTecnico);
        }
    }
}
