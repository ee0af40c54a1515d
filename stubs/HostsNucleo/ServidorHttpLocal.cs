// Stand-in (base común): servidor HTTP en 127.0.0.1 en un puerto libre, que reparte cada petición a
// la clase del host que reemplaza (servidor de licencias, de actualizaciones, API de TAECEL).
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalneRen.Stubs.HostsNucleo;

public abstract class ServidorHttpLocal : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly CancellationTokenSource _cts = new();
    private Task? _bucle;

    /// <summary>Dirección base con barra final, p. ej. http://127.0.0.1:41234/.</summary>
    public string UrlBase { get; private set; } = string.Empty;

    /// <summary>Arranca en el puerto indicado, o en uno libre de loopback si es 0.</summary>
    public void Iniciar(int puerto = 0)
    {
        for (var intento = 0; ; intento++)
        {
            var puertoUsado = puerto != 0 ? puerto : PuertoLibre();
            var prefijo = $"http://127.0.0.1:{puertoUsado}/";
            _listener.Prefixes.Clear();
            _listener.Prefixes.Add(prefijo);
            try
            {
                _listener.Start();
                UrlBase = prefijo;
                break;
            }
            catch (HttpListenerException) when (puerto == 0 && intento < 5)
            {
            }
        }

        _bucle = Task.Run(AtenderBucleAsync);
    }

    private static int PuertoLibre()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var puerto = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return puerto;
    }

    private async Task AtenderBucleAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = await _listener.GetContextAsync();
            }
            catch when (_cts.IsCancellationRequested || !_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await AtenderAsync(contexto);
                }
                catch (Exception ex)
                {
                    try { await ResponderAsync(contexto, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message)); } catch { }
                }
            });
        }
    }

    /// <summary>Atiende una petición; cada host responde solo a las rutas que el programa llama.</summary>
    protected abstract Task AtenderAsync(HttpListenerContext contexto);

    protected static async Task ResponderAsync(HttpListenerContext contexto, int estado, string tipo, byte[] cuerpo)
    {
        contexto.Response.StatusCode = estado;
        contexto.Response.ContentType = tipo;
        contexto.Response.ContentLength64 = cuerpo.Length;
        await contexto.Response.OutputStream.WriteAsync(cuerpo);
        contexto.Response.Close();
    }

    protected static Task ResponderJsonAsync(HttpListenerContext contexto, int estado, object cuerpo) =>
        ResponderAsync(contexto, estado, "application/json; charset=utf-8",
            Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(cuerpo)));

    public void Dispose()
    {
        _cts.Cancel();
        try { _listener.Stop(); } catch { }
        _listener.Close();
        try { _bucle?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        GC.SuppressFinalize(this);
    }
}
