/*
 * Exercises LAN synchronisation between a server station holding the central database and a
 * cashier station that keeps a local contingency database. RedLocal starts the server and seeds it
 * with 10 units of stock. It then reconfigures the program as a client that points at the same
 * central path plus a new local path, and starts the cashier. One test downloads the catalogue
 * into the local database and checks integrity before and after the central catalogue changes. The
 * other records a sale while the cashier is marked offline, checks that it is queued and absent
 * from the server, then pushes it once the cashier is back online.
 */
using GalneRen.Datos.ConexionBD;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Datos;

/// <summary>Un servidor (base central) y una caja cliente con su base local de contingencia.</summary>
public sealed class RedLocal : IAsyncLifetime
{
    public EstacionPrueba Servidor { get; private set; } = null!;
    public EstacionPrueba Caja { get; private set; } = null!;
    public EstacionPrueba.Catalogo Catalogo { get; private set; } = null!;
    public IConexionBD Central => Servidor.Obtener<IConexionBD>();
    /// <summary>
    /// Local is resolved by its concrete class so that queries hit the cashier's local database
    /// instead of the central one reached through IConexionBD.
    /// </summary>
    public IConexionBD Local => Caja.Obtener<ConexionBDFirebirdRespaldo>();

    public async Task InitializeAsync()
    {
        var rutaCentral = BaseDatosPrueba.NuevaRuta("lan_central");
        ProgramaPrueba.Configurar("servidor", rutaCentral);
        Servidor = await EstacionPrueba.IniciarAsync(rutaCentral);
        Catalogo = await EstacionPrueba.SembrarAsync(Central, stock: 10m);

        ProgramaPrueba.Configurar("cliente", rutaCentral, BaseDatosPrueba.NuevaRuta("lan_local"));
        // The cashier is started with the central path, the same as the server; its local database
        // comes from the second path passed to Configurar just above.
        Caja = await EstacionPrueba.IniciarAsync(rutaCentral);
    }

    public async Task DisposeAsync()
    {
        await Caja.DisposeAsync();
        await Servidor.DisposeAsync();
    }
}

public class PruebasSincronizacionLan(RedLocal red) : IClassFixture<RedLocal>
{
    private IServicioSincronizacionLan Lan => red.Caja.Obtener<IServicioSincronizacionLan>();

    [Fact]
    public async Task LaDescargaCopiaPersonalYCatalogoDelServidorYLaVerificacionDetectaDiferencias()
    {
        var pasos = new List<DtoProgresoVinculacion>();
        var r = await Lan.DescargarCatalogoServidorALocalAsync(new ProgresoInmediato(pasos));

        Assert.True(r.EsExitoso, r.Mensaje);
        Assert.True(r.Datos!.TieneUsuarios);
        // TotalStock is 1 although the seeded product has 10 units, so it counts stock records
        // copied, not units.
        Assert.Equal(1, r.Datos.TotalStock);
        Assert.NotEmpty(pasos);
        const string sqlStock = "SELECT cantidad FROM inventario_stock WHERE producto_id = @ProductoId;";
        Assert.Equal(await EstacionPrueba.ConsultarAsync<decimal>(red.Central, sqlStock, new { red.Catalogo.ProductoId }),
            await EstacionPrueba.ConsultarAsync<decimal>(red.Local, sqlStock, new { red.Catalogo.ProductoId }));
        Assert.True((await Lan.VerificarIntegridadLocalAsync(red.Catalogo.CajaId)).EsExitoso);

        // Adding a product only to the central database makes the local copy stale, so the same
        // integrity check now fails and reports a difference under Productos.
        await EstacionPrueba.AgregarProductoAsync(red.Central, red.Catalogo, Guid.NewGuid().ToString("N"), 5m);
        var verificacion = await Lan.VerificarIntegridadLocalAsync(red.Catalogo.CajaId);
        Assert.False(verificacion.EsExitoso);
        Assert.Contains(verificacion.Errores, e => e.StartsWith("Productos"));
    }

    [Fact]
    public async Task UnaVentaHechaSinConexionSeEnviaAlServidorYSaleDePendientes()
    {
        var estado = red.Caja.Obtener<IServicioEstadoConexion>();
        var ventasServidor = red.Servidor.Obtener<IRepositorioVenta>();
        var (ticket, detalles, pagos) = EstacionPrueba.Venta(red.Catalogo, red.Catalogo.ProductoId, 3m);

        // Forcing the connection state to offline makes the cashier register the sale in its local
        // database and queue it for sending.
        estado.ActualizarEstado(EstadoConexionServidor.Desconectado);
        var venta = await red.Caja.Obtener<IRepositorioVenta>().RegistrarVentaAsync(ticket, detalles, pagos);
        Assert.True(venta.EsExitoso, venta.Mensaje);
        // The queued transaction carries the sale's ticket id and its total of 75 for the 3 units
        // sold.
        Assert.Contains(await Lan.ObtenerTransaccionesPendientesAsync(), t => t.EntidadId == ticket.TicketId && t.Monto == 75m);
        Assert.Equal(1, estado.VentasPendientesSync);
        Assert.Null(await ventasServidor.ObtenerPorIdAsync(ticket.TicketId));

        estado.ActualizarEstado(EstadoConexionServidor.EnLinea);
        // A result of 1 means exactly this queued sale was sent.
        Assert.Equal(1, await Lan.SincronizarVentasLocalesAServidorAsync());

        Assert.Equal(venta.Datos, (await ventasServidor.ObtenerPorIdAsync(ticket.TicketId))!.Folio);
        Assert.Single(await ventasServidor.ObtenerPagosAsync(ticket.TicketId));
        // Central stock drops from the seeded 10 to 7, so the server applies the 3 units when it
        // receives the synced sale.
        Assert.Equal(7m, await EstacionPrueba.ConsultarAsync<decimal>(red.Central,
            "SELECT cantidad FROM inventario_stock WHERE producto_id = @ProductoId;", new { red.Catalogo.ProductoId }));
        Assert.DoesNotContain(await Lan.ObtenerTransaccionesPendientesAsync(), t => t.EntidadId == ticket.TicketId);
        Assert.Equal(0, estado.VentasPendientesSync);
        // A second run finds nothing pending and sends 0, so a synced sale is not sent twice.
        Assert.Equal(0, await Lan.SincronizarVentasLocalesAServidorAsync());
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; this one records each report at once.</summary>
    private sealed class ProgresoInmediato(List<DtoProgresoVinculacion> pasos) : IProgress<DtoProgresoVinculacion>
    {
        /// <summary>
        /// Adding on the calling thread means pasos is already filled when the download call
        /// returns, which Assert.NotEmpty relies on.
        /// </summary>
        public void Report(DtoProgresoVinculacion value) => pasos.Add(value);
    }
}
