using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Resultados;
using Polly;
using Polly.CircuitBreaker;
using Polly.Retry;
using Polly.Timeout;

namespace GalneRen.Sincronizacion;

/// <summary>
/// Cliente HTTP para comunicación con la API GalneRen en Nube.
/// 
/// Características implementadas:
/// - Polly ResiliencePipeline: Retry (3 intentos, backoff exponencial+jitter) + CircuitBreaker (50% fallos en 30s ventana, corte 30s) + Timeout (10s)
/// - Hot Reload: la URL, el token y la habilitación de la sincronización se leen de las preferencias en cada ciclo de sync
/// - Sanitización: normalización de URL antes de cada request
/// - Logging estructurado
/// - Endpoints: ping (GET), sync (POST), autenticación (POST)
/// </summary>
public class ClienteApiNube : IClienteApiNube
{
    private readonly HttpClient _httpClient;
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    private readonly IAppSesion _sesion;
    private readonly ILogger<ClienteApiNube> _logger;
    private readonly ResiliencePipeline<HttpResponseMessage> _pipeline;

    public ClienteApiNube(
        HttpClient httpClient,
        IRepositorioPreferencias repositorioPreferencias,
        IAppSesion sesion,
        ILogger<ClienteApiNube> logger)
    {
        _httpClient = httpClient;
        _repositorioPreferencias = repositorioPreferencias;
        _sesion = sesion;
        _logger = logger;
        // Retry sits outermost, so each attempt gets its own 10s timeout and every attempt's
        // outcome is counted by the breaker. With 3 retries and a 1s exponential base, the waits
        // are about 1s, 2s and 4s before jitter, so one call can make four sends. Retry also
        // handles 408, but the breaker counts only 5xx, so a 408 is retried without ever opening
        // the circuit.
        _pipeline = new ResiliencePipelineBuilder<HttpResponseMessage>()
            .AddRetry(new RetryStrategyOptions<HttpResponseMessage>
            {
                MaxRetryAttempts = 3,
                BackoffType = DelayBackoffType.Exponential,
                UseJitter = true,
                Delay = TimeSpan.FromSeconds(1),
                ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                    .Handle<HttpRequestException>()
                    .Handle<TimeoutRejectedException>()
                    .HandleResult(r => (int)r.StatusCode >= 500 || r.StatusCode == HttpStatusCode.RequestTimeout),
                OnRetry = this.AsyncOnRetry
            })
            .AddCircuitBreaker(new CircuitBreakerStrategyOptions<HttpResponseMessage>
            {
                FailureRatio = 0.5,
                SamplingDuration = TimeSpan.FromSeconds(30),
                MinimumThroughput = 3,
                BreakDuration = TimeSpan.FromSeconds(30),
                ShouldHandle = new PredicateBuilder<HttpResponseMessage>()
                    .Handle<HttpRequestException>()
                    .Handle<TimeoutRejectedException>()
                    .HandleResult(r => (int)r.StatusCode >= 500),
                OnOpened = this.AsyncOnCircuitOpened,
                OnClosed = this.AsyncOnCircuitClosed
            })
            .AddTimeout(new TimeoutStrategyOptions
            {
                Timeout = TimeSpan.FromSeconds(10)
            })
            .Build();
    }

    // ========================================
    // IClienteApiNube Implementation
    // ========================================

    /// <summary>
    /// Verifica conectividad con la API en Nube mediante un GET a la ruta de ping.
    /// Si hay token guardado, lo envía en la cabecera de autorización.
    /// Retorna false si la sincronización no está habilitada; true si no hay URL configurada.
    /// NUNCA lanza excepciones: retorna false ante cualquier fallo.
    /// </summary>
    public async Task<bool> VerificarConectividadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!await SincronizacionHabilitadaAsync())
            {
                return false;
            }

            var urlBase = await ObtenerUrlBaseAsync();
            // An empty URL or the default URL counts as "reachable" and returns true, while
            // syncing turned off returns false. This matches EnviarLoteEventosAsync, which treats
            // a missing URL as a postponement rather than an error.
            if (string.IsNullOrWhiteSpace(urlBase) || urlBase.Equals(Constantes.UrlNubeDefault, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            using var pingRequest = new HttpRequestMessage(HttpMethod.Get, $"{urlBase.TrimEnd('/')}{Constantes.RutaPingNube}");

            var token = await ObtenerTokenAsync();
            if (!string.IsNullOrWhiteSpace(token))
            {
                pingRequest.Headers.Authorization = new AuthenticationHeaderValue(Constantes.EsquemaAutorizacionNube, token);
            }

            // The ping goes straight to HttpClient and skips the resilience pipeline. It gets no
            // retries, and it neither feeds nor is blocked by the circuit breaker.
            using var response = await _httpClient.SendAsync(pingRequest, cancellationToken);
            return response.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            // Every exception, including cancellation, ends up here. That keeps the promise that
            // this method never throws.
            _logger.LogWarning(Constantes.MensajeErrorVerificandoConectividad, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Envía un lote de eventos sync a la API en Nube.
    /// Usa hot reload para URL y token. Sanitiza URL antes del request.
    /// Si la sincronización no está habilitada o no hay URL configurada, la posterga.
    /// Si el servidor responde 401, intenta auto-autenticar y reintenta.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> EnviarLoteEventosAsync(
        IEnumerable<EventoSync> eventos,
        CancellationToken cancellationToken = default)
    {
        // The sequence is materialized once so that counting it and serializing it on each retry
        // read the same items.
        var eventosLista = eventos.ToList();
        if (eventosLista.Count == 0)
        {
            // An empty batch succeeds right away, without reading preferences or touching the
            // network.
            return ResultadoOperacion<bool>.Exito(true, Constantes.MensajeSincronizacionSinPendientes);
        }

        try
        {
            // Verificar si la sincronización está habilitada
            var habilitada = await SincronizacionHabilitadaAsync();

            // Obtener URL con hot reload
            var urlBase = await ObtenerUrlBaseAsync();

            // With syncing turned off, no URL set, or the URL still equal to the default, this
            // returns success rather than failure. The events are reported as postponed, not as
            // failed.
            if (!habilitada || string.IsNullOrWhiteSpace(urlBase) || urlBase.Equals(Constantes.UrlNubeDefault, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogInformation(
                    Constantes.MensajeSincronizacionPostergadaInformativa,
                    eventosLista.Count);
                return ResultadoOperacion<bool>.Exito(true, Constantes.MensajeSincronizacionSinNube);
            }

            // Preparar request
            var request = new
            {
                negocioId = _sesion.NegocioId,
                sucursalId = _sesion.SucursalId,
                cajaId = _sesion.CajaId,
                eventos = eventosLista
            };

            var url = $"{urlBase.TrimEnd('/')}{Constantes.RutaSincronizacion}";

            var token = await ObtenerTokenAsync();
            // The response returned here can carry a handled status (5xx or 408) that is still
            // failing after the last retry. The success check further down reports that as a
            // failure.
            var response = await EnviarAsyncInternal(url, request, token, cancellationToken);

            // Auto-autenticación si hay 401
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // This response is disposed by hand before it is replaced. The using block below
                // covers only the response that is finally kept, so the first 401 response would
                // otherwise never be released.
                response.Dispose();
                // AutenticarAsync returns null on every kind of failure: no business id, no stored
                // code, an HTTP error, bad JSON or a missing token. All of these lead to the
                // invalid-credentials result.
                var nuevoToken = await AutenticarAsync(urlBase, cancellationToken);
                if (!string.IsNullOrWhiteSpace(nuevoToken))
                {
                    // Only one re-authentication and one resend happen. If this second send also
                    // returns 401, it falls through to the non-success branch and is reported as
                    // an error, with no further login attempt.
                    response = await EnviarAsyncInternal(url, request, nuevoToken, cancellationToken);
                }
                else
                {
                    return ResultadoOperacion<bool>.Falla(
                        Constantes.MensajeCredencialesInvalidas,
                        Constantes.MensajeErrorAutenticacion);
                }
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    var contenido = await response.Content.ReadAsStringAsync(cancellationToken);
                    return ResultadoOperacion<bool>.Falla(
                        $"Error del servidor ({response.StatusCode}): {contenido}",
                        Constantes.MensajeErrorEnviandoLote);
                }

                return ResultadoOperacion<bool>.Exito(true, Constantes.MensajeSincronizacionCompletada);
            }
        }
        catch (BrokenCircuitException ex)
        {
            _logger.LogWarning(Constantes.MensajeSincronizacionPostergadaTransitoria, ex.Message);
            return ResultadoOperacion<bool>.Falla(
                Constantes.MensajeSincronizacionPostergadaCircuito,
                Constantes.MensajeErrorEnviandoLote);
        }
        catch (TimeoutRejectedException ex)
        {
            _logger.LogWarning(Constantes.MensajeTimeoutTransitorio, ex.Message);
            return ResultadoOperacion<bool>.Falla(
                Constantes.MensajeSincronizacionPostergadaTimeout,
                Constantes.MensajeErrorEnviandoLote);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"{Constantes.MensajeErrorConectandoMix}{ex.Message}",
                Constantes.MensajeErrorEnviandoLote);
        }
    }

    /// <summary>
    /// Prueba conexión con una URL de API en Nube (para configuración y pruebas manuales).
    /// Hace ping a la URL indicada, enviando el token si se proporciona.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ProbarConexionUrlAsync(string url, string? token = null, CancellationToken cancellationToken = default)
    {
        // Sanitizar URL
        if (string.IsNullOrWhiteSpace(url))
        {
            return ResultadoOperacion<bool>.Falla(
                Constantes.MensajeUrlVacia,
                Constantes.MensajeCodigoErrorApi);
        }

        var urlValida = Uri.TryCreate(url, UriKind.Absolute, out var uri);
        // Only absolute http and https addresses are accepted. When TryCreate fails, uri is null,
        // but the || short-circuits so it is never read.
        if (!urlValida || (uri!.Scheme != Uri.UriSchemeHttp && uri!.Scheme != Uri.UriSchemeHttps))
        {
            return ResultadoOperacion<bool>.Falla(
                Constantes.MensajeFormatoUrlInvalido,
                Constantes.MensajeCodigoErrorApi);
        }

        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 6s limit applies to the manual test only. The linked source still honors the
            // caller's token, so both an outside cancel and the timeout land in the
            // OperationCanceledException branch.
            cts.CancelAfter(TimeSpan.FromSeconds(6));

            var pingUrl = $"{url.TrimEnd('/')}{Constantes.RutaPingNube}";
            using var pingRequest = new HttpRequestMessage(HttpMethod.Get, pingUrl);

            if (!string.IsNullOrWhiteSpace(token))
            {
                pingRequest.Headers.Authorization = new AuthenticationHeaderValue(Constantes.EsquemaAutorizacionNube, token);
            }

            using var response = await _httpClient.SendAsync(pingRequest, cts.Token);

            if (response.IsSuccessStatusCode)
            {
                return ResultadoOperacion<bool>.Exito(true,
                    $"{Constantes.MensajeConexionExitosa} ({(int)response.StatusCode}: {response.StatusCode})");
            }

            // Both 401 and 403 are reported as a bad token. Any other non-success status is shown
            // with its code and reason phrase.
            if (response.StatusCode == HttpStatusCode.Unauthorized || response.StatusCode == HttpStatusCode.Forbidden)
            {
                return ResultadoOperacion<bool>.Falla(
                    Constantes.MensajeTokenInvalido,
                    Constantes.MensajeCodigoErrorAutenticacion);
            }

            return ResultadoOperacion<bool>.Falla(
                $"{Constantes.MensajeApiRespondio} ({(int)response.StatusCode}: {response.ReasonPhrase})",
                Constantes.MensajeErrorEnviandoLote);
        }
        catch (OperationCanceledException)
        {
            return ResultadoOperacion<bool>.Falla(
                Constantes.MensajeTiempoDeEsperaAgotado,
                Constantes.MensajeErrorEnviandoLote);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla(
                $"{Constantes.MensajeErrorConectandoApi}{ex.Message}",
                Constantes.MensajeErrorEnviandoLote);
        }
    }

    // ========================================
    // Métodos privados con Hot Reload
    // ========================================

    /// <summary>
    /// Indica si la sincronización con la nube está habilitada en las preferencias del negocio.
    /// Hot reload: lee de las preferencias en cada llamada.
    /// </summary>
    private async Task<bool> SincronizacionHabilitadaAsync()
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            if (string.IsNullOrEmpty(negocioId)) return false;

            var valor = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                negocioId,
                Constantes.ClaveSincronizacionHabilitada);

            // Enabled means either the text value, compared ignoring case, or the numeric value,
            // compared exactly. A missing value or a read error means disabled.
            return string.Equals(valor, Constantes.ValorHabilitado, StringComparison.OrdinalIgnoreCase)
                || valor == Constantes.ValorHabilitadoNumerico;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Obtiene la URL base de la API con fallback: preferencias → default.
    /// Hot reload: lee de las preferencias en cada llamada.
    /// </summary>
    private async Task<string> ObtenerUrlBaseAsync()
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            if (string.IsNullOrEmpty(negocioId))
            {
                return Constantes.UrlNubeDefault;
            }

            var urlDb = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                negocioId,
                Constantes.ClaveApiUrl);

            if (!string.IsNullOrWhiteSpace(urlDb))
            {
                // A stored URL goes through ResolverUrlApi. Empty values, a missing business id
                // and errors all fall back to the default URL, which the callers treat as "not
                // configured".
                return GalneRen.Nucleo.Dominio.Constantes.ConfiguracionNubeGalneRen.ResolverUrlApi(urlDb);
            }

            return Constantes.UrlNubeDefault;
        }
        catch
        {
            return Constantes.UrlNubeDefault;
        }
    }

    /// <summary>
    /// Obtiene el token de API desde las preferencias.
    /// Hot reload: lee de las preferencias en cada llamada.
    /// </summary>
    private async Task<string?> ObtenerTokenAsync()
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            // A null token just means the Authorization header is left out. The request is still
            // sent.
            if (string.IsNullOrEmpty(negocioId)) return null;

            return await _repositorioPreferencias.ObtenerPreferenciaAsync(
                negocioId,
                Constantes.ClaveApiToken);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Autentica y obtiene token desde la API en Nube.
    /// POST a la ruta de autenticación con el código del negocio en la nube.
    /// </summary>
    private async Task<string?> AutenticarAsync(string urlBase, CancellationToken cancellationToken)
    {
        try
        {
            var negocioId = _sesion.NegocioId;
            // This uses IsNullOrWhiteSpace, while the other preference readers use IsNullOrEmpty,
            // so a whitespace-only id passes them but stops here.
            if (string.IsNullOrWhiteSpace(negocioId)) return null;

            var credenciales = await _repositorioPreferencias.ObtenerPreferenciaAsync(
                negocioId,
                Constantes.ClaveNegocioIdNube);

            if (string.IsNullOrWhiteSpace(credenciales)) return null;

            var url = $"{urlBase.TrimEnd('/')}{Constantes.RutaAutenticacion}";
            var request = new { codigo = credenciales };

            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
            httpRequest.Content = JsonContent.Create(request);

            using var response = await _httpClient.SendAsync(httpRequest, cancellationToken);

            // The auth POST skips the pipeline, so there is no retry or breaker here. Any
            // non-success status just means there is no token.
            if (!response.IsSuccessStatusCode) return null;

            var stream = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var jsonDoc = await System.Text.Json.JsonDocument.ParseAsync(stream, cancellationToken: cancellationToken);

            var token = jsonDoc.RootElement.TryGetProperty("token", out var tokenElement)
                ? tokenElement.GetString()
                : null;

            var negocioAutenticado = jsonDoc.RootElement.TryGetProperty("negocioId", out var negocioElement)
                ? negocioElement.GetString()
                : null;

            // Nothing is saved unless a non-blank token came back. This keeps a working stored
            // token from being replaced by an empty one.
            if (string.IsNullOrWhiteSpace(token)) return null;

            await _repositorioPreferencias.GuardarPreferenciaAsync(
                negocioId,
                Constantes.ClaveApiToken,
                token);

            // The stored cloud code is overwritten with the negocioId the server returns, and the
            // next re-authentication sends that value as "codigo".
            if (!string.IsNullOrWhiteSpace(negocioAutenticado))
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId,
                    Constantes.ClaveNegocioIdNube,
                    negocioAutenticado!);
            }

            _logger.LogInformation(Constantes.MensajeAutenticacionExitosa);
            return token;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, Constantes.MensajeErrorAutenticacionAuto);
            return null;
        }
    }

    /// <summary>
    /// Envío interno de request HTTP con Polly Resilience Pipeline.
    /// </summary>
    private async Task<HttpResponseMessage> EnviarAsyncInternal(
        string url,
        object request,
        string? token,
        CancellationToken cancellationToken)
    {
        // Each attempt builds a new HttpRequestMessage, because a request message cannot be sent
        // twice. Building it once outside the callback would make every retry fail.
        return await _pipeline.ExecuteAsync(
            async t =>
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, url);
                httpRequest.Content = JsonContent.Create(request);

                if (!string.IsNullOrWhiteSpace(token))
                {
                    httpRequest.Headers.Authorization = new AuthenticationHeaderValue(
                        Constantes.EsquemaAutorizacionNube, token);
                }

                return await _httpClient.SendAsync(httpRequest, t);
            },
            cancellationToken);
    }

    /// <summary>
    /// Callback de retry para logging estructurado.
    /// </summary>
    private ValueTask AsyncOnRetry(OnRetryArguments<HttpResponseMessage> args)
    {
        _logger.LogWarning(
            Constantes.MensajeReintentoEsperado,
            args.AttemptNumber + 1,
            args.Outcome.Exception?.Message ?? args.Outcome.Result?.StatusCode.ToString());
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Callback cuando el circuit breaker se abre.
    /// </summary>
    private ValueTask AsyncOnCircuitOpened(OnCircuitOpenedArguments<HttpResponseMessage> _)
    {
        _logger.LogWarning(Constantes.MensajeApiNoDisponibleCircuitBreaker);
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Callback cuando el circuit breaker se cierra (recupera).
    /// </summary>
    private ValueTask AsyncOnCircuitClosed(OnCircuitClosedArguments<HttpResponseMessage> _)
    {
        _logger.LogInformation(Constantes.MensajeApiRecuperadaCircuitBreaker);
        return ValueTask.CompletedTask;
    }
}
