/*
 * Checks the backup service against one seeded database that all three tests share through the
 * BaseRespaldos fixture. A backup is created, listed and inspected; a restore rolls the product
 * count back while keeping a preventive copy of the replaced state; and a file that is not a zip
 * archive is refused. Each test first points ConfiguracionConexionLocal.RutaArchivoPersonalizada
 * at the station's configuration file, because that static path is process-wide state that other
 * test classes also set. The database is shared and the tests can run in any order, so product
 * counts are read live rather than fixed.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Datos;

public sealed class BaseRespaldos : IAsyncLifetime
{
    public EstacionPrueba Estacion { get; private set; } = null!;
    public EstacionPrueba.Catalogo Catalogo { get; private set; } = null!;
    public IConexionBD Conexion => Estacion.Obtener<IConexionBD>();

    public async Task InitializeAsync()
    {
        // A fresh path keeps this database apart from those of other test classes. Configurar runs
        // first so the station starts already set up as the server for that path.
        var ruta = BaseDatosPrueba.NuevaRuta("respaldos");
        ProgramaPrueba.Configurar("servidor", ruta);
        Estacion = await EstacionPrueba.IniciarAsync(ruta);
        Catalogo = await EstacionPrueba.SembrarAsync(Conexion);
    }

    public async Task DisposeAsync() => await Estacion.DisposeAsync();
}

public class PruebasRespaldo : IClassFixture<BaseRespaldos>
{
    private readonly BaseRespaldos _db;
    private readonly IServicioRespaldo _respaldo;

    public PruebasRespaldo(BaseRespaldos db)
    {
        _db = db;
        _respaldo = db.Estacion.Obtener<IServicioRespaldo>();
    }

    /// <summary>
    /// Counts the current rows instead of using a constant, because the restore test adds a product
    /// and the shared database keeps whatever earlier tests left.
    /// </summary>
    private Task<int> ProductosAsync() =>
        EstacionPrueba.ConsultarAsync<int>(_db.Conexion, "SELECT COUNT(*) FROM catalogo_productos;");

    [Fact]
    public async Task UnRespaldoCreadoSeListaYSuManifiestoDescribeLaBase()
    {
        ConfiguracionConexionLocal.RutaArchivoPersonalizada = _db.Estacion.RutaConfiguracion;

        var creado = await _respaldo.CrearRespaldoAsync();

        Assert.True(creado.EsExitoso, creado.Mensaje);
        Assert.StartsWith(_respaldo.ObtenerCarpetaPredeterminadaRespaldos(), creado.Datos!.RutaArchivo);
        Assert.Contains((await _respaldo.ListarRespaldosLocalesAsync()).Datos!, a => a.RutaCompleta == creado.Datos.RutaArchivo);
        Assert.NotNull((await _respaldo.ObtenerFechaUltimoRespaldoAsync()).Datos);
        var manifiesto = (await _respaldo.InspeccionarRespaldoAsync(creado.Datos.RutaArchivo)).Datos!;
        Assert.Equal("Abarrotes Prueba", manifiesto.NegocioNombre);
        Assert.Equal(await ProductosAsync(), manifiesto.TotalProductos);
        Assert.Equal(new FileInfo(creado.Datos.RutaArchivo).Length, manifiesto.TamanoBytes);
    }

    [Fact]
    public async Task RestaurarDevuelveLosDatosDelRespaldoTrasGuardarUnaCopiaPreventiva()
    {
        ConfiguracionConexionLocal.RutaArchivoPersonalizada = _db.Estacion.RutaConfiguracion;
        var antes = await ProductosAsync();
        var respaldo = (await _respaldo.CrearRespaldoAsync()).Datos!;
        // The extra product makes the live database differ from the backup by exactly one row,
        // which is how the restored state and the preventive copy are told apart.
        await EstacionPrueba.AgregarProductoAsync(_db.Conexion, _db.Catalogo, Guid.NewGuid().ToString("N"), 1m);

        var r = await _respaldo.RestaurarRespaldoAsync(respaldo.RutaArchivo);

        Assert.True(r.EsExitoso, r.Mensaje);
        Assert.True(r.Datos!.RequiereReinicio);
        Assert.Equal(antes, await ProductosAsync());
        var preventiva = (await _respaldo.InspeccionarRespaldoAsync(r.Datos.RutaCopiaPreventiva)).Datos!;
        // The preventive copy is taken after the insert, so it holds antes + 1 products: with 5
        // before, the copy has 6 and the restored database has 5.
        Assert.Equal(antes + 1, preventiva.TotalProductos);
    }

    [Fact]
    public async Task UnArchivoQueNoEsRespaldoNoSeRestaura()
    {
        ConfiguracionConexionLocal.RutaArchivoPersonalizada = _db.Estacion.RutaConfiguracion;
        var archivo = Path.Combine(Path.GetDirectoryName(_db.Estacion.RutaConfiguracion)!, "otro.mixbak");
        // The .mixbak name with plain-text content makes the file look like a backup only by its
        // extension.
        await File.WriteAllTextAsync(archivo, "no es un zip");
        var respaldosAntes = (await _respaldo.ListarRespaldosLocalesAsync()).Datos!.Count;

        var r = await _respaldo.RestaurarRespaldoAsync(archivo);

        Assert.False(r.EsExitoso);
        // An unchanged listing count shows that the refused restore left no preventive copy or
        // other new backup behind.
        Assert.Equal(respaldosAntes, (await _respaldo.ListarRespaldosLocalesAsync()).Datos!.Count);
    }
}
