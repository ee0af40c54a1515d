// Stand-in for the GalneRen cloud API (production host https://api.ventas-nube.example), written from
// the calls the program makes: 002 ClienteApiNube (ping, authentication by business code, sync batch),
// 002 WorkerEventosNubeSse (change-event stream), 005 ModeloVistaConfiguracion (catalogue push through
// /api/v1/sync/onboarding/* and /api/v1/sync/tickets/push, catalogue pull) and 003
// ServicioOAuthMercadoPago (Mercado Pago OAuth code exchange and token refresh).
// It keeps everything it receives in memory and answers from what it stored.
using System.Collections.Concurrent;
using System.Security.Cryptography;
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
    }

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
    private long _siguienteUsuarioMercadoPago = 100000001;
    private WebApplication? _app;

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
}
