/*
 * Integration test of a register working as a LAN client of a main server, through one server
 * outage and recovery. A server instance is started, activated and stocked. A second instance is
 * then configured as its client against the same central database path. The client copies the
 * catalogue, logs in and opens a shift. Its connection is pointed at a closed port so the
 * monitor's check fails and a sale is kept locally as a pending transaction. Pointing back at the
 * real port lets the next check push that sale and pull a product created in the meantime.
 */
using System.Net;
using System.Net.Sockets;
using GalneRen.Datos.ConexionBD;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasCajaClienteLan
{
    [Fact]
    public async Task SinServidorLaCajaVendeEnSuBaseLocalYAlVolverEnviaLaVentaYBajaElCatalogo()
    {
        // The main server, activated, with a product in stock.
        var rutaCentral = ProgramaPrueba.Configurar("servidor");
        // Configurar("servidor") returns the central database path; it is reused for the client's
        // configuration and for both Reconfigurar calls, so all of them target the same database.
        await using var servidor = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(servidor);
        var arroz = await PruebasReportes.CrearProductoAsync(servidor, "Arroz 1 kg", 30m);
        Assert.True((await servidor.Obtener<IServicioInventario>().RegistrarAjusteAsync(new DtoAjusteStock
        {
            ProductoId = arroz, Cantidad = 10m, EsConteoFisico = true, Nota = "Inicial"
        })).IsExito);

        // A register configured as its client: catalogue copied to its contingency database, a shift opened.
        ProgramaPrueba.Configurar("cliente", rutaCentral);
        await using var caja = await ProgramaPrueba.IniciarAsync();
        var lan = caja.Obtener<IServicioSincronizacionLan>();
        var estado = caja.Obtener<IServicioEstadoConexion>();
        var monitor = caja.Obtener<IMonitorConectividadServidor>();
        Assert.True(estado.EsClienteLan);
        Assert.True((await lan.DescargarCatalogoServidorALocalAsync(null)).IsExito);
        // The login uses the CajaId from the server's activation session, so the client works as
        // that register.
        Assert.True((await caja.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync("admin", "Admin123!", sesion.CajaId)).IsExito);
        Assert.True((await caja.Obtener<IServicioCaja>().AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 100m })).IsExito);
        // This check runs while connected, so the monitor starts from a successful heartbeat
        // before the outage.
        Assert.True(await monitor.EjecutarVerificacionAsync());

        // The server goes down: the heartbeat fails and the sale lands in the local database.
        var reconfigurable = caja.Obtener<IConexionReconfigurable>();
        // Only the port changes; host, path, user and password stay as configured, so the only
        // cause of the failure is that nothing listens on that port.
        reconfigurable.Reconfigurar(BaseDatosPrueba.Servidor, PuertoCerrado(), rutaCentral, BaseDatosPrueba.Usuario, BaseDatosPrueba.Contrasena);
        Assert.False(await monitor.EjecutarVerificacionAsync());
        Assert.Equal(EstadoConexionServidor.Desconectado, estado.EstadoActual);
        var venta = await PruebasReportes.VenderAsync(caja, arroz, 4, "efectivo");
        Assert.Contains(await lan.ObtenerTransaccionesPendientesAsync(), t => t.EntidadId == venta.TicketId);
        // The server has no ticket with this id yet, which shows the sale stayed in the client's
        // contingency database.
        Assert.Null(await servidor.Obtener<IRepositorioVenta>().ObtenerPorIdAsync(venta.TicketId));

        // Meanwhile the server's catalogue grows; when it answers again the monitor pushes and pulls.
        var frijol = await PruebasReportes.CrearProductoAsync(servidor, "Frijol 1 kg", 35m);
        reconfigurable.Reconfigurar(BaseDatosPrueba.Servidor, BaseDatosPrueba.Puerto, rutaCentral, BaseDatosPrueba.Usuario, BaseDatosPrueba.Contrasena);
        Assert.True(await monitor.EjecutarVerificacionAsync());

        Assert.Equal(EstadoConexionServidor.EnLinea, estado.EstadoActual);
        Assert.Equal(venta.Folio, (await servidor.Obtener<IRepositorioVenta>().ObtenerPorIdAsync(venta.TicketId))!.Folio);
        // 10 units counted initially minus 4 sold offline gives 6, so pushing the sale also
        // applied its stock movement on the server.
        Assert.Equal(6m, (await servidor.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(arroz)).Datos!.StockActual);
        Assert.DoesNotContain(await lan.ObtenerTransaccionesPendientesAsync(), t => t.EntidadId == venta.TicketId);
        await using var local = await caja.Obtener<ConexionBDFirebirdRespaldo>().AbrirConexionAsync();
        // A count of 1 shows the new product reached the local catalogue table exactly once.
        Assert.Equal(1, await Dapper.SqlMapper.ExecuteScalarAsync<int>(local, "SELECT COUNT(*) FROM catalogo_productos WHERE producto_id = @frijol;", new { frijol }));
    }

    /// <summary>
    /// Binding to port 0 lets the operating system pick a free loopback port. Stopping the listener
    /// right away leaves that port with no listener.
    /// </summary>
    private static int PuertoCerrado()
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        var puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }
}
