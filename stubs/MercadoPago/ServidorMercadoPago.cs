// Stand-in for the Mercado Pago API (api.mercadopago.com) as GalneRen's AdaptadorMercadoPagoPoint
// calls it: account check, terminal list and operating mode, Point orders (create, poll, cancel)
// and payment details. It keeps the terminals, orders and payments it is given. What the customer
// does at the terminal is set by whoever drives it: ResultadoCobro (approved, rejected with
// DetalleRechazo, or cancelled) and the card presented. An order waits "at_terminal" until it is
// first polled; then the terminal applies the outcome set at that moment.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace GalneRen.Stubs.MercadoPago;

public enum ResultadoCobroSimulado
{
    Aprobado,
    Rechazado,
    Cancelado
}

public sealed class ServidorMercadoPago : IAsyncDisposable
{
    private sealed class Terminal
    {
        public string Id = string.Empty;
        public string NumeroSerie = string.Empty;
        public string Tipo = string.Empty;
        public string ModoOperacion = "STANDALONE";
    }

    private sealed class Orden
    {
        public string Id = string.Empty;
        public string ReferenciaExterna = string.Empty;
        public string Descripcion = string.Empty;
        public string TerminalId = string.Empty;
        public string ImprimirEnTerminal = string.Empty;
        public decimal Monto;
        public string Estado = "at_terminal";
        public string? DetalleEstado;
        public Pago? Pago;
    }

    private sealed class Pago
    {
        public long Id;
        public string Estado = string.Empty;        // approved | rejected | cancelled
        public string DetalleEstado = string.Empty;
        public string CodigoAutorizacion = string.Empty;
        public decimal Monto;
        public decimal Comision;
        public string Marca = string.Empty;
        public string TipoPago = string.Empty;
        public string Bin = string.Empty;
        public string UltimosDigitos = string.Empty;
        public string Titular = string.Empty;
        public DateTime? FechaAprobacion;
    }

    private readonly HttpListener _escucha = new();
    private readonly CancellationTokenSource _cierre = new();
    private readonly Task _bucle;
    private readonly object _candado = new();
    private readonly Dictionary<string, Terminal> _terminales = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Orden> _ordenes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, Pago> _pagos = new();
    /// <summary>
    /// Payment ids come from this per-instance counter, so each new stub starts again at 90000001;
    /// real ids are assigned by Mercado Pago.
    /// </summary>
    private long _siguientePago = 90_000_001;

    public ServidorMercadoPago(string tokenAcceso)
    {
        TokenAcceso = tokenAcceso;
        int puerto = PuertoLibre();
        UrlBase = $"http://127.0.0.1:{puerto}";
        _escucha.Prefixes.Add(UrlBase + "/");
        _escucha.Start();
        _bucle = Task.Run(AtenderAsync);
    }

    /// <summary>Base URL to hand the adapter (GALNEREN_MERCADOPAGO_API_URL).</summary>
    public string UrlBase { get; }
    public string TokenAcceso { get; }
    /// <summary>
    /// Unlike the real users/me call, which returns the data of the account that owns the token,
    /// this stub answers with these settable values, and its email is built from Apodo at a fixed
    /// example domain.
    /// </summary>
    public long UsuarioId { get; set; } = 123456789;
    public string Apodo { get; set; } = "COMERCIO_GALNEREN";
    public string SitioId { get; set; } = "MLM";

    /// <summary>What happens at the terminal when a pending order is next polled.</summary>
    public ResultadoCobroSimulado ResultadoCobro { get; set; } = ResultadoCobroSimulado.Aprobado;
    /// <summary>Mercado Pago status_detail of a rejection, e.g. "cc_rejected_insufficient_amount".</summary>
    public string DetalleRechazo { get; set; } = "cc_rejected_other_reason";
    /// <summary>Fee Mercado Pago keeps, as a percentage of the amount.</summary>
    public decimal ComisionPorcentaje { get; set; } = 3.5m;

    // The card the customer presents.
    public string MarcaTarjeta { get; set; } = "visa";
    public string TipoTarjeta { get; set; } = "credit_card";
    public string BinTarjeta { get; set; } = "454545";
    public string UltimosDigitosTarjeta { get; set; } = "4242";
    public string TitularTarjeta { get; set; } = "CLIENTE PRUEBA";

    public void AgregarTerminal(string id, string numeroSerie, string tipo = "PAX_A910")
    {
        lock (_candado)
        {
            _terminales[id] = new Terminal { Id = id, NumeroSerie = numeroSerie, Tipo = tipo };
        }
    }

    public string? ModoOperacion(string terminalId)
    {
        lock (_candado) return _terminales.TryGetValue(terminalId, out var t) ? t.ModoOperacion : null;
    }

    private async Task AtenderAsync()
    {
        while (!_cierre.IsCancellationRequested)
        {
            HttpListenerContext contexto;
            try
            {
                contexto = await _escucha.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() => ResponderAsync(contexto));
        }
    }

    private async Task ResponderAsync(HttpListenerContext contexto)
    {
        var req = contexto.Request;
        int codigo;
        JsonNode? cuerpo;
        try
        {
            string texto;
            using (var lector = new StreamReader(req.InputStream, Encoding.UTF8))
            {
                texto = await lector.ReadToEndAsync();
            }

            if (req.Headers["Authorization"] != "Bearer " + TokenAcceso)
            {
                (codigo, cuerpo) = (401, Error("invalid_token", "invalid access token"));
            }
            else
            {
                var ruta = req.Url!.AbsolutePath.TrimEnd('/');
                var partes = ruta.Split('/', StringSplitOptions.RemoveEmptyEntries);
                JsonNode? entrada = string.IsNullOrWhiteSpace(texto) ? null : JsonNode.Parse(texto);
                lock (_candado)
                {
                    (codigo, cuerpo) = Enrutar(req.HttpMethod, partes, entrada, req.Headers);
                }
            }
        }
        catch (JsonException)
        {
            (codigo, cuerpo) = (400, Error("bad_request", "malformed JSON body"));
        }
        catch (Exception ex)
        {
            (codigo, cuerpo) = (500, Error("internal_error", ex.Message));
        }

        try
        {
            var bytes = Encoding.UTF8.GetBytes(cuerpo?.ToJsonString() ?? "{}");
            contexto.Response.StatusCode = codigo;
            contexto.Response.ContentType = "application/json";
            contexto.Response.ContentLength64 = bytes.Length;
            await contexto.Response.OutputStream.WriteAsync(bytes);
            contexto.Response.Close();
        }
        catch (Exception)
        {
            // Client gone.
        }
    }

    private (int, JsonNode?) Enrutar(string metodo, string[] p, JsonNode? entrada, System.Collections.Specialized.NameValueCollection cabeceras)
    {
        return (metodo, p) switch
        {
            ("GET", ["users", "me"]) => (200, new JsonObject
            {
                ["id"] = UsuarioId,
                ["nickname"] = Apodo,
                ["email"] = Apodo.ToLowerInvariant() + "@correo.example",
                ["site_id"] = SitioId
            }),
            ("GET", ["terminals", "v1", "list"]) => (200, new JsonObject
            {
                ["data"] = new JsonObject
                {
                    ["terminals"] = new JsonArray(_terminales.Values.Select(t => (JsonNode)new JsonObject
                    {
                        ["id"] = t.Id,
                        ["serial_number"] = t.NumeroSerie,
                        ["device_type"] = t.Tipo,
                        ["operating_mode"] = t.ModoOperacion
                    }).ToArray())
                }
            }),
            ("GET", ["point", "integration-api", "devices"]) => (200, new JsonObject
            {
                ["devices"] = new JsonArray(_terminales.Values.Select(t => (JsonNode)new JsonObject
                {
                    ["id"] = t.Id,
                    ["operating_mode"] = t.ModoOperacion
                }).ToArray())
            }),
            ("PATCH", ["terminals", "v1", "setup"]) => ConfigurarTerminales(entrada),
            ("PATCH", ["point", "integration-api", "devices", var id]) => CambiarModo(id, entrada?["operating_mode"]?.GetValue<string>()),
            ("POST", ["v1", "orders"]) => CrearOrden(entrada, cabeceras),
            ("GET", ["v1", "orders", var id]) => ConsultarOrden(id),
            ("POST", ["v1", "orders", var id, "cancel"]) => CancelarOrden(id, cabeceras),
            ("GET", ["v1", "payments", var id]) => ConsultarPago(id),
            _ => (404, Error("not_found", "resource not found"))
        };
    }

    private (int, JsonNode?) ConfigurarTerminales(JsonNode? entrada)
    {
        var lista = entrada?["terminals"]?.AsArray();
        if (lista == null || lista.Count == 0) return (400, Error("bad_request", "terminals is required"));

        var actualizadas = new JsonArray();
        foreach (var item in lista)
        {
            var id = item?["id"]?.GetValue<string>() ?? string.Empty;
            var modo = item?["operating_mode"]?.GetValue<string>() ?? string.Empty;
            if (!_terminales.TryGetValue(id, out var t)) return (404, Error("not_found", $"terminal {id} not found"));
            if (modo != "PDV" && modo != "STANDALONE") return (400, Error("bad_request", "invalid operating_mode"));
            t.ModoOperacion = modo;
            actualizadas.Add(new JsonObject { ["id"] = t.Id, ["operating_mode"] = t.ModoOperacion });
        }
        return (200, new JsonObject { ["terminals"] = actualizadas });
    }

    private (int, JsonNode?) CambiarModo(string id, string? modo)
    {
        if (!_terminales.TryGetValue(id, out var t)) return (404, Error("not_found", $"device {id} not found"));
        if (modo != "PDV" && modo != "STANDALONE") return (400, Error("bad_request", "invalid operating_mode"));
        t.ModoOperacion = modo;
        return (200, new JsonObject { ["id"] = t.Id, ["operating_mode"] = t.ModoOperacion });
    }

    private (int, JsonNode?) CrearOrden(JsonNode? entrada, System.Collections.Specialized.NameValueCollection cabeceras)
    {
        // The key is only checked for presence; Mercado Pago returns the original response when a
        // key is repeated, while this stub creates a new order on each accepted call, whatever the
        // key.
        if (string.IsNullOrWhiteSpace(cabeceras["X-Idempotency-Key"]))
            return (400, Error("bad_request", "X-Idempotency-Key header is required"));
        if (entrada?["type"]?.GetValue<string>() != "point")
            return (400, Error("bad_request", "type must be point"));

        var terminalId = entrada["config"]?["point"]?["terminal_id"]?.GetValue<string>() ?? string.Empty;
        var montoTexto = entrada["transactions"]?["payments"]?[0]?["amount"]?.GetValue<string>();
        if (!decimal.TryParse(montoTexto, NumberStyles.Number, CultureInfo.InvariantCulture, out var monto) || monto <= 0)
            return (400, Error("bad_request", "invalid amount"));
        if (!_terminales.TryGetValue(terminalId, out var terminal))
            return (404, Error("not_found", $"terminal {terminalId} not found"));
        if (terminal.ModoOperacion != "PDV")
            return (400, Error("bad_request", "terminal is not in PDV operating mode"));
        if (_ordenes.Values.Any(o => o.TerminalId == terminalId && o.Estado == "at_terminal"))
            return (409, Error("already_queued_order_on_terminal", "there is already a queued order on the terminal"));

        var orden = new Orden
        {
            Id = "ORD" + Guid.NewGuid().ToString("N").ToUpperInvariant()[..26],
            ReferenciaExterna = entrada["external_reference"]?.GetValue<string>() ?? string.Empty,
            Descripcion = entrada["description"]?.GetValue<string>() ?? string.Empty,
            TerminalId = terminalId,
            ImprimirEnTerminal = entrada["config"]?["point"]?["print_on_terminal"]?.GetValue<string>() ?? "no_ticket",
            Monto = monto
        };
        _ordenes[orden.Id] = orden;
        return (201, OrdenJson(orden));
    }

    private (int, JsonNode?) ConsultarOrden(string id)
    {
        if (!_ordenes.TryGetValue(id, out var orden)) return (404, Error("not_found", "order not found"));
        if (orden.Estado == "at_terminal") AplicarResultado(orden);
        return (200, OrdenJson(orden));
    }

    private (int, JsonNode?) CancelarOrden(string id, System.Collections.Specialized.NameValueCollection cabeceras)
    {
        if (!_ordenes.TryGetValue(id, out var orden)) return (404, Error("not_found", "order not found"));
        if (orden.Estado != "at_terminal" && orden.Estado != "created")
            return (409, Error("cannot_cancel_order", $"order in status {orden.Estado} cannot be canceled"));
        orden.Estado = "canceled";
        orden.DetalleEstado = "canceled_by_api";
        return (200, OrdenJson(orden));
    }

    private (int, JsonNode?) ConsultarPago(string id)
    {
        if (!long.TryParse(id, out var pagoId) || !_pagos.TryGetValue(pagoId, out var pago))
            return (404, Error("not_found", "payment not found"));

        // installments is always 1 here, whereas Mercado Pago reports the number of installments
        // the payer chose.
        var json = new JsonObject
        {
            ["id"] = pago.Id,
            ["status"] = pago.Estado,
            ["status_detail"] = pago.DetalleEstado,
            ["payment_method_id"] = pago.Marca,
            ["payment_type_id"] = pago.TipoPago,
            ["installments"] = 1,
            ["transaction_amount"] = pago.Monto,
            ["card"] = new JsonObject
            {
                ["first_six_digits"] = pago.Bin,
                ["last_four_digits"] = pago.UltimosDigitos,
                ["cardholder"] = new JsonObject { ["name"] = pago.Titular }
            }
        };
        if (pago.Estado == "approved")
        {
            json["authorization_code"] = pago.CodigoAutorizacion;
            json["net_received_amount"] = pago.Monto - pago.Comision;
            json["fee_details"] = new JsonArray(new JsonObject { ["type"] = "mercadopago_fee", ["amount"] = pago.Comision });
            json["date_approved"] = pago.FechaAprobacion?.ToString("yyyy-MM-dd'T'HH:mm:ss.fffzzz", CultureInfo.InvariantCulture);
        }
        return (200, json);
    }

    /// <summary>The customer presents the card: the outcome set now decides the order and its payment.</summary>
    private void AplicarResultado(Orden orden)
    {
        // Every payment carries the card currently set on the stub's properties, not data read
        // from a real card.
        var pago = new Pago
        {
            Id = _siguientePago++,
            Monto = orden.Monto,
            Marca = MarcaTarjeta,
            TipoPago = TipoTarjeta,
            Bin = BinTarjeta,
            UltimosDigitos = UltimosDigitosTarjeta,
            Titular = TitularTarjeta
        };

        switch (ResultadoCobro)
        {
            case ResultadoCobroSimulado.Aprobado:
                orden.Estado = "processed";
                orden.DetalleEstado = "accredited";
                pago.Estado = "approved";
                pago.DetalleEstado = "accredited";
                // Unlike a real authorization code, which comes from the card issuer, this one is
                // the last six digits of the payment id, e.g. 90000001 % 1000000 = 1 gives
                // "000001".
                pago.CodigoAutorizacion = (pago.Id % 1_000_000).ToString("D6", CultureInfo.InvariantCulture);
                // A flat percentage stands in for the fee Mercado Pago charges under the account's
                // terms: 200.00 at 3.5 gives 7.00, so net_received_amount is 193.00.
                pago.Comision = Math.Round(orden.Monto * ComisionPorcentaje / 100m, 2);
                pago.FechaAprobacion = DateTime.Now;
                break;
            case ResultadoCobroSimulado.Rechazado:
                orden.Estado = "failed";
                orden.DetalleEstado = DetalleRechazo;
                pago.Estado = "rejected";
                pago.DetalleEstado = DetalleRechazo;
                break;
            default:
                orden.Estado = "canceled";
                orden.DetalleEstado = "cancel_by_terminal";
                pago.Estado = "cancelled";
                pago.DetalleEstado = "cancel_by_terminal";
                break;
        }

        _pagos[pago.Id] = pago;
        orden.Pago = pago;
    }

    private static JsonObject OrdenJson(Orden o)
    {
        var pagoJson = new JsonObject
        {
            ["amount"] = o.Monto.ToString("0.00", CultureInfo.InvariantCulture)
        };
        if (o.Pago != null)
        {
            var p = o.Pago;
            pagoJson["id"] = p.Id.ToString(CultureInfo.InvariantCulture);
            pagoJson["status"] = p.Estado == "approved" ? "processed" : p.Estado == "rejected" ? "failed" : "canceled";
            pagoJson["status_detail"] = p.DetalleEstado;
            if (p.Estado == "approved")
            {
                pagoJson["paid_amount"] = p.Monto.ToString("0.00", CultureInfo.InvariantCulture);
                pagoJson["reference_id"] = p.CodigoAutorizacion;
            }
            pagoJson["payment_method"] = new JsonObject { ["id"] = p.Marca, ["type"] = p.TipoPago, ["installments"] = 1 };
            pagoJson["card"] = new JsonObject { ["first_digits"] = p.Bin, ["last_digits"] = p.UltimosDigitos };
        }

        var json = new JsonObject
        {
            ["id"] = o.Id,
            ["type"] = "point",
            ["external_reference"] = o.ReferenciaExterna,
            ["description"] = o.Descripcion,
            ["status"] = o.Estado,
            ["config"] = new JsonObject
            {
                ["point"] = new JsonObject { ["terminal_id"] = o.TerminalId, ["print_on_terminal"] = o.ImprimirEnTerminal }
            },
            ["transactions"] = new JsonObject { ["payments"] = new JsonArray(pagoJson) }
        };
        if (o.DetalleEstado != null) json["status_detail"] = o.DetalleEstado;
        return json;
    }

    /// <summary>
    /// Mercado Pago puts the numeric HTTP status in "status"; this stub repeats the error code
    /// string there.
    /// </summary>
    private static JsonObject Error(string error, string mensaje) => new()
    {
        ["error"] = error,
        ["message"] = mensaje,
        ["status"] = error
    };

    private static int PuertoLibre()
    {
        var sonda = new TcpListener(IPAddress.Loopback, 0);
        sonda.Start();
        int puerto = ((IPEndPoint)sonda.LocalEndpoint).Port;
        sonda.Stop();
        return puerto;
    }

    public async ValueTask DisposeAsync()
    {
        _cierre.Cancel();
        try { _escucha.Stop(); _escucha.Close(); } catch { }
        try { await _bucle; } catch { }
        _cierre.Dispose();
    }
}
