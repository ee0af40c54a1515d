// Runs the stand-in for the GalneRen cloud API on its own:
//   dotnet run --project stubs/NubeGalneRen -- [puerto=5080] [host=127.0.0.2] [codigo de negocio ...]
// Each business code given is registered and an access token is printed for it.
using NubeGalneRen;

var puerto = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5080;
var host = args.Length > 1 ? args[1] : ServidorNubeGalneRen.HostPredeterminado;

await using var servidor = new ServidorNubeGalneRen();
await servidor.IniciarAsync(puerto, host);
Console.WriteLine($"Nube GalneRen (stand-in) escuchando en {servidor.Url}");
foreach (var codigo in args.Skip(2))
{
    Console.WriteLine($"Negocio {codigo}: token {servidor.EmitirToken(codigo)}");
}

var fin = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; fin.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => fin.TrySetResult();
await fin.Task;
