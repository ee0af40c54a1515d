/*
 * Checks a JSON manifest for a newer release, downloads the installer and launches it.
 * VerificarActualizacionAsync reads the manifest from an explicit URL or from the per-business
 * preference returned by ObtenerUrlManifiestoConfiguradaAsync. It then compares the manifest's
 * VersionNueva with ObtenerVersionActual through EsVersionSuperior. DescargarActualizacionAsync
 * streams the file into a ".descarga" temporary next to its final name, optionally checks its
 * SHA-256, and only then moves it into place; EjecutarInstalador starts that returned path.
 * Network, file and preference errors come back as failed ResultadoOperacion values rather than
 * exceptions.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

public class ServicioActualizacion : IServicioActualizacion
{
    /// <summary>
    /// Manifest queries and downloads use separate fields so each can have its own timeout. When a
    /// client is injected, both fields hold that one instance and its timeout applies to both.
    /// </summary>
    private readonly HttpClient _httpClientConsulta;
    private readonly HttpClient _httpClientDescarga;
    /// <summary>
    /// Both of these are optional. Without a repository and a session with a NegocioId, the stored
    /// URL can be neither read nor saved.
    /// </summary>
    private readonly IRepositorioPreferencias? _repositorioPreferencias;
    private readonly IAppSesion? _appSesion;

    /// <summary>
    /// Preference key under which each business's manifest URL is stored.
    /// </summary>
    private const string ClaveUrlActualizaciones = "sistema_url_actualizaciones";
    public const string UrlActualizacionesPredeterminada = "https://actualizaciones.example/descargas/version.json";

    public ServicioActualizacion(HttpClient? httpClient = null, IRepositorioPreferencias? repositorioPreferencias = null, IAppSesion? appSesion = null)
    {
        _httpClientConsulta = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        _httpClientDescarga = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(20) };
        _repositorioPreferencias = repositorioPreferencias;
        _appSesion = appSesion;
    }

    /// <summary>
    /// An empty candidate is never newer, and an empty base always loses to a non-empty candidate.
    /// When both parse as System.Version the comparison is numeric, so "v1.10.0" against "1.9.2"
    /// gives true. Otherwise it falls back to an ordinal case-insensitive text comparison that goes
    /// character by character, so "10.a" sorts below "9.a".
    /// </summary>
    public static bool EsVersionSuperior(string versionCandidata, string versionBase)
    {
        if (string.IsNullOrWhiteSpace(versionCandidata)) return false;
        if (string.IsNullOrWhiteSpace(versionBase)) return true;

        var candidataNormalizada = NormalizarVersion(versionCandidata);
        var baseNormalizada = NormalizarVersion(versionBase);
        if (Version.TryParse(candidataNormalizada, out var versionCandidataParseada)
            && Version.TryParse(baseNormalizada, out var versionBaseParseada))
        {
            return versionCandidataParseada > versionBaseParseada;
        }

        return string.Compare(candidataNormalizada, baseNormalizada, StringComparison.OrdinalIgnoreCase) > 0;
    }

    public string ObtenerVersionActual()
    {
        var assemblyActual = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
        var version = assemblyActual.GetName().Version;
        if (version != null)
        {
            return $"{version.Major}.{version.Minor}.{version.Build}";
        }

        var processPath = Environment.ProcessPath;
        if (!string.IsNullOrWhiteSpace(processPath) && File.Exists(processPath))
        {
            var fileVersion = FileVersionInfo.GetVersionInfo(processPath);
            return string.IsNullOrWhiteSpace(fileVersion.ProductVersion) ? "1.0.0" : fileVersion.ProductVersion;
        }

        return "1.0.0";
    }

    /// <summary>
    /// The stored value is trimmed but not validated here; validation happens only when
    /// GuardarUrlManifiestoAsync saves it. A blank value, a missing session or any read exception
    /// yields the default constant.
    /// </summary>
    public async Task<string> ObtenerUrlManifiestoConfiguradaAsync()
    {
        try
        {
            if (_repositorioPreferencias != null && _appSesion?.NegocioId != null)
            {
                var urlGuardada = await _repositorioPreferencias.ObtenerPreferenciaAsync(_appSesion.NegocioId, ClaveUrlActualizaciones);
                if (!string.IsNullOrWhiteSpace(urlGuardada))
                {
                    return urlGuardada.Trim();
                }
            }
        }
        catch
        {
            // Si no se puede leer la preferencia se usa la URL predeterminada.
        }

        return UrlActualizacionesPredeterminada;
    }

    public async Task<ResultadoOperacion<bool>> GuardarUrlManifiestoAsync(string nuevaUrl)
    {
        if (string.IsNullOrWhiteSpace(nuevaUrl)
            || !Uri.TryCreate(nuevaUrl, UriKind.Absolute, out var uriNueva)
            || (uriNueva.Scheme != Uri.UriSchemeHttp && uriNueva.Scheme != Uri.UriSchemeHttps))
        {
            return ResultadoOperacion<bool>.Falla("La URL de actualizaciones no es válida.", MensajesErrorNucleo.ParametrosInvalidos);
        }

        try
        {
            if (_repositorioPreferencias == null || _appSesion?.NegocioId == null)
            {
                return ResultadoOperacion<bool>.Falla("No hay una sesión activa para guardar la URL de actualizaciones.", MensajesErrorNucleo.SesionNoValida);
            }

            await _repositorioPreferencias.GuardarPreferenciaAsync(_appSesion.NegocioId, ClaveUrlActualizaciones, nuevaUrl.Trim());
            return ResultadoOperacion<bool>.Exito(true, "URL de actualizaciones guardada correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla($"Error al guardar la URL de actualizaciones: {ex.Message}", MensajesErrorNucleo.ErrorInternoOperacion);
        }
    }

    /// <summary>
    /// An explicit non-blank URL bypasses the stored preference and is not checked for scheme.
    /// </summary>
    public async Task<ResultadoOperacion<DtoInfoActualizacion>> VerificarActualizacionAsync(string? urlManifiestoOpcional = null, CancellationToken cancellationToken = default)
    {
        var versionActual = ObtenerVersionActual();
        var manifiestoUrl = !string.IsNullOrWhiteSpace(urlManifiestoOpcional)
            ? urlManifiestoOpcional
            : await ObtenerUrlManifiestoConfiguradaAsync();

        try
        {
            // ResponseHeadersRead lets a non-success status be rejected before the body is read as
            // a string.
            using var respuesta = await _httpClientConsulta.GetAsync(manifiestoUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            if (!respuesta.IsSuccessStatusCode)
            {
                return ResultadoOperacion<DtoInfoActualizacion>.Falla($"El endpoint de actualizaciones respondió con estado {(int)respuesta.StatusCode}", MensajesErrorNucleo.ErrorConsultaHistorial);
            }

            var contenido = await respuesta.Content.ReadAsStringAsync(cancellationToken);
            if (string.IsNullOrWhiteSpace(contenido))
            {
                return ResultadoOperacion<DtoInfoActualizacion>.Falla("El endpoint de actualizaciones respondió vacío.", MensajesErrorNucleo.ParametrosInvalidos);
            }

            // Property names match case-insensitively. VersionActual and HayNuevaVersion are
            // always overwritten locally, whatever the manifest contains.
            var opciones = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var dto = JsonSerializer.Deserialize<DtoInfoActualizacion>(contenido, opciones);
            if (dto == null || string.IsNullOrWhiteSpace(dto.VersionNueva))
            {
                return ResultadoOperacion<DtoInfoActualizacion>.Falla("No se recibió un manifiesto válido de actualización.", MensajesErrorNucleo.ParametrosInvalidos);
            }

            dto.VersionActual = versionActual;
            dto.HayNuevaVersion = EsVersionSuperior(dto.VersionNueva, versionActual);
            return ResultadoOperacion<DtoInfoActualizacion>.Exito(dto, "Consulta de actualización completada.");
        }
        catch (OperationCanceledException)
        {
            return ResultadoOperacion<DtoInfoActualizacion>.Falla("La consulta de actualización fue cancelada.", MensajesErrorNucleo.ErrorInternoOperacion);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<DtoInfoActualizacion>.Falla($"Error al consultar actualizaciones: {ex.Message}", MensajesErrorNucleo.ErrorConsultaHistorial);
        }
    }

    /// <summary>
    /// Returns the path of the installer ready to run. Without sha256Esperado, no existing file is
    /// reused and nothing is verified.
    /// </summary>
    public async Task<ResultadoOperacion<string>> DescargarActualizacionAsync(string urlDescarga, IProgress<double>? progreso = null, CancellationToken cancellationToken = default, string? sha256Esperado = null)
    {
        if (string.IsNullOrWhiteSpace(urlDescarga))
        {
            return ResultadoOperacion<string>.Falla("URL de descarga no válida.", MensajesErrorNucleo.ParametrosInvalidos);
        }

        try
        {
            string rutaTemporal;
            string rutaFinal;
            // Downloads go to a fixed folder under local application data, created on first use.
            var carpetaTemporal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Actualizaciones");
            if (!Directory.Exists(carpetaTemporal)) Directory.CreateDirectory(carpetaTemporal);

            // The name comes from the URL path, ignoring any query string. A path not ending in
            // ".exe", such as ".../setup.msi", gets the fixed name instead. A relative URL makes
            // new Uri throw, which the outer catch turns into a failure.
            var nombreBase = Path.GetFileName(new Uri(urlDescarga).LocalPath);
            if (string.IsNullOrWhiteSpace(nombreBase) || !nombreBase.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                nombreBase = "GalneRen_Setup_Update.exe";
            }

            rutaFinal = Path.Combine(carpetaTemporal, nombreBase);
            // Writing to a suffixed temporary keeps a partial download from ever occupying the
            // final name.
            rutaTemporal = rutaFinal + ".descarga";

            // An earlier download is reused only if its hash matches. If the file is unreadable or
            // the hash differs, the method falls through to a fresh download.
            if (File.Exists(rutaFinal) && !string.IsNullOrWhiteSpace(sha256Esperado))
            {
                try
                {
                    await using var archivoExistente = new FileStream(rutaFinal, FileMode.Open, FileAccess.Read, FileShare.Read);
                    var hasherExistente = SHA256.HashDataAsync(archivoExistente, cancellationToken);
                    var hashExistente = await hasherExistente;
                    var hashExistenteHex = Convert.ToHexString(hashExistente);

                    // Convert.ToHexString yields uppercase hex, so the comparison ignores case to
                    // accept lowercase hashes.
                    if (string.Equals(hashExistenteHex, sha256Esperado.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        progreso?.Report(1.0);
                        return ResultadoOperacion<string>.Exito(rutaFinal, "Se reutilizó una descarga existente con checksum válido.");
                    }
                }
                catch
                {
                    // Si no se puede validar el archivo existente se descarga de nuevo.
                }
            }

            using var respuesta = await _httpClientDescarga.GetAsync(urlDescarga, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            respuesta.EnsureSuccessStatusCode();

            // This is -1 when the server sends no Content-Length; progress is then reported only
            // once, at completion.
            var totalBytes = respuesta.Content.Headers.ContentLength ?? -1L;
            await using var salidaRed = await respuesta.Content.ReadAsStreamAsync(cancellationToken);
            // The stream is not in a using block. It is disposed explicitly on both the failure
            // and success paths so the file is closed before deleting, hashing or moving it.
            var salidaArchivo = new FileStream(rutaTemporal, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            var bufferLocal = new byte[81920];
            long bytesAcumulados = 0;
            int bytesLeidos;

            try
            {
                while ((bytesLeidos = await salidaRed.ReadAsync(bufferLocal, cancellationToken)) > 0)
                {
                    await salidaArchivo.WriteAsync(bufferLocal.AsMemory(0, bytesLeidos), cancellationToken);
                    bytesAcumulados += bytesLeidos;

                    if (totalBytes > 0 && progreso != null)
                    {
                        // For example, 40 MB received of 80 MB reports 0.5. Math.Min caps the
                        // value at 1.0 if the server sends more bytes than it declared.
                        var porcentaje = (double)bytesAcumulados / totalBytes;
                        progreso.Report(Math.Min(1.0, porcentaje));
                    }
                }
            }
            catch
            {
                await salidaArchivo.DisposeAsync();
                try
                {
                    if (File.Exists(rutaTemporal)) File.Delete(rutaTemporal);
                }
                catch
                {
                    // La descarga parcial se sobrescribe en el siguiente intento.
                }

                throw;
            }

            // The file must be closed here before it is reopened for hashing and before File.Move.
            await salidaArchivo.DisposeAsync();

            if (!string.IsNullOrWhiteSpace(sha256Esperado))
            {
                string hashDescargadoHex;
                await using (var archivoDescargado = new FileStream(rutaTemporal, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var hashDescargado = await SHA256.HashDataAsync(archivoDescargado, cancellationToken);
                    hashDescargadoHex = Convert.ToHexString(hashDescargado);
                }

                // A mismatched download is deleted and never reaches the final name, so a later
                // call cannot reuse it.
                if (!string.Equals(hashDescargadoHex, sha256Esperado.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        File.Delete(rutaTemporal);
                    }
                    catch
                    {
                        // La descarga inválida se sobrescribe en el siguiente intento.
                    }

                    return ResultadoOperacion<string>.Falla("El checksum SHA-256 de la descarga no coincide.", MensajesErrorNucleo.ParametrosInvalidos);
                }
            }

            // Overwrite is enabled so a previous installer with the same name is replaced.
            File.Move(rutaTemporal, rutaFinal, true);
            progreso?.Report(1.0);
            return ResultadoOperacion<string>.Exito(rutaFinal, "Actualización descargada correctamente.");
        }
        catch (OperationCanceledException)
        {
            return ResultadoOperacion<string>.Falla("La descarga fue cancelada.", MensajesErrorNucleo.ErrorInternoOperacion);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<string>.Falla($"Error al descargar la actualización: {ex.Message}", MensajesErrorNucleo.ErrorInternoOperacion);
        }
    }

    /// <summary>
    /// Returns success once the process has been started; it does not wait for the installer to
    /// finish.
    /// </summary>
    public ResultadoOperacion<bool> EjecutarInstalador(string rutaArchivoDescargado, bool reiniciarInmediatamente = false)
    {
        if (string.IsNullOrWhiteSpace(rutaArchivoDescargado) || !File.Exists(rutaArchivoDescargado))
        {
            return ResultadoOperacion<bool>.Falla("No se encontró el instalador de actualización.", MensajesErrorNucleo.RegistroNoEncontrado);
        }

        try
        {
            // Both variants pass /SILENT and /CLOSEAPPLICATIONS; the immediate variant also adds
            // /RESTARTAPPLICATIONS.
            var argumentos = reiniciarInmediatamente ? "/SILENT /RESTARTAPPLICATIONS /CLOSEAPPLICATIONS" : "/SILENT /CLOSEAPPLICATIONS";

            var proceso = Process.Start(new ProcessStartInfo
            {
                FileName = rutaArchivoDescargado,
                UseShellExecute = true,
                Arguments = argumentos
            });

            if (reiniciarInmediatamente)
            {
                // Exiting from a background task after 500 ms lets this method return its success
                // result before the current process ends with code 0.
                _ = Task.Run(async () =>
                {
                    await Task.Delay(500);
                    Environment.Exit(0);
                });
            }

            return ResultadoOperacion<bool>.Exito(true, "Instalador iniciado correctamente.");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla($"No se pudo iniciar el instalador: {ex.Message}", MensajesErrorNucleo.ErrorInternoOperacion);
        }
    }

    /// <summary>
    /// Trims the input, strips every leading 'v' or 'V' and cuts at the first hyphen, so
    /// "v2.1.0-beta" becomes "2.1.0". A hyphen at index 0 is left in place.
    /// </summary>
    private static string NormalizarVersion(string versionEntrada)
    {
        var limpia = versionEntrada.Trim().TrimStart('v', 'V');
        var indiceSufijo = limpia.IndexOf('-');
        if (indiceSufijo > 0)
        {
            limpia = limpia[..indiceSufijo];
        }

        return limpia;
    }
}
