/*
 * Links a Mercado Pago account through the OAuth 2.0 authorization-code flow from the desktop and
 * turns the result into a credentials DTO. IniciarFlujoVinculacionAsync opens a loopback
 * HttpListener, launches the browser at the authorization page with a random state value, and
 * waits up to five minutes for one callback. It then checks error, state and code in that order,
 * answers the browser with an HTML page and hands the code to CanjearCodigoAsync.
 * CanjearCodigoAsync and RefrescarTokenAsync both POST JSON to the backend API and share
 * ParsearRespuestaOAuth for success bodies and ExtraerMensajeError for failure bodies. Failures
 * come back as ResultadoOperacion values with an error code rather than as exceptions.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Perifericos.TerminalesPago.OAuth;

/// <summary>
/// Servicio para orquestar el flujo OAuth 2.0 directo de Mercado Pago
/// Genera URL de autorizacion, levanta un servidor HTTP local para recibir el codigo/token de retorno,
/// y permite canjear authorization codes por Access Tokens en el backend seguro.
/// </summary>
public class ServicioOAuthMercadoPago : IServicioOAuthMercadoPago
{
    /// <summary>
    /// Sent as client_id in the authorization URL built by IniciarFlujoVinculacionAsync.
    /// </summary>
    private const string ClientId = "YOUR_MERCADOPAGO_CLIENT_ID";
    /// <summary>
    /// Used both in the authorization URL and in the exchange payload; OAuth requires the two
    /// redirect_uri values to be identical, or the code exchange is refused.
    /// </summary>
    private const string RedirectUri = "https://galneren.example/oauth/mercadopago/callback";
    /// <summary>
    /// HttpListener prefixes must end with a slash; only requests to this loopback path reach
    /// GetContextAsync.
    /// </summary>
    private const string LocalListenerPrefix = "http://127.0.0.1:8089/callback/";

    private readonly HttpClient _httpClient;

    /// <summary>
    /// An injected client is used as given; otherwise this instance creates its own, shared by the
    /// exchange and refresh calls.
    /// </summary>
    public ServicioOAuthMercadoPago(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Resolved on each exchange or refresh call rather than cached in a field.
    /// </summary>
    private static string ObtenerBaseApi() => ConfiguracionNubeGalneRen.ResolverUrlApi(null);

    public async Task<ResultadoOperacion<DtoResultadoOAuthMercadoPago>> IniciarFlujoVinculacionAsync(
        CancellationToken ct = default,
        IProgress<string>? progreso = null)
    {
        var listener = new HttpListener();
        // Format "N" gives 32 hex digits with no dashes, so the value can go into the URL
        // unescaped; the callback must echo it exactly.
        var estadoSeguridad = Guid.NewGuid().ToString("N");

        try
        {
            // Start throws if the prefix is already registered, for example by another running
            // instance holding the port.
            listener.Prefixes.Add(LocalListenerPrefix);
            listener.Start();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[OAuth-MP] No se pudo iniciar el escucha local en el puerto 8089");
            // Closed here because the finally block below belongs to the later try and is not
            // reached from this early return.
            listener.Close();
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                "No fue posible abrir el puerto local para recibir la autorización de Mercado Pago. Verifique que no haya otra instancia de GalneRen abierta.",
                "ERROR_INTERNO");
        }

        // The linked token fires on caller cancellation or after five minutes; the catch around
        // GetContextAsync later checks ct to tell the two apart.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        linkedCts.CancelAfter(TimeSpan.FromMinutes(5));

        try
        {
            // Only the redirect URI needs escaping; the client id is a constant and the state is
            // hex.
            var urlAutorizacion = $"https://auth.mercadopago.com.mx/authorization?client_id={ClientId}&response_type=code&platform_id=mp&state={estadoSeguridad}&redirect_uri={Uri.EscapeDataString(RedirectUri)}";
            Log.Information("[OAuth-MP] Abriendo navegador predeterminado para autorizacion via galneren.example");

            try
            {
                // UseShellExecute lets the OS open the URL with the default browser; without it
                // Process.Start would treat the URL as an executable path.
                Process.Start(new ProcessStartInfo
                {
                    FileName = urlAutorizacion,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[OAuth-MP] No se pudo abrir el navegador de forma directa, intentando con cmd");
                // cmd treats & as a command separator, so each & is escaped with ^; otherwise the
                // URL would be cut after its first query parameter.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "cmd",
                    Arguments = "/c start " + urlAutorizacion.Replace("&", "^&"),
                    CreateNoWindow = true
                });
            }

            // GetContextAsync takes no token, so cancellation is bridged by stopping the listener,
            // which makes the pending wait throw; Stop errors are ignored because the listener may
            // already be shut down. The using removes the callback when the method exits.
            using var registroCancelacion = linkedCts.Token.Register(() =>
            {
                try
                {
                    listener.Stop();
                }
                catch
                {
                }
            });

            HttpListenerContext contexto;
            try
            {
                // Only the first request is handled; the listener is stopped in finally, so
                // reloads or extra browser requests are not served.
                contexto = await listener.GetContextAsync();
            }
            catch (Exception) when (linkedCts.IsCancellationRequested)
            {
                if (ct.IsCancellationRequested)
                {
                    return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                        "El proceso de vinculación fue cancelado por el usuario.",
                        "TRANSACCION_CANCELADA");
                }

                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                    "Se agotó el tiempo de espera (5 minutos) para autorizar en el navegador. Inténtalo de nuevo cuando estés listo.",
                    "TRANSACCION_CANCELADA");
            }

            var request = contexto.Request;
            var response = contexto.Response;

            // QueryString values are already URL-decoded and are null when a parameter is absent.
            var codigoAutorizacion = request.QueryString["code"];
            var estadoRecibido = request.QueryString["state"];
            var error = request.QueryString["error"];
            var errorDesc = request.QueryString["error_description"];

            // Checked first because a denial comes back with error and no code; error_description
            // is preferred for the text when present.
            if (!string.IsNullOrWhiteSpace(error))
            {
                await ResponderNavegadorAsync(response, false, "Autorización denegada o cancelada", errorDesc ?? error);
                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                    "La autorización fue denegada en Mercado Pago: " + (errorDesc ?? error),
                    "OPERACION_NO_PERMITIDA");
            }

            // A missing state is treated like a mismatch, and the comparison is ordinal and
            // case-sensitive, matching the hex value produced above.
            if (string.IsNullOrWhiteSpace(estadoRecibido) || !string.Equals(estadoRecibido, estadoSeguridad, StringComparison.Ordinal))
            {
                await ResponderNavegadorAsync(response, false, "Sesión de autorización inválida", "El parámetro de verificación no coincide. Inicia el enlace nuevamente desde GalneRen.");
                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                    "La verificación de seguridad de Mercado Pago no coincidió. Intenta vincular de nuevo.",
                    "OPERACION_NO_PERMITIDA");
            }

            // Reached only after the state matched, so a whitespace or absent code is reported as
            // invalid data rather than a security failure.
            if (string.IsNullOrWhiteSpace(codigoAutorizacion))
            {
                await ResponderNavegadorAsync(response, false, "Código no recibido", "No se recibió el código de autorización desde Mercado Pago.");
                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                    "No se recibió el código de autorización necesario.",
                    "DATOS_INVALIDOS");
            }

            // The browser gets the success page before the exchange, so it does not wait on the
            // backend and never learns the exchange outcome.
            await ResponderNavegadorAsync(response, true, "Vinculación exitosa", "GalneRen recibió la autorización. Tus terminales Mercado Pago Point se están sincronizando.");
            progreso?.Report("Autorización confirmada en el navegador. Obteniendo credenciales de Mercado Pago...");

            // The exchange receives ct, not the linked token, so the five-minute limit covers only
            // the wait for the browser callback.
            return await CanjearCodigoAsync(codigoAutorizacion.Trim(), ct);
        }
        catch (Exception ex)
        {
            // Also catches a failure of the cmd fallback above; the exception text is appended to
            // the user message.
            Log.Error(ex, "[OAuth-MP] Error inesperado durante el flujo de vinculacion");
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                "Error durante la vinculación: " + ex.Message,
                "ERROR_INTERNO");
        }
        finally
        {
            // Runs on every return path; Stop is called only while listening, and cleanup errors
            // are swallowed so they never replace the result already returned.
            try
            {
                if (listener.IsListening)
                {
                    listener.Stop();
                }
                listener.Close();
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Also usable directly with a code obtained elsewhere; blank input is rejected before any
    /// network call.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoOAuthMercadoPago>> CanjearCodigoAsync(string codigo, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(codigo))
        {
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                "El código de autorización es requerido.",
                "DATOS_INVALIDOS");
        }

        try
        {
            var baseApi = ObtenerBaseApi();
            var url = $"{baseApi}/api/v1/pagos/mercadopago/oauth/canjear";

            // With default serializer options the anonymous property names become the JSON keys as
            // written, e.g. {"code":"abc","redirect_uri":"..."}.
            var payload = new
            {
                code = codigo.Trim(),
                redirect_uri = RedirectUri
            };

            var json = JsonSerializer.Serialize(payload);
            using var contenido = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = contenido
            };

            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // A non-success status does not throw here; the body is read either way so it can be
            // logged and searched for an error message.
            using var response = await _httpClient.SendAsync(request, ct);
            var rawResult = await response.Content.ReadAsStringAsync(ct);

            // Every non-success status, including server errors, maps to OPERACION_NO_PERMITIDA
            // with whatever message ExtraerMensajeError finds.
            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("[OAuth-MP] Error ({Status}) al canjear codigo via GalneRen Cloud: {Raw}", (int)response.StatusCode, rawResult);
                var mensaje = ExtraerMensajeError(rawResult, "No se pudo canjear el código de autorización.");
                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(mensaje, "OPERACION_NO_PERMITIDA");
            }

            // A 2xx body without a usable access_token still ends as a failure inside
            // ParsearRespuestaOAuth.
            return ParsearRespuestaOAuth(rawResult);
        }
        catch (Exception ex)
        {
            // Covers network errors and cancellation through ct, which return a failure result
            // instead of propagating.
            Log.Error(ex, "[OAuth-MP] Error al canjear codigo OAuth");
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                ConstruirMensajeErrorRed(ex),
                "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Same request, status handling and parsing as CanjearCodigoAsync; only the endpoint and the
    /// payload differ.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoOAuthMercadoPago>> RefrescarTokenAsync(string refreshToken, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(refreshToken))
        {
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                "El Refresh Token es requerido.",
                "DATOS_INVALIDOS");
        }

        try
        {
            var baseApi = ObtenerBaseApi();
            var url = $"{baseApi}/api/v1/pagos/mercadopago/oauth/refrescar";

            // The token is trimmed before sending, so surrounding whitespace from stored values
            // does not reach the backend.
            var payload = new
            {
                refresh_token = refreshToken.Trim()
            };

            var json = JsonSerializer.Serialize(payload);
            using var contenido = new StringContent(json, Encoding.UTF8, "application/json");
            using var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = contenido
            };
            request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            using var response = await _httpClient.SendAsync(request, ct);
            var rawResult = await response.Content.ReadAsStringAsync(ct);

            if (!response.IsSuccessStatusCode)
            {
                Log.Warning("[OAuth-MP] Error ({Status}) al renovar token via GalneRen Cloud: {Raw}", (int)response.StatusCode, rawResult);
                var mensaje = ExtraerMensajeError(rawResult, "No se pudo renovar el token de Mercado Pago.");
                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(mensaje, "OPERACION_NO_PERMITIDA");
            }

            return ParsearRespuestaOAuth(rawResult);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[OAuth-MP] Error al refrescar token OAuth");
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                ConstruirMensajeErrorRed(ex),
                "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Traduce una excepción de red/cancelación del _HttpClient_ a un mensaje claro y
    /// accionable para el cajero, en lugar del mensaje crudo de la excepción.
    /// </summary>
    private static string ConstruirMensajeErrorRed(Exception ex)
    {
        // Arms are tried in order, so the filtered HttpRequestException arm must come before the
        // general one. The DNS case is detected from a SocketException inner exception or from the
        // words Host or Name resolution in the message.
        return ex switch
        {
            HttpRequestException httpEx when httpEx.InnerException is System.Net.Sockets.SocketException
                || httpEx.Message.Contains("Host", StringComparison.OrdinalIgnoreCase)
                || httpEx.Message.Contains("Name resolution", StringComparison.OrdinalIgnoreCase)
                => "No se pudo conectar con GalneRen Cloud / Mercado Pago (sin conexión a internet o falla de DNS). Verifica que este equipo tenga acceso a internet e inténtalo de nuevo.",
            HttpRequestException httpEx
                => "Error de conexión con el servicio de vinculación: " + httpEx.Message,
            TaskCanceledException or OperationCanceledException
                => "La comunicación se canceló o se agotó el tiempo de espera. Inténtalo de nuevo.",
            _ => "Error de comunicación al vincular Mercado Pago: " + ex.Message
        };
    }

    /// <summary>
    /// Only access_token is required; every other field is optional and left null when absent.
    /// GetString throws if a field is present but not a string, and that case lands in the catch
    /// below as an internal error, as does malformed JSON.
    /// </summary>
    private static ResultadoOperacion<DtoResultadoOAuthMercadoPago> ParsearRespuestaOAuth(string jsonRaw)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonRaw);
            var root = doc.RootElement;

            var accessToken = root.TryGetProperty("access_token", out var tokenEl) ? tokenEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                    "Mercado Pago no devolvió un Access Token válido.",
                    "DATOS_INVALIDOS");
            }

            // Numeric fields accept only JSON numbers in range; for {"access_token":" abc
            // ","user_id":"123","expires_in":21600} the DTO gets AccessToken "abc", UserId null
            // because the id is a string, and ExpiresIn 21600.
            var dto = new DtoResultadoOAuthMercadoPago
            {
                AccessToken = accessToken.Trim(),
                RefreshToken = root.TryGetProperty("refresh_token", out var refreshEl) ? refreshEl.GetString() : null,
                PublicKey = root.TryGetProperty("public_key", out var pkEl) ? pkEl.GetString() : null,
                TokenType = root.TryGetProperty("token_type", out var ttEl) ? ttEl.GetString() : null,
                Scope = root.TryGetProperty("scope", out var scopeEl) ? scopeEl.GetString() : null,
                UserId = root.TryGetProperty("user_id", out var uidEl) && uidEl.ValueKind == JsonValueKind.Number && uidEl.TryGetInt64(out var uidVal) ? uidVal : null,
                ExpiresIn = root.TryGetProperty("expires_in", out var expEl) && expEl.ValueKind == JsonValueKind.Number && expEl.TryGetInt32(out var expVal) ? expVal : null
            };

            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Exito(dto, "Credenciales obtenidas con éxito.");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[OAuth-MP] Error al procesar JSON de credenciales OAuth");
            return ResultadoOperacion<DtoResultadoOAuthMercadoPago>.Falla(
                "Error al procesar la respuesta de autorización de Mercado Pago.",
                "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Keys are tried in the order detail, message, error_description, error, and the first present
    /// wins; {"message":"x","error":"y"} yields "x". A JSON null value, a non-string value, a
    /// non-object root, an empty body or invalid JSON all end with the fallback.
    /// </summary>
    private static string ExtraerMensajeError(string jsonRaw, string fallback)
    {
        try
        {
            using var doc = JsonDocument.Parse(jsonRaw);
            if (doc.RootElement.TryGetProperty("detail", out var detailEl))
            {
                return detailEl.GetString() ?? fallback;
            }
            if (doc.RootElement.TryGetProperty("message", out var msgEl))
            {
                return msgEl.GetString() ?? fallback;
            }
            if (doc.RootElement.TryGetProperty("error_description", out var errDescEl))
            {
                return errDescEl.GetString() ?? fallback;
            }
            if (doc.RootElement.TryGetProperty("error", out var errEl))
            {
                return errEl.GetString() ?? fallback;
            }
        }
        catch
        {
        }
        return fallback;
    }

    /// <summary>
    /// Always answers with status 200 and differs only in heading colour; title and message are
    /// HTML-encoded before insertion. Any write error is swallowed, so a closed browser tab does
    /// not change the flow's result.
    /// </summary>
    private static async Task ResponderNavegadorAsync(HttpListenerResponse response, bool exito, string titulo, string mensaje)
    {
        try
        {
            response.ContentType = "text/html; charset=utf-8";
            response.StatusCode = 200;

            var colorPrimario = exito ? "#0f766e" : "#dc2626"; // Verde profundo si exito, Rojo sutil si falla
            var html = $@"<!DOCTYPE html>
<html lang=""es"">
<head>
    <meta charset=""utf-8"">
    <title>galneRen - {WebUtility.HtmlEncode(titulo)}</title>
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <style>
        body {{
            background: #fffdf9;
            color: #05284b;
            font-family: 'Plus Jakarta Sans', system-ui, -apple-system, sans-serif;
            display: flex;
            align-items: center;
            justify-content: center;
            min-height: 100vh;
            margin: 0;
            padding: 24px;
            box-sizing: border-box;
        }}
        .card {{
            background: linear-gradient(135deg, #fff7ed 0%, #ffffff 58%, #fefce8 100%);
            border: 1.5px solid #fed7aa;
            border-radius: 18px;
            padding: 36px 32px;
            text-align: center;
            max-width: 460px;
            width: 100%;
            box-shadow: 0 14px 36px rgba(5, 40, 75, 0.08);
        }}
        .brand {{
            font-size: 24px;
            font-weight: 900;
            letter-spacing: -0.03em;
            color: #05284b;
            margin-bottom: 12px;
        }}
        .brand span {{ color: #fe6200; }}
        .badge {{
            display: inline-block;
            background: #ffffff;
            color: #05284b;
            border: 1px solid #fed7aa;
            padding: 5px 14px;
            border-radius: 9999px;
            font-size: 12px;
            font-weight: 700;
            margin-bottom: 18px;
        }}
        h1 {{
            color: {colorPrimario};
            font-size: 22px;
            margin: 0 0 10px 0;
            font-weight: 800;
            letter-spacing: -0.02em;
        }}
        p {{
            color: #475569;
            font-size: 14px;
            line-height: 1.6;
            margin: 0 0 14px 0;
        }}
    </style>
</head>
<body>
    <div class=""card"">
        <div class=""brand"">mix<span>POS</span></div>
        <div class=""badge"">Terminal Mercado Pago Point</div>
        <h1>{WebUtility.HtmlEncode(titulo)}</h1>
        <p>{WebUtility.HtmlEncode(mensaje)}</p>
        <p style=""font-size: 12px; color: #64748b;"">Ya puedes regresar a tu ventana de GalneRen Desktop.</p>
    </div>
    <script>
        setTimeout(function() {{
            window.close();
        }}, 3500);
    </script>
</body>
</html>";

            // The length is the UTF-8 byte count, not the character count; "Sesión" is 6
            // characters but 7 bytes, so using html.Length would truncate the page.
            var buffer = Encoding.UTF8.GetBytes(html);
            response.ContentLength64 = buffer.Length;
            await response.OutputStream.WriteAsync(buffer);
            // Closing the output stream completes the response; the page's own script then tries
            // to close the tab after 3.5 seconds.
            response.OutputStream.Close();
        }
        catch
        {
        }
    }
}
