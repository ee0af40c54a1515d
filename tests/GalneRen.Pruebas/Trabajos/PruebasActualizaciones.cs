/*
 * Runs the update check and download with the manifest URL stored as a business preference,
 * against a local update server stub. The test activates and logs in, publishes an installer under
 * a version one major number above the current one, saves the stub's manifest URL, then checks
 * that the update is found, downloaded and matches the published bytes.
 */
using System.Security.Cryptography;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Servicios;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.HostsNucleo.Actualizaciones;

namespace GalneRen.Pruebas.Trabajos;

/// <summary>
/// Hosts/PruebasActualizacion passes the manifest URL by hand; here the program reads it from the
/// business preference, as the main window's check does (VerificarActualizacionAsync()).
/// </summary>
public class PruebasActualizaciones
{
    [Fact]
    public async Task ConLaUrlGuardadaLaVersionNuevaSeEncuentraYSeDescarga()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        // Activation and login come first, so there is a business to store the manifest URL
        // preference for.
        await PasosTrabajos.ActivarYEntrarAsync(p);
        using var servidor = new ServidorActualizaciones();
        servidor.Iniciar();
        var actualizacion = p.Obtener<IServicioActualizacion>();
        // A new file name on each run, so no earlier download can be taken for this one.
        var archivo = $"GalneRen_Setup_{Guid.NewGuid():N}.exe";
        var instalador = RandomNumberGenerator.GetBytes(64_000);
        // Always newer than the running version: for a current version of 3.2.1 it publishes
        // 4.0.0.
        var version = $"{Version.Parse(actualizacion.ObtenerVersionActual()).Major + 1}.0.0";
        servidor.Publicar(version, archivo, instalador, "Mejoras");

        // Before anything is saved, the default URL is the one reported.
        Assert.Equal(ServicioActualizacion.UrlActualizacionesPredeterminada, await actualizacion.ObtenerUrlManifiestoConfiguradaAsync());
        Assert.True((await actualizacion.GuardarUrlManifiestoAsync(servidor.UrlManifiesto)).IsExito);

        var consulta = await actualizacion.VerificarActualizacionAsync();
        Assert.True(consulta.IsExito, consulta.Mensaje);
        Assert.True(consulta.Datos!.HayNuevaVersion);
        Assert.Equal(version, consulta.Datos.VersionNueva);
        // Passes the manifest's SHA-256 so the download is checked against it; there is no
        // progress callback, and the cancellation token is the default.
        var descarga = await actualizacion.DescargarActualizacionAsync(consulta.Datos.UrlDescarga, null, default, consulta.Datos.Sha256);
        Assert.True(descarga.IsExito, descarga.Mensaje);
        Assert.Equal(instalador, File.ReadAllBytes(descarga.Datos!));
        // The downloaded installer is deleted afterwards so it doesn't pile up between runs.
        File.Delete(descarga.Datos!);
    }
}
