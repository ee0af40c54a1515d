// Stand-in del servidor de actualizaciones que consulta ServicioActualizacion: sirve el manifiesto
// (GET /descargas/version.json, forma de DtoInfoActualizacion) de la versión publicada más alta y los
// instaladores publicados (GET /descargas/{archivo}). El SHA-256 y el tamaño del manifiesto se calculan
// de los bytes publicados. La preferencia sistema_url_actualizaciones apunta a UrlManifiesto.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;

namespace GalneRen.Stubs.HostsNucleo.Actualizaciones;

public sealed class ServidorActualizaciones : ServidorHttpLocal
{
    private sealed record Publicacion(string Version, string Archivo, string Sha256, long TamanoBytes, string Notas, bool EsObligatoria, DateTime FechaUtc);

    private readonly ConcurrentDictionary<string, byte[]> _archivos = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentBag<Publicacion> _publicaciones = new();

    /// <summary>Valor para la preferencia sistema_url_actualizaciones.</summary>
    public string UrlManifiesto => UrlBase + "descargas/version.json";

    /// <summary>Publica un instalador: el manifiesto lo anuncia si es la versión más alta.</summary>
    public void Publicar(string version, string archivo, byte[] contenido, string notas = "", bool esObligatoria = false)
    {
        _archivos[archivo] = contenido;
        _publicaciones.Add(new Publicacion(version, archivo, Convert.ToHexString(SHA256.HashData(contenido)),
            contenido.LongLength, notas, esObligatoria, DateTime.UtcNow));
    }

    /// <summary>Reemplaza los bytes de un archivo ya publicado sin tocar su manifiesto (descarga dañada en el servidor).</summary>
    public void SustituirArchivo(string archivo, byte[] contenido) => _archivos[archivo] = contenido;

    protected override Task AtenderAsync(HttpListenerContext contexto)
    {
        var ruta = contexto.Request.Url!.AbsolutePath;
        if (contexto.Request.HttpMethod != "GET" || !ruta.StartsWith("/descargas/", StringComparison.Ordinal))
        {
            return ResponderJsonAsync(contexto, 404, new { mensaje = "Ruta desconocida." });
        }

        var nombre = Uri.UnescapeDataString(ruta["/descargas/".Length..]);
        if (nombre == "version.json")
        {
            var ultima = _publicaciones
                .OrderByDescending(p => Version.TryParse(p.Version.TrimStart('v', 'V'), out var v) ? v : new Version(0, 0))
                .ThenByDescending(p => p.FechaUtc)
                .FirstOrDefault();
            if (ultima == null)
            {
                return ResponderJsonAsync(contexto, 404, new { mensaje = "No hay versiones publicadas." });
            }

            return ResponderJsonAsync(contexto, 200, new
            {
                versionNueva = ultima.Version,
                fecha = ultima.FechaUtc.ToString("yyyy-MM-dd"),
                urlDescarga = UrlBase + "descargas/" + Uri.EscapeDataString(ultima.Archivo),
                notasVersion = ultima.Notas,
                esObligatoria = ultima.EsObligatoria,
                sha256 = ultima.Sha256,
                tamanoBytes = ultima.TamanoBytes
            });
        }

        return _archivos.TryGetValue(nombre, out var bytes)
            ? ResponderAsync(contexto, 200, "application/octet-stream", bytes)
            : ResponderJsonAsync(contexto, (int)HttpStatusCode.NotFound, new { mensaje = "Archivo no publicado." });
    }
}
