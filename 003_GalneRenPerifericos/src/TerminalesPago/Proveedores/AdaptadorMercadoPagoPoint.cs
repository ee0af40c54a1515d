using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Perifericos.TerminalesPago.Proveedores;

/// <summary>
/// Adaptador real de integración con el ecosistema de terminales Mercado Pago Point.
/// Ejecuta llamadas HTTP utilizando el Access Token (Credenciales de Larga Duración)
/// para la Integration API, API de MercadoPago compatible con las terminales Smart, Pro y Plus.
///
/// Documentación Oficial:
/// - Devices: https://www.mercadopago.com.mx/developers/es/reference/devices/list/get
/// - Payment Intents: https://www.mercadopago.com.mx/developers/es/reference/payment-intents/create/post
/// </summary>
public class AdaptadorMercadoPagoPoint : IServicioTerminalPago
{
    /// <summary>
    /// Every request of this instance goes through this one client, either the one passed in or one
    /// the constructor creates; no base address is set on it because each request carries a full
    /// URL.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Default API root used when the environment variable below is absent or blank; request paths
    /// are appended to it with a leading slash.
    /// </summary>
    private const string BaseUrlProduccion = "https://api.mercadopago.com";

    /// <summary>
    /// Variable de entorno con otra URL base para la API (un sandbox o un servidor local de
    /// pruebas). Sin ella, o en blanco, se usa la URL de producción.
    /// </summary>
    public const string VariableUrlApi = "GALNEREN_MERCADOPAGO_API_URL";

    /// <summary>
    /// Re-read on every access rather than cached, so changing the environment variable affects the
    /// next request without rebuilding the adapter.
    /// </summary>
    private static string BaseUrl
    {
        get
        {
            // Trimming and dropping trailing slashes keeps the joined URLs to a single slash: a
            // value ending in '/' becomes the same root without it, so '{BaseUrl}/users/me' stays
            // well formed.
            var url = Environment.GetEnvironmentVariable(VariableUrlApi)?.Trim().TrimEnd('/');
            // An unset variable yields null through the ?. chain and a whitespace-only one trims
            // to blank; both fall back to production.
            return string.IsNullOrWhiteSpace(url) ? BaseUrlProduccion : url;
        }
    }

    /// <summary>
    /// Fixed provider tag for IServicioTerminalPago; the same value is stamped on every DTO this
    /// class builds.
    /// </summary>
    public ProveedorTerminalPago Proveedor => ProveedorTerminalPago.MercadoPago;

    /// <summary>
    /// The optional client lets a host or a test inject a configured HttpClient; passing none makes
    /// the adapter create its own.
    /// </summary>
    public AdaptadorMercadoPagoPoint(HttpClient? httpClient = null)
    {
        _httpClient = httpClient ?? new HttpClient();
    }

    /// <summary>
    /// Prueba la conectividad de credenciales consultando el perfil de usuario vinculado al Access Token.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ProbarConexionAsync(string credencial, bool modoPruebas = false)
    {
        // Blank tokens are rejected before any network call, with DATOS_INVALIDOS so callers can
        // tell input errors from communication errors.
        if (string.IsNullOrWhiteSpace(credencial))
            return ResultadoOperacion<bool>.Falla("El Access Token es requerido.", "DATOS_INVALIDOS");

        try
        {
            // The account profile endpoint serves only as an authenticated read: any 2xx proves
            // the token is accepted.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/users/me");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var response = await _httpClient.SendAsync(request);

            // On success the Boolean value is always true; the useful output is the account
            // summary carried as the result message.
            if (response.IsSuccessStatusCode)
            {
                // ExtraerDetalleCuenta never throws, so even an unparseable body still gives a
                // generic confirmation here.
                var raw = await response.Content.ReadAsStringAsync();
                var resumen = ExtraerDetalleCuenta(raw);
                return ResultadoOperacion<bool>.Exito(true, resumen);
            }

            // 401 is handled before ExtraerMensajeAmigable so an expired or wrong token gets its
            // own NO_AUTORIZADO code instead of the generic ERROR_COMUNICACION.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
                return ResultadoOperacion<bool>.Falla("Access Token inválido o expirado.", "NO_AUTORIZADO");

            // The body is read only for the error mapping; every other non-success status becomes
            // ERROR_COMUNICACION.
            var contenidoRaw = await response.Content.ReadAsStringAsync();
            var mensaje = ExtraerMensajeAmigable((int)response.StatusCode, contenidoRaw, "verificación de cuenta");
            return ResultadoOperacion<bool>.Falla(mensaje, "ERROR_COMUNICACION");
        }
        catch (HttpRequestException ex)
        {
            // Transport failures surface as HttpRequestException and are logged inside
            // ExtraerMensajeRed.
            return ResultadoOperacion<bool>.Falla(ExtraerMensajeRed(ex), "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            // Anything else, including an HttpClient timeout, which arrives as
            // TaskCanceledException, is logged with its stack and mapped to ERROR_INTERNO.
            Log.Error(ex, "[MercadoPagoPoint] Error inesperado al probar conexión");
            return ResultadoOperacion<bool>.Falla("Ocurrió un problema inesperado al verificar la cuenta de Mercado Pago. Intenta nuevamente.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Lista las terminales físicas Point vinculadas a la cuenta utilizando los endpoints de Terminales v1 y Devices.
    /// Combina los resultados de ambos endpoints.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>> ListarDispositivosAsync(string credencial, bool modoPruebas = false)
    {
        // Checked before either endpoint is called.
        if (string.IsNullOrWhiteSpace(credencial))
            return ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>.Falla("El Access Token es requerido.", "DATOS_INVALIDOS");

        try
        {
            // Keyed by device id ignoring case, so one terminal reported by both endpoints, even
            // with different letter case, ends up as a single entry; a later write for the same
            // key replaces the earlier one.
            var dispositivosMap = new Dictionary<string, DtoDispositivoTerminal>(StringComparer.OrdinalIgnoreCase);

            // 1. Intentar primero con la API Terminales v1 moderna
            try
            {
                // The v1 call sits in its own try so any failure there, network or JSON, is only
                // logged at Debug and the legacy endpoint is still tried.
                using var v1Req = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/terminals/v1/list");
                v1Req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());
                using var v1Resp = await _httpClient.SendAsync(v1Req);
                // A non-success status here is not an error: the map simply stays empty and the
                // legacy call decides the outcome.
                if (v1Resp.IsSuccessStatusCode)
                {
                    var raw = await v1Resp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(raw);
                    JsonElement itemsElement = default;
                    var root = doc.RootElement;

                    // Two response shapes are accepted: 'data' as the array itself, or
                    // 'data.terminals' as an array. Any other shape leaves itemsElement at its
                    // default, whose ValueKind is Undefined, so the loop below is skipped.
                    if (root.TryGetProperty("data", out var dataElm))
                    {
                        if (dataElm.ValueKind == JsonValueKind.Array)
                        {
                            itemsElement = dataElm;
                        }
                        else if (dataElm.ValueKind == JsonValueKind.Object && dataElm.TryGetProperty("terminals", out var termsElm) && termsElm.ValueKind == JsonValueKind.Array)
                        {
                            itemsElement = termsElm;
                        }
                    }

                    if (itemsElement.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in itemsElement.EnumerateArray())
                        {
                            // Items with no usable id are skipped, because the id is both the map
                            // key and the value later sent as terminal_id.
                            var id = item.TryGetProperty("id", out var idElem) ? idElem.GetString() ?? string.Empty : string.Empty;
                            if (string.IsNullOrWhiteSpace(id)) continue;

                            // A missing serial_number falls back to the id; a present JSON null
                            // gives null, which the ?? in the initializer also replaces with the
                            // id.
                            var serialNumber = item.TryGetProperty("serial_number", out var serialElem) ? serialElem.GetString() : id;
                            var deviceType = item.TryGetProperty("device_type", out var typeElem) ? typeElem.GetString() : null;
                            // An absent operating_mode is assumed to be PDV; a present JSON null
                            // passes through as null.
                            var modoOperacion = item.TryGetProperty("operating_mode", out var modeElem) ? modeElem.GetString() : "PDV";

                            // The v1 device_type joins the id in model deduction, so a type text
                            // containing a model token can name the model even when the id does
                            // not.
                            var modeloCertificado = DeducirNombreComercialModelo(id, deviceType);

                            // EnLinea is set to true for every listed device; no connectivity flag
                            // is read from either endpoint.
                            dispositivosMap[id] = new DtoDispositivoTerminal
                            {
                                DeviceId = id,
                                Nombre = $"{modeloCertificado} ({id})",
                                Modelo = modeloCertificado,
                                NumeroSerie = serialNumber ?? id,
                                Proveedor = ProveedorTerminalPago.MercadoPago,
                                EnLinea = true,
                                ModoOperacion = modoOperacion
                            };
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Devices added to the map before an exception stay there and are merged with the
                // legacy list below.
                Log.Debug(ex, "[MercadoPagoPoint] Fallo silencioso al listar en /terminals/v1/list, recurriendo a endpoint legacy");
            }

            // 2. Complementar o recurrir al endpoint clásico legacy /point/integration-api/devices
            try
            {
                // The legacy endpoint is queried even when v1 succeeded, so its names and modes
                // can complete or replace v1 data.
                using var legacyReq = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/point/integration-api/devices");
                legacyReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());
                using var legacyResp = await _httpClient.SendAsync(legacyReq);

                if (legacyResp.IsSuccessStatusCode)
                {
                    var raw = await legacyResp.Content.ReadAsStringAsync();
                    using var doc = JsonDocument.Parse(raw);
                    // Only a root 'devices' array is read; a 2xx body without it adds nothing and,
                    // if v1 also gave nothing, the method succeeds with an empty list.
                    if (doc.RootElement.TryGetProperty("devices", out var arr) && arr.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var item in arr.EnumerateArray())
                        {
                            var id = item.TryGetProperty("id", out var idElem) ? idElem.GetString() ?? string.Empty : string.Empty;
                            if (string.IsNullOrWhiteSpace(id)) continue;

                            // Legacy entries carry a user-facing 'name', which is preferred over
                            // the generated 'model (id)' label.
                            var nombreLegacy = item.TryGetProperty("name", out var nameElem) ? nameElem.GetString() ?? string.Empty : string.Empty;
                            var modoLegacy = item.TryGetProperty("operating_mode", out var modeElem) ? modeElem.GetString() : "PDV";

                            var modelo = DeducirNombreComercialModelo(id);
                            var nombre = !string.IsNullOrWhiteSpace(nombreLegacy) ? nombreLegacy : $"{modelo} ({id})";

                            // For a device v1 already found, only a non-blank legacy name and mode
                            // overwrite it; model, serial number and the other fields stay as v1
                            // set them.
                            if (dispositivosMap.TryGetValue(id, out var existente))
                            {
                                if (!string.IsNullOrWhiteSpace(nombreLegacy)) existente.Nombre = nombreLegacy;
                                if (!string.IsNullOrWhiteSpace(modoLegacy)) existente.ModoOperacion = modoLegacy;
                            }
                            else
                            {
                                // Devices seen only by the legacy endpoint use the id as serial
                                // number, since no serial field is read from this response.
                                dispositivosMap[id] = new DtoDispositivoTerminal
                                {
                                    DeviceId = id,
                                    Nombre = nombre,
                                    Modelo = modelo,
                                    NumeroSerie = id,
                                    Proveedor = ProveedorTerminalPago.MercadoPago,
                                    EnLinea = true,
                                    ModoOperacion = modoLegacy
                                };
                            }
                        }
                    }
                }
                else if (dispositivosMap.Count == 0)
                {
                    // A legacy error status fails the whole call only when v1 produced nothing;
                    // with v1 devices in hand it is ignored and the v1 list is returned.
                    var raw2 = await legacyResp.Content.ReadAsStringAsync();
                    return ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>.Falla(ExtraerMensajeAmigable((int)legacyResp.StatusCode, raw2, "consulta de terminales"), "ERROR_COMUNICACION");
                }
            }
            catch (Exception ex) when (dispositivosMap.Count > 0)
            {
                // The filter swallows legacy exceptions only when v1 already produced devices;
                // with an empty map they propagate to the outer handlers, so a network failure on
                // both endpoints reports as ERROR_COMUNICACION.
                Log.Debug(ex, "[MercadoPagoPoint] Fallo al consultar endpoint legacy pero ya se tienen dispositivos de v1");
            }

            // ToList copies the values into a list so the result no longer depends on the
            // dictionary.
            return ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>.Exito(dispositivosMap.Values.ToList());
        }
        catch (HttpRequestException ex)
        {
            // Reached by a network failure on the legacy call when v1 produced no devices.
            return ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>.Falla(ExtraerMensajeRed(ex), "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            // Reached mainly by a JSON parse error on the legacy body when v1 produced nothing.
            Log.Error(ex, "[MercadoPagoPoint] Error al procesar respuesta de terminales");
            return ResultadoOperacion<IEnumerable<DtoDispositivoTerminal>>.Falla("No se pudo procesar la lista de terminales recibida de Mercado Pago.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Deduce el nombre comercial oficial y brandeado de la terminal basado en su ID de dispositivo o serial.
    /// </summary>
    private static string DeducirNombreComercialModelo(string deviceId, string? deviceType = null)
    {
        // Id and type are joined with a space and upper-cased, so every check below is a
        // case-insensitive substring test over both values; with no type the text just ends in a
        // space.
        var search = (deviceId + " " + deviceType).ToUpperInvariant();
        // Checks run top to bottom and the first hit wins: an id containing both SMART and PRO
        // yields Point Smart. Matches may sit anywhere in the text, so short tokens such as AIR or
        // PRO also match inside longer words.
        if (search.Contains("NEWLAND_N950") || search.Contains("PAX_A910") || search.Contains("SMART"))
            return "Point Smart";
        if (search.Contains("D195") || search.Contains("D199") || search.Contains("AIR"))
            return "Point Air";
        if (search.Contains("D200") || search.Contains("NEXGO") || search.Contains("PLUS"))
            return "Point Plus";
        if (search.Contains("D210") || search.Contains("S920") || search.Contains("PRO"))
            return "Point Pro";
        if (search.Contains("GERTEC") || search.Contains("MP10") || search.Contains("BLUE"))
            return "Point Blue";

        // Fallback label when no token matches, including for an empty id.
        return "Point";
    }

    /// <summary>
    /// Crea y envía una orden de pago nativa a la terminal física Point usando Payment Intents.
    /// </summary>
    public async Task<ResultadoOperacion<string>> CrearOrdenCobroAsync(string credencial, DtoSolicitudCobroTerminal solicitud, bool modoPruebas = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(credencial))
            return ResultadoOperacion<string>.Falla("Access Token no configurado.", "DATOS_INVALIDOS");

        // solicitud is dereferenced here, before the try, so it must not be null.
        if (string.IsNullOrWhiteSpace(solicitud.DeviceId))
            return ResultadoOperacion<string>.Falla("No se ha seleccionado ninguna terminal Point física para esta caja.", "DATOS_INVALIDOS");

        // Zero and negative amounts in centavos are rejected before the terminal is touched.
        if (solicitud.MontoCentavos <= 0)
            return ResultadoOperacion<string>.Falla("El monto a cobrar debe ser mayor a cero.", "DATOS_INVALIDOS");

        // AsegurarModoPdvAsync runs first inside this try; it reports failures as a discarded
        // result rather than an exception, so the charge is still sent when the mode change did
        // not succeed, at the cost of up to two extra requests per charge.
        try
        {
            // Reset proactivo a modo PDV para garantizar que la orden se imprima en la caja
            await AsegurarModoPdvAsync(credencial, solicitud.DeviceId, ct);

            // The orders API takes the amount in currency units: 12345 centavos becomes 123.45m,
            // rounded to two places for the string format below.
            var montoDecimal = Math.Round(solicitud.MontoCentavos / 100m, 2);

            // 1. PRIMER INTENTO: API Moderna Universal de Órdenes (v1/orders)
            var bodyOrdersPv1Obj = JsonSerializer.Serialize(new
            {
                type = "point",
                external_reference = solicitud.ReferenciaExterna,
                description = solicitud.Descripcion,
                transactions = new
                {
                    payments = new[]
                    {
                        new
                        {
                            // Formatted with the invariant culture so the decimal separator is
                            // always a dot, e.g. "123.45", whatever the machine's regional
                            // settings.
                            amount = montoDecimal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                        }
                    }
                },
                config = new
                {
                    point = new
                    {
                        terminal_id = solicitud.DeviceId.Trim(),
                        print_on_terminal = solicitud.ImprimirVoucherEnTerminal ? "seller_ticket" : "no_ticket"
                    }
                }
            });

            // The orders payload nests the terminal under config.point.terminal_id and maps the
            // voucher flag to seller_ticket or no_ticket.
            using var reqOrders = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/v1/orders");
            reqOrders.Content = new StringContent(bodyOrdersPv1Obj, Encoding.UTF8, "application/json");
            reqOrders.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());
            // A new GUID is generated on each call, so every invocation of this method sends its
            // own idempotency key.
            reqOrders.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString());

            // The token reaches both the send and the body read, so cancelling interrupts the
            // order request and lands in the OperationCanceledException handler.
            using var respOrders = await _httpClient.SendAsync(reqOrders, ct);
            var contenidoOrdersV1 = await respOrders.Content.ReadAsStringAsync(ct);

            // A 2xx counts only if it carries a non-blank string 'id'; otherwise execution falls
            // through to the warning and error mapping below. The returned id is what
            // ConsultarEstadoOrdenAsync and CancelarOrdenCobroAsync later route on.
            if (respOrders.IsSuccessStatusCode)
            {
                using var d = JsonDocument.Parse(contenidoOrdersV1);
                if (d.RootElement.TryGetProperty("id", out var oid))
                {
                    var idOrdenExternaRetorno = oid.GetString();
                    if (!string.IsNullOrWhiteSpace(idOrdenExternaRetorno))
                        return ResultadoOperacion<string>.Exito(idOrdenExternaRetorno, "Orden enviada a la terminal.");
                }
            }

            // Logged for every outcome of the orders call that did not return, including a 2xx
            // without id.
            Log.Warning("[MercadoPagoPoint] Respuesta ({StatusCode}) al crear orden en v1/orders: {Raw}", (int)respOrders.StatusCode, contenidoOrdersV1);

            // A 409 whose body mentions already_queued_order_on_terminal means the device still
            // shows an earlier order; TERMINAL_OCUPADA lets the caller prompt the cashier instead
            // of reporting a communication error.
            if (respOrders.StatusCode == HttpStatusCode.Conflict && contenidoOrdersV1.Contains("already_queued_order_on_terminal", StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<string>.Falla("La terminal Point tiene una orden previa en pantalla. Presiona el botón Cancelar (rojo) en la terminal o espera un momento a que se libere.", "TERMINAL_OCUPADA");
            }

            // Only 404 and 501 fall through to legacy payment intents; every other status, a 2xx
            // without id included, ends here with ERROR_COMUNICACION.
            if (respOrders.StatusCode != HttpStatusCode.NotFound && respOrders.StatusCode != HttpStatusCode.NotImplemented)
            {
                var msg = ExtraerMensajeAmigable((int)respOrders.StatusCode, contenidoOrdersV1, "envío de cobro a terminal");
                return ResultadoOperacion<string>.Falla(msg, "ERROR_COMUNICACION");
            }

            // 2. RESPALDO LEGACY: Payment Intents Legacy (point/integration-api/devices/{deviceId}/payment-intents)
            var body = JsonSerializer.Serialize(new
            {
                amount = solicitud.MontoCentavos,
                additional_info = new
                {
                    external_reference = solicitud.ReferenciaExterna,
                    print_on_terminal = solicitud.ImprimirVoucherEnTerminal
                }
            });

            // The legacy intent takes the amount as an integer number of centavos (12345, not
            // 123.45) and the voucher flag as a plain Boolean, with the device id in the path
            // rather than the body.
            using var reqLegacy = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/point/integration-api/devices/{solicitud.DeviceId.Trim()}/payment-intents");
            reqLegacy.Content = new StringContent(body, Encoding.UTF8, "application/json");
            reqLegacy.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var respLegacy = await _httpClient.SendAsync(reqLegacy, ct);
            var contenido = await respLegacy.Content.ReadAsStringAsync(ct);

            // Success again requires a non-blank 'id'; unless that id starts with ORD, later polls
            // and cancellations go through the payment-intents endpoints.
            if (respLegacy.IsSuccessStatusCode)
            {
                using var jsonDoc = JsonDocument.Parse(contenido);
                if (jsonDoc.RootElement.TryGetProperty("id", out var idElement))
                {
                    var intentId = idElement.GetString();
                    if (!string.IsNullOrWhiteSpace(intentId))
                        return ResultadoOperacion<string>.Exito(intentId, "Orden enviada a la terminal.");
                }
            }

            // A 400 mentioning an open or queued intent means the terminal is busy; other 400
            // bodies fall to the generic mapping.
            if (respLegacy.StatusCode == HttpStatusCode.BadRequest)
            {
                if (contenido.Contains("has an open payment intent", StringComparison.OrdinalIgnoreCase) ||
                    contenido.Contains("queued intent", StringComparison.OrdinalIgnoreCase))
                {
                    return ResultadoOperacion<string>.Falla("La terminal Point tiene una orden previa en cola. Reinicia la terminal física para sincronizarla o espera un momento a que se libere.", "TERMINAL_OCUPADA");
                }
            }

            // In this fallback a 404 means the device path was not found for this account,
            // reported as TERMINAL_NO_DISPONIBLE with the id echoed back.
            if (respLegacy.StatusCode == HttpStatusCode.NotFound)
            {
                return ResultadoOperacion<string>.Falla($"La terminal '{solicitud.DeviceId}' no fue encontrada en tu cuenta de Mercado Pago.", "TERMINAL_NO_DISPONIBLE");
            }

            var msgLegacy = ExtraerMensajeAmigable((int)respLegacy.StatusCode, contenido, "envío de cobro a terminal");
            return ResultadoOperacion<string>.Falla(msgLegacy, "ERROR_COMUNICACION");
        }
        catch (OperationCanceledException)
        {
            // Covers both cancellation through ct and HttpClient timeouts, which surface as
            // TaskCanceledException, a subclass of OperationCanceledException.
            return ResultadoOperacion<string>.Falla("Operación cancelada por el usuario o tiempo agotado.", "TRANSACCION_CANCELADA");
        }
        catch (HttpRequestException ex)
        {
            return ResultadoOperacion<string>.Falla(ExtraerMensajeRed(ex), "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MercadoPagoPoint] Error inesperado al crear cobro");
            return ResultadoOperacion<string>.Falla("Ocurrió un inconveniente al generar la orden de cobro en la terminal.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Sondea el estado de una transacción en la terminal física y traduce los estados y detalles de rechazo bancario en español legible.
    /// </summary>
    public async Task<ResultadoOperacion<DtoRespuestaCobroTerminal>> ConsultarEstadoOrdenAsync(string credencial, string intentId, string? deviceId = null, bool modoPruebas = false, CancellationToken ct = default)
    {
        // Both values are required, since the id decides which API is queried.
        if (string.IsNullOrWhiteSpace(credencial) || string.IsNullOrWhiteSpace(intentId))
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla("Credenciales o intentId inválidos.", "DATOS_INVALIDOS");

        // Ids starting with ORD, in any letter case, belong to the orders API and are delegated
        // entirely; anything else is treated as a payment intent id.
        if (intentId.StartsWith("ORD", StringComparison.OrdinalIgnoreCase))
        {
            return await ConsultarEstadoOrdenOrdersApiAsync(credencial, intentId, deviceId, ct);
        }

        try
        {
            // The device id is not part of this URL; it is only echoed into the result.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/point/integration-api/payment-intents/{intentId.Trim()}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var response = await _httpClient.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);

            // A 404 on poll is reported as a successful Cancelado result, not as a failure. The
            // caller therefore stops polling instead of surfacing an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return ResultadoOperacion<DtoRespuestaCobroTerminal>.Exito(new DtoRespuestaCobroTerminal
                {
                    IdOrdenExterna = intentId,
                    DeviceId = deviceId ?? string.Empty,
                    Proveedor = ProveedorTerminalPago.MercadoPago,
                    Estado = EstadoTransaccionTerminal.Cancelado,
                    Mensaje = "El cobro fue cancelado en la terminal."
                });

            // Every other non-success status fails the poll with ERROR_COMUNICACION.
            if (!response.IsSuccessStatusCode)
            {
                var msg = ExtraerMensajeAmigable((int)response.StatusCode, raw, "consulta de cobro");
                return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla(msg, "ERROR_COMUNICACION");
            }

            using var json = JsonDocument.Parse(raw);
            var root = json.RootElement;

            // State starts at 'open' and takes 'status' when present and non-blank, else 'state',
            // lower-cased so later comparisons can use exact literals.
            var state = "open";
            if (root.TryGetProperty("status", out var statusElem) && !string.IsNullOrWhiteSpace(statusElem.GetString()))
                state = statusElem.GetString()!.ToLowerInvariant();
            else if (root.TryGetProperty("state", out var stateElem) && !string.IsNullOrWhiteSpace(stateElem.GetString()))
                state = stateElem.GetString()!.ToLowerInvariant();

            // Detección precisa de estados terminales físicos de Integration API:
            // - "open"/"on_terminal" pueden quedar estancados en la API aun cuando la terminal ya fue cancelada físicamente o se acabó el tiempo.
            // En ambos casos, el campo "state" de la intención si se desprende a "canceled", "abandoned" o "error".
            if (state == "open" || state == "on_terminal")
            {
                if (root.TryGetProperty("state", out var sElem) && !string.IsNullOrWhiteSpace(sElem.GetString()))
                {
                    var stateStr = sElem.GetString()!.ToLowerInvariant();
                    if (stateStr == "canceled" || stateStr == "cancelled" || stateStr == "abandoned" || stateStr == "error" || stateStr == "failed")
                    {
                        state = stateStr;
                    }
                }
            }

            // statusDetail holds the translated Spanish text from TraducirDetalleRechazo, not the
            // raw code; a root-level status_detail replaces the payment's one whenever its
            // translation is non-blank.
            string? statusDetail = null;
            if (root.TryGetProperty("payment", out var payment))
            {
                if (payment.TryGetProperty("status_detail", out var pSd))
                    statusDetail = TraducirDetalleRechazo(pSd.GetString());

                // The payment's own status outranks the intent state: rejected or failed forces
                // 'rejected', cancelled or canceled forces 'canceled', and other values leave the
                // state as it was.
                if (payment.TryGetProperty("status", out var payStatus))
                {
                    var pStatus = payStatus.GetString()?.ToLowerInvariant();
                    if (pStatus == "rejected" || pStatus == "failed")
                        state = "rejected";
                    else if (pStatus == "cancelled" || pStatus == "canceled")
                        state = "canceled";
                }
            }

            if (root.TryGetProperty("status_detail", out var rootSd))
            {
                var translated = TraducirDetalleRechazo(rootSd.GetString());
                if (!string.IsNullOrWhiteSpace(translated)) statusDetail = translated;
            }

            string idTransaccionExterna = root.TryGetProperty("id", out var idEl) ? idEl.GetString() ?? intentId : intentId;
            // device_id from the response wins over the argument; a JSON null falls back to the
            // argument and then to the empty string, so the DTO never gets a null device id here.
            string deviceIdRetorno = root.TryGetProperty("device_id", out var devEl) ? devEl.GetString() ?? deviceId ?? string.Empty : deviceId ?? string.Empty;

            // IdOrdenExterna keeps the id the caller polled with, and the raw response body is
            // kept in PayloadRespuesta.
            var resultadoDto = new DtoRespuestaCobroTerminal
            {
                IdOrdenExterna = intentId,
                DeviceId = deviceIdRetorno,
                ModeloTerminal = DeducirNombreComercialModelo(deviceIdRetorno),
                Proveedor = ProveedorTerminalPago.MercadoPago,
                PayloadRespuesta = raw
            };

            // Extraer identificador de pago nativo y detalles de la tarjeta si existe
            string? idPagoNativo = null;
            // This second read of 'payment' also requires an object; ToString on its id turns a
            // JSON number into its digits, so numeric and string ids both work.
            if (root.TryGetProperty("payment", out var paymentObj) && paymentObj.ValueKind == JsonValueKind.Object)
            {
                if (paymentObj.TryGetProperty("id", out var pIdElem))
                    idPagoNativo = pIdElem.ToString();

                if (paymentObj.TryGetProperty("authorization_code", out var authCodElem) && !string.IsNullOrWhiteSpace(authCodElem.GetString()))
                    resultadoDto.CodigoAutorizacion = authCodElem.GetString();
            }

            // Without a payment id, the intent id doubles as the external transaction id.
            resultadoDto.IdTransaccionExterna = !string.IsNullOrWhiteSpace(idPagoNativo) ? idPagoNativo : intentId;

            // Si ya existe un id de pago nativo, se enriquece el resultado consultando /v1/payments/{id}
            if (!string.IsNullOrWhiteSpace(idPagoNativo))
            {
                // Once a payment exists the intent state is no longer used: the DTO starts as
                // Procesando and EnriquecerDetallePagoAsync replaces it with the payment's status.
                // If that lookup fails or reports an unlisted status, the poll returns Procesando
                // and the caller keeps polling.
                resultadoDto.Estado = EstadoTransaccionTerminal.Procesando;
                resultadoDto.Mensaje = "Verificando autorización con el banco emisor...";
                
                await EnriquecerDetallePagoAsync(credencial, idPagoNativo, resultadoDto, ct);
                return ResultadoOperacion<DtoRespuestaCobroTerminal>.Exito(resultadoDto);
            }

            // Only reached while no payment id exists; finished, expired and abandoned count as
            // cancelled here.
            switch (state)
            {
                case "open":
                case "on_terminal":
                case "at_terminal":
                case "created":
                    resultadoDto.Estado = EstadoTransaccionTerminal.EnTerminal;
                    resultadoDto.Mensaje = "Esperando tarjeta en la terminal Point...";
                    break;
                case "processing":
                case "in_process":
                    resultadoDto.Estado = EstadoTransaccionTerminal.Procesando;
                    resultadoDto.Mensaje = "Procesando cobro en la terminal...";
                    break;
                case "canceled":
                case "cancelled":
                case "finished":
                case "expired":
                case "abandoned":
                    resultadoDto.Estado = EstadoTransaccionTerminal.Cancelado;
                    resultadoDto.Mensaje = "El cobro fue cancelado en la terminal.";
                    break;
                case "error":
                case "rejected":
                case "failed":
                case "cc_rejected":
                    resultadoDto.Estado = EstadoTransaccionTerminal.Rechazado;
                    // CodigoRechazoProveedor receives the translated text and MapearMotivoRechazo
                    // reads it again; e.g. 'cc_rejected_insufficient_amount' becomes 'La tarjeta
                    // no tiene fondos suficientes...', whose 'fondos' maps back to
                    // FondosInsuficientes.
                    resultadoDto.CodigoRechazoProveedor = statusDetail;
                    var (motivoFinal, mensajeFinal) = MapearMotivoRechazo(statusDetail);
                    resultadoDto.MotivoRechazo = motivoFinal;
                    resultadoDto.Mensaje = mensajeFinal;
                    break;
                default:
                    // An unrecognised state is surfaced as Error with the raw text in the message.
                    resultadoDto.Estado = EstadoTransaccionTerminal.Error;
                    resultadoDto.Mensaje = $"Estado de la terminal: {state}";
                    break;
            }

            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Exito(resultadoDto);
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation and HttpClient timeouts both end here.
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla("Consulta cancelada.", "TRANSACCION_CANCELADA");
        }
        catch (HttpRequestException ex)
        {
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla(ExtraerMensajeRed(ex), "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MercadoPagoPoint] Error al consultar intent");
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla("Error al verificar el estado de la transacción en la terminal.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Consulta el estado de una orden nativa de Órdenes de Mercado Pago (v1/orders/{id}) y extrae los recibos/pagos asociados.
    /// </summary>
    private async Task<ResultadoOperacion<DtoRespuestaCobroTerminal>> ConsultarEstadoOrdenOrdersApiAsync(string credencial, string orderId, string? deviceId, CancellationToken ct)
    {
        // No argument checks here; ConsultarEstadoOrdenAsync has already rejected a blank token or
        // id.
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/v1/orders/{orderId.Trim()}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var response = await _httpClient.SendAsync(request, ct);
            var raw = await response.Content.ReadAsStringAsync(ct);

            // Same 404 rule as the payment-intents path: the poll ends with a successful Cancelado
            // result.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return ResultadoOperacion<DtoRespuestaCobroTerminal>.Exito(new DtoRespuestaCobroTerminal
                {
                    IdOrdenExterna = orderId,
                    DeviceId = deviceId ?? string.Empty,
                    Proveedor = ProveedorTerminalPago.MercadoPago,
                    Estado = EstadoTransaccionTerminal.Cancelado,
                    Mensaje = "El cobro fue cancelado en la terminal."
                });

            if (!response.IsSuccessStatusCode)
            {
                var msg = ExtraerMensajeAmigable((int)response.StatusCode, raw, "consulta de orden");
                return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla(msg, "ERROR_COMUNICACION");
            }

            using var json = JsonDocument.Parse(raw);
            var root = json.RootElement;

            // A missing or null status counts as "created" and ends in the Procesando
            // branch below.
            var status = root.TryGetProperty("status", out var sElem) ? sElem.GetString()?.ToLowerInvariant() ?? "created" : "created";
            // Here statusDetail keeps the raw provider code, lower-cased, so it can be compared
            // with literals such as cancel_by_terminal below.
            string? statusDetail = root.TryGetProperty("status_detail", out var sdElem) ? sdElem.GetString()?.ToLowerInvariant() : null;

            string deviceIdRetorno = deviceId ?? string.Empty;
            // The terminal id echoed in config.point.terminal_id wins over the argument; a JSON
            // null keeps the argument's value.
            if (root.TryGetProperty("config", out var configEl) && configEl.TryGetProperty("point", out var pointEl) && pointEl.TryGetProperty("terminal_id", out var termIdEl))
            {
                deviceIdRetorno = termIdEl.GetString() ?? deviceIdRetorno;
            }

            var resultadoDto = new DtoRespuestaCobroTerminal
            {
                IdOrdenExterna = orderId,
                DeviceId = deviceIdRetorno,
                ModeloTerminal = DeducirNombreComercialModelo(deviceIdRetorno),
                Proveedor = ProveedorTerminalPago.MercadoPago,
                PayloadRespuesta = raw
            };

            // Extraer detalles del pago asociado (payments)
            JsonElement? pagoAsociado = null;
            // The payment is looked for in three places in order: transactions.payments, a root
            // payments array, then a single root payment object. For arrays the last element is
            // used, so with two attempts the second one is reported.
            if (root.TryGetProperty("transactions", out var transacciones) && transacciones.TryGetProperty("payments", out var pagos) && 
                pagos.ValueKind == JsonValueKind.Array && pagos.GetArrayLength() > 0)
            {
                pagoAsociado = pagos[pagos.GetArrayLength() - 1];
            }
            else if (root.TryGetProperty("payments", out var pagosDirectos) && pagosDirectos.ValueKind == JsonValueKind.Array && pagosDirectos.GetArrayLength() > 0)
            {
                pagoAsociado = pagosDirectos[pagosDirectos.GetArrayLength() - 1];
            }
            else if (root.TryGetProperty("payment", out var pagoDirecto) && pagoDirecto.ValueKind == JsonValueKind.Object)
            {
                pagoAsociado = pagoDirecto;
            }

            if (pagoAsociado != null)
            {
                var pay = pagoAsociado.Value;
                // A string id is used as is; any other kind is rendered through ToString.
                if (pay.TryGetProperty("id", out var payIdElem))
                    resultadoDto.IdTransaccionExterna = payIdElem.ValueKind == JsonValueKind.String ? (payIdElem.GetString() ?? string.Empty) : payIdElem.ToString();
                
                // reference_id is stored as the authorization code; an approved order without it
                // later gets the transaction id instead.
                if (pay.TryGetProperty("reference_id", out var refIdElem) && !string.IsNullOrWhiteSpace(refIdElem.GetString()))
                    resultadoDto.CodigoAutorizacion = refIdElem.GetString();

                if (pay.TryGetProperty("payment_method", out var pmEl) && pmEl.ValueKind == JsonValueKind.Object)
                {
                    if (pmEl.TryGetProperty("type", out var ptElem))
                    {
                        var pt = ptElem.GetString()?.ToLowerInvariant();
                        // Any type other than credit_card or credit, including a null one, is
                        // reported as debit.
                        resultadoDto.TipoTarjeta = pt == "credit_card" || pt == "credit" ? "credit" : "debit";
                    }
                    if (pmEl.TryGetProperty("id", out var pmIdElem))
                        resultadoDto.MarcaTarjeta = pmIdElem.GetString();
                    if (pmEl.TryGetProperty("installments", out var cuotasElem) && cuotasElem.TryGetInt32(out var cuotas))
                        resultadoDto.Cuotas = cuotas;
                }

                if (pay.TryGetProperty("card", out var cardEl) && cardEl.ValueKind == JsonValueKind.Object)
                {
                    if (cardEl.TryGetProperty("first_digits", out var fdElem))
                        resultadoDto.BinTarjeta = fdElem.GetString();
                    if (cardEl.TryGetProperty("last_digits", out var ldElem))
                        resultadoDto.UltimosDigitos = ldElem.GetString();
                }

                // paid_amount is preferred over amount, and each is used only when sent as a JSON
                // string; '150.00' parses with the invariant culture to 150.00m and becomes 15000
                // centavos.
                if (pay.TryGetProperty("paid_amount", out var paidAmtEl) && paidAmtEl.ValueKind == JsonValueKind.String && decimal.TryParse(paidAmtEl.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var paidAmt))
                    resultadoDto.MontoCentavos = (long)Math.Round(paidAmt * 100m);
                else if (pay.TryGetProperty("amount", out var amtElem) && amtElem.ValueKind == JsonValueKind.String && decimal.TryParse(amtElem.GetString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var amt))
                    resultadoDto.MontoCentavos = (long)Math.Round(amt * 100m);

                // The payment's status overrides the order's: approved or processed becomes
                // processed, rejected or failed becomes failed, cancelled or canceled becomes
                // canceled; other values keep the order status.
                if (pay.TryGetProperty("status", out var payStatusEl))
                {
                    var pStatus = payStatusEl.GetString()?.ToLowerInvariant();
                    if (pStatus == "approved" || pStatus == "processed") status = "processed";
                    else if (pStatus == "rejected" || pStatus == "failed") status = "failed";
                    else if (pStatus == "canceled" || pStatus == "cancelled") status = "canceled";
                }

                // The payment's status_detail, or failing that its status_reason, replaces the
                // order-level detail when non-blank.
                if (pay.TryGetProperty("status_detail", out var paySdEl) && !string.IsNullOrWhiteSpace(paySdEl.GetString()))
                    statusDetail = paySdEl.GetString()?.ToLowerInvariant();
                else if (pay.TryGetProperty("status_reason", out var payReasonEl) && !string.IsNullOrWhiteSpace(payReasonEl.GetString()))
                    statusDetail = payReasonEl.GetString()?.ToLowerInvariant();
            }

            // Approved results without reference_id fall back to the transaction id, so the
            // authorization code is filled whenever a payment id was read.
            if (status == "processed" || status == "approved")
            {
                resultadoDto.Estado = EstadoTransaccionTerminal.Aprobado;
                resultadoDto.Exitoso = true;
                resultadoDto.Mensaje = "Cobro aprobado con éxito.";
                if (string.IsNullOrWhiteSpace(resultadoDto.CodigoAutorizacion))
                    resultadoDto.CodigoAutorizacion = resultadoDto.IdTransaccionExterna;
            }
            else if (status == "failed" || status == "rejected")
            {
                resultadoDto.Estado = EstadoTransaccionTerminal.Rechazado;
                resultadoDto.Exitoso = false;
                resultadoDto.CodigoRechazoProveedor = statusDetail;
                var (motivoFinal, mensajeFinal) = MapearMotivoRechazo(statusDetail);
                resultadoDto.MotivoRechazo = motivoFinal;
                resultadoDto.Mensaje = mensajeFinal;
            }
            else if (status == "canceled" || status == "cancelled" || status == "expired" || statusDetail == "cancellation_requested" || statusDetail == "cancel_by_terminal" || statusDetail == "canceled_by_api")
            {
                // Besides cancelled and expired statuses, the detail codes cancellation_requested,
                // cancel_by_terminal and canceled_by_api also count as cancelled whenever the
                // status was neither approved nor failed.
                resultadoDto.Estado = EstadoTransaccionTerminal.Cancelado;
                resultadoDto.Exitoso = false;
                resultadoDto.Mensaje = "El cobro fue cancelado en la terminal.";
            }
            else
            {
                // Anything else, including a missing status defaulted to created, reports
                // Procesando so the poll continues.
                resultadoDto.Estado = EstadoTransaccionTerminal.Procesando;
                resultadoDto.Mensaje = "Acerque, deslice o inserte la tarjeta en la terminal...";
            }

            // Si faltan datos finales del pago, se consultan directamente en /v1/payments/ con el id de transacción externo
            if (!string.IsNullOrWhiteSpace(resultadoDto.IdTransaccionExterna))
            {
                // Enrichment runs only when the order lacks data: for Aprobado the authorization
                // code is always filled by now, so only a missing card brand triggers it; for
                // Rechazado a generic bank reason or missing detail does; for other states only a
                // missing detail does.
                var requiereEnriquecer = resultadoDto.Estado switch
                {
                    EstadoTransaccionTerminal.Aprobado => string.IsNullOrWhiteSpace(resultadoDto.CodigoAutorizacion) || string.IsNullOrWhiteSpace(resultadoDto.MarcaTarjeta),
                    EstadoTransaccionTerminal.Rechazado => resultadoDto.MotivoRechazo == MotivoRechazoTerminal.RechazoGeneralBanco || string.IsNullOrWhiteSpace(statusDetail),
                    _ => string.IsNullOrWhiteSpace(statusDetail)
                };

                if (requiereEnriquecer)
                    await EnriquecerDetallePagoAsync(credencial, resultadoDto.IdTransaccionExterna, resultadoDto, ct);
            }

            // Net is derived only when no positive net was set: gross minus commission, floored at
            // zero, e.g. 15000 - 450 = 14550.
            if (resultadoDto.MontoNetoCentavos <= 0 && resultadoDto.MontoCentavos > 0)
            {
                resultadoDto.MontoNetoCentavos = Math.Max(0, resultadoDto.MontoCentavos - resultadoDto.ComisionCentavos);
            }

            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Exito(resultadoDto);
        }
        catch (OperationCanceledException)
        {
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla("Consulta cancelada.", "TRANSACCION_CANCELADA");
        }
        catch (HttpRequestException ex)
        {
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla(ExtraerMensajeRed(ex), "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[MercadoPagoPoint] Error al consultar orden {OrderId}", orderId);
            return ResultadoOperacion<DtoRespuestaCobroTerminal>.Falla("Error al verificar el estado de la transacción en la terminal.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Consulta el generador oficial universal de pagos de MercadoPago v1/payments/{id} para enriquecer el DTO con breakdown completo.
    /// </summary>
    private async Task EnriquecerDetallePagoAsync(string credencial, string paymentId, DtoRespuestaCobroTerminal dto, CancellationToken ct)
    {
        try
        {
            // paymentId is either the orders transaction id or the intent's payment id; the DTO
            // passed in is changed in place and nothing is returned.
            using var request = new HttpRequestMessage(HttpMethod.Get, $"{BaseUrl}/v1/payments/{paymentId.Trim()}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var response = await _httpClient.SendAsync(request, ct);
            // A non-success answer leaves the DTO exactly as the caller prepared it.
            if (!response.IsSuccessStatusCode) return;

            var raw = await response.Content.ReadAsStringAsync(ct);
            using var json = JsonDocument.Parse(raw);
            var root = json.RootElement;

            // Status fields change only when 'status' exists; the detail is taken from
            // status_detail, then status_reason, then message, keeping its original case.
            if (root.TryGetProperty("status", out var statusElem))
            {
                var pStatus = statusElem.GetString()?.ToLowerInvariant();
                string? statusDetail = null;

                // Extraer el código de detalle real del pago (status_detail)
                if (root.TryGetProperty("status_detail", out var sdElem) && !string.IsNullOrWhiteSpace(sdElem.GetString()))
                {
                    statusDetail = sdElem.GetString();
                }
                else if (root.TryGetProperty("status_reason", out var reasonElem) && !string.IsNullOrWhiteSpace(reasonElem.GetString()))
                {
                    statusDetail = reasonElem.GetString();
                }
                else if (root.TryGetProperty("message", out var msgElem) && !string.IsNullOrWhiteSpace(msgElem.GetString()))
                {
                    statusDetail = msgElem.GetString();
                }

                // Any status outside these cases leaves Estado and Mensaje as the caller set them.
                switch (pStatus)
                {
                    case "approved":
                        dto.Estado = EstadoTransaccionTerminal.Aprobado;
                        dto.Exitoso = true;
                        dto.Mensaje = "Cobro aprobado con éxito.";
                        break;
                    case "rejected":
                        dto.Estado = EstadoTransaccionTerminal.Rechazado;
                        dto.Exitoso = false;
                        // Unlike the polling methods, the raw detail is stored here;
                        // MapearMotivoRechazo lower-cases it itself.
                        dto.CodigoRechazoProveedor = statusDetail;
                        var (motivoRechazo, mensajeRechazo) = MapearMotivoRechazo(statusDetail);
                        dto.MotivoRechazo = motivoRechazo;
                        dto.Mensaje = mensajeRechazo;
                        break;
                    case "cancelled":
                    case "canceled":
                        dto.Estado = EstadoTransaccionTerminal.Cancelado;
                        dto.Exitoso = false;
                        dto.Mensaje = "El cobro fue cancelado en la terminal.";
                        break;
                    case "in_process":
                    case "pending":
                        dto.Estado = EstadoTransaccionTerminal.Procesando;
                        dto.Exitoso = false;
                        dto.Mensaje = "Procesando pago con el banco emisor...";
                        break;
                }
            }

            if (root.TryGetProperty("authorization_code", out var authCodElem) && !string.IsNullOrWhiteSpace(authCodElem.GetString()))
                dto.CodigoAutorizacion = authCodElem.GetString();

            // The brand comes from payment_method_id, else from payment_method.id, upper-cased,
            // and overwrites a brand read from the order.
            if (root.TryGetProperty("payment_method_id", out var pmIdElem))
                dto.MarcaTarjeta = pmIdElem.GetString()?.ToUpperInvariant();
            else if (root.TryGetProperty("payment_method", out var pmObj) && pmObj.TryGetProperty("id", out var pmInnerId))
                dto.MarcaTarjeta = pmInnerId.GetString()?.ToUpperInvariant();

            // Card types become credito, debito or vales; unknown types pass through lower-cased.
            // This replaces the credit/debit labels the orders path may have set.
            if (root.TryGetProperty("payment_type_id", out var ptIdElem))
            {
                var pt = ptIdElem.GetString()?.ToLowerInvariant();
                dto.TipoTarjeta = pt switch { "credit_card" => "credito", "debit_card" => "debito", "prepaid_card" => "vales", _ => pt };
            }
            else if (root.TryGetProperty("payment_method", out var pmObj2) && pmObj2.TryGetProperty("type", out var ptElem))
            {
                var pt = ptElem.GetString()?.ToLowerInvariant();
                dto.TipoTarjeta = pt switch { "credit_card" => "credito", "debit_card" => "debito", "prepaid_card" => "vales", _ => pt };
            }

            if (root.TryGetProperty("card", out var cardObj) && cardObj.ValueKind == JsonValueKind.Object)
            {
                // This response names the card fields last_four_digits and first_six_digits,
                // unlike the orders API.
                if (cardObj.TryGetProperty("last_four_digits", out var ld4)) dto.UltimosDigitos = ld4.GetString();
                if (cardObj.TryGetProperty("first_six_digits", out var fd6)) dto.BinTarjeta = fd6.GetString();
                if (cardObj.TryGetProperty("cardholder", out var holderObj) && holderObj.ValueKind == JsonValueKind.Object && holderObj.TryGetProperty("name", out var hName))
                    dto.TitularTarjeta = hName.GetString();
            }

            if (root.TryGetProperty("installments", out var instElem) && instElem.TryGetInt32(out var inst)) dto.Cuotas = inst;

            // Amounts here are JSON numbers in currency units, e.g. 123.45 becomes 12345 centavos,
            // and they replace amounts read from the order.
            if (root.TryGetProperty("transaction_amount", out var txAmtElem) && txAmtElem.TryGetDecimal(out var txAmt))
                dto.MontoCentavos = (long)Math.Round(txAmt * 100m);

            if (root.TryGetProperty("net_received_amount", out var netAmtElem) && netAmtElem.TryGetDecimal(out var netAmt))
                dto.MontoNetoCentavos = (long)Math.Round(netAmt * 100m);

            // Every fee entry's amount is summed before converting, e.g. 3.49 + 0.56 = 4.05,
            // stored as 405 centavos; an empty array sets the commission to zero.
            if (root.TryGetProperty("fee_details", out var feesArr) && feesArr.ValueKind == JsonValueKind.Array)
            {
                decimal totalFees = 0m;
                foreach (var fee in feesArr.EnumerateArray())
                {
                    if (fee.TryGetProperty("amount", out var feeAmtElem) && feeAmtElem.TryGetDecimal(out var fa))
                        totalFees += fa;
                }
                dto.ComisionCentavos = (long)Math.Round(totalFees * 100m);
            }

            if (root.TryGetProperty("transaction_details", out var txDetObj) && txDetObj.ValueKind == JsonValueKind.Object && txDetObj.TryGetProperty("external_resource_url", out var extUrl))
                dto.UrlReciboDigital = extUrl.GetString();

            // Only a string date that TryGetDateTime accepts is used, then converted with
            // ToUniversalTime.
            if (root.TryGetProperty("date_approved", out var dateAppElem) && dateAppElem.ValueKind == JsonValueKind.String && dateAppElem.TryGetDateTime(out var appDate))
                dto.FechaAprobacionUtc = appDate.ToUniversalTime();

            // No sobrescribimos el IdTransaccionExterna con el paymentId enriquecido,
            // ya que debe mantener el transaction.id original de la Orden del cobro
            // para que los reportes de Mercado Pago coincidan perfectamente.

            if (dto.MontoNetoCentavos <= 0 && dto.MontoCentavos > 0)
                dto.MontoNetoCentavos = Math.Max(0, dto.MontoCentavos - dto.ComisionCentavos);

            // The model is filled only if the caller left it blank; the payment-intents path sets
            // it before calling, so its value is kept.
            if (string.IsNullOrWhiteSpace(dto.ModeloTerminal))
                dto.ModeloTerminal = DeducirNombreComercialModelo(dto.DeviceId);
        }
        catch (Exception ex)
        {
            // Every exception, cancellation through ct included, is logged and swallowed, so the
            // caller goes on with whatever the DTO holds at that point.
            Log.Warning(ex, "[MercadoPagoPoint] No se pudo obtener el detalle enriquecido del pago {PaymentId}", paymentId);
        }
    }

    /// <summary>
    /// Cancela formalmente una intención de cobro pendiente en la terminal física Point usando la Integration API o Órdenes v1.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> CancelarOrdenCobroAsync(string credencial, string intentId, string? deviceId = null, bool modoPruebas = false)
    {
        // The id decides the endpoint, so both values are required.
        if (string.IsNullOrWhiteSpace(credencial) || string.IsNullOrWhiteSpace(intentId))
            return ResultadoOperacion<bool>.Falla("Parámetros insuficientes para cancelar.", "DATOS_INVALIDOS");

        try
        {
            // Bifurcar la cancelación según el tipo de ID: Si empieza con "ORD" es un ID de Orden v1/orders
            if (intentId.StartsWith("ORD", StringComparison.OrdinalIgnoreCase))
            {
                // Orders are cancelled with a POST to their cancel action;
                // x-allow-cancelable-status names at_terminal, and a fresh idempotency key is sent
                // as with creation.
                using var reqCancel = new HttpRequestMessage(HttpMethod.Post, $"{BaseUrl}/v1/orders/{intentId.Trim()}/cancel");
                reqCancel.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());
                reqCancel.Headers.Add("X-Idempotency-Key", Guid.NewGuid().ToString());
                reqCancel.Headers.Add("x-allow-cancelable-status", "at_terminal");

                // This method takes no CancellationToken, so its sends are bounded only by the
                // HttpClient's own timeout.
                using var respCancel = await _httpClient.SendAsync(reqCancel);
                if (respCancel.IsSuccessStatusCode)
                {
                    return ResultadoOperacion<bool>.Exito(true, "Cobro cancelado en la terminal.");
                }

                var errRaw = await respCancel.Content.ReadAsStringAsync();
                var msg = ExtraerMensajeAmigable((int)respCancel.StatusCode, errRaw, "cancelación de cobro");
                return ResultadoOperacion<bool>.Falla(msg, "ERROR_COMUNICACION");
            }

            string url;
            // Payment intents are deleted under the device path when a device id is known,
            // otherwise by intent id alone.
            if (!string.IsNullOrWhiteSpace(deviceId))
            {
                url = $"{BaseUrl}/point/integration-api/devices/{deviceId.Trim()}/payment-intents/{intentId.Trim()}";
            }
            else
            {
                url = $"{BaseUrl}/point/integration-api/payment-intents/{intentId.Trim()}";
            }

            using var request = new HttpRequestMessage(HttpMethod.Delete, url);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var response = await _httpClient.SendAsync(request);
            if (response.IsSuccessStatusCode)
            {
                return ResultadoOperacion<bool>.Exito(true, "Cobro cancelado en la terminal.");
            }

            var raw = await response.Content.ReadAsStringAsync();
            // 409 means the order is active on the terminal screen and must be cancelled there,
            // reported as TERMINAL_OCUPADA.
            if (response.StatusCode == HttpStatusCode.Conflict)
            {
                return ResultadoOperacion<bool>.Falla("La orden está activa en la pantalla de la terminal Point. Presiona el botón Cancelar (rojo) en la terminal para liberarla.", "TERMINAL_OCUPADA");
            }

            var mensaje = ExtraerMensajeAmigable((int)response.StatusCode, raw, "cancelación de cobro");
            return ResultadoOperacion<bool>.Falla(mensaje, "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            // This single catch also receives network errors, so here they come back as
            // ERROR_INTERNO rather than ERROR_COMUNICACION.
            Log.Error(ex, "[MercadoPagoPoint] Error al cancelar cobro");
            return ResultadoOperacion<bool>.Falla("No se pudo completar la cancelación de la orden en la terminal.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Configura formalmente el modo de operación de la terminal física (PDV o STANDALONE) utilizando /terminals/v1/setup 
    /// y además el patch legacy /point/integration-api/devices/{deviceId}.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> CambiarModoOperacionAsync(string credencial, string deviceId, string modoOperacion, bool modoPruebas = false, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(credencial))
            return ResultadoOperacion<bool>.Falla("El Access Token es requerido.", "DATOS_INVALIDOS");

        if (string.IsNullOrWhiteSpace(deviceId))
            return ResultadoOperacion<bool>.Falla("El ID del dispositivo es requerido.", "DATOS_INVALIDOS");

        try
        {
            // Anything other than STANDALONE, in any case and including null, is normalised to
            // PDV, so both request bodies only ever carry one of two fixed values.
            var modoNormalizado = string.Equals(modoOperacion, "STANDALONE", StringComparison.OrdinalIgnoreCase) ? "STANDALONE" : "PDV";

            // 1. INTENTAR PRIMERO CON LA API MODERNA DE TERMINALES V1 (/terminals/v1/setup)
            bool exitoTerminalsV1 = false;
            // The v1 setup call is best effort: a failure status or an exception only leaves
            // exitoTerminalsV1 false.
            try
            {
                // The v1 endpoint takes a list of terminals, here holding just this one.
                var v1Body = new
                {
                    terminals = new[]
                    {
                        new { id = deviceId.Trim(), operating_mode = modoNormalizado }
                    }
                };

                using var setupReq = new HttpRequestMessage(HttpMethod.Patch, $"{BaseUrl}/terminals/v1/setup");
                setupReq.Content = new StringContent(JsonSerializer.Serialize(v1Body), Encoding.UTF8, "application/json");
                setupReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

                using var v1Resp = await _httpClient.SendAsync(setupReq, ct);
                if (v1Resp.IsSuccessStatusCode)
                {
                    exitoTerminalsV1 = true;
                    Log.Information("[MercadoPagoPoint] operating_mode actualizado via /terminals/v1/setup a {Modo} en {DeviceId}", modoNormalizado, deviceId);
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "[MercadoPagoPoint] Fallo silencioso en /terminals/v1/setup, se intentará endpoint legacy");
            }

            // 2. ENDPOINT CLÁSICO LEGACY (PATCH /point/integration-api/devices/{deviceId})
            var bodyLegacy = $"{{\"operating_mode\":\"{modoNormalizado}\"}}";

            // The legacy PATCH is sent even when v1 succeeded, so both configurations receive the
            // same mode; its hand-built body only ever inserts one of the two normalised literals.
            using var patchReq = new HttpRequestMessage(HttpMethod.Patch, $"{BaseUrl}/point/integration-api/devices/{deviceId.Trim()}");
            patchReq.Content = new StringContent(bodyLegacy, Encoding.UTF8, "application/json");
            patchReq.Headers.Authorization = new AuthenticationHeaderValue("Bearer", credencial.Trim());

            using var patchResp = await _httpClient.SendAsync(patchReq, ct);
            // A legacy failure status is ignored when v1 succeeded, so the call fails only when
            // both endpoints refuse; an exception thrown by this request still fails the call even
            // after v1 succeeded.
            if (!patchResp.IsSuccessStatusCode)
            {
                if (!exitoTerminalsV1)
                {
                    var errorRaw = await patchResp.Content.ReadAsStringAsync(ct);
                    Log.Warning("[MercadoPagoPoint] Respuesta ({StatusCode}) al cambiar operating_mode a {Modo} en {DeviceId}: {Error}", (int)patchResp.StatusCode, modoNormalizado, deviceId, errorRaw);
                    var msg = ExtraerMensajeAmigable((int)patchResp.StatusCode, errorRaw, "cambio de modo de terminal");
                    return ResultadoOperacion<bool>.Falla(msg, "ERROR_COMUNICACION");
                }
            }

            // Reached when at least one endpoint accepted the change.
            Log.Information("[MercadoPagoPoint] operating_mode cambiado exitosamente a {Modo} en la terminal {DeviceId}", modoNormalizado, deviceId);
            return ResultadoOperacion<bool>.Exito(true, $"Terminal configurada en modo {modoNormalizado}.");
        }
        catch (HttpRequestException ex)
        {
            Log.Warning(ex, "[MercadoPagoPoint] Error de red al cambiar operating_mode en {DeviceId}", deviceId);
            // Network errors reaching here come from the legacy PATCH, since the v1 attempt
            // catches its own.
            var msg = ExtraerMensajeRed(ex);
            return ResultadoOperacion<bool>.Falla(msg, "ERROR_COMUNICACION");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "[MercadoPagoPoint] Error inesperado al cambiar operating_mode en {DeviceId}", deviceId);
            return ResultadoOperacion<bool>.Falla("No se pudo cambiar el modo de la terminal física.", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Helper interno para garantizar que la terminal esté en modo PDV antes de iniciar un cobro estrictamente.
    /// </summary>
    private async Task AsegurarModoPdvAsync(string credencial, string deviceId, CancellationToken ct = default)
    {
        // The result of the switch is discarded, so callers of this helper never learn whether the
        // terminal changed mode.
        await CambiarModoOperacionAsync(credencial, deviceId, "PDV", false, ct);
    }

    /// <summary>
    /// Traduce el código técnico de rechazo de Mercado Pago al Enum estructurado de GalneRen y su mensaje descriptivo.
    /// </summary>
    private static (MotivoRechazoTerminal motivo, string mensaje) MapearMotivoRechazo(string? statusDetail)
    {
        // Blank or null detail has nothing to match, so it maps to the generic bank rejection.
        if (string.IsNullOrWhiteSpace(statusDetail))
            return (MotivoRechazoTerminal.RechazoGeneralBanco, "La tarjeta fue rechazada por el banco emisor.");

        // Matching uses substrings and runs in order, so the first rule wins. For example,
        // "cc_rejected_card_disabled" maps to TarjetaBloqueadaOInactiva, while a text containing both
        // "expired" and "datos" maps to TarjetaVencida. Spanish fragments are included so
        // already-translated messages map to the same reason.
        var sd = statusDetail.Trim().ToLowerInvariant();

        // 'cc_rejected_insufficient_amount' stops at this first rule.
        if (sd.Contains("insufficient") || sd.Contains("fondos") || sd.Contains("saldo"))
            return (MotivoRechazoTerminal.FondosInsuficientes, "La tarjeta no tiene fondos suficientes para este cobro.");
            
        // 'cc_rejected_bad_filled_security_code' stops here, before the bad_filled_other rule at
        // the end can see it.
        if (sd.Contains("security_code") || sd.Contains("cvv"))
            return (MotivoRechazoTerminal.CodigoSeguridadInvalido, "El codigo de seguridad es incorrecto.");
            
        if (sd.Contains("bad_filled_date") || sd.Contains("expired") || sd.Contains("vencid"))
            return (MotivoRechazoTerminal.TarjetaVencida, "La fecha de vencimiento es incorrecta.");
            
        // A bare 'disabled' also matches, so any detail containing it lands here unless an earlier
        // rule caught it.
        if (sd.Contains("card_disabled") || sd.Contains("bloquead") || sd.Contains("inactiv") || sd.Contains("disabled"))
            return (MotivoRechazoTerminal.TarjetaBloqueadaOInactiva, "La tarjeta no esta habilitada o se encuentra bloqueada.");
            
        // 'cc_rejected_call_for_authorize' reaches this rule after passing the four above.
        if (sd.Contains("call_for_authorize") || sd.Contains("autoriz"))
            return (MotivoRechazoTerminal.RequiereAutorizacion, "El banco emisor requiere autorizacion previa del cliente.");
            
        if (sd.Contains("max_attempts") || sd.Contains("intentos"))
            return (MotivoRechazoTerminal.LimiteIntentosSuperado, "Se supero el limite de intentos permitidos con esta tarjeta.");
            
        if (sd.Contains("duplicated") || sd.Contains("duplicad"))
            return (MotivoRechazoTerminal.CobroDuplicado, "Cobro duplicado. Ya se registro un pago por el mismo monto.");
            
        if (sd.Contains("invalid_installments") || sd.Contains("cuotas"))
            return (MotivoRechazoTerminal.CuotasNoPermitidas, "La tarjeta no procesa pagos en las cuotas solicitadas.");
            
        if (sd.Contains("high_risk") || sd.Contains("riesgo") || sd.Contains("fraud"))
            return (MotivoRechazoTerminal.RiesgoOPoliticaEmisor, "Rechazado por politicas de seguridad bancaria.");
            
        if (sd.Contains("card_error") || sd.Contains("chip") || sd.Contains("lectura"))
            return (MotivoRechazoTerminal.ErrorLecturaTarjeta, "Error de lectura de la tarjeta.");
            
        if (sd.Contains("bad_filled_other") || sd.Contains("datos"))
            return (MotivoRechazoTerminal.DatosTarjetaInvalidos, "Los datos de la tarjeta son incorrectos.");

        // Unmatched codes fall back to the generic bank rejection, the same as blank input.
        return (MotivoRechazoTerminal.RechazoGeneralBanco, "La tarjeta fue rechazada por el banco emisor.");
    }

    /// <summary>
    /// Traduce de forma cruda el código técnico del proveedor a mensaje simple de log.
    /// </summary>
    private static string? TraducirDetalleRechazo(string? statusDetail)
    {
        // Returns null for blank input, which lets callers keep a detail found earlier; otherwise
        // the result is never blank, because every branch of MapearMotivoRechazo has a message.
        if (string.IsNullOrWhiteSpace(statusDetail)) return null;
        var tupla = MapearMotivoRechazo(statusDetail);
        return tupla.mensaje;
    }

    /// <summary>
    /// Extrae el cuerpo legible de la respuesta de error de la API de Mercado Pago suprimiendo trazas crudas,
    /// JSON malformados o páginas web en HTML de bloqueos infraestructurales.
    /// </summary>
    private static string ExtraerMensajeAmigable(int statusCode, string contenidoRaw, string accionContexto)
    {
        // The raw body is logged at Warning on every call, before any mapping, so the provider's
        // text stays in the log even when the user sees a generic message.
        Log.Warning("[MercadoPagoPoint] Respuesta no exitosa ({StatusCode}) durante {Accion}: {Raw}", statusCode, accionContexto, contenidoRaw);
        
        // Status codes are checked in a fixed order before the body is read; the 404 text always
        // speaks of the terminal, whatever the action.
        if (statusCode == 401)
            return "Tu Access Token de Mercado Pago es inválido o ha expirado. Por favor verifícalo en Configuración > Terminal Bancaria.";
            
        if (statusCode == 403)
            return "Tu cuenta de Mercado Pago no cuenta con permisos suficientes para operar terminales Point.";
            
        if (statusCode == 404)
            return "La terminal Point configurada no fue encontrada o fue desvinculada de tu cuenta de Mercado Pago.";

        // A 400 mentioning an open payment intent is the only status case that depends on the
        // body.
        if (statusCode == 400 && contenidoRaw.Contains("has an open payment intent", StringComparison.OrdinalIgnoreCase))
            return "La terminal Point se encuentra ocupada con otra orden de cobro activa.";
            
        // Any 5xx gets one fixed message regardless of the body.
        if (statusCode >= 500)
            return "Los servidores de Mercado Pago no están disponibles temporalmente. Por favor intenta de nuevo o realiza el cobro manual.";

        // Intentar parsear JSON de error conocido pero ocultando stack traces de Java/JSON exceptions ilegibles
        try
        {
            // Other statuses try the JSON 'message' field; HTML pages, non-JSON bodies and a
            // non-string message throw here and are dropped by the empty catch.
            using var doc = JsonDocument.Parse(contenidoRaw);
            if (doc.RootElement.TryGetProperty("message", out var msgProp) && !string.IsNullOrWhiteSpace(msgProp.GetString()))
            {
                var v = msgProp.GetString()!;
                // Messages starting with '{' or mentioning 'stack' are discarded, so nested JSON
                // or traces never reach the user.
                if (!v.StartsWith("{") && !v.Contains("stack", StringComparison.OrdinalIgnoreCase))
                    return $"Mercado Pago: {v}";
            }
        }
        catch { }

        // The fallback names the action text passed by the caller, e.g. 'consulta de terminales'.
        return $"No se pudo completar la operación en la terminal ({accionContexto}). Verifica tu conexión o intenta nuevamente.";
    }

    /// <summary>
    /// Extrae de la respuesta del endpoint de cuenta detalles del titular y el país para confirmarlos al usuario.
    /// </summary>
    private static string ExtraerDetalleCuenta(string contenidoRaw)
    {
        try
        {
            using var doc = JsonDocument.Parse(contenidoRaw);
            var root = doc.RootElement;
            // Each field is optional; id goes through ToString so a numeric id prints as its
            // digits.
            var nickname = root.TryGetProperty("nickname", out var nickEl) ? nickEl.GetString() : null;
            var email = root.TryGetProperty("email", out var emailEl) ? emailEl.GetString() : null;
            var id = root.TryGetProperty("id", out var idEl) ? idEl.ToString() : null;
            var siteId = root.TryGetProperty("site_id", out var siteEl) ? siteEl.GetString() : null;

            // Known site codes map to country names; an unknown code is shown as received, and a
            // missing one as 'No especificado'.
            var paisFriendly = siteId switch
            {
                "MLM" => "México",
                "MLA" => "Argentina",
                "MLB" => "Brasil",
                "MLC" => "Chile",
                "MCO" => "Colombia",
                "MLU" => "Uruguay",
                "MPE" => "Perú",
                _ => siteId ?? "No especificado"
            };

            // The nickname is preferred; the email is used only when the nickname is blank.
            var refTitular = !string.IsNullOrWhiteSpace(nickname) ? nickname : email;
            var detalles = new List<string>();
            if (!string.IsNullOrWhiteSpace(refTitular)) detalles.Add($"• Titular / Comercio: {refTitular}");
            if (!string.IsNullOrWhiteSpace(id)) detalles.Add($"• ID de Usuario: {id}");
            if (!string.IsNullOrWhiteSpace(paisFriendly)) detalles.Add($"• País: {paisFriendly}");

            // Lines are joined with newlines and become the success message of
            // ProbarConexionAsync.
            return detalles.Count > 0 ? string.Join("\n", detalles) : "Cuenta verificada con éxito.";
        }
        catch
        {
            // An unparseable body still counts as a verified account, since the request already
            // returned 2xx.
            return "Cuenta verificada con éxito.";
        }
    }

    /// <summary>
    /// Traducción semántica de HttpRequestException no controlada.
    /// </summary>
    private static string ExtraerMensajeRed(HttpRequestException ex)
    {
        // The exception is logged here at Error, and the user gets one fixed text naming both this
        // computer and the terminal, with no exception details.
        Log.Error(ex, "[MercadoPagoPoint] Error de red al comunicarse con Mercado Pago");
        return "No se pudo conectar con los servidores de Mercado Pago. Verifica la conexión a internet de esta computadora y de la terminal Point.";
    }
}
