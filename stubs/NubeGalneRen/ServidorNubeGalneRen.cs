// Stand-in for the GalneRen cloud API (production host https://api.ventas-nube.example), written from
// the calls the program makes: 002 ClienteApiNube (ping, authentication by business code, sync batch),
// 002 WorkerEventosNubeSse (change-event stream), 005 ModeloVistaConfiguracion (catalogue push through
// /api/v1/sync/onboarding/* and /api/v1/sync/tickets/push, catalogue pull, dashboard summary), 003
// ServicioOAuthMercadoPago (Mercado Pago OAuth code exchange and token refresh), 005
// ModalVinculacionNubeGalneRen (account sign-up and e-mail login; Google sign-in is not rebuilt, so it
// is reported as unavailable), 005 ModeloVistaCatalogo (quick-add lookup in the global catalogue, token
// refresh) and 005 ModalEquiposEnlaceVpn / ModalVincularPorCodigoGalneRen (the VPN coordination server:
// devices, quota and one-time link codes; the tunnel itself is not stood in for).
// It keeps everything it receives in memory and answers from what it stored.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NubeGalneRen;

/// <summary>A request the stand-in answered: method, path and status code.</summary>
public sealed record SolicitudRegistrada(string Metodo, string Ruta, int Estado);

/// <summary>A sync event the stand-in stored from a batch, with the business its token belongs to.</summary>
public sealed record EventoRecibido(
    string NegocioId, string SucursalId, string CajaId,
    string EventoId, string TipoEvento, string Entidad, string EntidadId, string Payload);

/// <summary>
/// The cloud API on a loopback address other than 127.0.0.1 (ConfiguracionNubeGalneRen.ResolverUrlApi
/// rewrites "localhost" and "127.0.0.1" to the production URL). Port 0 picks a free port.
/// </summary>
public sealed class ServidorNubeGalneRen : IAsyncDisposable
{
    public const string HostPredeterminado = "127.0.0.2";

    private sealed class NegocioNube
    {
        public required string Codigo { get; init; }
        public required string NegocioId { get; init; }
        public DateTime CreadoEn { get; } = DateTime.UtcNow;
        /// <summary>The business name given at account sign-up.</summary>
        public string? Nombre { get; set; }
    }

    private sealed record CuentaNube(string Email, string HashPassword, string NegocioId);

    private sealed class DispositivoVpn
    {
        public required string Id { get; init; }
        public required string NegocioId { get; init; }
        public required string Tipo { get; init; }
        public required string Ip { get; init; }
        public string Nombre { get; set; } = string.Empty;
        public bool Activo { get; set; }
    }

    /// <summary>A one-time link code; DispositivoId is set when it re-links a device already listed.</summary>
    private sealed record CodigoVinculacion(string NegocioId, string Tipo, string NombreSugerido, DateTime ExpiraEn, string? DispositivoId);

    /// <summary>A business's VPN pool: the first three octets of its /24 and the gateway's public key.</summary>
    private sealed record PoolVpn(string Prefijo, string ClavePublica);

    private sealed class SinCicloDeConsola : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    private sealed record Flujo(string NegocioId, Channel<string> Canal);

    private readonly object _bloqueo = new();
    // Business codes and the cloud ids they authenticate as; both are accepted as "codigo".
    private readonly Dictionary<string, NegocioNube> _negocios = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _tokens = new(StringComparer.Ordinal);
    private readonly List<string> _codigosAutenticacion = new();
    private readonly List<EventoRecibido> _eventos = new();
    private readonly Dictionary<string, Dictionary<string, JsonObject>> _productos = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<string>> _cargas = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<Flujo> _flujos = new();
    private readonly HashSet<string> _codigosOAuthCanjeados = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _refreshTokensMercadoPago = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<SolicitudRegistrada> _solicitudes = new();
    private readonly Dictionary<string, CuentaNube> _cuentas = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _refreshTokens = new(StringComparer.Ordinal);
    private readonly Dictionary<string, byte[]> _imagenesPorCodigoBarras = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, PoolVpn> _poolsVpn = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DispositivoVpn> _dispositivosVpn = new();
    // Keyed by the code without its hyphens.
    private readonly Dictionary<string, CodigoVinculacion> _codigosVinculacion = new(StringComparer.OrdinalIgnoreCase);
    private long _siguienteUsuarioMercadoPago = 100000001;
    private WebApplication? _app;

    // The cloud trial is as long as the program's own trial.
    private const int DiasPruebaNube = 30;
    // The quota ModalEquiposEnlaceVpn assumes when the cloud sends none.
    private const int MaxDispositivosVpn = 2;

    public string Url { get; private set; } = string.Empty;

    public IReadOnlyList<SolicitudRegistrada> Solicitudes => _solicitudes.ToArray();

    public IReadOnlyList<EventoRecibido> EventosRecibidos
    {
        get { lock (_bloqueo) return _eventos.ToList(); }
    }

    /// <summary>The "codigo" values received by the authentication endpoint, in order.</summary>
    public IReadOnlyList<string> CodigosAutenticacion
    {
        get { lock (_bloqueo) return _codigosAutenticacion.ToList(); }
    }

    public int FlujosAbiertos
    {
        get { lock (_bloqueo) return _flujos.Count; }
    }

    /// <summary>Registers a business in the cloud (as its sign-up would) and returns its cloud id.</summary>
    public string RegistrarNegocio(string codigo)
    {
        lock (_bloqueo)
        {
            if (!_negocios.TryGetValue(codigo, out var negocio))
            {
                negocio = new NegocioNube { Codigo = codigo, NegocioId = Guid.NewGuid().ToString() };
                _negocios[codigo] = negocio;
                _negocios[negocio.NegocioId] = negocio;
            }
            return negocio.NegocioId;
        }
    }

    /// <summary>Registers the business if needed and issues an access token for it, as a login does.</summary>
    public string EmitirToken(string codigo)
    {
        RegistrarNegocio(codigo);
        lock (_bloqueo)
        {
            return EmitirTokenSinBloqueo(_negocios[codigo]);
        }
    }

    public async Task IniciarAsync(int puerto = 0, string host = HostPredeterminado)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        // The host that starts this server (a test run, Program) handles Ctrl+C and SIGTERM itself.
        builder.Services.AddSingleton<IHostLifetime, SinCicloDeConsola>();
        builder.WebHost.UseUrls($"http://{host}:{puerto}");
        var app = builder.Build();

        app.Use(async (ctx, siguiente) =>
        {
            await siguiente(ctx);
            _solicitudes.Enqueue(new SolicitudRegistrada(ctx.Request.Method, ctx.Request.Path.Value ?? string.Empty, ctx.Response.StatusCode));
        });

        app.MapGet("/api/v1/ping", Ping);
        // Handlers returning Task<IResult> also fit RequestDelegate, which would drop the result; Con()
        // makes them bind as route handlers.
        app.MapPost("/api/v1/auth/negocio", Con(AutenticarNegocioAsync));
        app.MapPost("/api/v1/sync/eventos-lote", Con(RecibirLoteAsync));
        app.MapGet("/api/v1/sync/eventos/stream", FlujoEventosAsync);
        app.MapGet("/api/v1/sync/catalogo/pull", DescargarCatalogo);
        app.MapPost("/api/v1/sync/onboarding/{recurso}", RecibirCargaAsync);
        app.MapPost("/api/v1/sync/tickets/push", Con(ctx => RecibirCargaAsync(ctx, "tickets")));
        app.MapPost("/api/v1/pagos/mercadopago/oauth/canjear", Con(CanjearCodigoMercadoPagoAsync));
        app.MapPost("/api/v1/pagos/mercadopago/oauth/refrescar", Con(RefrescarTokenMercadoPagoAsync));
        app.MapPost("/api/v1/auth/registro", Con(RegistrarCuentaAsync));
        app.MapPost("/api/v1/auth/login", Con(IniciarSesionAsync));
        app.MapPost("/api/v1/auth/refresh", Con(RefrescarSesionAsync));
        // Google sign-in is a sign-in service that is not rebuilt here.
        app.MapGet("/api/v1/auth/google/status", () => Results.Json(new { enabled = false }));
        app.MapGet("/api/v1/catalogo-global/{ean}", ConsultarCatalogoGlobal);
        app.MapGet("/api/v1/catalogo-global/{ean}/imagen.jpg", ImagenCatalogoGlobal);
        app.MapGet("/api/v1/negocios/resumen-dashboard", ResumenDashboard);
        app.MapGet("/api/v1/vpn/cuota", CuotaVpn);
        app.MapGet("/api/v1/vpn/dispositivos", ListarDispositivosVpn);
        app.MapPut("/api/v1/vpn/dispositivos/{id}", ActualizarDispositivoVpnAsync);
        app.MapDelete("/api/v1/vpn/dispositivos/{id}", QuitarDispositivoVpn);
        app.MapPost("/api/v1/vpn/dispositivos/{id}/regenerar-codigo", RegenerarCodigoVpn);
        app.MapPost("/api/v1/vpn/codigos-vinculacion", Con(CrearCodigoVinculacionAsync));
        app.MapPost("/api/v1/vpn/vincular-por-codigo", Con(VincularPorCodigoAsync));

        await app.StartAsync();
        _app = app;
        var direccion = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Url = direccion.TrimEnd('/');
    }

    private static Delegate Con(Func<HttpContext, Task<IResult>> manejador) => manejador;

    public async Task DetenerAsync()
    {
        if (_app is null) return;
        lock (_bloqueo)
        {
            // Ends the open streams so the server can stop without waiting for them.
            foreach (var flujo in _flujos) flujo.Canal.Writer.TryComplete();
        }
        await _app.StopAsync();
        await _app.DisposeAsync();
        _app = null;
    }

    public async ValueTask DisposeAsync() => await DetenerAsync();

    // ===== Autenticación =====

    private string EmitirTokenSinBloqueo(NegocioNube negocio)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = negocio.NegocioId;
        return token;
    }

    /// <summary>Business id behind the request's bearer token, or null when there is none or it is unknown.</summary>
    private string? NegocioDelToken(HttpContext ctx)
    {
        var cabecera = ctx.Request.Headers.Authorization.ToString();
        if (!cabecera.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = cabecera["Bearer ".Length..].Trim();
        lock (_bloqueo)
        {
            return _tokens.TryGetValue(token, out var negocioId) ? negocioId : null;
        }
    }

    private static IResult NoAutorizado() =>
        Results.Json(new { detail = "Token de acceso inválido o ausente." }, statusCode: StatusCodes.Status401Unauthorized);

    /// <summary>Without a token any caller may ping; a token that is sent must be valid.</summary>
    private IResult Ping(HttpContext ctx)
    {
        if (ctx.Request.Headers.ContainsKey("Authorization") && NegocioDelToken(ctx) is null)
            return NoAutorizado();
        return Results.Json(new { estado = "ok", hora = DateTime.UtcNow });
    }

    private async Task<IResult> AutenticarNegocioAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var codigo = cuerpo?["codigo"]?.GetValue<string>()?.Trim() ?? string.Empty;
        lock (_bloqueo)
        {
            _codigosAutenticacion.Add(codigo);
            if (codigo.Length == 0 || !_negocios.TryGetValue(codigo, out var negocio))
                return Results.Json(new { detail = "Código de negocio no registrado en la nube." }, statusCode: StatusCodes.Status401Unauthorized);

            return Results.Json(new { token = EmitirTokenSinBloqueo(negocio), negocioId = negocio.NegocioId });
        }
    }

    private static string HashPassword(string password) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    /// <summary>An access token (it opens every route that needs a token) and a refresh token for the business.</summary>
    private object EmitirSesionSinBloqueo(NegocioNube negocio)
    {
        var refresh = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _refreshTokens[refresh] = negocio.NegocioId;
        return new { access_token = EmitirTokenSinBloqueo(negocio), refresh_token = refresh };
    }

    private async Task<IResult> RegistrarCuentaAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var email = Texto(cuerpo, "email");
        var password = Texto(cuerpo, "password");
        if (email.Length == 0 || password.Length == 0)
            return Detalle("Faltan el correo o la contraseña.", StatusCodes.Status400BadRequest);

        lock (_bloqueo)
        {
            if (_cuentas.ContainsKey(email))
                return Detalle("Ya existe una cuenta con ese correo.", StatusCodes.Status409Conflict);

            // The desktop's own business id becomes the cloud id, so it also authenticates as a business code.
            var negocioId = Texto(cuerpo, "negocio_id_desktop") is { Length: > 0 } id ? id : Guid.NewGuid().ToString();
            if (!_negocios.TryGetValue(negocioId, out var negocio))
                _negocios[negocioId] = negocio = new NegocioNube { Codigo = negocioId, NegocioId = negocioId };
            negocio.Nombre = Texto(cuerpo, "nombre_negocio");
            _cuentas[email] = new CuentaNube(email, HashPassword(password), negocio.NegocioId);
            return Results.Json(EmitirSesionSinBloqueo(negocio));
        }
    }

    private async Task<IResult> IniciarSesionAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var email = Texto(cuerpo, "email");
        var password = Texto(cuerpo, "password");
        lock (_bloqueo)
        {
            if (!_cuentas.TryGetValue(email, out var cuenta) || cuenta.HashPassword != HashPassword(password))
                return Detalle("Correo o contraseña incorrectos.", StatusCodes.Status401Unauthorized);

            return Results.Json(EmitirSesionSinBloqueo(_negocios[cuenta.NegocioId]));
        }
    }

    private async Task<IResult> RefrescarSesionAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var refresh = Texto(cuerpo, "refresh_token");
        lock (_bloqueo)
        {
            // The refresh token rotates: the one used stops working.
            if (!_refreshTokens.Remove(refresh, out var negocioId))
                return Detalle("El refresh token no es válido.", StatusCodes.Status401Unauthorized);

            return Results.Json(EmitirSesionSinBloqueo(_negocios[negocioId]));
        }
    }

    // ===== Sincronización =====

    private async Task<IResult> RecibirLoteAsync(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        var cuerpo = await LeerObjetoAsync(ctx);
        if (cuerpo?["eventos"] is not JsonArray eventos)
            return Results.Json(new { detail = "El lote no trae eventos." }, statusCode: StatusCodes.Status400BadRequest);

        var sucursalId = cuerpo["sucursalId"]?.GetValue<string>() ?? string.Empty;
        var cajaId = cuerpo["cajaId"]?.GetValue<string>() ?? string.Empty;
        int nuevos = 0, repetidos = 0;
        var entidades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        lock (_bloqueo)
        {
            foreach (var nodo in eventos.OfType<JsonObject>())
            {
                var eventoId = nodo["eventoId"]?.GetValue<string>() ?? string.Empty;
                // A batch resent after a lost answer must not store its events twice.
                if (eventoId.Length == 0 || _eventos.Any(e => e.EventoId == eventoId && e.NegocioId == negocioId))
                {
                    repetidos++;
                    continue;
                }

                var entidad = nodo["entidad"]?.GetValue<string>() ?? string.Empty;
                _eventos.Add(new EventoRecibido(
                    negocioId, sucursalId, cajaId, eventoId,
                    nodo["tipoEvento"]?.GetValue<string>() ?? string.Empty,
                    entidad,
                    nodo["entidadId"]?.GetValue<string>() ?? string.Empty,
                    nodo["payload"]?.GetValue<string>() ?? string.Empty));
                entidades.Add(entidad);
                nuevos++;
            }
        }

        foreach (var entidad in entidades)
        {
            var area = AreaDeEntidad(entidad);
            if (area is not null) Emitir(negocioId, area, entidad);
        }

        return Results.Json(new { recibidos = nuevos, repetidos });
    }

    /// <summary>Change area of a synced entity, as named by the program's sync queue.</summary>
    private static string? AreaDeEntidad(string entidad)
    {
        var e = entidad.ToLowerInvariant();
        if (e.StartsWith("caja")) return "turno_caja";
        if (e.StartsWith("cliente") || e.StartsWith("abono")) return "clientes";
        if (e.StartsWith("promocion")) return "promociones";
        if (e.StartsWith("producto") || e.StartsWith("categoria") || e.StartsWith("catalogo")) return "catalogo";
        if (e.StartsWith("inventario") || e.StartsWith("venta") || e.StartsWith("compra")
            || e.StartsWith("devolucion") || e.StartsWith("traspaso") || e.StartsWith("entrada")
            || e.StartsWith("cancelacion") || e.StartsWith("envase"))
            return "stock";
        return null;
    }

    /// <summary>Change area of an onboarding upload; users change no screen's data.</summary>
    private static string? AreaDeCarga(string recurso) => recurso.ToLowerInvariant() switch
    {
        "negocio" => "sucursales",
        "unidades" or "impuestos" or "categorias" or "productos" or "imagenes-productos" or "proveedores" => "catalogo",
        "clientes" or "abonos-clientes" => "clientes",
        "compras" or "movimientos" or "tickets" => "stock",
        "turnos" => "turno_caja",
        _ => null
    };

    private async Task<IResult> RecibirCargaAsync(HttpContext ctx, string recurso)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        using var lector = new StreamReader(ctx.Request.Body);
        var texto = await lector.ReadToEndAsync();
        JsonNode? cuerpo;
        try { cuerpo = JsonNode.Parse(texto); }
        catch (JsonException) { return Results.Json(new { detail = "JSON inválido." }, statusCode: StatusCodes.Status400BadRequest); }

        int recibidos;
        lock (_bloqueo)
        {
            var clave = $"{negocioId}/{recurso}";
            if (!_cargas.TryGetValue(clave, out var lista)) _cargas[clave] = lista = new List<string>();
            lista.Add(texto);

            if (string.Equals(recurso, "productos", StringComparison.OrdinalIgnoreCase))
            {
                if (!_productos.TryGetValue(negocioId, out var catalogo))
                    _productos[negocioId] = catalogo = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
                var productos = (cuerpo?["productos"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                foreach (var p in productos)
                {
                    var productoId = p["productoId"]?.ToString();
                    if (!string.IsNullOrWhiteSpace(productoId))
                        catalogo[productoId] = (JsonObject)p.DeepClone();
                }
                recibidos = productos.Count;
            }
            else if (string.Equals(recurso, "imagenes-productos", StringComparison.OrdinalIgnoreCase))
            {
                // Kept by barcode for the global catalogue; the last image pushed for a barcode wins.
                var imagenes = (cuerpo as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                foreach (var imagen in imagenes)
                {
                    var codigoBarras = imagen["codigoBarras"]?.ToString().Trim();
                    var base64 = imagen["imagenBase64"]?.ToString();
                    if (!string.IsNullOrEmpty(codigoBarras) && !string.IsNullOrEmpty(base64))
                        _imagenesPorCodigoBarras[codigoBarras] = Convert.FromBase64String(base64);
                }
                recibidos = imagenes.Count;
            }
            else
            {
                recibidos = cuerpo is JsonArray arreglo ? arreglo.Count : 1;
            }
        }

        var area = AreaDeCarga(recurso);
        if (area is not null) Emitir(negocioId, area, recurso);
        return Results.Json(new { recibidos });
    }

    /// <summary>The business's catalogue as uploaded, in the snake_case shape the program's pull reads.</summary>
    private IResult DescargarCatalogo(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        List<object> productos;
        lock (_bloqueo)
        {
            productos = (_productos.TryGetValue(negocioId, out var catalogo) ? catalogo.Values : Enumerable.Empty<JsonObject>())
                .Select(p => (object)new
                {
                    producto_id = p["productoId"]?.ToString(),
                    nombre = p["nombre"]?.ToString(),
                    codigo_barras = p["codigoBarras"]?.ToString(),
                    precio_venta_centavos = p["precioCentavos"]?.GetValue<long>() ?? 0,
                    precio_compra_centavos = p["costoCentavos"]?.GetValue<long>() ?? 0,
                    activo = true,
                    se_vende_a_granel = p["esGranel"]?.GetValue<bool>() ?? false,
                    controla_stock = p["requiereInventario"]?.GetValue<bool>() ?? true,
                    stock_actual = p["stockInicial"]?.GetValue<decimal>()
                })
                .ToList();
        }

        return Results.Json(new { hasta = DateTime.UtcNow.ToString("O"), productos });
    }

    // ===== Catálogo global y resumen del negocio =====

    /// <summary>
    /// What the businesses that pushed this barcode agree on: the most common name, unit and category,
    /// and the lowest, median and highest of their prices.
    /// </summary>
    private IResult ConsultarCatalogoGlobal(HttpContext ctx, string ean)
    {
        if (NegocioDelToken(ctx) is null) return NoAutorizado();

        List<JsonObject> productos;
        bool conImagen;
        lock (_bloqueo)
        {
            productos = _productos.Values.SelectMany(catalogo => catalogo.Values)
                .Where(p => string.Equals(p["codigoBarras"]?.ToString().Trim(), ean, StringComparison.OrdinalIgnoreCase))
                .ToList();
            conImagen = _imagenesPorCodigoBarras.ContainsKey(ean);
        }
        if (productos.Count == 0)
            return Detalle("Ningún negocio ha publicado ese código de barras.", StatusCodes.Status404NotFound);

        var precios = productos.Select(p => p["precioCentavos"]?.GetValue<long>() ?? 0).Where(c => c > 0).Order().ToList();
        return Results.Json(new
        {
            nombre = MasFrecuente(productos, "nombre"),
            unidad_medida_clave = MasFrecuente(productos, "unidadClave"),
            categoria_sugerida = MasFrecuente(productos, "categoriaNombre"),
            imagen_url = conImagen ? $"{Url}/api/v1/catalogo-global/{Uri.EscapeDataString(ean)}/imagen.jpg" : null,
            precio_min_centavos = precios.Count > 0 ? precios[0] : (long?)null,
            precio_sugerido_centavos = precios.Count > 0 ? (precios[(precios.Count - 1) / 2] + precios[precios.Count / 2]) / 2 : (long?)null,
            precio_max_centavos = precios.Count > 0 ? precios[^1] : (long?)null
        });
    }

    /// <summary>The value most products give a field, or null when none gives one.</summary>
    private static string? MasFrecuente(IEnumerable<JsonObject> productos, string campo) =>
        productos.Select(p => p[campo]?.ToString().Trim())
            .Where(v => !string.IsNullOrEmpty(v))
            .GroupBy(v => v!, StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count())
            .Select(g => g.Key)
            .FirstOrDefault();

    /// <summary>The image last pushed for the barcode, public as the caller expects.</summary>
    private IResult ImagenCatalogoGlobal(string ean)
    {
        lock (_bloqueo)
        {
            return _imagenesPorCodigoBarras.TryGetValue(ean, out var imagen)
                ? Results.Bytes(imagen, "image/jpeg")
                : Detalle("No hay imagen para ese código de barras.", StatusCodes.Status404NotFound);
        }
    }

    /// <summary>The trial left since the business joined the cloud, and counts of what it pushed.</summary>
    private IResult ResumenDashboard(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        lock (_bloqueo)
        {
            var diasRestantes = Math.Max(0, DiasPruebaNube - (int)(DateTime.UtcNow - _negocios[negocioId].CreadoEn).TotalDays);
            return Results.Json(new
            {
                negocio = new { suscripcion_estado = diasRestantes > 0 ? "prueba" : "vencida", dias_restantes_prueba = diasRestantes },
                resumen = new
                {
                    total_productos = _productos.TryGetValue(negocioId, out var catalogo) ? catalogo.Count : 0,
                    total_categorias = ContarDistintosSinBloqueo(negocioId, "categorias", "categoriaId"),
                    total_unidades = ContarDistintosSinBloqueo(negocioId, "unidades", "unidadId"),
                    total_clientes = ContarDistintosSinBloqueo(negocioId, "clientes", "clienteId"),
                    total_proveedores = ContarDistintosSinBloqueo(negocioId, "proveedores", "proveedorId"),
                    total_tickets = ContarDistintosSinBloqueo(negocioId, "tickets", "folioTicket")
                }
            });
        }
    }

    /// <summary>Distinct ids over every upload of a resource (a list, or the "tickets" of a ticket push).</summary>
    private int ContarDistintosSinBloqueo(string negocioId, string recurso, string campoId)
    {
        if (!_cargas.TryGetValue($"{negocioId}/{recurso}", out var textos)) return 0;
        return textos.Select(t => JsonNode.Parse(t))
            .SelectMany(n => (n as JsonArray ?? n?["tickets"] as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>())
            .Select(o => o[campoId]?.ToString())
            .Where(id => !string.IsNullOrEmpty(id))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();
    }

    /// <summary>The name in the business's last "negocio" upload, else the one given at sign-up.</summary>
    private string NombreNegocioSinBloqueo(string negocioId)
    {
        var nombre = _cargas.TryGetValue($"{negocioId}/negocio", out var textos) ? JsonNode.Parse(textos[^1])?["nombre"]?.ToString() : null;
        return nombre ?? _negocios[negocioId].Nombre ?? _negocios[negocioId].Codigo;
    }

    // ===== Coordinación VPN: equipos y códigos de vinculación (el túnel queda fuera) =====

    /// <summary>The business's pool: 10.100.1.0/24 for the first, 10.100.2.0/24 for the next, …</summary>
    private PoolVpn PoolSinBloqueo(string negocioId)
    {
        if (!_poolsVpn.TryGetValue(negocioId, out var pool))
            _poolsVpn[negocioId] = pool = new PoolVpn($"10.100.{_poolsVpn.Count + 1}", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        return pool;
    }

    private int ActivosSinBloqueo(string negocioId, string? excepto = null) =>
        _dispositivosVpn.Count(d => d.NegocioId == negocioId && d.Activo && d.Id != excepto);

    private static IResult CupoLleno() =>
        Detalle($"Tu plan permite {MaxDispositivosVpn} equipos activos. Pausa o elimina uno para enlazar otro.", StatusCodes.Status403Forbidden);

    private static object DispositivoJson(DispositivoVpn d) =>
        new { dispositivo_id = d.Id, nombre = d.Nombre, tipo_dispositivo = d.Tipo, ip_asignada = d.Ip, activo = d.Activo };

    private DispositivoVpn? DispositivoSinBloqueo(string negocioId, string id) =>
        _dispositivosVpn.FirstOrDefault(d => d.NegocioId == negocioId && d.Id == id);

    private void QuitarCodigosDeDispositivoSinBloqueo(string dispositivoId)
    {
        foreach (var clave in _codigosVinculacion.Where(c => c.Value.DispositivoId == dispositivoId).Select(c => c.Key).ToList())
            _codigosVinculacion.Remove(clave);
    }

    private IResult CuotaVpn(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        lock (_bloqueo)
        {
            var activos = ActivosSinBloqueo(negocioId);
            return Results.Json(new
            {
                dispositivos_activos = activos,
                max_dispositivos = MaxDispositivosVpn,
                ilimitado = false,
                puede_agregar = activos < MaxDispositivosVpn
            });
        }
    }

    private IResult ListarDispositivosVpn(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        lock (_bloqueo)
        {
            return Results.Json(_dispositivosVpn.Where(d => d.NegocioId == negocioId).Select(DispositivoJson).ToList());
        }
    }

    /// <summary>Reactivates (or pauses) a device; reactivating needs a free place in the quota.</summary>
    private async Task<IResult> ActualizarDispositivoVpnAsync(HttpContext ctx, string id)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        var activo = (await LeerObjetoAsync(ctx))?["activo"]?.GetValue<bool>();
        lock (_bloqueo)
        {
            var dispositivo = DispositivoSinBloqueo(negocioId, id);
            if (dispositivo is null) return Detalle("Equipo no encontrado.", StatusCodes.Status404NotFound);
            if (activo == true && !dispositivo.Activo && ActivosSinBloqueo(negocioId) >= MaxDispositivosVpn) return CupoLleno();
            if (activo.HasValue) dispositivo.Activo = activo.Value;
            return Results.Json(DispositivoJson(dispositivo));
        }
    }

    /// <summary>Pauses a device (it stays listed and frees its place), or with ?permanente=true removes it.</summary>
    private IResult QuitarDispositivoVpn(HttpContext ctx, string id)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        lock (_bloqueo)
        {
            var dispositivo = DispositivoSinBloqueo(negocioId, id);
            if (dispositivo is null) return Detalle("Equipo no encontrado.", StatusCodes.Status404NotFound);
            if (string.Equals(ctx.Request.Query["permanente"], "true", StringComparison.OrdinalIgnoreCase))
            {
                _dispositivosVpn.Remove(dispositivo);
                QuitarCodigosDeDispositivoSinBloqueo(id);
            }
            else
            {
                dispositivo.Activo = false;
            }
        }
        return Results.NoContent();
    }

    /// <summary>Revokes the device's link (paused until it links again) and issues a 15-minute code that re-links it.</summary>
    private IResult RegenerarCodigoVpn(HttpContext ctx, string id)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        lock (_bloqueo)
        {
            var dispositivo = DispositivoSinBloqueo(negocioId, id);
            if (dispositivo is null) return Detalle("Equipo no encontrado.", StatusCodes.Status404NotFound);
            dispositivo.Activo = false;
            QuitarCodigosDeDispositivoSinBloqueo(id);
            var datos = new CodigoVinculacion(negocioId, dispositivo.Tipo, dispositivo.Nombre, DateTime.UtcNow.AddMinutes(15), dispositivo.Id);
            return Results.Json(new { codigo = CrearCodigoSinBloqueo(datos) });
        }
    }

    private async Task<IResult> CrearCodigoVinculacionAsync(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null) return NoAutorizado();

        var cuerpo = await LeerObjetoAsync(ctx);
        var minutos = cuerpo?["expira_minutos"]?.GetValue<int>() ?? 15;
        var tipo = Texto(cuerpo, "tipo_dispositivo") is { Length: > 0 } t ? t : "universal";
        lock (_bloqueo)
        {
            if (ActivosSinBloqueo(negocioId) >= MaxDispositivosVpn) return CupoLleno();
            var datos = new CodigoVinculacion(negocioId, tipo, Texto(cuerpo, "nombre_sugerido"), DateTime.UtcNow.AddMinutes(minutos), null);
            return Results.Json(new { codigo = CrearCodigoSinBloqueo(datos) });
        }
    }

    /// <summary>A code in the form the link screen shows (MXP-8492-K7), kept until it is used or expires.</summary>
    private string CrearCodigoSinBloqueo(CodigoVinculacion datos)
    {
        const string letras = "ABCDEFGHJKLMNPQRSTUVWXYZ";
        string codigo;
        do
        {
            codigo = $"{RandomNumberGenerator.GetString(letras, 3)}-{RandomNumberGenerator.GetInt32(10000):D4}-{RandomNumberGenerator.GetString(letras + "23456789", 2)}";
        }
        while (_codigosVinculacion.ContainsKey(codigo.Replace("-", "")));
        _codigosVinculacion[codigo.Replace("-", "")] = datos;
        return codigo;
    }

    /// <summary>
    /// Links the station that types a code (no token: it has none yet). The code works once; the device
    /// then appears in the business's list with the next free address of its pool.
    /// </summary>
    private async Task<IResult> VincularPorCodigoAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var clave = Texto(cuerpo, "codigo").ToUpperInvariant().Replace(" ", "").Replace("-", "");
        lock (_bloqueo)
        {
            if (!_codigosVinculacion.TryGetValue(clave, out var datos) || datos.ExpiraEn < DateTime.UtcNow)
            {
                _codigosVinculacion.Remove(clave);
                return Detalle("El código no es válido o ya expiró. Genera uno nuevo en la Computadora Principal.", StatusCodes.Status404NotFound);
            }
            if (ActivosSinBloqueo(datos.NegocioId, datos.DispositivoId) >= MaxDispositivosVpn) return CupoLleno();
            _codigosVinculacion.Remove(clave);

            var pool = PoolSinBloqueo(datos.NegocioId);
            var dispositivo = datos.DispositivoId is null ? null : DispositivoSinBloqueo(datos.NegocioId, datos.DispositivoId);
            if (dispositivo is null)
            {
                // A universal code is typed at this route by another PC of the business: a till terminal.
                var usadas = _dispositivosVpn.Where(d => d.NegocioId == datos.NegocioId).Select(d => d.Ip).ToHashSet();
                dispositivo = new DispositivoVpn
                {
                    Id = Guid.NewGuid().ToString(),
                    NegocioId = datos.NegocioId,
                    Tipo = datos.Tipo == "universal" ? "terminal_caja" : datos.Tipo,
                    // .1 is the gateway and .2 the main computer (InformacionPoolVpnDto.IpMatrizFirebird).
                    Ip = Enumerable.Range(3, 252).Select(h => $"{pool.Prefijo}.{h}").First(ip => !usadas.Contains(ip))
                };
                _dispositivosVpn.Add(dispositivo);
            }
            dispositivo.Nombre = Texto(cuerpo, "nombre_equipo") is { Length: > 0 } n ? n : datos.NombreSugerido;
            dispositivo.Activo = true;

            var config = $"""
                [Interface]
                PrivateKey = {Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))}
                Address = {dispositivo.Ip}/32

                [Peer]
                PublicKey = {pool.ClavePublica}
                AllowedIPs = {pool.Prefijo}.0/24
                Endpoint = {ctx.Request.Host.Host}:51820
                PersistentKeepalive = 25
                """;
            return Results.Json(new
            {
                ip_asignada = dispositivo.Ip,
                ip_matriz = $"{pool.Prefijo}.2",
                subred = $"{pool.Prefijo}.0/24",
                proveedor = "wireguard",
                config_texto = config,
                negocio_nombre = NombreNegocioSinBloqueo(datos.NegocioId)
            });
        }
    }

    // ===== Flujo de eventos (text/event-stream) =====

    private async Task FlujoEventosAsync(HttpContext ctx)
    {
        var negocioId = NegocioDelToken(ctx);
        if (negocioId is null)
        {
            await NoAutorizado().ExecuteAsync(ctx);
            return;
        }

        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers.CacheControl = "no-cache";
        var flujo = new Flujo(negocioId, Channel.CreateUnbounded<string>());
        lock (_bloqueo) _flujos.Add(flujo);
        try
        {
            await ctx.Response.WriteAsync(": conectado\n\n", ctx.RequestAborted);
            await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            await foreach (var mensaje in flujo.Canal.Reader.ReadAllAsync(ctx.RequestAborted))
            {
                await ctx.Response.WriteAsync(mensaje, ctx.RequestAborted);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted);
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            lock (_bloqueo) _flujos.Remove(flujo);
        }
    }

    /// <summary>Sends one change event to every open stream of the business.</summary>
    private void Emitir(string negocioId, string area, string origen)
    {
        var datos = JsonSerializer.Serialize(new { area, origen, ocurridoEn = DateTime.UtcNow });
        var mensaje = $"event: {area}\ndata: {datos}\n\n";
        lock (_bloqueo)
        {
            foreach (var flujo in _flujos.Where(f => f.NegocioId == negocioId))
                flujo.Canal.Writer.TryWrite(mensaje);
        }
    }

    // ===== Mercado Pago OAuth =====

    private async Task<IResult> CanjearCodigoMercadoPagoAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var codigo = cuerpo?["code"]?.GetValue<string>()?.Trim() ?? string.Empty;
        var redirectUri = cuerpo?["redirect_uri"]?.GetValue<string>() ?? string.Empty;
        if (codigo.Length == 0 || redirectUri.Length == 0)
            return Results.Json(new { error = "invalid_request", error_description = "Faltan code o redirect_uri." }, statusCode: StatusCodes.Status400BadRequest);

        lock (_bloqueo)
        {
            // An authorization code is good for one exchange only.
            if (!_codigosOAuthCanjeados.Add(codigo))
                return Results.Json(new { error = "invalid_grant", error_description = "El código de autorización ya fue usado." }, statusCode: StatusCodes.Status400BadRequest);

            return Results.Json(EmitirTokensMercadoPagoSinBloqueo(_siguienteUsuarioMercadoPago++));
        }
    }

    private async Task<IResult> RefrescarTokenMercadoPagoAsync(HttpContext ctx)
    {
        var cuerpo = await LeerObjetoAsync(ctx);
        var refresh = cuerpo?["refresh_token"]?.GetValue<string>()?.Trim() ?? string.Empty;
        lock (_bloqueo)
        {
            // The refresh token rotates: the one used stops working.
            if (!_refreshTokensMercadoPago.Remove(refresh, out var usuarioId))
                return Results.Json(new { error = "invalid_grant", error_description = "El refresh token no es válido." }, statusCode: StatusCodes.Status400BadRequest);

            return Results.Json(EmitirTokensMercadoPagoSinBloqueo(usuarioId));
        }
    }

    private object EmitirTokensMercadoPagoSinBloqueo(long usuarioId)
    {
        var refresh = "TG-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        _refreshTokensMercadoPago[refresh] = usuarioId;
        return new
        {
            access_token = "APP_USR-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
            refresh_token = refresh,
            public_key = "APP_USR-" + Guid.NewGuid(),
            token_type = "bearer",
            scope = "offline_access read write",
            user_id = usuarioId,
            expires_in = 15552000
        };
    }

    private static async Task<JsonObject?> LeerObjetoAsync(HttpContext ctx)
    {
        try
        {
            return await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string Texto(JsonObject? cuerpo, string campo) =>
        cuerpo?[campo]?.GetValue<string>()?.Trim() ?? string.Empty;

    private static IResult Detalle(string detalle, int estado) =>
        Results.Json(new { detail = detalle }, statusCode: estado);
}
