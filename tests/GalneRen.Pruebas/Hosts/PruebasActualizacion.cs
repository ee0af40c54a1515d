/*
 * Runs the update service from AddNucleoServicios against a local update server. In one test, a
 * published newer version is found, downloaded and compared byte for byte. In the other, a file
 * whose content no longer matches the manifest's SHA-256 is rejected and removed. xUnit builds a
 * new instance per test, so each test gets its own server and a random installer name, and Dispose
 * stops the server and deletes the downloaded file.
 */
using GalneRen.Nucleo;
using System.Security.Cryptography;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Servicios;
using GalneRen.Stubs.HostsNucleo.Actualizaciones;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Hosts;

/// <summary>
/// Consulta y descarga de actualizaciones contra el stand-in del servidor de actualizaciones. La URL
/// del manifiesto se pasa como lo permite VerificarActualizacionAsync; la preferencia
/// sistema_url_actualizaciones espera a la capa de datos.
/// </summary>
public sealed class PruebasActualizacion : IDisposable
{
    private readonly ServidorActualizaciones _servidor = new();
    private readonly IServicioActualizacion _servicio;
    /// <summary>
    /// A GUID in the name keeps concurrent runs from sharing the same file under
    /// LocalApplicationData.
    /// </summary>
    private readonly string _archivo = $"GalneRen_Setup_{Guid.NewGuid():N}.exe";
    private readonly string _rutaLocal;

    public PruebasActualizacion()
    {
        _servidor.Iniciar();
        _servicio = new ServiceCollection()
            .AddNucleoServicios()
            .BuildServiceProvider()
            .GetRequiredService<IServicioActualizacion>();
        // The service is expected to save the download here, under
        // LocalApplicationData/GalneRen/Actualizaciones; the tests assert this path and Dispose
        // deletes the file.
        _rutaLocal = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Actualizaciones", _archivo);
    }

    /// <summary>
    /// Bumps the major part so the published version is always newer: a current 2.4.1 gives 3.0.0.
    /// </summary>
    private string VersionSiguiente() => $"{Version.Parse(_servicio.ObtenerVersionActual()).Major + 1}.0.0";

    [Fact]
    public async Task UnaVersionNuevaSeEncuentraSeDescargaYSuHashCoincide()
    {
        var instalador = RandomNumberGenerator.GetBytes(200_000);
        _servidor.Publicar(VersionSiguiente(), _archivo, instalador, "Correcciones");

        var consulta = await _servicio.VerificarActualizacionAsync(_servidor.UrlManifiesto);
        Assert.True(consulta.IsExito, consulta.Mensaje);
        var info = consulta.Datos!;
        Assert.True(info.HayNuevaVersion);
        Assert.Equal(VersionSiguiente(), info.VersionNueva);

        var descarga = await _servicio.DescargarActualizacionAsync(info.UrlDescarga, null, default, info.Sha256);

        Assert.True(descarga.IsExito, descarga.Mensaje);
        Assert.Equal(_rutaLocal, descarga.Datos);
        Assert.Equal(instalador, File.ReadAllBytes(_rutaLocal));
    }

    [Fact]
    public async Task UnaDescargaCuyoHashNoCoincideSeRechaza()
    {
        _servidor.Publicar(VersionSiguiente(), _archivo, RandomNumberGenerator.GetBytes(50_000));
        // Replacing the file after publishing leaves the manifest hash describing the old bytes,
        // so the downloaded content cannot match it.
        _servidor.SustituirArchivo(_archivo, RandomNumberGenerator.GetBytes(50_000));
        var info = (await _servicio.VerificarActualizacionAsync(_servidor.UrlManifiesto)).Datos!;

        var descarga = await _servicio.DescargarActualizacionAsync(info.UrlDescarga, null, default, info.Sha256);

        Assert.False(descarga.IsExito);
        Assert.Contains("SHA-256", descarga.Mensaje);
        Assert.False(File.Exists(_rutaLocal));
        // Neither the final file nor the .descarga working file may remain after the hash check
        // fails.
        Assert.False(File.Exists(_rutaLocal + ".descarga"));
    }

    public void Dispose()
    {
        _servidor.Dispose();
        // File.Delete does not throw when the file is missing, so cleanup also works after the
        // rejected-download test.
        File.Delete(_rutaLocal);
    }
}
