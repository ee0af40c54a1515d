/*
 * Adapts the TAECEL recharge web API to IProveedorServiciosElectronicos. Each remote operation
 * reads the user and NIP from the configuration's credentials JSON, picks a base URL, posts them
 * as form fields to one endpoint and reads the JSON reply into a ResultadoOperacion. The async
 * methods catch their exceptions, log them when a logger was given and return them as results
 * instead of throwing. Balance, catalogue and deposit report return Falla on a non-success HTTP
 * status, while the recharge and status query parse the body whatever the status. The bank account
 * list is built from constants without any call, and no per-call state is kept: the two fields are
 * set once in the constructor.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios.ServiciosElectronicos;
public class AdaptadorTaecelServicios : IProveedorServiciosElectronicos
{
    /// <summary>
    /// Shared by all calls; a caller that injects its own client also controls its timeout and
    /// handlers.
    /// </summary>
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Optional; every log call goes through ?. so a null logger simply skips logging.
    /// </summary>
    private readonly ILogger<AdaptadorTaecelServicios>? _logger;

    /// <summary>
    /// Used when ModoPruebas is false and the credentials carry no UrlApi; the balance request, for
    /// example, goes to this value followed by saldo.
    /// </summary>
    private const string ApiUrlProduccion = "https://taecel.com/app/api/";
    /// <summary>
    /// Chosen instead when ModoPruebas is true; the only difference is the extra test segment.
    /// </summary>
    private const string ApiUrlPruebas = "https://taecel.com/app/api/test/";

    /// <summary>
    /// Constructor del adaptador de TAECEL.
    /// </summary>
    public AdaptadorTaecelServicios(
        HttpClient? httpClient = null,
        ILogger<AdaptadorTaecelServicios>? logger = null)
    {
        // With no injected client a new one gets a 25-second timeout; a request that runs longer
        // throws, and each method's catch turns that into an error result (for
        // RealizarTransaccionAsync, an ERR_SIST response).
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(25) };
        _logger = logger;
    }

    /// <summary>
    /// Copied into the Proveedor of every account that ObtenerCuentasBancariasAsync returns.
    /// </summary>
    public string ProveedorClave => Constantes.ConstantesServiciosElectronicos.Proveedor.Taecel;

    /// <summary>
    /// Consulta el saldo de la cuenta del Comercio en el portal de TAECEL.
    /// </summary>
    public async Task<ResultadoOperacion<decimal>> ConsultarSaldoAsync(
        ConfiguracionServiciosElectronicos config)
    {
        // HTTP, JSON and conversion errors all happen inside this try, so a timeout or an
        // unreadable body ends as ErrorComunicacion with the exception text appended.
        try
        {
            // Both values come back as empty strings, never null, when the JSON is missing or
            // unreadable, so this one whitespace check covers absent, malformed and partial
            // credentials alike.
            var (usuario, nip) = ParsearCredenciales(config.CredencialesJson);
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(nip))
            {
                return ResultadoOperacion<decimal>.Falla("Usuario o NIP de TAECEL no configurados.", "CONFIGURACION_INCOMPLETA");
            }

            var baseUrl = ObtenerUrlBase(config);
            var url = $"{baseUrl}saldo";

            var postData = new Dictionary<string, string>
            {
                { "USUARIO", usuario },
                { "NIP", nip }
            };

            // The credentials travel as form-urlencoded fields, not as JSON; content and response
            // are disposed when the method returns.
            using var content = new FormUrlEncodedContent(postData);
            using var response = await _httpClient.PostAsync(url, content);
            // The body is read before the status check so that it can be included in the warning
            // log.
            var responseBody = await response.Content.ReadAsStringAsync();

            // Any non-2xx status is reported as busy without parsing the body.
            if (!response.IsSuccessStatusCode)
            {
                _logger?.LogWarning("TAECEL ocupado al consultar saldo. Status: {StatusCode}, Body: {Body}", response.StatusCode, responseBody);
                return ResultadoOperacion<decimal>.Falla("Ocupado, consulte más tarde.", CodigosError.ErrorComunicacion);
            }

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            // Success requires RESPUESTA to equal EXITO, ignoring case; a missing key or any other
            // value falls through to the rejection below. A RESPUESTA that is present but not a
            // string makes GetString throw, and the catch reports a communication error.
            if (root.TryGetProperty("RESPUESTA", out var respElement) &&
                string.Equals(respElement.GetString(), "EXITO", StringComparison.OrdinalIgnoreCase))
            {
                // Zero is kept when SALDO is absent or unreadable, so a reply of EXITO with no
                // balance still returns Exito with 0.
                decimal saldo = 0;
                if (root.TryGetProperty("SALDO", out var saldoElement))
                {
                    // Accepts both a JSON number such as 1520.75 and a numeric string such as
                    // "1520.75". The string form is parsed with the current culture, so the
                    // decimal separator it accepts depends on the host settings. A null SALDO
                    // fails TryParse and leaves 0.
                    if (saldoElement.ValueKind == JsonValueKind.Number)
                    {
                        saldo = saldoElement.GetDecimal();
                    }
                    else if (decimal.TryParse(saldoElement.GetString(), out var parsed))
                    {
                        saldo = parsed;
                    }
                }

                return ResultadoOperacion<decimal>.Exito(saldo, "Saldo actualizado exitosamente.");
            }

            // The provider's MENSAJE becomes the failure text; if the key is missing a generic
            // text is used, and if its value is null the text is Error desconocido.
            var mensajeError = root.TryGetProperty("MENSAJE", out var msg) ? msg.GetString() ?? "Error desconocido" : "Error al consultar saldo.";
            return ResultadoOperacion<decimal>.Falla(mensajeError, CodigosError.TransaccionRechazada);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Excepción no controlada en ConsultarSaldoAsync de TAECEL.");
            return ResultadoOperacion<decimal>.Falla("Error de conexión con el servidor de TAECEL: " + ex.Message, CodigosError.ErrorComunicacion);
        }
    }

    /// <summary>
    /// Obtiene el catálogo remoto de recargas y promociones de TAECEL.
    /// </summary>
    public async Task<ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>> ObtenerCatalogoRemotoAsync(
        ConfiguracionServiciosElectronicos config)
    {
        // Same credential check, form post and status handling as the balance query, except that a
        // non-success status is not logged.
        try
        {
            var (usuario, nip) = ParsearCredenciales(config.CredencialesJson);
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(nip))
            {
                return ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Falla("Usuario o NIP de TAECEL no configurados.", "CONFIGURACION_INCOMPLETA");
            }

            var baseUrl = ObtenerUrlBase(config);
            var url = $"{baseUrl}catalogo";

            var postData = new Dictionary<string, string>
            {
                { "USUARIO", usuario },
                { "NIP", nip }
            };

            using var content = new FormUrlEncodedContent(postData);
            using var response = await _httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                return ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Falla("Ocupado, consulte más tarde.", CodigosError.ErrorComunicacion);
            }

            // Stays empty when PRODUCTOS is missing or is not an array, and the method then still
            // returns Exito with a count of zero.
            var catalogo = new List<ServicioCatalogoProducto>();
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            if (root.TryGetProperty("PRODUCTOS", out var productosElem) && productosElem.ValueKind == JsonValueKind.Array)
            {
                // Orden numbers the products from 1 in the order the provider lists them.
                int ordenIndex = 1;
                foreach (var prod in productosElem.EnumerateArray())
                {
                    // Missing fields get fallbacks. No COMPANIA gives Desconocido and no SKU gives
                    // an empty SKU. No DESCRIPCION joins operator and SKU with a space, so
                    // operator X and SKU 123 give "X 123"; that name keeps the operator's case as
                    // received, because upper-casing happens only on Operador.
                    var operador = prod.TryGetProperty("COMPANIA", out var compElem) ? compElem.GetString() ?? "Desconocido" : "Desconocido";
                    var sku = prod.TryGetProperty("SKU", out var skuElem) ? skuElem.GetString() ?? "" : "";
                    var nombreDesc = prod.TryGetProperty("DESCRIPCION", out var nombreElem) ? nombreElem.GetString() ?? $"{operador} {sku}" : $"{operador} {sku}";
                    // MONTO must be a JSON number; an amount sent as a string gives 0.
                    var monto = prod.TryGetProperty("MONTO", out var montoElem) && montoElem.ValueKind == JsonValueKind.Number
                        ? montoElem.GetDecimal()
                        : 0m;

                    // Every product is typed as RecargaMovil and marked active, whatever the
                    // provider sent. MontoCentavos multiplies by 100 and truncates toward zero:
                    // 10.5 gives 1050 and 12.345 gives 1234. An amount beyond int range throws and
                    // ends as a communication error.
                    catalogo.Add(new ServicioCatalogoProducto
                    {
                        NegocioId = config.NegocioId,
                        TipoServicio = TipoServicioElectronico.RecargaMovil,
                        Operador = operador.ToUpperInvariant(),
                        SkuProveedor = sku,
                        NombreMostrar = nombreDesc,
                        MontoCentavos = (int)(monto * 100),
                        Activo = true,
                        Orden = ordenIndex++,
                        ActualizadoEn = DateTime.UtcNow
                    });
                }
            }

            return ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Exito(
                catalogo,
                $"Se obtuvieron {catalogo.Count} productos del catálogo de TAECEL con éxito.");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Excepción no controlada en ObtenerCatalogoRemotoAsync de TAECEL.");
            return ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>.Falla("Error de conexión al descargar catálogo: " + ex.Message, CodigosError.ErrorComunicacion);
        }
    }

    /// <summary>
    /// Ejecuta una transacción de recarga.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> RealizarTransaccionAsync(
        ConfiguracionServiciosElectronicos config,
        ServicioTransaccion transaccion)
    {
        // Provider outcomes are reported as an outer Exito, with the DTO's own Exito flag saying
        // whether the recharge went through; the outer result is Falla only for missing
        // credentials.
        try
        {
            var (usuario, nip) = ParsearCredenciales(config.CredencialesJson);
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(nip))
            {
                return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla("Usuario o NIP de TAECEL no configurados.", "CONFIGURACION_INCOMPLETA");
            }

            var baseUrl = ObtenerUrlBase(config);
            var url = $"{baseUrl}recarga";

            // The internal folio goes as TRANSACCION_COMERCIO, the same field
            // ConsultarEstatusAsync sends later. MONTO uses the invariant culture, so 50.5 is sent
            // as "50.5" whatever the host culture.
            var postData = new Dictionary<string, string>
            {
                { "USUARIO", usuario },
                { "NIP", nip },
                { "TELEFONO", transaccion.ReferenciaDestino },
                { "SKU", transaccion.SkuProveedor },
                { "MONTO", transaccion.MontoPesos.ToString(CultureInfo.InvariantCulture) },
                { "TRANSACCION_COMERCIO", transaccion.FolioInterno }
            };

            using var content = new FormUrlEncodedContent(postData);
            using var response = await _httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            // The HTTP status is not checked; the body is parsed in every case, and a body that is
            // not JSON throws here and ends in the catch as an ERR_SIST result.
            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            // Missing fields become empty strings. A field present as a number or another
            // non-string kind makes GetString throw, which also leads to ERR_SIST.
            var respuestaTaecel = root.TryGetProperty("RESPUESTA", out var r) ? r.GetString() ?? "" : "";
            var mensajeTaecel = root.TryGetProperty("MENSAJE", out var m) ? m.GetString() ?? "" : "";
            var folioTaecel = root.TryGetProperty("FOLIO", out var f) ? f.GetString() ?? "" : "";
            var autorizacionTaecel = root.TryGetProperty("TRANSACCION_TAECEL", out var a) ? a.GetString() ?? "" : "";

            // Only EXITO counts as success here, while ConsultarEstatusAsync also accepts
            // APROBADA.
            bool exito = string.Equals(respuestaTaecel, "EXITO", StringComparison.OrdinalIgnoreCase);

            // SALDO is read only as a JSON number; unlike the balance query, a string balance
            // leaves this null.
            decimal? saldoPost = null;
            if (root.TryGetProperty("SALDO", out var saldoElem) && saldoElem.ValueKind == JsonValueKind.Number)
            {
                saldoPost = saldoElem.GetDecimal();
            }

            // When the provider sends no MENSAJE, Mensaje falls back to a fixed text chosen by the
            // outcome.
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(
                new DtoResultadoTransaccionServicio
                {
                    Exito = exito,
                    TransaccionId = transaccion.TransaccionId,
                    FolioInterno = transaccion.FolioInterno,
                    FolioProveedor = folioTaecel,
                    AutorizacionProveedor = autorizacionTaecel,
                    SaldoPosteriorPesos = saldoPost,
                    CodigoRespuesta = respuestaTaecel,
                    Mensaje = !string.IsNullOrWhiteSpace(mensajeTaecel) ? mensajeTaecel : (exito ? "Recarga exitosa." : "Error procesando recarga.")
                },
                "Transacción procesada en TAECEL.");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Excepción no controlada en RealizarTransaccionAsync de TAECEL.");
            // A thrown error still returns an outer Exito, with the DTO's Exito false and code
            // ERR_SIST, so callers must read the DTO flag to detect it; the two folios identify
            // which transaction failed.
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(
                new DtoResultadoTransaccionServicio
                {
                    Exito = false,
                    TransaccionId = transaccion.TransaccionId,
                    FolioInterno = transaccion.FolioInterno,
                    CodigoRespuesta = "ERR_SIST",
                    Mensaje = "Error de conexión o procesamiento al realizar transacción en TAECEL: " + ex.Message
                },
                "Error técnico en transacción.");
        }
    }

    /// <summary>
    /// Consulta en tiempo real el estatus de una transacción en TAECEL.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> ConsultarEstatusAsync(
        ConfiguracionServiciosElectronicos config,
        ServicioTransaccion transaccion)
    {
        try
        {
            // Credentials are sent as parsed; empty values are not stopped here.
            var (usuario, nip) = ParsearCredenciales(config.CredencialesJson);
            var baseUrl = ObtenerUrlBase(config);
            // This path ends in a slash, unlike the other endpoints.
            var url = $"{baseUrl}consultatransaccion/";

            // A transaction without a provider folio sends an empty TRANSACCION_TAECEL alongside
            // the internal folio.
            var postData = new Dictionary<string, string>
            {
                { "USUARIO", usuario },
                { "NIP", nip },
                { "TRANSACCION_TAECEL", transaccion.FolioProveedor ?? "" },
                { "TRANSACCION_COMERCIO", transaccion.FolioInterno }
            };

            using var content = new FormUrlEncodedContent(postData);
            using var response = await _httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            using var doc = JsonDocument.Parse(responseBody);
            var root = doc.RootElement;

            var respuestaTaecel = root.TryGetProperty("RESPUESTA", out var r) ? r.GetString() ?? "" : "";
            var mensajeTaecel = root.TryGetProperty("MENSAJE", out var m) ? m.GetString() ?? "" : "";
            var autorizacionTaecel = root.TryGetProperty("TRANSACCION_TAECEL", out var f) ? f.GetString() ?? "" : "";

            // EXITO or APROBADA, ignoring case, counts as success; anything else, including an
            // empty or missing RESPUESTA, gives Exito false.
            bool exito = string.Equals(respuestaTaecel, "EXITO", StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(respuestaTaecel, "APROBADA", StringComparison.OrdinalIgnoreCase);

            // FolioProveedor is copied from the request, while the reply's TRANSACCION_TAECEL goes
            // to AutorizacionProveedor; the outer result is Exito with an empty message.
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Exito(
                new DtoResultadoTransaccionServicio
                {
                    Exito = exito,
                    TransaccionId = transaccion.TransaccionId,
                    FolioInterno = transaccion.FolioInterno,
                    FolioProveedor = transaccion.FolioProveedor,
                    AutorizacionProveedor = autorizacionTaecel,
                    CodigoRespuesta = respuestaTaecel,
                    Mensaje = mensajeTaecel
                },
                string.Empty);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Excepción no controlada en ConsultarEstatusAsync de TAECEL.");
            // Here an exception becomes an outer Falla without the exception text, unlike
            // RealizarTransaccionAsync, which wraps it in an outer Exito.
            return ResultadoOperacion<DtoResultadoTransaccionServicio>.Falla("Error de conexión al consultar estatus en TAECEL.", CodigosError.ErrorComunicacion);
        }
    }

    /// <summary>
    /// Consulta las CLABEs de forma directa o simulada local.
    /// </summary>
    public Task<ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>> ObtenerCuentasBancariasAsync(
        ConfiguracionServiciosElectronicos config)
    {
        // Uses EmpaquetarCredenciales, which matches only the exact keys Usuario and Nip, so
        // credentials stored under USUARIO give the control reference below.
        var (usuario, _) = EmpaquetarCredenciales(config.CredencialesJson);
        var clabeEfectiva = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.Principal;

        // With a user, the CIE reference is the prefix constant with the user appended; without
        // one, every account that needs a reference gets the control reference.
        var referenciaCie = !string.IsNullOrWhiteSpace(usuario)
            ? Constantes.ConstantesServiciosElectronicos.ClabeTaecel.PrefijoReferenciaCie + usuario
            : Constantes.ConstantesServiciosElectronicos.ClabeTaecel.ReferenciaCieControl;

        // The list is built synchronously from constants, with no HTTP call and no effect from
        // ModoPruebas; only the reference changes between configurations. The first account alone
        // is a direct SPEI CLABE with no required reference, and the second alone carries a CIE
        // agreement.
        return Task.FromResult(ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>.Exito(
            new List<DtoCuentaBancariaProveedor>
            {
                new()
                {
                    Proveedor = ProveedorClave,
                    Banco = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.BancoBbvaClave,
                    Beneficiario = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.Beneficiario,
                    NumeroCuentaOClabe = clabeEfectiva,
                    EsClabeSpeiDirecta = true,
                    Instrucciones = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.InstruccionBbva
                },
                new()
                {
                    Proveedor = ProveedorClave,
                    Banco = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.BancoSantanderEtiqueta,
                    Beneficiario = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.Beneficiario,
                    NumeroCuentaOClabe = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.ClabeSantanderSimulada,
                    ConvenioCie = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.ConvenioCieTaecel,
                    ReferenciaRequerida = referenciaCie,
                    EsClabeSpeiDirecta = false,
                    Instrucciones = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.InstruccionCie
                },
                new()
                {
                    Proveedor = ProveedorClave,
                    Banco = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.BancoStpCredix,
                    Beneficiario = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.Beneficiario,
                    NumeroCuentaOClabe = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.ClabeStpSimulada,
                    ReferenciaRequerida = referenciaCie,
                    EsClabeSpeiDirecta = false,
                    Instrucciones = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.InstruccionStpCredix
                },
                new()
                {
                    Proveedor = ProveedorClave,
                    Banco = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.BancoBanorteTiendaEstandar,
                    Beneficiario = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.Beneficiario,
                    NumeroCuentaOClabe = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.ClabeBanorteTiendaSimulada,
                    ReferenciaRequerida = referenciaCie,
                    EsClabeSpeiDirecta = false,
                    Instrucciones = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.InstruccionBanorteEstandar
                },
                new()
                {
                    Proveedor = ProveedorClave,
                    Banco = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.BancoBanorteTiendaClasica,
                    Beneficiario = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.Beneficiario,
                    NumeroCuentaOClabe = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.ClabeBanorteTiendaClasicaSimulada,
                    ReferenciaRequerida = referenciaCie,
                    EsClabeSpeiDirecta = false,
                    Instrucciones = Constantes.ConstantesServiciosElectronicos.ClabeTaecel.InstruccionBanorteClasica
                }
            },
            string.Empty));
    }

    /// <summary>
    /// Reporta un depósito para la liberación.
    /// </summary>
    public async Task<ResultadoOperacion<DtoResultadoLiberacionSaldo>> ReportarDepositoAsync(
        ConfiguracionServiciosElectronicos config,
        DtoSolicitudLiberacionSaldo solicitud)
    {
        // Both checks run before the test-mode branch, so a zero or negative amount and a blank
        // folio are refused even in test mode; both use the Rechazada status constant as the error
        // code.
        try
        {
            if (solicitud.MontoPesos <= 0)
            {
                return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla(
                    "El monto del depósito a reportar debe ser mayor a cero.",
                    Constantes.ConstantesServiciosElectronicos.Estatus.Rechazada);
            }

            if (string.IsNullOrWhiteSpace(solicitud.FolioAutorizacion))
            {
                return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla(
                    "El folio de autorización bancaria es obligatorio.",
                    Constantes.ConstantesServiciosElectronicos.Estatus.Rechazada);
            }

            // Both folios are made locally. The internal one appends the UTC time from year down
            // to milliseconds as 17 digits. The provider one appends a random number from 100000
            // to 999998, because Next excludes its upper bound, and a reply's AUTORIZACION can
            // replace it below.
            var folioInterno = $"{Constantes.ConstantesServiciosElectronicos.SufijosFolio.FolioInternoPrefijo}{DateTime.UtcNow:yyyyMMddHHmmssfff}";
            var folioProveedor = $"{Constantes.ConstantesServiciosElectronicos.SufijosFolio.FolioProveedorPrefijo}{Random.Shared.Next(100000, 999999)}";

            // In test mode the method returns a Liberada result without reading credentials or
            // calling the API, and SaldoPosteriorPesos stays null.
            if (config.ModoPruebas)
            {
                return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Exito(
                    new DtoResultadoLiberacionSaldo
                    {
                        Exito = true,
                        DepositoId = Guid.NewGuid().ToString("N"),
                        FolioInterno = folioInterno,
                        FolioProveedor = folioProveedor,
                        Estatus = Constantes.ConstantesServiciosElectronicos.Estatus.Liberada,
                        Mensaje = $"[MODO PRUEBAS] Depósito simulado con éxito en el banco {solicitud.Banco} por ${solicitud.MontoPesos:F2}.",
                        SaldoPosteriorPesos = null
                    },
                    Constantes.ConstantesServiciosElectronicos.MensajesResultado.ReporteDepositoModoPruebasOk);
            }

            // Credentials are checked only after the test-mode branch, so test mode works with
            // none configured.
            var (usuario, nip) = ParsearCredenciales(config.CredencialesJson);
            if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(nip))
            {
                return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla("Usuario o NIP de TAECEL no configurados.", "CONFIGURACION_INCOMPLETA");
            }

            var baseUrl = ObtenerUrlBase(config);
            var url = $"{baseUrl}depositoenlinea";

            // MONTO uses the invariant culture, so 250.5 is sent with a point as "250.5";
            // FECHA_HORA is written as year-month-day with a 24-hour time.
            var postData = new Dictionary<string, string>
            {
                { "USUARIO", usuario },
                { "NIP", nip },
                { "BANCO", solicitud.Banco },
                { "AUTORIZACION", solicitud.FolioAutorizacion },
                { "MONTO", solicitud.MontoPesos.ToString(CultureInfo.InvariantCulture) },
                { "FECHA_HORA", solicitud.FechaHoraDeposito.ToString("yyyy-MM-dd HH:mm:ss") }
            };

            using var content = new FormUrlEncodedContent(postData);
            using var response = await _httpClient.PostAsync(url, content);
            var responseBody = await response.Content.ReadAsStringAsync();

            // These defaults stand when a success status comes with a body that cannot be read.
            // The report is then still returned as Exito, with status Pendiente.
            var estatusReporte = Constantes.ConstantesServiciosElectronicos.Estatus.Pendiente;
            var mensajeReporte = $"Depósito reportado en {solicitud.Banco} por ${solicitud.MontoPesos:F2}. Se aplicará el abono en 1 a 3 días hábiles.";

            // A non-2xx status takes the else branch and fails as busy; only a success status
            // reaches the parsing below.
            if (response.IsSuccessStatusCode)
            {
                try
                {
                    // Parse or type errors in this block are swallowed by the empty catch and keep
                    // whatever estatusReporte, mensajeReporte and folioProveedor held at that
                    // moment. After EXITO, for example, a numeric MENSAJE leaves the status
                    // Liberada but the default message.
                    using var doc = JsonDocument.Parse(responseBody);
                    var root = doc.RootElement;

                    if (root.TryGetProperty("RESPUESTA", out var respElem) &&
                        string.Equals(respElem.GetString(), "EXITO", StringComparison.OrdinalIgnoreCase))
                    {
                        // Only an "EXITO" response moves the status to Liberada; any other
                        // RESPUESTA is the provider rejecting the report.
                        estatusReporte = Constantes.ConstantesServiciosElectronicos.Estatus.Liberada;
                    }
                    else
                    {
                        // This return leaves the method directly; the empty catch below does not
                        // intercept it.
                        var mensajeError = root.TryGetProperty("MENSAJE", out var msg) ? msg.GetString() ?? "Error desconocido" : "Error al reportar depósito.";
                        return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla(mensajeError, CodigosError.TransaccionRechazada);
                    }

                    // MENSAJE and AUTORIZACION are read only after EXITO, and each replaces its
                    // default only when present with a non-null value.
                    if (root.TryGetProperty("MENSAJE", out var msgElem))
                    {
                        mensajeReporte = msgElem.GetString() ?? mensajeReporte;
                    }

                    if (root.TryGetProperty("AUTORIZACION", out var autorizacionElem))
                    {
                        folioProveedor = autorizacionElem.GetString() ?? folioProveedor;
                    }
                }
                catch { }
            }
            else
            {
                return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla("Ocupado, consulte más tarde.", CodigosError.ErrorComunicacion);
            }

            // Parsed and fallback cases both arrive here with Exito true; Estatus separates
            // Liberada from Pendiente, and DepositoId is a fresh 32-digit hex GUID unrelated to
            // the provider.
            return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Exito(
                new DtoResultadoLiberacionSaldo
                {
                    Exito = true,
                    DepositoId = Guid.NewGuid().ToString("N"),
                    FolioInterno = folioInterno,
                    FolioProveedor = folioProveedor,
                    Estatus = estatusReporte,
                    Mensaje = mensajeReporte
                },
                "Depósito reportado exitosamente al dispositivo comercial de TAECEL.");
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Excepción al reportar depósito de liberación en TAECEL.");
            return ResultadoOperacion<DtoResultadoLiberacionSaldo>.Falla(
                "Error al conectar con la API de TAECEL para reportar depósito: " + ex.Message, CodigosError.ErrorComunicacion);
        }
    }

    #region Helpers

    /// <summary>
    /// Reads only the exact keys Usuario and Nip, unlike ParsearCredenciales, which also accepts
    /// the upper-case spellings; only ObtenerCuentasBancariasAsync calls it. Any parse error, a
    /// non-object root or a non-string value gives two empty strings.
    /// </summary>
    private static (string Usuario, string Nip) EmpaquetarCredenciales(string? credencialesJson)
    {
        try
        {
            // The {} shortcut only saves a parse, since an empty object would give empty values
            // anyway.
            if (string.IsNullOrWhiteSpace(credencialesJson) || credencialesJson == "{}")
            {
                return (string.Empty, string.Empty);
            }

            using var doc = JsonDocument.Parse(credencialesJson);
            string usr = string.Empty;
            if (doc.RootElement.TryGetProperty("Usuario", out var uElem)) usr = uElem.GetString() ?? string.Empty;
            string nip = string.Empty;
            if (doc.RootElement.TryGetProperty("Nip", out var nElem)) nip = nElem.GetString() ?? string.Empty;
            return (usr, nip);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// Used by every API call. For each value the mixed-case key wins whenever it exists:
    /// {"Usuario":null,"USUARIO":"u1"} gives an empty user. Any exception, such as a numeric NIP in
    /// {"Nip":1234}, empties both values, so the caller reports incomplete configuration.
    /// </summary>
    private static (string Usuario, string Nip) ParsearCredenciales(string? credencialesJson)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(credencialesJson) || credencialesJson == "{}")
            {
                return (string.Empty, string.Empty);
            }

            using var doc = JsonDocument.Parse(credencialesJson);
            var usuario = string.Empty;
            // JSON property lookup is case-sensitive, so only these two spellings match and any
            // other casing is ignored.
            if (doc.RootElement.TryGetProperty("Usuario", out var uElem) ||
                doc.RootElement.TryGetProperty("USUARIO", out uElem))
            {
                usuario = uElem.GetString() ?? string.Empty;
            }

            var nip = string.Empty;
            if (doc.RootElement.TryGetProperty("Nip", out var nElem) ||
                doc.RootElement.TryGetProperty("NIP", out nElem))
            {
                nip = nElem.GetString() ?? string.Empty;
            }

            return (usuario, nip);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    /// <summary>
    /// A "UrlApi" key in the credentials JSON replaces both constants; otherwise test mode only
    /// switches the base URL. Every path is appended after the trailing slash, so both constants
    /// must end in "/".
    /// </summary>
    private static string ObtenerUrlBase(ConfiguracionServiciosElectronicos config)
    {
        // A null, blank or non-JSON credentials string throws inside the try and falls back to the
        // constants below.
        try
        {
            using var doc = JsonDocument.Parse(config.CredencialesJson);
            if (doc.RootElement.TryGetProperty("UrlApi", out var urlElem) && !string.IsNullOrWhiteSpace(urlElem.GetString()))
            {
                // Trailing slashes collapse to exactly one, so a UrlApi with no slash or several
                // still yields a single slash before the endpoint name.
                return urlElem.GetString()!.TrimEnd('/') + "/";
            }
        }
        catch { }

        return config.ModoPruebas ? ApiUrlPruebas : ApiUrlProduccion;
    }

    #endregion
}
