/*
 * Handles two jobs: it calls a cloud HTTP API to read the VPN pool, the user's email, renewed
 * session tokens and this device's registration, and it manages a local Windows tunnel service by
 * writing its configuration, starting the registered service or running a generated setup script
 * (elevated through UAC when needed), and then polling network adapters until the tunnel shows up
 * or goes away. A SHA-256 hash of the last configuration that came up is kept in a file and
 * decides whether a reinstall is needed. The fields _ipLocalVpn, _ipMatrizCanonica and
 * _ultimoEstadoDiagnostico carry state between calls: registration and successful starts record
 * the local IP, which liveness checks and stops then read. Head-office reachability is diagnosed
 * with a TCP connect followed by a general route check. Most operations catch their exceptions and
 * report a ResultadoOperacion or a DTO instead of throwing.
 */
using System;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using App.Text;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.Logging;

namespace GalneRen.Sincronizacion
{
    /// <summary>
    /// Keeps mutable per-instance state in plain fields with no locking, so callers that run its
    /// methods concurrently see whichever write came last.
    /// </summary>
    public class ServicioEnlaceVpn : IServicioEnlaceVpn
    {
        /// <summary>
        /// Native check called only from EsProcesoElevado, which first makes sure the process runs
        /// on Windows.
        /// </summary>
        [DllImport("shell32.dll")]
        private static extern bool IsUserAnAdmin();
        /// <summary>
        /// Supplied by the caller and never disposed here; every API call sends through it with a
        /// per-request message rather than default headers.
        /// </summary>
        private readonly HttpClient _httpClient;
        private readonly ILogger<ServicioEnlaceVpn> _logger;
        
        /// <summary>
        /// Last known local tunnel IPv4. It is set by device registration and by each successful
        /// start or auto-connect, and it is read by EstaTunelActivo, DetenerTunelVpnAsync and the
        /// detailed status.
        /// </summary>
        private string? _ipLocalVpn;
        /// <summary>
        /// Set only by a successful ConsultarMiPoolAsync; nothing else in this class reads it.
        /// </summary>
        private string? _ipMatrizCanonica;
        /// <summary>
        /// Written by DiagnosticarMatrizAsync through the field, and through the property by tunnel
        /// start, auto-connect and stop.
        /// </summary>
        private EstadoEnlaceMatriz _ultimoEstadoDiagnostico;

        /// <summary>
        /// Looks for the IP this instance was assigned. With none known yet, any adapter
        /// matching the name and prefix rules counts.
        /// </summary>
        public bool EstaTunelActivo => ValidarTunelRealmenteActivo(_ipLocalVpn);
        /// <summary>
        /// The private setters go unused by most methods, which write the backing fields directly,
        /// so both routes must be kept in mind when tracing changes.
        /// </summary>
        public string? IpLocalVpn { get => _ipLocalVpn; private set => _ipLocalVpn = value; }
        public string? IpMatrizCanonica { get => _ipMatrizCanonica; private set => _ipMatrizCanonica = value; }
        public EstadoEnlaceMatriz UltimoEstadoDiagnostico { get => _ultimoEstadoDiagnostico; private set => _ultimoEstadoDiagnostico = value; }

        /// <summary>
        /// Only stores the dependencies; no network or process work happens until a method is
        /// called.
        /// </summary>
        public ServicioEnlaceVpn(HttpClient httpClient, ILogger<ServicioEnlaceVpn> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Sends an authorized GET for the pool. A 401 gets its own failure message, other
        /// non-success codes include the status and the raw body, and a body that deserializes to
        /// null is also reported as a failure.
        /// </summary>
        public async Task<ResultadoOperacion<InformacionPoolVpnDto>> ConsultarMiPoolAsync(string urlApi, string tokenJwt, CancellationToken cancellationToken = default)
        {
            try
            {
                // Removes every trailing slash before the fixed path from StringTable is appended,
                // so "base/" and "base//" both become "base".
                var baseUrl = urlApi.TrimEnd('/');
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, baseUrl + StringTable.GetText108());
                // The scheme text comes from StringTable and the raw token is used as the
                // parameter; the same pair is used by every authorized call in this class.
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetText84(), tokenJwt);
                
                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        return ResultadoOperacion<InformacionPoolVpnDto>.Falla(StringTable.GetText109(), StringTable.GetText60());
                    }
                    var error = await response.Content.ReadAsStringAsync(cancellationToken);
                    return ResultadoOperacion<InformacionPoolVpnDto>.Falla($"{StringTable.GetText110()}{response.StatusCode}{StringTable.GetText111()}{error}", StringTable.GetText49());
                }

                // A JSON literal null yields null and is handled below, while malformed JSON
                // throws and ends up in the catch block as a failure.
                var pool = await response.Content.ReadFromJsonAsync<InformacionPoolVpnDto>(cancellationToken);
                if (pool == null)
                {
                    return ResultadoOperacion<InformacionPoolVpnDto>.Falla(StringTable.GetText112(), StringTable.GetText31());
                }

                // Remembered as the head-office address exposed through IpMatrizCanonica.
                _ipMatrizCanonica = pool.IpMatrizFirebird;
                // The pool is returned as parsed; the only side effect is the head-office address
                // recorded above.
                return ResultadoOperacion<InformacionPoolVpnDto>.Exito(pool, StringTable.GetText113());
            }
            catch (Exception ex)
            {
                // Cancellation also lands here, because OperationCanceledException is an
                // Exception, so a cancelled call returns a failure instead of throwing.
                _logger.LogError(ex, StringTable.GetText114());
                return ResultadoOperacion<InformacionPoolVpnDto>.Falla(StringTable.GetText115() + ex.Message, StringTable.GetText107());
            }
        }

        /// <summary>
        /// Any non-success status, including 401, yields the same failure. A success needs a root
        /// property named by StringTable whose string value is not blank.
        /// </summary>
        public async Task<ResultadoOperacion<string>> ConsultarEmailUsuarioAsync(string urlApi, string tokenJwt, CancellationToken cancellationToken = default)
        {
            try
            {
                var baseUrl = urlApi.TrimEnd('/');
                using var httpRequest = new HttpRequestMessage(HttpMethod.Get, baseUrl + StringTable.GetText102());
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetText84(), tokenJwt);
                
                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return ResultadoOperacion<string>.Falla(StringTable.GetText103(), StringTable.GetText60());
                }

                var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var doc = await JsonDocument.ParseAsync(jsonStream, default, cancellationToken);
                // TryGetProperty throws if the root is not a JSON object, and GetString throws if
                // the value is not a string or null; both are caught below and logged only as
                // warnings.
                if (doc.RootElement.TryGetProperty(StringTable.GetText104(), out var emailElement))
                {
                    var email = emailElement.GetString();
                    if (!string.IsNullOrWhiteSpace(email))
                    {
                        return ResultadoOperacion<string>.Exito(email, StringTable.GetText54());
                    }
                }
                return ResultadoOperacion<string>.Falla(StringTable.GetText105(), StringTable.GetText31());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, StringTable.GetText106());
                return ResultadoOperacion<string>.Falla(ex.Message, StringTable.GetText107());
            }
        }

        /// <summary>
        /// Exchanges a refresh token for new tokens without an Authorization header, sending the
        /// token in the JSON body as "refreshToken". Blank inputs fail before any request is made.
        /// </summary>
        public async Task<ResultadoOperacion<TokensNubeDto>> RenovarSesionNubeAsync(string urlApi, string refreshToken, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(urlApi) || string.IsNullOrWhiteSpace(refreshToken))
            {
                return ResultadoOperacion<TokensNubeDto>.Falla(StringTable.GetText212(), StringTable.GetText60());
            }

            try
            {
                var baseUrl = urlApi.TrimEnd('/');
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + StringTable.GetText74());
                httpRequest.Content = JsonContent.Create(new { refreshToken });

                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                if (!response.IsSuccessStatusCode)
                {
                    return ResultadoOperacion<TokensNubeDto>.Falla(StringTable.GetText213(), StringTable.GetText60());
                }

                var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var doc = await JsonDocument.ParseAsync(jsonStream, default, cancellationToken);
                var root = doc.RootElement;
                // Each token is read only when its property exists; a non-string value makes
                // GetString throw, which the catch turns into a failure.
                var nuevoAccessToken = root.TryGetProperty(StringTable.GetText75(), out var accProp) ? accProp.GetString() : null;
                var nuevoRefreshToken = root.TryGetProperty(StringTable.GetText76(), out var refProp) ? refProp.GetString() : null;

                if (string.IsNullOrWhiteSpace(nuevoAccessToken))
                {
                    return ResultadoOperacion<TokensNubeDto>.Falla(StringTable.GetText214(), StringTable.GetText60());
                }

                // When the server omits the new refresh token or returns it blank, the caller's
                // existing one is kept, so the DTO always carries a usable refresh token. Example:
                // a response holding only an access token returns that access token together with
                // the refresh token that was passed in.
                return ResultadoOperacion<TokensNubeDto>.Exito(new TokensNubeDto { AccessToken = nuevoAccessToken, RefreshToken = !string.IsNullOrWhiteSpace(nuevoRefreshToken) ? nuevoRefreshToken! : refreshToken }, StringTable.GetText54());
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, StringTable.GetText215());
                return ResultadoOperacion<TokensNubeDto>.Falla(StringTable.GetText216() + ex.Message, StringTable.GetText63());
            }
        }

        /// <summary>
        /// Posts the machine name, device type and a fixed provider text, then builds the device
        /// config from the response, falling back field by field to the request values or
        /// StringTable defaults.
        /// </summary>
        public async Task<ResultadoOperacion<DispositivoVpnConfigDto>> RegistrarOEvaluarDispositivoAsync(
            string urlApi, 
            string tokenJwt, 
            string nombreEquipo, 
            string tipoDispositivo, 
            CancellationToken cancellationToken = default)
        {
            try
            {
                var baseUrl = urlApi.TrimEnd('/');
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, baseUrl + StringTable.GetText198());
                httpRequest.Headers.Authorization = new AuthenticationHeaderValue(StringTable.GetText84(), tokenJwt);
                
                // The anonymous property names become the JSON field names the API receives, so
                // renaming them changes the wire format.
                var requestBody = new 
                { 
                    nombre = nombreEquipo, 
                    tipoDispositivo = tipoDispositivo,
                    proveedor = StringTable.GetText199()
                };
                httpRequest.Content = JsonContent.Create(requestBody);

                var response = await _httpClient.SendAsync(httpRequest, cancellationToken);
                
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    {
                        return ResultadoOperacion<DispositivoVpnConfigDto>.Falla(StringTable.GetText109(), StringTable.GetText60());
                    }
                    
                    var errorRaw = await response.Content.ReadAsStringAsync(cancellationToken);
                    return ResultadoOperacion<DispositivoVpnConfigDto>.Falla(StringTable.GetText200() + errorRaw, StringTable.GetText107());
                }

                var jsonStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                using var doc = await JsonDocument.ParseAsync(jsonStream, default, cancellationToken);
                var root = doc.RootElement;

                // A missing id becomes a freshly generated local Guid, and a missing active flag
                // becomes false. An id that is not a valid Guid, or an active flag that is not a
                // JSON boolean, throws and is caught as a failure, so no partial DTO is returned.
                var dispositivo = new DispositivoVpnConfigDto
                {
                    DispositivoId = root.TryGetProperty(StringTable.GetText201(), out var idProp) ? idProp.GetGuid() : Guid.NewGuid(),
                    Nombre = root.TryGetProperty(StringTable.GetText202(), out var nomProp) ? nomProp.GetString() ?? nombreEquipo : nombreEquipo,
                    Proveedor = root.TryGetProperty(StringTable.GetText203(), out var provProp) ? provProp.GetString() ?? StringTable.GetText199() : StringTable.GetText199(),
                    TipoDispositivo = root.TryGetProperty(StringTable.GetText204(), out var tipoProp) ? tipoProp.GetString() ?? tipoDispositivo : tipoDispositivo,
                    IpAsignada = root.TryGetProperty(StringTable.GetText205(), out var ipProp) ? ipProp.GetString() ?? string.Empty : string.Empty,
                    ConfigTexto = root.TryGetProperty(StringTable.GetText206(), out var confProp) ? confProp.GetString() ?? string.Empty : string.Empty,
                    ExtensionArchivo = root.TryGetProperty(StringTable.GetText207(), out var extProp) ? extProp.GetString() ?? StringTable.GetText145() : StringTable.GetText145(),
                    Activo = root.TryGetProperty(StringTable.GetText208(), out var actProp) && actProp.GetBoolean()
                };

                // Guardar de inmediato la IP local asignada en memoria volátil
                _ipLocalVpn = dispositivo.IpAsignada;

                // When the response had no IP, _ipLocalVpn is now the empty string, which
                // ValidarTunelRealmenteActivo treats as unknown and so falls back to the name and
                // prefix rules.
                return ResultadoOperacion<DispositivoVpnConfigDto>.Exito(dispositivo, StringTable.GetText209());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, StringTable.GetText210());
                return ResultadoOperacion<DispositivoVpnConfigDto>.Falla(StringTable.GetText211() + ex.Message, StringTable.GetText107());
            }
        }

        /// <summary>
        /// Brings the tunnel up from configuration text. It overwrites the per-user config file,
        /// then picks the cheapest path that works: already up, start the registered service, or
        /// run the setup script. The hash of the config is saved only after the adapter actually
        /// appears.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> IniciarTunelVpnAsync(string configTexto, string nombreTunel = "GalneRen-VPN", bool permitirElevacion = true, bool forzarReinstalacion = false, CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(configTexto))
            {
                return ResultadoOperacion<bool>.Falla(StringTable.GetText144(), StringTable.GetText31());
            }

            try
            {
                // This per-user folder also holds the hash file and the temporary scripts written
                // by EjecutarScriptElevadoAsync.
                var confDir = ObtenerDirectorioConfiguracionWireGuard();
                Directory.CreateDirectory(confDir);
                var rutaArchivoConfig = Path.Combine(confDir, nombreTunel + StringTable.GetText145());
                var rutaHashFile = Path.Combine(confDir, nombreTunel + StringTable.GetText126());
                
                // Written without a BOM and on every call, even when nothing else changes, so the
                // file always matches the latest text passed in.
                await File.WriteAllTextAsync(rutaArchivoConfig, configTexto, new UTF8Encoding(false), cancellationToken);
                _logger.LogInformation(StringTable.GetText146(), rutaArchivoConfig);

                var ipEnConfig = ExtraerIpDeConfig(configTexto);
                // The text is trimmed before hashing, so differences only in leading or trailing
                // whitespace never force a reinstall.
                var hashConfig = CalcularHashSha256(configTexto);

                string hashGuardado = string.Empty;
                if (File.Exists(rutaHashFile))
                {
                    // The stored hash is trimmed so that a trailing newline in the file does not
                    // count as a change.
                    hashGuardado = (await File.ReadAllTextAsync(rutaHashFile, cancellationToken)).Trim();
                }

                // On the first run there is no hash file, so the empty saved value differs from
                // any 64-character hex hash and a reinstall is chosen. The comparison ignores case
                // because Convert.ToHexString produces uppercase.
                bool efectuarReinstalacion = forzarReinstalacion || !string.Equals(hashConfig, hashGuardado, StringComparison.OrdinalIgnoreCase);

                // Verificar si el túnel de este adaptador ya está activo en el sistema
                if (!efectuarReinstalacion && ValidarTunelRealmenteActivo(ipEnConfig))
                {
                    // Without an IP in the config, the check above matched by adapter name and
                    // prefix instead, and _ipLocalVpn is left as it was.
                    if (!string.IsNullOrWhiteSpace(ipEnConfig))
                    {
                        _ipLocalVpn = ipEnConfig;
                    }
                    return ResultadoOperacion<bool>.Exito(true, StringTable.GetText147());
                }

                // Localizar ejecutable wireguard.exe
                var rutaWireguard = ObtenerRutaWireguardExe();
                // The executable is required even on the path that only starts an already
                // registered service.
                if (string.IsNullOrWhiteSpace(rutaWireguard) || !File.Exists(rutaWireguard))
                {
                    _logger.LogWarning(StringTable.GetText148());
                    return ResultadoOperacion<bool>.Falla(StringTable.GetText149(), StringTable.GetText107());
                }

                // The same prefix-plus-name pattern is used in stop, auto-connect, status and
                // ConfigurarServicioTunelAsync; all of them must agree for the service to be
                // found.
                var serviceName = StringTable.GetText116() + nombreTunel;

                // Con la misma configuración basta con arrancar el servicio ya registrado
                if (await VerificarServicioVpnRegistradoAsync(serviceName, cancellationToken) && !efectuarReinstalacion)
                {
                    _logger.LogInformation(StringTable.GetText150(), serviceName);
                    // The exit code only chooses how long to wait. Example: 0 or 1056 gives 6000
                    // ms, while anything else, including -2 for a timed-out command or -1 for a
                    // failed launch, gives 3500 ms.
                    var codigoInicio = await EjecutarComandoSilenciosoAsync(StringTable.GetText117(), StringTable.GetText151() + serviceName + StringTable.GetText119(), 3000, cancellationToken);
                    var esperaMs = codigoInicio == 0 || codigoInicio == 1056 ? 6000 : 3500;

                    // When the adapter does not appear in time, control falls through to the
                    // elevation check and the full reinstall, even though the configuration hash
                    // matched.
                    if (await EsperarEstadoEsperadoTunnelVpnAsync(true, ipEnConfig, esperaMs, cancellationToken))
                    {
                        if (!string.IsNullOrWhiteSpace(ipEnConfig))
                        {
                            _ipLocalVpn = ipEnConfig;
                        }

                        UltimoEstadoDiagnostico = EstadoEnlaceMatriz.EnLinea;
                        return ResultadoOperacion<bool>.Exito(true, StringTable.GetText152());
                    }
                }

                // Elevation is checked only now, so callers that forbid UAC still get the cheaper
                // paths above.
                bool esElevado = EsProcesoElevado();
                if (!permitirElevacion && !esElevado)
                {
                    _logger.LogInformation(StringTable.GetText153());
                    return ResultadoOperacion<bool>.Falla(StringTable.GetText154(), StringTable.GetText107());
                }

                // Runs the setup script with a UAC prompt only when the process is not already
                // elevated; the script's own failure, refusal or timeout result is returned
                // unchanged.
                var instalacionResult = await ConfigurarServicioTunelAsync(rutaArchivoConfig, rutaWireguard, nombreTunel, esElevado, cancellationToken);
                if (!instalacionResult.IsExito)
                {
                    return instalacionResult;
                }

                // A fixed 5000 ms window; a slower adapter leaves the hash unsaved, so the next
                // call repeats the install.
                if (await EsperarEstadoEsperadoTunnelVpnAsync(true, ipEnConfig, 5000, cancellationToken))
                {
                    // Saving the hash only after success is what makes a failed or interrupted
                    // install retry on the next call.
                    await File.WriteAllTextAsync(rutaHashFile, hashConfig, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(ipEnConfig))
                    {
                        _ipLocalVpn = ipEnConfig;
                    }

                    UltimoEstadoDiagnostico = EstadoEnlaceMatriz.EnLinea;
                    _logger.LogInformation(StringTable.GetText155(), ipEnConfig);
                    return ResultadoOperacion<bool>.Exito(true, StringTable.GetText156());
                }

                // The script ran, but no matching adapter appeared within the wait.
                _logger.LogWarning(StringTable.GetText157(), serviceName, ipEnConfig);
                return ResultadoOperacion<bool>.Falla(StringTable.GetText158(), StringTable.GetText107());
            }
            catch (Exception ex)
            {
                // Also catches cancellation raised by the file I/O or by the polling delay.
                _logger.LogError(ex, StringTable.GetText159());
                return ResultadoOperacion<bool>.Falla(StringTable.GetText160() + ex.Message, StringTable.GetText107());
            }
        }

        /// <summary>
        /// Intenta levantar el túnel ya configurado: arranca el servicio registrado o reinstala desde la configuración guardada.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> IntentarAutoConectarSiConfiguradoAsync(string? ipEsperada = null, string nombreTunel = "GalneRen-VPN", CancellationToken cancellationToken = default)
        {
            // Returns immediately when a matching adapter is already up. With ipEsperada null, any
            // adapter that passes the name and prefix rules counts.
            try
            {
                if (ValidarTunelRealmenteActivo(ipEsperada))
                {
                    if (!string.IsNullOrWhiteSpace(ipEsperada))
                    {
                        _ipLocalVpn = ipEsperada;
                    }
                    return ResultadoOperacion<bool>.Exito(true, StringTable.GetText147());
                }

                var serviceName = StringTable.GetText116() + nombreTunel;

                if (await VerificarServicioVpnRegistradoAsync(serviceName, cancellationToken))
                {
                    _logger.LogInformation(StringTable.GetText190(), serviceName);
                    // Same wait rule as in IiciarTunelVpnAsync: 6000 ms after exit code 0 or 1056,
                    // otherwise 3500 ms.
                    var codigoInicio = await EjecutarComandoSilenciosoAsync(StringTable.GetText117(), StringTable.GetText151() + serviceName + StringTable.GetText119(), 3000, cancellationToken);
                    var esperaMs = codigoInicio == 0 || codigoInicio == 1056 ? 6000 : 3500;

                    if (await EsperarEstadoEsperadoTunnelVpnAsync(true, ipEsperada, esperaMs, cancellationToken))
                    {
                        if (!string.IsNullOrWhiteSpace(ipEsperada))
                        {
                            _ipLocalVpn = ipEsperada;
                        }

                        UltimoEstadoDiagnostico = EstadoEnlaceMatriz.EnLinea;
                        return ResultadoOperacion<bool>.Exito(true, StringTable.GetText191());
                    }
                }

                // Reads the config that the last IniciarTunelVpnAsync call left in the per-user
                // folder; no fresh configuration is fetched here.
                var rutaConfig = Path.Combine(ObtenerDirectorioConfiguracionWireGuard(), nombreTunel + StringTable.GetText145());
                // The reinstall path is taken only when already elevated, so this method never
                // shows a UAC prompt on its own.
                if (EsProcesoElevado() && File.Exists(rutaConfig))
                {
                    var configTexto = await File.ReadAllTextAsync(rutaConfig, cancellationToken);
                    // Elevation is forbidden and reinstall is not forced, so IniciarTunelVpnAsync
                    // reinstalls only when the saved hash differs or the service cannot be
                    // started.
                    return await IniciarTunelVpnAsync(configTexto, nombreTunel, false, false, cancellationToken);
                }

                return ResultadoOperacion<bool>.Falla(StringTable.GetText192(), StringTable.GetText107());
            }
            catch (Exception ex)
            {
                // Failures here are logged only at debug level because auto-connect is an
                // opportunistic attempt.
                _logger.LogDebug(ex, StringTable.GetText193());
                return ResultadoOperacion<bool>.Falla(ex.Message, StringTable.GetText107());
            }
        }

        /// <summary>
        /// Detiene el túnel VPN activo y, si se solicita, desinstala su servicio.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> DetenerTunelVpnAsync(string nombreTunel = "GalneRen-VPN", bool desinstalarServicio = false, CancellationToken cancellationToken = default)
        {
            // A plain stop first tries a silent service command and waits 2500 ms for the adapter
            // to disappear. An uninstall, or a stop that did not take effect, goes through a
            // generated script instead.
            try
            {
                var serviceName = StringTable.GetText116() + nombreTunel;
                
                if (!desinstalarServicio)
                {
                    // The command's exit code is ignored; success is judged only by whether the
                    // adapter disappears.
                    await EjecutarComandoSilenciosoAsync(StringTable.GetText117(), StringTable.GetText118() + serviceName + StringTable.GetText119(), 2500, cancellationToken);
                    // With _ipLocalVpn unknown, this waits until no adapter at all passes the name
                    // and prefix rules.
                    if (await EsperarEstadoEsperadoTunnelVpnAsync(false, _ipLocalVpn, 2500, cancellationToken))
                    {
                        UltimoEstadoDiagnostico = EstadoEnlaceMatriz.Desconectado;
                        return ResultadoOperacion<bool>.Exito(true, StringTable.GetText120());
                    }
                }

                var rutaWireguard = ObtenerRutaWireguardExe();
                string script;
                // An uninstall requested while no executable can be found falls back to the same
                // script as a plain stop.
                if (!desinstalarServicio || string.IsNullOrWhiteSpace(rutaWireguard))
                {
                    // Each value inserted into the script goes through EscaparValorScript so it
                    // stays inside its literal.
                    script = StringTable.GetText121() + EscaparValorScript(serviceName) + StringTable.GetText122();
                }
                else
                {
                    script = $"{StringTable.GetText121()}{EscaparValorScript(serviceName)}{StringTable.GetText123()}{EscaparValorScript(rutaWireguard)}{StringTable.GetText124()}{EscaparValorScript(nombreTunel)}{StringTable.GetText122()}";
                }

                // A UAC prompt is requested only when the process is not elevated; a refused
                // prompt or a timeout is returned as is.
                var resultado = await EjecutarScriptElevadoAsync(script, StringTable.GetText125(), !EsProcesoElevado(), cancellationToken);
                if (!resultado.IsExito)
                {
                    return resultado;
                }

                // Deleting the hash after an uninstall makes the next IniciarTunelVpnAsync see a
                // mismatch and reinstall the service.
                if (desinstalarServicio)
                {
                    var rutaHashFile = Path.Combine(ObtenerDirectorioConfiguracionWireGuard(), nombreTunel + StringTable.GetText126());
                    if (File.Exists(rutaHashFile))
                    {
                        // A failed delete is ignored; the worst case is that the next start trusts
                        // a stale hash.
                        try { File.Delete(rutaHashFile); } catch { }
                    }
                }

                // The wait result is ignored, so success is reported once the script has finished,
                // whether or not the adapter has gone yet.
                await EsperarEstadoEsperadoTunnelVpnAsync(false, _ipLocalVpn, 2500, cancellationToken);
                UltimoEstadoDiagnostico = EstadoEnlaceMatriz.Desconectado;
                return ResultadoOperacion<bool>.Exito(true, StringTable.GetText120());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, StringTable.GetText127());
                return ResultadoOperacion<bool>.Falla(StringTable.GetText128() + ex.Message, StringTable.GetText107());
            }
        }

        /// <summary>
        /// Verifica si algún adaptador de red virtual de GalneRen está operativo.
        /// </summary>
        public bool ValidarTunelRealmenteActivo(string? ipEsperada = null)
        {
            // Any exception, such as a failure to enumerate interfaces, is reported as "not
            // active" instead of propagating to the polling loops.
            try
            {
                return ObtenerAdaptadorVpnGalneRen(ipEsperada) != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Obtiene el estado detallado del túnel virtual en Windows (latencias, bytes y telemetría del adaptador).
        /// </summary>
        public async Task<EstadoEnlaceVpnLocalDto> ObtenerEstadoDetalladoLocalAsync(
            string? ipEsperada = null,
            string? subred = null,
            string? cuentaActiva = null,
            string nombreTunel = "GalneRen-VPN",
            CancellationToken cancellationToken = default)
        {
            // The IP starts from the argument, then _ipLocalVpn, then empty, and is replaced by
            // the adapter's first IPv4 address when an adapter is found.
            var estado = new EstadoEnlaceVpnLocalDto
            {
                NombreAdaptador = nombreTunel,
                IpAsignada = ipEsperada ?? _ipLocalVpn ?? string.Empty,
                Subred = subred ?? string.Empty,
                CuentaActiva = cuentaActiva ?? string.Empty,
                MotorIntegradoDisponible = !string.IsNullOrWhiteSpace(ObtenerRutaWireguardExe())
            };

            // Runs outside the try block, but VerificarServicioVpnRegistradoAsync catches its own
            // errors and returns false.
            var serviceInstalado = await VerificarServicioVpnRegistradoAsync(StringTable.GetText116() + nombreTunel, cancellationToken);
            estado.ServicioInstalado = serviceInstalado;

            try
            {
                var adaptador = ObtenerAdaptadorVpnGalneRen(ipEsperada);

                if (adaptador != null)
                {
                    estado.Activo = true;
                    // The tunnel name passed in is replaced by the real adapter name once one
                    // matches.
                    estado.NombreAdaptador = adaptador.Name;
                    estado.EstadoServicioTexto = StringTable.GetText194();

                    // Obtener IP asignada
                    var ipAdaptador = adaptador.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(u => u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)?.Address.ToString();
                    if (!string.IsNullOrWhiteSpace(ipAdaptador))
                    {
                        estado.IpAsignada = ipAdaptador;
                    }

                    // Estadísticas de datos
                    try
                    {
                        // Statistics can fail on some adapters; the byte counters are then left
                        // unset without affecting the rest.
                        var stats = adaptador.GetIPStatistics();
                        estado.BytesRecibidos = stats.BytesReceived;
                        estado.BytesEnviados = stats.BytesSent;
                    }
                    catch { }

                    // Latencia local a la matriz Firebird
                    var ipMatrizDestino = ObtenerIpCanonicaMatriz(estado.IpAsignada, estado.Subred);

                    // The target is derived from the first three octets of the assigned IP, or of
                    // the subnet when no IP is known; a target that cannot be derived skips the
                    // latency probe.
                    if (!string.IsNullOrWhiteSpace(ipMatrizDestino))
                    {
                        try
                        {
                            using var ping = new Ping();
                            // Waits at most 1200 ms and takes no cancellation token; only a
                            // successful reply sets the latency, so a timeout leaves it unset.
                            var reply = await ping.SendPingAsync(ipMatrizDestino, 1200);
                            if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                estado.LatenciaGatewayMs = reply.RoundtripTime;
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    estado.Activo = false;
                    // Separates "service registered but no adapter" from "no service at all" using
                    // the check made before the try.
                    estado.EstadoServicioTexto = estado.ServicioInstalado ? StringTable.GetText196() : StringTable.GetText195();
                }
            }
            catch (Exception ex)
            {
                // A failure here returns the partly filled DTO instead of throwing.
                _logger.LogDebug(ex, StringTable.GetText197());
            }

            return estado;
        }

        /// <summary>
        /// Abre WireGuard usando el binario detectado o, en su defecto, la carpeta de configuraciones.
        /// </summary>
        public bool AbrirGestionWireGuard()
        {
            // Opens the located executable, or otherwise the per-user config folder, through the
            // shell. Any launch error yields false.
            try
            {
                // 1. Intentar ejecutable de WireGuard
                var wireguardExe = ObtenerRutaWireguardExe();
                if (!string.IsNullOrWhiteSpace(wireguardExe) && File.Exists(wireguardExe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = wireguardExe,
                        UseShellExecute = true
                    });
                    return true;
                }

                // 2. Abrir carpeta de configuraciones
                var folder = ObtenerDirectorioConfiguracionWireGuard();
                // Creates the folder first so the shell has something to open even before any
                // config was written.
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo
                {
                    FileName = folder,
                    UseShellExecute = true
                });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Abre las conexiones de red de Windows.
        /// </summary>
        public bool AbrirConexionesDeRedWindows()
        {
            try
            {
                // Launches the target named by StringTable through the shell; false means the
                // launch threw.
                Process.Start(new ProcessStartInfo
                {
                    FileName = StringTable.GetText6(),
                    UseShellExecute = true
                });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Extrae la dirección IPv4 de la configuración de la red virtual.
        /// </summary>
        public static string? ExtraerIpDeConfig(string configTexto)
        {
            // Returns the trimmed first capture group of the first match of the StringTable
            // pattern, or null for blank text or no match. IniciarTunelVpnAsync uses the result
            // both to check liveness and to record _ipLocalVpn.
            if (string.IsNullOrWhiteSpace(configTexto)) return null;
            var match = System.Text.RegularExpressions.Regex.Match(configTexto, StringTable.GetText7());
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        /// <summary>
        /// Diagnostica si la Matriz es accesible por TCP y, si no, si hay ruta de red.
        /// </summary>
        public async Task<DiagnosticoEnlaceServidorDto> DiagnosticarMatrizAsync(string ipMatriz, int puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto, CancellationToken cancellationToken = default)
        {
            // Classifies reachability as EnLinea, SinInternetLocal, ServidorApagado or, for a
            // blank IP, Desconectado, and records the result in _ultimoEstadoDiagnostico on every
            // path.
            var resultado = new DiagnosticoEnlaceServidorDto { IpDestino = ipMatriz, Puerto = puerto };

            if (string.IsNullOrWhiteSpace(ipMatriz))
            {
                resultado.Estado = EstadoEnlaceMatriz.Desconectado;
                resultado.Mensaje = StringTable.GetText129();
                _ultimoEstadoDiagnostico = resultado.Estado;
                return resultado;
            }

            // FASE 1: Prueba de conectividad a nivel TCP
            var tcpWatch = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var cliente = new TcpClient();
                // The IP is trimmed only for the connect call; IpDestino in the result keeps the
                // untrimmed value.
                var connectTask = cliente.ConnectAsync(ipMatriz.Trim(), puerto);
                var timeoutTask = Task.Delay(2500, cancellationToken);

                // The race never throws: a timeout, a cancelled token or a failed connect all end
                // phase 1 without success and move on to the route check, so cancellation does not
                // stop phase 2.
                var completada = await Task.WhenAny(connectTask, timeoutTask);
                tcpWatch.Stop();
                // Latency is recorded whenever the race finishes, even on a timeout. Example: an
                // unreachable host yields about 2500.
                resultado.LatenciaMs = tcpWatch.ElapsedMilliseconds;

                // A connect task that completed by faulting still wins the race, but Connected
                // stays false, so it is treated like a timeout.
                if (completada == connectTask && cliente.Connected)
                {
                    resultado.Estado = EstadoEnlaceMatriz.EnLinea;
                    resultado.Mensaje = $"{StringTable.GetText130()}{resultado.LatenciaMs}{StringTable.GetText131()}";
                    _ultimoEstadoDiagnostico = resultado.Estado;
                    return resultado;
                }
            }
            catch
            {
                tcpWatch.Stop();
            }

            // FASE 2: Ruta de red disponible
            bool enrutado = await VerificarRutaALaRedAsync();

            // No outside route means the local network is the problem; a route without a TCP
            // answer means the head-office server or its port is not answering.
            if (!enrutado)
            {
                resultado.Estado = EstadoEnlaceMatriz.SinInternetLocal;
                resultado.Mensaje = StringTable.GetText132();
            }
            else
            {
                resultado.Estado = EstadoEnlaceMatriz.ServidorApagado;
                resultado.Mensaje = StringTable.GetText133();
            }

            _ultimoEstadoDiagnostico = resultado.Estado;
            return resultado;
        }

        /// <summary>
        /// Prueba primero la IP LAN y luego la IP VPN de la Matriz.
        /// </summary>
        public async Task<ResultadoOperacion<string>> AutoDescubrirMatrizHibridaAsync(string ipLanPrevia, string ipVpnMatriz, int puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto, CancellationToken cancellationToken = default)
        {
            // Comprobar IP LAN primero
            if (!string.IsNullOrWhiteSpace(ipLanPrevia))
            {
                // The LAN address wins whenever both respond. Each failed probe costs up to 2500
                // ms of TCP wait plus the route check, and each probe overwrites
                // _ultimoEstadoDiagnostico, so the last address tried decides the stored state.
                var diagLan = await DiagnosticarMatrizAsync(ipLanPrevia, puerto, cancellationToken);
                if (diagLan.EsExitoso)
                {
                    return ResultadoOperacion<string>.Exito(ipLanPrevia, StringTable.GetText97());
                }
            }

            // Comprobar IP VPN secundaria
            if (!string.IsNullOrWhiteSpace(ipVpnMatriz))
            {
                var diagVpn = await DiagnosticarMatrizAsync(ipVpnMatriz, puerto, cancellationToken);
                if (diagVpn.EsExitoso)
                {
                    return ResultadoOperacion<string>.Exito(ipVpnMatriz, StringTable.GetText98());
                }
            }
            
            // Reached when both addresses are blank or neither probe succeeds.
            return ResultadoOperacion<string>.Falla(StringTable.GetText99(), StringTable.GetText49());
        }

        // =========================================================================
        // MÉTODOS AUXILIARES PRIVADOS
        // =========================================================================

        private static NetworkInterface? ObtenerAdaptadorVpnGalneRen(string? ipEsperada)
        {
            // Evitar caché para mantener el estado actualizado en tiempo real
            var todasLasInterfaces = NetworkInterface.GetAllNetworkInterfaces();

            // Only interfaces that are Up are considered, so a registered but disconnected adapter
            // never counts.
            var interfacesActivas = todasLasInterfaces
                .Where(i => i.OperationalStatus == OperationalStatus.Up)
                .ToList();

            // Si se conoce la IP asignada, buscar la interfaz que la contenga
            if (!string.IsNullOrWhiteSpace(ipEsperada))
            {
                // A known IP must match an IPv4 unicast address exactly as a string; the adapter's
                // name is then ignored entirely.
                var ipBuscada = ipEsperada.Trim();
                return interfacesActivas.FirstOrDefault(i =>
                    i.GetIPProperties().UnicastAddresses.Any(u =>
                        u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                        string.Equals(u.Address.ToString(), ipBuscada, StringComparison.OrdinalIgnoreCase)));
            }

            // De lo contrario, buscar el adaptador con nuestras características
            return interfacesActivas.FirstOrDefault(i =>
                (i.Description.Contains(StringTable.GetText21(), StringComparison.OrdinalIgnoreCase) ||
                 i.Description.Contains(StringTable.GetText94(), StringComparison.OrdinalIgnoreCase) ||
                 i.Name.Contains(StringTable.GetText8(), StringComparison.OrdinalIgnoreCase)) &&
                i.GetIPProperties().UnicastAddresses.Any(u =>
                    u.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                    (u.Address.ToString().StartsWith(StringTable.GetText95()) ||
                     u.Address.ToString().StartsWith(StringTable.GetText96()))));
        }

        private static string? ObtenerIpCanonicaMatriz(string? ipAsignada, string? subred)
        {
            var ipBase = string.IsNullOrWhiteSpace(ipAsignada)
                ? subred?.Split('/')[0].Trim()
                : ipAsignada.Trim();

            if (string.IsNullOrWhiteSpace(ipBase))
                return null;

            var partes = ipBase.Split('.');
            if (partes.Length < 3)
                return null;

            return $"{partes[0]}{StringTable.GetText13()}{partes[1]}{StringTable.GetText13()}{partes[2]}{StringTable.GetText14()}";
        }

        /// <summary>
        /// Verifica si hay ruta de red hacia el exterior.
        /// </summary>
        private static async Task<bool> VerificarRutaALaRedAsync()
        {
            // A ping that returns any non-success status yields false at once; the socket fallback
            // runs only when the ping itself throws.
            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(StringTable.GetText100(), 1500);
                return reply.Status == IPStatus.Success;
            }
            catch
            {
                try
                {
                    // Connecting a datagram socket sends no packet; it succeeds when the OS finds
                    // a local route to the destination, which is what this check relies on.
                    using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
                    socket.Connect(StringTable.GetText101(), 65530);
                    return socket.Connected;
                }
                catch { return false; }
            }
        }

        /// <summary>
        /// Polls every 250 ms until the adapter state equals the expected one, and checks once more
        /// after the deadline. Example: 2500 ms allows about ten polls plus the final check.
        /// </summary>
        private async Task<bool> EsperarEstadoEsperadoTunnelVpnAsync(bool esperado, string? ipEsperada, int timeoutMs, CancellationToken cancellationToken)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < timeoutMs)
            {
                if (ValidarTunelRealmenteActivo(ipEsperada) == esperado)
                    return true;

                // Cancellation throws here, and the caller's catch block turns it into a failure.
                await Task.Delay(250, cancellationToken);
            }
            return ValidarTunelRealmenteActivo(ipEsperada) == esperado;
        }

        /// <summary>
        /// Consulta si el servicio del túnel está registrado en Windows.
        /// </summary>
        private static async Task<bool> VerificarServicioVpnRegistradoAsync(string serviceName, CancellationToken cancellationToken)
        {
            try
            {
                // Only exit code 0 counts as registered; a timeout (-2) or a launch failure (-1)
                // reads as not registered.
                return await EjecutarComandoSilenciosoAsync(StringTable.GetText117(), StringTable.GetText143() + serviceName + StringTable.GetText119(), 1500, cancellationToken) == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Helper central silencioso para ejecutar binarios CLI locales.
        /// </summary>
        private static async Task<int> EjecutarComandoSilenciosoAsync(string fileName, string arguments, int timeoutMs, CancellationToken cancellationToken)
        {
            // Returns the process exit code, -2 when the timeout elapses first (the process is
            // then killed), or -1 when the process cannot be started. Cancellation also ends in
            // one of these negative codes rather than an exception.
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = fileName,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                using var process = Process.Start(psi);
                if (process != null)
                {
                    var processTask = process.WaitForExitAsync(cancellationToken);
                    var timeoutTask = Task.Delay(timeoutMs, cancellationToken);
                    var completedTask = await Task.WhenAny(processTask, timeoutTask);

                    if (completedTask != processTask)
                    {
                        try { process.Kill(); } catch { }
                        return -2; // Timeout
                    }

                    // When the cancelled wait wins the race, reading ExitCode of a still-running
                    // process throws, and the catch below maps that to -1.
                    return process.ExitCode;
                }
                return -1;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Obtiene la carpeta local donde se guardan la configuración y los scripts del túnel.
        /// </summary>
        private static string ObtenerDirectorioConfiguracionWireGuard()
        {
            // Per-user path under LocalApplicationData built from two StringTable segments; the
            // first segment is also used by the shared folder and by the adapter name test.
            var appDataLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(appDataLocal, StringTable.GetText8(), StringTable.GetText9());
        }

        /// <summary>
        /// Carpeta compartida (CommonApplicationData) donde el servicio del túnel toma su configuración.
        /// </summary>
        private static string ObtenerDirectorioCompartidoVpn()
        {
            // Machine-wide path under CommonApplicationData; it is given to the setup script as
            // the config destination.
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            return Path.Combine(commonAppData, StringTable.GetText8(), StringTable.GetText10());
        }

        /// <summary>
        /// Escapa un valor para insertarlo como literal dentro del script generado.
        /// </summary>
        private static string EscaparValorScript(string valor)
        {
            // Replaces every occurrence of the StringTable delimiter with its escaped form; the
            // same delimiter closes each value in ConfigurarServicioTunelAsync, so a value cannot
            // end its literal early.
            return valor.Replace(StringTable.GetText11(), StringTable.GetText12());
        }

        /// <summary>
        /// Calcula el hash SHA256 del texto proporcionado.
        /// </summary>
        private static string CalcularHashSha256(string texto)
        {
            // Trimming here matches the trimmed comparison in IniciarTunelVpnAsync; the result is
            // 64 uppercase hex characters.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(texto.Trim());
            byte[] hash = System.Security.Cryptography.SHA256.HashData(bytes);
            return Convert.ToHexString(hash);
        }

        /// <summary>
        /// Detecta si el proceso actual se está ejecutando con privilegios de administrador.
        /// </summary>
        private static bool EsProcesoElevado()
        {
            try
            {
                // The Windows check comes first, so the native call is never made elsewhere; any
                // failure of that call reads as not elevated.
                return OperatingSystem.IsWindows() && IsUserAnAdmin();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Genera el script que copia la configuración y registra el servicio del túnel, y lo ejecuta.
        /// </summary>
        private async Task<ResultadoOperacion<bool>> ConfigurarServicioTunelAsync(string rutaConfig, string rutaWireguard, string nombreTunel, bool esElevado, CancellationToken cancellationToken)
        {
            // The source is the per-user config file and the destination has the same file name in
            // the shared folder.
            var directorioCompartido = ObtenerDirectorioCompartidoVpn();
            var rutaConfigDestino = Path.Combine(directorioCompartido, nombreTunel + StringTable.GetText145());
            var serviceName = StringTable.GetText116() + nombreTunel;

            // The script is a fixed header, six value assignments (each escaped and closed with
            // the delimiter) and a fixed body; the body lines must stay in this order, and
            // GetText176 is used twice on purpose.
            var script = new StringBuilder();
            script.AppendLine(StringTable.GetText161());
            script.AppendLine($"{StringTable.GetText162()}{EscaparValorScript(directorioCompartido)}{StringTable.GetText11()}");
            script.AppendLine($"{StringTable.GetText163()}{EscaparValorScript(rutaConfig)}{StringTable.GetText11()}");
            script.AppendLine($"{StringTable.GetText164()}{EscaparValorScript(rutaConfigDestino)}{StringTable.GetText11()}");
            script.AppendLine($"{StringTable.GetText165()}{EscaparValorScript(rutaWireguard)}{StringTable.GetText11()}");
            script.AppendLine($"{StringTable.GetText166()}{EscaparValorScript(nombreTunel)}{StringTable.GetText11()}");
            script.AppendLine($"{StringTable.GetText167()}{EscaparValorScript(serviceName)}{StringTable.GetText11()}");
            script.AppendLine(StringTable.GetText168());
            script.AppendLine(StringTable.GetText169());
            script.AppendLine(StringTable.GetText170());
            script.AppendLine(StringTable.GetText171());
            script.AppendLine(StringTable.GetText172());
            script.AppendLine(StringTable.GetText173());
            script.AppendLine(StringTable.GetText174());
            script.AppendLine(StringTable.GetText175());
            script.AppendLine(StringTable.GetText176());
            script.AppendLine(StringTable.GetText177());
            script.AppendLine(StringTable.GetText178());
            script.AppendLine(StringTable.GetText179());
            script.AppendLine(StringTable.GetText180());
            script.AppendLine(StringTable.GetText181());
            script.AppendLine(StringTable.GetText182());
            script.AppendLine(StringTable.GetText183());
            script.AppendLine(StringTable.GetText184());
            script.AppendLine(StringTable.GetText185());
            script.AppendLine(StringTable.GetText186());
            script.AppendLine(StringTable.GetText187());
            script.AppendLine(StringTable.GetText176());
            script.AppendLine(StringTable.GetText188());

            // UAC is requested only when the caller is not already elevated.
            return await EjecutarScriptElevadoAsync(script.ToString(), StringTable.GetText189(), !esElevado, cancellationToken);
        }

        /// <summary>
        /// Escribe un script en la carpeta local y lo ejecuta, con Verb="runas" cuando se solicita elevación.
        /// </summary>
        private async Task<ResultadoOperacion<bool>> EjecutarScriptElevadoAsync(string contenido, string nombreArchivo, bool solicitarElevacionUac, CancellationToken cancellationToken)
        {
            // Writes the script under the given name in the per-user folder, runs it through the
            // StringTable interpreter, waits up to 25 s and deletes the file afterwards on every
            // path.
            var directorio = ObtenerDirectorioConfiguracionWireGuard();
            Directory.CreateDirectory(directorio);
            var rutaScript = Path.Combine(directorio, nombreArchivo);

            try
            {
                await File.WriteAllTextAsync(rutaScript, contenido, new System.Text.UTF8Encoding(false), cancellationToken);

                var psi = new ProcessStartInfo
                {
                    FileName = StringTable.GetText134(),
                    Arguments = StringTable.GetText135() + rutaScript + StringTable.GetText119(),
                    UseShellExecute = solicitarElevacionUac,
                    CreateNoWindow = !solicitarElevacionUac,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Para la ventana de elevación de seguridad administrativa
                if (solicitarElevacionUac)
                    psi.Verb = StringTable.GetText136();

                using var process = Process.Start(psi);
                if (process == null)
                {
                    return ResultadoOperacion<bool>.Falla(StringTable.GetText137(), StringTable.GetText107());
                }

                var processTask = process.WaitForExitAsync(cancellationToken);
                var timeoutTask = Task.Delay(25000, cancellationToken); // Timeout de 25s para que el usuario autorice la ventana
                var completedTask = await Task.WhenAny(processTask, timeoutTask);

                // The process is killed after the 25 s window; the finally block still removes the
                // script.
                if (completedTask != processTask)
                {
                    try { process.Kill(); } catch { }
                    return ResultadoOperacion<bool>.Falla(StringTable.GetText138(), StringTable.GetText107());
                }

                // Success only means the process ended in time; its exit code is not read.
                return ResultadoOperacion<bool>.Exito(true, StringTable.GetText54());
            }
            catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                _logger.LogInformation(StringTable.GetText139());
                return ResultadoOperacion<bool>.Falla(StringTable.GetText140(), StringTable.GetText60());
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, StringTable.GetText141());
                return ResultadoOperacion<bool>.Falla(StringTable.GetText142() + ex.Message, StringTable.GetText107());
            }
            finally
            {
                // Deletion errors are ignored so that cleanup never replaces the real result.
                try
                {
                    if (File.Exists(rutaScript))
                    {
                        File.Delete(rutaScript);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Busca la ubicación del ejecutable wireguard.exe: junto al programa, en carpetas del proyecto o en la instalación de Windows.
        /// </summary>
        private static string? ObtenerRutaWireguardExe()
        {
            // Candidates are tried in order: two paths under the application folder, two walk-ups
            // that repeat the same StringTable segment five and four times (normalized by
            // GetFullPath), two fixed paths and finally Program Files. The first file that exists
            // wins, and null is returned when none do.
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string[] rutasPosibles =
            {
                Path.Combine(baseDir, StringTable.GetText9(), StringTable.GetText15()),
                Path.Combine(baseDir, StringTable.GetText15()),
                Path.GetFullPath(Path.Combine(baseDir, StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText17(), StringTable.GetText9(), StringTable.GetText15())),
                Path.GetFullPath(Path.Combine(baseDir, StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText16(), StringTable.GetText18(), StringTable.GetText8(), StringTable.GetText9(), StringTable.GetText15())),
                StringTable.GetText19(),
                StringTable.GetText20(),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringTable.GetText21(), StringTable.GetText15())
            };

            return rutasPosibles.FirstOrDefault(File.Exists);
        }
    }
}
