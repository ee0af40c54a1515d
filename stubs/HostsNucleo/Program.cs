// Arranque independiente de los stand-ins de hosts de 004 (licencias, actualizaciones, TAECEL).
// Uso: dotnet run --project stubs/HostsNucleo [-- <instalador> <versión>]
// Con un instalador, lo publica con esa versión en el servidor de actualizaciones.
using GalneRen.Stubs.HostsNucleo.Actualizaciones;
using GalneRen.Stubs.HostsNucleo.Licencias;
using GalneRen.Stubs.HostsNucleo.Taecel;

using var licencias = new ServidorLicencias();
using var actualizaciones = new ServidorActualizaciones();
using var taecel = new ServidorTaecel();
licencias.Iniciar();
actualizaciones.Iniciar();
taecel.Iniciar();

if (args.Length >= 2)
{
    actualizaciones.Publicar(args[1], Path.GetFileName(args[0]), File.ReadAllBytes(args[0]));
}

var usuario = Environment.GetEnvironmentVariable("TAECEL_USUARIO") ?? "comercio";
var nip = Environment.GetEnvironmentVariable("TAECEL_NIP") ?? "1234";
taecel.AgregarCuenta(usuario, nip, 1000m);
taecel.AgregarProducto("TELCEL50", "Telcel", "Telcel $50", 50m);
taecel.AgregarProducto("TELCEL100", "Telcel", "Telcel $100", 100m);

Console.WriteLine($"Licencias (conexion.json UrlServidorLicencias): {licencias.UrlApi}");
Console.WriteLine($"Actualizaciones (preferencia sistema_url_actualizaciones): {actualizaciones.UrlManifiesto}");
Console.WriteLine($"TAECEL (CredencialesJson \"UrlApi\"): {taecel.UrlApi}  cuenta {usuario}/{nip}, saldo 1000");
Console.WriteLine("Ctrl+C para terminar.");

var fin = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.TrySetResult(); };
await fin.Task;
