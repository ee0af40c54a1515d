// Stand-in de la API de TAECEL que llama AdaptadorTaecelServicios: POST de formulario (USUARIO, NIP, …)
// a saldo, catalogo, recarga, consultatransaccion/ y depositoenlinea, con respuestas JSON en la forma que
// el adaptador lee (RESPUESTA, MENSAJE, SALDO, PRODUCTOS, FOLIO, TRANSACCION_TAECEL, AUTORIZACION).
// Comprueba usuario y NIP, lleva el saldo de cada cuenta, sirve el catálogo cargado y guarda cada recarga
// para poder consultar su estatus. El adaptador lo usa con "UrlApi" = UrlApi en CredencialesJson.
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;

namespace GalneRen.Stubs.HostsNucleo.Taecel;

public sealed class ServidorTaecel : ServidorHttpLocal
{
    private sealed class Cuenta
    {
        public required string Nip { get; init; }
        public decimal Saldo { get; set; }
    }

    public sealed record Producto(string Sku, string Compania, string Descripcion, decimal Monto);

    public sealed record Recarga(string Usuario, string Folio, string TransaccionTaecel, string TransaccionComercio,
        string Telefono, string Sku, decimal Monto, DateTime FechaUtc);

    private readonly object _candado = new();
    /// <summary>
    /// Accounts, balances, products and recharges live only in this instance's memory, so they
    /// start empty on each run, unlike the provider's stored records.
    /// </summary>
    private readonly Dictionary<string, Cuenta> _cuentas = new(StringComparer.Ordinal);
    private readonly List<Producto> _productos = new();
    private readonly List<Recarga> _recargas = new();
    private readonly HashSet<string> _depositos = new(StringComparer.OrdinalIgnoreCase);
    private int _siguienteFolio = 1;

    /// <summary>Valor de "UrlApi" en CredencialesJson de la configuración de servicios electrónicos.</summary>
    public string UrlApi => UrlBase + "app/api/";

    public void AgregarCuenta(string usuario, string nip, decimal saldo)
    {
        lock (_candado) _cuentas[usuario] = new Cuenta { Nip = nip, Saldo = saldo };
    }

    public void AgregarProducto(string sku, string compania, string descripcion, decimal monto)
    {
        lock (_candado) _productos.Add(new Producto(sku, compania, descripcion, monto));
    }

    public decimal SaldoDe(string usuario)
    {
        lock (_candado) return _cuentas[usuario].Saldo;
    }

    public IReadOnlyList<Recarga> Recargas
    {
        get { lock (_candado) return _recargas.ToList(); }
    }

    protected override async Task AtenderAsync(HttpListenerContext contexto)
    {
        if (contexto.Request.HttpMethod != "POST")
        {
            await ResponderJsonAsync(contexto, 405, Error("Solo se acepta POST."));
            return;
        }

        string cuerpo;
        using (var lector = new StreamReader(contexto.Request.InputStream, contexto.Request.ContentEncoding))
        {
            cuerpo = await lector.ReadToEndAsync();
        }

        var campos = HttpUtility.ParseQueryString(cuerpo);
        var operacion = contexto.Request.Url!.AbsolutePath.TrimEnd('/').Split('/').Last().ToLowerInvariant();

        Dictionary<string, object> respuesta;
        lock (_candado)
        {
            var usuario = campos["USUARIO"] ?? string.Empty;
            if (!_cuentas.TryGetValue(usuario, out var cuenta) || cuenta.Nip != (campos["NIP"] ?? string.Empty))
            {
                respuesta = Error("Usuario o NIP incorrectos.");
            }
            else
            {
                respuesta = operacion switch
                {
                    "saldo" => Exito("Consulta de saldo.", ("SALDO", cuenta.Saldo)),
                    "catalogo" => Exito("Catálogo de productos.", ("PRODUCTOS", _productos.Select(p => new Dictionary<string, object>
                    {
                        ["SKU"] = p.Sku, ["COMPANIA"] = p.Compania, ["DESCRIPCION"] = p.Descripcion, ["MONTO"] = p.Monto
                    }).ToList())),
                    "recarga" => HacerRecarga(usuario, cuenta, campos),
                    "consultatransaccion" => ConsultarTransaccion(usuario, campos),
                    "depositoenlinea" => ReportarDeposito(cuenta, campos),
                    _ => Error("Operación desconocida: " + operacion)
                };
            }
        }

        await ResponderJsonAsync(contexto, 200, respuesta);
    }

    private Dictionary<string, object> HacerRecarga(string usuario, Cuenta cuenta, System.Collections.Specialized.NameValueCollection campos)
    {
        var sku = campos["SKU"] ?? string.Empty;
        var telefono = campos["TELEFONO"] ?? string.Empty;
        var comercio = campos["TRANSACCION_COMERCIO"] ?? string.Empty;
        var producto = _productos.FirstOrDefault(p => p.Sku == sku);

        if (producto == null) return Error("Producto inexistente: " + sku);
        if (!decimal.TryParse(campos["MONTO"], NumberStyles.Number, CultureInfo.InvariantCulture, out var monto) || monto <= 0)
            return Error("Monto inválido.");
        if (producto.Monto > 0 && monto != producto.Monto) return Error("El monto no corresponde al producto.");
        if (!Regex.IsMatch(telefono, @"^\d{10}$")) return Error("Número telefónico inválido.");
        if (string.IsNullOrWhiteSpace(comercio)) return Error("Falta TRANSACCION_COMERCIO.");
        if (_recargas.Any(r => r.Usuario == usuario && r.TransaccionComercio == comercio)) return Error("Transacción duplicada.");
        if (cuenta.Saldo < monto) return Error("Saldo insuficiente.");

        cuenta.Saldo -= monto;
        // Folios restart at 1 for each stub instance: the first recharge gets folio 00000001 and
        // TX0000000001, which a real provider does not reuse.
        var numero = _siguienteFolio++;
        var recarga = new Recarga(usuario, numero.ToString("D8"), "TX" + numero.ToString("D10"), comercio, telefono, sku, monto, DateTime.UtcNow);
        _recargas.Add(recarga);

        return Exito("Recarga exitosa.",
            ("FOLIO", recarga.Folio), ("TRANSACCION_TAECEL", recarga.TransaccionTaecel), ("SALDO", cuenta.Saldo));
    }

    private Dictionary<string, object> ConsultarTransaccion(string usuario, System.Collections.Specialized.NameValueCollection campos)
    {
        // El adaptador envía en TRANSACCION_TAECEL el folio que recibió de la recarga.
        var taecel = campos["TRANSACCION_TAECEL"] ?? string.Empty;
        var comercio = campos["TRANSACCION_COMERCIO"] ?? string.Empty;
        var recarga = _recargas.FirstOrDefault(r => r.Usuario == usuario && taecel.Length > 0
                          && (r.Folio == taecel || r.TransaccionTaecel == taecel))
                      ?? _recargas.FirstOrDefault(r => r.Usuario == usuario && comercio.Length > 0 && r.TransaccionComercio == comercio);

        if (recarga == null)
        {
            return new Dictionary<string, object> { ["RESPUESTA"] = "NO_ENCONTRADA", ["MENSAJE"] = "No existe la transacción." };
        }

        return new Dictionary<string, object>
        {
            ["RESPUESTA"] = "APROBADA",
            ["MENSAJE"] = $"Recarga de {recarga.Monto.ToString(CultureInfo.InvariantCulture)} al {recarga.Telefono} aplicada.",
            ["FOLIO"] = recarga.Folio,
            ["TRANSACCION_TAECEL"] = recarga.TransaccionTaecel,
            ["TELEFONO"] = recarga.Telefono,
            ["MONTO"] = recarga.Monto
        };
    }

    private Dictionary<string, object> ReportarDeposito(Cuenta cuenta, System.Collections.Specialized.NameValueCollection campos)
    {
        var autorizacion = campos["AUTORIZACION"] ?? string.Empty;
        if (string.IsNullOrWhiteSpace(autorizacion)) return Error("Falta AUTORIZACION.");
        if (!decimal.TryParse(campos["MONTO"], NumberStyles.Number, CultureInfo.InvariantCulture, out var monto) || monto <= 0)
            return Error("Monto inválido.");
        if (!_depositos.Add(autorizacion)) return Error("El depósito ya fue reportado.");

        cuenta.Saldo += monto;
        return Exito($"Depósito de {campos["BANCO"]} liberado.", ("AUTORIZACION", autorizacion), ("SALDO", cuenta.Saldo));
    }

    private static Dictionary<string, object> Exito(string mensaje, params (string Clave, object Valor)[] datos)
    {
        var respuesta = new Dictionary<string, object> { ["RESPUESTA"] = "EXITO", ["MENSAJE"] = mensaje };
        foreach (var (clave, valor) in datos) respuesta[clave] = valor;
        return respuesta;
    }

    private static Dictionary<string, object> Error(string mensaje) =>
        new() { ["RESPUESTA"] = "ERROR", ["MENSAJE"] = mensaje };
}
