// Stand-in del servidor de licencias que consulta ServicioLicencia.SincronizarEstadoLicenciaOnlineAsync
// (GET …/api/v1/validar/{licencia}/{hardware}). Siempre rechaza: responde 410 Gone, el único estado que
// el programa lee como licencia revocada. Guarda cada consulta recibida.
using System.Collections.Concurrent;
using System.Net;

namespace GalneRen.Stubs.HostsNucleo.Licencias;

public sealed class ServidorLicencias : ServidorHttpLocal
{
    public sealed record ConsultaLicencia(string LicenciaId, string HardwareId, DateTime RecibidaUtc);

    private readonly ConcurrentQueue<ConsultaLicencia> _consultas = new();

    /// <summary>Valor para ConfiguracionConexionLocal.UrlServidorLicencias.</summary>
    public string UrlApi => UrlBase + "api/v1";

    public IReadOnlyCollection<ConsultaLicencia> Consultas => _consultas.ToArray();

    protected override Task AtenderAsync(HttpListenerContext contexto)
    {
        var segmentos = contexto.Request.Url!.AbsolutePath.Trim('/').Split('/');
        if (contexto.Request.HttpMethod != "GET" || segmentos.Length != 5
            || segmentos[0] != "api" || segmentos[1] != "v1" || segmentos[2] != "validar")
        {
            return ResponderJsonAsync(contexto, 404, new { mensaje = "Ruta desconocida." });
        }

        var consulta = new ConsultaLicencia(Uri.UnescapeDataString(segmentos[3]), Uri.UnescapeDataString(segmentos[4]), DateTime.UtcNow);
        _consultas.Enqueue(consulta);

        return ResponderJsonAsync(contexto, (int)HttpStatusCode.Gone, new
        {
            valida = false,
            licencia = consulta.LicenciaId,
            hardware = consulta.HardwareId,
            mensaje = "Este servidor de licencias no reconoce ninguna licencia."
        });
    }
}
