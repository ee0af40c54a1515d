using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Principal;
using GalneRen.Nucleo.Dominio.Entidades;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.ConexionBD;

/// <summary>
/// Gestiona el motor Firebird local: la carpeta de datos que el motor debe poder escribir, el
/// arranque del motor cuando no responde en el puerto configurado y su detención al salir, solo
/// si esta clase lo lanzó como proceso.
/// </summary>
public class GestorMotorFirebird
{
    /// <summary>
    /// Windows service names of the engine, tried in this order (the same ones the Firebird
    /// requirement window starts).
    /// </summary>
    private static readonly string[] NombresServiciosFirebird = { "FirebirdServerGalneRen", "FirebirdServerDefaultInstance" };

    private readonly ILogger<GestorMotorFirebird>? _logger;
    private readonly object _lockProceso = new object();
    private Process? _procesoMotor;

    public GestorMotorFirebird(ILogger<GestorMotorFirebird>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Creates the data folder if missing and lets the engine's account write in it: on Windows
    /// an inherited Modify rule for the Firebird service accounts, elsewhere read/write/search
    /// for group and others (the engine runs as its own user). Errors are logged, not thrown, so
    /// the caller goes on and the engine reports any remaining problem itself.
    /// </summary>
    public static void AsegurarPermisosDirectorioDatos(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return;
        try
        {
            var info = Directory.CreateDirectory(dir);

            if (OperatingSystem.IsWindows())
            {
                var acl = info.GetAccessControl();
                bool cambiado = false;
                foreach (var cuenta in ObtenerCuentasMotorWindows())
                {
                    var regla = new FileSystemAccessRule(cuenta, FileSystemRights.Modify,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow);
                    acl.ModifyAccessRule(AccessControlModification.Add, regla, out bool modificado);
                    cambiado |= modificado;
                }
                if (cambiado)
                {
                    info.SetAccessControl(acl);
                }
            }
            else
            {
                var actual = File.GetUnixFileMode(dir);
                var deseado = actual
                    | UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                    | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute;
                if (actual != deseado)
                {
                    File.SetUnixFileMode(dir, deseado);
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudieron asegurar los permisos de la carpeta de datos {Directorio}.", dir);
        }
    }

    /// <summary>
    /// Accounts a Windows Firebird service may run as: the per-service virtual accounts of the
    /// known service names and LocalSystem. Names that do not resolve on this machine are skipped.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static IEnumerable<IdentityReference> ObtenerCuentasMotorWindows()
    {
        var cuentas = new List<IdentityReference> { new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) };
        foreach (var nombre in NombresServiciosFirebird)
        {
            try
            {
                cuentas.Add(new NTAccount("NT SERVICE", nombre).Translate(typeof(SecurityIdentifier)));
            }
            catch (IdentityNotMappedException)
            {
                // Service not installed on this machine.
            }
        }
        return cuentas;
    }

    /// <summary>
    /// Makes sure the local engine answers on localhost:cfg.PuertoFirebird. When it does not, on
    /// Windows the Firebird services are started and, failing that, an engine bundled beside the
    /// program (Firebird\firebird.exe) is launched as an application process that
    /// DetenerMotorSiEsProcesoLocal stops on exit. Elsewhere the engine is a system service this
    /// program does not start, so only the port is checked.
    /// </summary>
    public async Task AsegurarMotorActivoAsync(ConfiguracionConexionLocal cfg)
    {
        int puerto = cfg != null && cfg.PuertoFirebird > 0 ? cfg.PuertoFirebird : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

        if (await MotorRespondeAsync(puerto))
        {
            return;
        }

        if (!OperatingSystem.IsWindows())
        {
            _logger?.LogWarning("El motor Firebird local no responde en el puerto {Puerto}; debe iniciarse como servicio del sistema.", puerto);
            return;
        }

        foreach (var nombreServicio in NombresServiciosFirebird)
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "net.exe",
                    Arguments = $"start \"{nombreServicio}\"",
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var p = Process.Start(psi);
                if (p != null)
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                    await p.WaitForExitAsync(cts.Token);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogDebug(ex, "No se pudo iniciar el servicio {Servicio}.", nombreServicio);
            }

            if (await EsperarMotorAsync(puerto))
            {
                _logger?.LogInformation("Servicio Firebird {Servicio} iniciado en el puerto {Puerto}.", nombreServicio, puerto);
                return;
            }
        }

        string rutaMotor = Path.Combine(AppContext.BaseDirectory, "Firebird", "firebird.exe");
        if (!File.Exists(rutaMotor))
        {
            _logger?.LogWarning("El motor Firebird local no responde en el puerto {Puerto} y no se pudo iniciar.", puerto);
            return;
        }

        lock (_lockProceso)
        {
            if (_procesoMotor == null || _procesoMotor.HasExited)
            {
                _procesoMotor = Process.Start(new ProcessStartInfo
                {
                    FileName = rutaMotor,
                    Arguments = $"-a -p {puerto}",
                    WorkingDirectory = Path.GetDirectoryName(rutaMotor)!,
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
            }
        }

        if (await EsperarMotorAsync(puerto))
        {
            _logger?.LogInformation("Motor Firebird local iniciado como proceso en el puerto {Puerto}.", puerto);
        }
        else
        {
            _logger?.LogWarning("El proceso Firebird local se lanzó pero no responde en el puerto {Puerto}.", puerto);
        }
    }

    /// <summary>
    /// Stops the engine only when this instance launched it as a process; a service, or an engine
    /// started by anyone else, is left running.
    /// </summary>
    public void DetenerMotorSiEsProcesoLocal()
    {
        lock (_lockProceso)
        {
            if (_procesoMotor == null) return;
            try
            {
                if (!_procesoMotor.HasExited)
                {
                    _procesoMotor.Kill(entireProcessTree: true);
                    _procesoMotor.WaitForExit(5000);
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, "No se pudo detener el proceso Firebird local.");
            }
            finally
            {
                _procesoMotor.Dispose();
                _procesoMotor = null;
            }
        }
    }

    private static async Task<bool> MotorRespondeAsync(int puerto)
    {
        var resultado = await ValidadorServidorFirebird.ProbarConectividadAsync("localhost", puerto);
        return resultado.IsExito;
    }

    /// <summary>Polls the port for up to 10 seconds.</summary>
    private static async Task<bool> EsperarMotorAsync(int puerto)
    {
        for (int intento = 0; intento < 10; intento++)
        {
            if (await MotorRespondeAsync(puerto)) return true;
            await Task.Delay(1000);
        }
        return false;
    }
}
