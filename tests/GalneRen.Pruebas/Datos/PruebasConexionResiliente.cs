/*
 * Drives a LAN client till through losing and regaining its central Firebird server, using a real
 * engine and two new database files. The till is configured and registered against a port nobody
 * listens on, so its first connection falls back to the contingency database. The test then
 * creates the central database, repoints the services with Reconfigurar, and runs the connectivity
 * monitor before and after migrating the contingency database, watching the state move from
 * Desconectado to EnLinea. Last, it force-shuts the contingency database, runs the migrator, and
 * checks that a row written there survives.
 */
using System.Data.Common;
using System.Net;
using System.Net.Sockets;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using FirebirdSql.Data.Services;
using GalneRen.Datos;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Pruebas.Comun;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalneRen.Pruebas.Datos;

public class PruebasConexionResiliente
{
    [Fact]
    public async Task ClienteLanPasaALaBaseLocalYElMonitorLoRegresaAlServidor()
    {
        // CreateDatabase further down is called with overwrite off, so nothing may exist at this
        // path before that call.
        var rutaServidor = BaseDatosPrueba.NuevaRuta("servidor_central");
        var rutaLocal = BaseDatosPrueba.NuevaRuta("contingencia");
        // The real engine stays on BaseDatosPrueba.Puerto, while the till is told to use this
        // port, where nothing answers.
        int puertoCerrado = PuertoCerrado();

        // A client till whose central server (127.0.0.1:puertoCerrado) does not answer.
        ConfiguracionConexionLocal.RutaArchivoPersonalizada =
            Path.Combine(Path.GetTempPath(), "galneren_pruebas", $"conexion_{Guid.NewGuid():N}.json");
        // The static path set just above points to a GUID-named temp file, so each run saves its
        // own configuration, marking the station as a client on the closed port with both database
        // paths.
        new ConfiguracionConexionLocal
        {
            RolEstacion = "cliente",
            ServidorFirebird = BaseDatosPrueba.Servidor,
            PuertoFirebird = puertoCerrado,
            RutaBdFirebird = rutaServidor,
            RutaBdContingenciaFirebird = rutaLocal,
            PasswordFirebird = BaseDatosPrueba.Contrasena
        }.Guardar();

        var servicios = new ServiceCollection().AddLogging();
        servicios.AddDatosGalneRen(BaseDatosPrueba.Servidor, puertoCerrado, rutaServidor,
            BaseDatosPrueba.Usuario, BaseDatosPrueba.Contrasena);
        // TryAddSingleton adds this only if AddDatosGalneRen has not already registered
        // IServicioSincronizacionLan.
        servicios.TryAddSingleton<IServicioSincronizacionLan, SincronizacionLanPendiente>();
        using var sp = servicios.BuildServiceProvider();
        var estado = sp.GetRequiredService<IServicioEstadoConexion>();
        var conexionBd = sp.GetRequiredService<IConexionBD>();
        Assert.True(estado.EsClienteLan);

        // Opened while the configured port refuses connections, so the connection returned is to
        // rutaLocal, and the block disposes it before the server comes back.
        await using (var local = await conexionBd.AbrirConexionAsync())
        {
            Assert.Equal(EstadoConexionServidor.Desconectado, estado.EstadoActual);
            Assert.Equal(rutaLocal, local.Database);
            Assert.Equal(1, await local.ExecuteScalarAsync<int>("SELECT 1 FROM RDB$DATABASE"));
        }

        // The central server comes back: its database exists on the engine and the till is pointed at it.
        FbConnection.CreateDatabase(CadenaServidor(rutaServidor), 8192, true, false);
        // Same services, now pointed at the real port and the newly created central database; the
        // state is left to the monitor checks that follow.
        sp.GetRequiredService<IConexionReconfigurable>().Reconfigurar(BaseDatosPrueba.Servidor, BaseDatosPrueba.Puerto,
            rutaServidor, BaseDatosPrueba.Usuario, BaseDatosPrueba.Contrasena);

        // Its local sales can't be read yet (the contingency database has no tables), so the till stays on it.
        var monitor = sp.GetRequiredService<IMonitorConectividadServidor>();
        Assert.True(await monitor.EjecutarVerificacionAsync());
        Assert.Equal(EstadoConexionServidor.Desconectado, estado.EstadoActual);

        // With the contingency database migrated, as linking the till leaves it, the next check syncs and returns.
        await sp.GetRequiredService<IMigradorBaseDatos>().MigrarAsync();
        Assert.True(await monitor.EjecutarVerificacionAsync());
        Assert.Equal(EstadoConexionServidor.EnLinea, estado.EstadoActual);
        await using var central = await conexionBd.AbrirConexionAsync();
        Assert.Equal(rutaServidor, central.Database);

        // The local database is shut down for maintenance: its migration fails, and what it holds stays.
        var cadenaLocal = new FbConnectionStringBuilder(CadenaServidor(rutaLocal)) { Pooling = false }.ToString();
        // Pooling is off in cadenaLocal, so disposing this connection detaches it rather than
        // keeping a pooled attachment open across the shutdown below.
        await using (var c = new FbConnection(cadenaLocal))
            await c.ExecuteAsync("INSERT INTO config_preferencias (negocio_id, clave, valor) VALUES ('n1', 'venta_local', '1')");
        var mantenimiento = new FbConfiguration(cadenaLocal);
        // A full shutdown forced with a zero timeout keeps the contingency database from accepting
        // attachments while MigrarAsync runs.
        mantenimiento.DatabaseShutdown2(FbShutdownOnlineMode.Full, FbShutdownType.ForceShutdown, 0);
        await sp.GetRequiredService<IMigradorBaseDatos>().MigrarAsync();
        // Back in normal online mode, so the count below can attach and read the inserted row.
        mantenimiento.DatabaseOnline2(FbShutdownOnlineMode.Normal);
        await using var local2 = new FbConnection(cadenaLocal);
        Assert.Equal(1, await local2.ExecuteScalarAsync<int>("SELECT COUNT(*) FROM config_preferencias WHERE clave = 'venta_local'"));
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free loopback port, and stopping the listener right
    /// after leaves nothing answering on it.
    /// </summary>
    private static int PuertoCerrado()
    {
        var escucha = new TcpListener(IPAddress.Loopback, 0);
        escucha.Start();
        int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
        escucha.Stop();
        return puerto;
    }

    /// <summary>
    /// Always the real engine port, never puertoCerrado; used for work done straight on the engine
    /// outside the till's services.
    /// </summary>
    private static string CadenaServidor(string ruta) => new FbConnectionStringBuilder
    {
        DataSource = BaseDatosPrueba.Servidor,
        Port = BaseDatosPrueba.Puerto,
        Database = ruta,
        UserID = BaseDatosPrueba.Usuario,
        Password = BaseDatosPrueba.Contrasena,
        Charset = "UTF8"
    }.ToString();

    /// <summary>
    /// Fills the place of ServicioSincronizacionLan only while it is not registered (it is still to
    /// be written); every member refuses.
    /// </summary>
    private sealed class SincronizacionLanPendiente : IServicioSincronizacionLan
    {
        private static NotSupportedException Pendiente() => new("ServicioSincronizacionLan pendiente.");
        public Task<int> SincronizarVentasLocalesAServidorAsync() => throw Pendiente();
        public Task<bool> SincronizarPersonalYEstacionAsync(IProgress<DtoProgresoVinculacion>? progreso = null) => throw Pendiente();
        public Task<ResultadoOperacion<DtoResultadoDescargaLan>> DescargarCatalogoServidorALocalAsync(IProgress<DtoProgresoVinculacion>? progreso = null) => throw Pendiente();
        public Task<ResultadoOperacion<DtoResultadoDescargaLan>> VerificarIntegridadLocalAsync(string? cajaId = null) => throw Pendiente();
        public Task<List<DtoTransaccionPendienteSync>> ObtenerTransaccionesPendientesAsync() => throw Pendiente();
    }
}
