/*
 * Checks how the data layer treats a database file that does not exist yet. With creation forced,
 * it must make the file, even in a new folder, and open a connection that answers a query. Without
 * forcing, on a station with no conexion.json, the call must return false and create nothing.
 * Construir sets up both cases: it points the config path at a new file name and joins the data
 * services.
 */
using Dapper;
using GalneRen.Datos;
using GalneRen.Datos.ConexionBD;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Datos;

public class PruebasConexionBDFirebird
{
    /// <summary>Data layer as App joins it, on a station with no conexion.json yet.</summary>
    private static ServiceProvider Construir(string ruta)
    {
        // Construir writes nothing at this path, so the station starts with no conexion.json.
        ConfiguracionConexionLocal.RutaArchivoPersonalizada =
            Path.Combine(Path.GetTempPath(), "galneren_pruebas", $"conexion_{Guid.NewGuid():N}.json");
        var servicios = new ServiceCollection().AddLogging();
        servicios.AddDatosGalneRen(BaseDatosPrueba.Servidor, BaseDatosPrueba.Puerto, ruta,
            BaseDatosPrueba.Usuario, BaseDatosPrueba.Contrasena);
        return servicios.BuildServiceProvider();
    }

    [Fact]
    public async Task CreaLaBaseEnUnaCarpetaNuevaYLaAbre()
    {
        // The folder does not exist yet: the engine (user firebird) must be able to write in it.
        var carpeta = Path.Combine(Path.GetDirectoryName(BaseDatosPrueba.NuevaRuta("x"))!, $"datos_{Guid.NewGuid():N}");
        var ruta = Path.Combine(carpeta, "galneren_server.fdb");
        using var sp = Construir(ruta);

        // With creation forced, the call must return true and leave the file on disk.
        Assert.True(sp.GetRequiredService<ConexionBDFirebird>().AsegurarBaseDatosExiste(forzarCreacion: true));
        Assert.True(File.Exists(ruta));

        await using var conexion = await sp.GetRequiredService<IConexionBD>().AbrirConexionAsync();
        Assert.Equal(1, await conexion.ExecuteScalarAsync<int>("SELECT 1 FROM RDB$DATABASE"));
    }

    [Fact]
    public void EstacionSinConfigurarDifiereLaCreacion()
    {
        var ruta = BaseDatosPrueba.NuevaRuta("sin_configurar");
        using var sp = Construir(ruta);

        // Without forcing, the same unconfigured station must give false and leave no file behind.
        Assert.False(sp.GetRequiredService<ConexionBDFirebird>().AsegurarBaseDatosExiste());
        Assert.False(File.Exists(ruta));
    }
}
