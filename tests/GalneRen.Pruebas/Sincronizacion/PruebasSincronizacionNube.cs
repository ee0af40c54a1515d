/*
 * Sends the local sync queue to the cloud stub and checks the HTTP requests, the stored
 * preferences, the queue counts and the reported status. Each test gets a new EntornoNube, saves
 * cloud settings, queues events and then calls one sync service or starts background workers. The
 * stub records every request with its route and status code, and EstadosDeEnvio reads the sync
 * route's codes in order, so a retry after a 401 shows up as the sequence 401 then 200.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GalneRen.Nucleo.Contratos;
using GalneRen.Sincronizacion;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace GalneRen.Pruebas.Sincronizacion;

/// <summary>Upload of the sync queue to GalneRen Cloud (stand-in stubs/NubeGalneRen), and its live change stream.</summary>
public class PruebasSincronizacionNube : IAsyncLifetime
{
    /// <summary>
    /// Set in InitializeAsync, which xUnit calls before each test on a new instance.
    /// </summary>
    private EntornoNube _e = null!;

    public async Task InitializeAsync() => _e = await EntornoNube.CrearAsync();

    public async Task DisposeAsync() => await _e.DisposeAsync();

    /// <summary>
    /// Status codes of the requests to the sync route, in the order the stub recorded them, with
    /// all other routes left out.
    /// </summary>
    private IEnumerable<int> EstadosDeEnvio() =>
        _e.Nube.Solicitudes.Where(s => s.Ruta == Constantes.RutaSincronizacion).Select(s => s.Estado);

    [Fact]
    public async Task LosEventosEnColaSubenEnUnSoloLoteYQuedanEnviados()
    {
        // A token issued by the stub for the known code, so the first send is accepted.
        await _e.ConfigurarNubeAsync(token: _e.Nube.EmitirToken(EntornoNube.CodigoNegocioNube));
        var ids = new[] { await _e.EncolarEventoAsync(), await _e.EncolarEventoAsync(), await _e.EncolarEventoAsync() };

        // Configuración calls it as IServicioSincronizacion; the worker and the status bar use
        // IServicioSincronizacionNube: both are the one instance.
        var resultado = await _e.Servicio<IServicioSincronizacion>().SincronizarLoteAsync();

        Assert.True(resultado.IsExito, resultado.Mensaje);
        // Three events in, three reported sent, and one request with status 200 shows they went up
        // together in one batch.
        Assert.Equal(3, resultado.Datos);
        Assert.Equal(new[] { 200 }, EstadosDeEnvio());
        // Both lists are sorted before comparing, so the order events are sent in doesn't matter.
        Assert.Equal(ids.Order(), _e.Nube.EventosRecibidos.Select(ev => ev.EventoId).Order());
        Assert.Equal(0, await _e.ContarPendientesAsync());
        // Resolving the other interface gives the same instance, so the state here reflects the
        // batch just sent.
        var estado = _e.Servicio<IServicioSincronizacionNube>().EstadoActual;
        Assert.Equal(0, estado.EventosPendientes);
        Assert.NotNull(estado.UltimaSincronizacion);
    }

    [Fact]
    public async Task UnRechazo401AutenticaConElCodigoGuardadoYReenviaUnaVez()
    {
        // Registering returns the business id the cloud gives this code; the test later expects it
        // to be stored locally.
        var negocioEnNube = _e.Nube.RegistrarNegocio(EntornoNube.CodigoNegocioNube);
        // No token is saved, so the first send gets a 401 and the program has to log in with this
        // code.
        await _e.ConfigurarNubeAsync(codigoNegocio: EntornoNube.CodigoNegocioNube);
        var id = await _e.EncolarEventoAsync();

        var resultado = await _e.Servicio<IServicioSincronizacionNube>().SincronizarLoteNubeAsync();

        Assert.True(resultado.IsExito, resultado.Mensaje);
        Assert.Equal(new[] { EntornoNube.CodigoNegocioNube }, _e.Nube.CodigosAutenticacion);
        // Exactly one retry after logging in: 401 and then 200, with no further attempts.
        Assert.Equal(new[] { 401, 200 }, EstadosDeEnvio());
        Assert.Equal(id, Assert.Single(_e.Nube.EventosRecibidos).EventoId);
        Assert.Equal(0, await _e.ContarPendientesAsync());
        // The new token and the cloud's business id are kept for the next sends.
        var preferencias = _e.Servicio<IRepositorioPreferencias>();
        Assert.False(string.IsNullOrEmpty(await preferencias.ObtenerPreferenciaAsync(EntornoNube.NegocioId, Constantes.ClaveApiToken)));
        Assert.Equal(negocioEnNube, await preferencias.ObtenerPreferenciaAsync(EntornoNube.NegocioId, Constantes.ClaveNegocioIdNube));
    }

    [Fact]
    public async Task SiLaNubeNoReconoceElCodigoNoHayReenvioYElFalloQuedaEnElEvento()
    {
        // A code the stub never registered, so logging in fails after the first 401.
        await _e.ConfigurarNubeAsync(codigoNegocio: "NEG-DESCONOCIDO");
        await _e.EncolarEventoAsync();

        var resultado = await _e.Servicio<IServicioSincronizacionNube>().SincronizarLoteNubeAsync();

        Assert.False(resultado.IsExito);
        Assert.Equal(Constantes.MensajeErrorAutenticacion, resultado.CodigoError);
        // A single 401 shows that no retry happens when logging in fails.
        Assert.Equal(new[] { 401 }, EstadosDeEnvio());
        var evento = Assert.Single(await _e.Servicio<IRepositorioSync>().ObtenerEventosPendientesAsync());
        // The failed attempt is written on the queued event: one attempt counted, with the
        // credentials message.
        Assert.Equal(1, evento.Intentos);
        Assert.Equal(Constantes.MensajeCredencialesInvalidas, evento.ErrorMensaje);
    }

    [Fact]
    public async Task ConLaNubeCaidaLosEventosSiguenPendientesYElEstadoLoRegistra()
    {
        await _e.ConfigurarNubeAsync(token: _e.Nube.EmitirToken(EntornoNube.CodigoNegocioNube));
        await _e.EncolarEventoAsync();
        await _e.EncolarEventoAsync();
        // Stopping the stub makes every request fail to connect, which is different from a
        // rejection by the server.
        await _e.Nube.DetenerAsync();

        var servicio = _e.Servicio<IServicioSincronizacionNube>();
        var resultado = await servicio.SincronizarLoteNubeAsync();

        Assert.False(resultado.IsExito);
        Assert.Equal(ConstantesSync.CodigoSinConexionNube, resultado.CodigoError);
        // Both events stay pending and the status reports the program offline with the same count
        // and message.
        Assert.Equal(2, await _e.ContarPendientesAsync());
        Assert.False(servicio.EstadoActual.EstaEnLinea);
        Assert.Equal(2, servicio.EstadoActual.EventosPendientes);
        Assert.Equal(ConstantesSync.MensajeSinConexionNube, servicio.EstadoActual.UltimoMensaje);
    }

    [Fact]
    public async Task UnClienteLanNoEnviaNadaALaNube()
    {
        await _e.ConfigurarNubeAsync(token: _e.Nube.EmitirToken(EntornoNube.CodigoNegocioNube));
        await _e.EncolarEventoAsync();
        // Reconfigures this till as a LAN client of another server, so it must leave cloud traffic
        // to that server.
        _e.Servicio<IServicioEstadoConexion>().ReconfigurarServidor("127.0.0.1", 3051, "cliente");

        // Only the upload worker and the live-stream worker are started; the test's own StartAsync
        // calls take the place of the host.
        var trabajadores = _e.Servicios.GetServices<IHostedService>().OfType<BackgroundService>()
            .Where(t => t is WorkerSincronizacionNube or WorkerEventosNubeSse).ToList();
        Assert.Equal(2, trabajadores.Count);
        foreach (var t in trabajadores) await t.StartAsync(CancellationToken.None);

        // On a LAN client both end at once instead of waiting for their first cycle.
        await Task.WhenAll(trabajadores.Select(t => t.ExecuteTask!)).WaitAsync(TimeSpan.FromSeconds(3));
        Assert.Empty(_e.Nube.Solicitudes);
        // The event queued before the switch is still pending, because nothing was sent.
        Assert.Equal(1, await _e.ContarPendientesAsync());
    }

    [Fact]
    public async Task ProbarLaUrlDistingueUnTokenValidoDeUnoRechazado()
    {
        // Tests a URL and token pair directly, without saving them and without sending any events.
        var cliente = _e.Servicio<IClienteApiNube>();

        var valido = await cliente.ProbarConexionUrlAsync(_e.Nube.Url, _e.Nube.EmitirToken(EntornoNube.CodigoNegocioNube));
        var rechazado = await cliente.ProbarConexionUrlAsync(_e.Nube.Url, "token-vencido");

        Assert.True(valido.IsExito, valido.Mensaje);
        Assert.False(rechazado.IsExito);
        // A token the stub doesn't know comes back with the authentication error code, not as a
        // connection failure.
        Assert.Equal(Constantes.MensajeCodigoErrorAutenticacion, rechazado.CodigoError);
    }

    [Fact]
    public async Task UnCambioDeCatalogoEnLaNubeRefrescaLasPantallas()
    {
        await _e.ConfigurarNubeAsync(token: _e.Nube.EmitirToken(EntornoNube.CodigoNegocioNube));
        // Completed by the change event; TrySetResult lets the event fire more than once without
        // throwing.
        var catalogoModificado = new TaskCompletionSource();
        _e.Servicio<IServicioNotificacionCambios>().CatalogoModificado += () => catalogoModificado.TrySetResult();
        var trabajador = _e.Servicios.GetServices<IHostedService>().OfType<WorkerEventosNubeSse>().Single();
        await trabajador.StartAsync(CancellationToken.None);
        try
        {
            // Waits until the worker has one stream open to the stub before the upload, so the
            // change isn't announced while no stream is listening.
            await EsperarAsync(() => _e.Nube.FlujosAbiertos == 1);

            // Another till uploads a product, as Configuración's "Subir catálogo" does.
            using var http = new HttpClient();
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _e.Nube.EmitirToken(EntornoNube.CodigoNegocioNube));
            // A separate HttpClient with its own Bearer token plays the other till and posts
            // straight to the stub's onboarding route.
            using var respuesta = await http.PostAsJsonAsync(_e.Nube.Url + "/api/v1/sync/onboarding/productos", new
            {
                lote = 1,
                totalLotes = 1,
                productos = new[] { new { productoId = Guid.NewGuid(), nombre = "Refresco 600 ml", precioCentavos = 1800 } }
            });
            respuesta.EnsureSuccessStatusCode();

            // Passes only if the stream delivers the change and the program raises
            // CatalogoModificado within five seconds.
            await catalogoModificado.Task.WaitAsync(TimeSpan.FromSeconds(5));
        }
        finally
        {
            // Stops the worker whether or not the wait timed out, so its stream doesn't outlive
            // the test.
            await trabajador.StopAsync(CancellationToken.None);
        }
    }

    /// <summary>
    /// Checks the condition every 50 ms and throws TimeoutException once five seconds have passed.
    /// </summary>
    private static async Task EsperarAsync(Func<bool> condicion)
    {
        var limite = DateTime.UtcNow.AddSeconds(5);
        while (!condicion())
        {
            if (DateTime.UtcNow > limite) throw new TimeoutException("La condición no se cumplió a tiempo.");
            await Task.Delay(50);
        }
    }
}
