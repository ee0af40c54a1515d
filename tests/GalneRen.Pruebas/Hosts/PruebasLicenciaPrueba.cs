/*
 * Checks trial-mode licensing with no license file. Every test takes ServicioLicencia from a new
 * service provider, so no state carries over between tests. A trial installation may charge while
 * its ticket-count and age evidence stays within limits, and it counts each sale. Evidence past
 * either limit locks the license into Vencida with code TAMPERING_LOCK. Activation with a blank or
 * invented key fails without changing state or writing a license file, and the online sync makes
 * no request while unlicensed.
 */
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Servicios;
using GalneRen.Stubs.HostsNucleo.Licencias;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Hosts;

/// <summary>
/// Licencia y periodo de prueba sin archivo de licencia, con ServicioLicencia resuelto de AddNucleoServicios.
/// </summary>
public class PruebasLicenciaPrueba
{
    /// <summary>
    /// Building a new provider on each call gives a fresh license service, so a lock set in one
    /// test does not reach another.
    /// </summary>
    private static IServicioLicencia Licencia() =>
        new ServiceCollection()
            .AddNucleoServicios()
            .BuildServiceProvider()
            .GetRequiredService<IServicioLicencia>();

    [Fact]
    public void SinLicenciaElEquipoEstaEnPruebaYCobraMientrasDura()
    {
        var licencia = Licencia();

        Assert.Equal(EstadoLicencia.Prueba, licencia.Estado);
        Assert.False(licencia.EstaLicenciado);
        Assert.True(licencia.EsModoPrueba);
        Assert.True(licencia.PuedeOperarVenta);

        // Lo que ServicioVenta hace antes de registrar una venta en prueba, y después de registrarla.
        var permiso = licencia.ValidarPermisoCobroConEvidencia(3, DateTime.UtcNow.AddDays(-2));
        Assert.True(permiso.IsExito, permiso.Mensaje);
        licencia.RegistrarOperacionVenta();
        // The evidence passed a count of 3 tickets and one sale was then registered, giving 4.
        Assert.Equal(4, licencia.InfoTrial!.TicketsEmitidos);
    }

    [Theory]
    [InlineData(500, 0)]   // tope de tickets de la prueba
    [InlineData(0, 31)]    // primer ticket de hace 31 días: la prueba de 30 días ya venció
    public void LaEvidenciaDeVentasTerminaLaPrueba(int ticketsEmitidos, int diasDesdePrimerTicket)
    {
        var licencia = Licencia();
        // A day count of zero is passed as null, meaning there is no first ticket yet, so that row
        // tests only the ticket count.
        DateTime? primerTicket = diasDesdePrimerTicket > 0 ? DateTime.UtcNow.AddDays(-diasDesdePrimerTicket) : null;

        var permiso = licencia.ValidarPermisoCobroConEvidencia(ticketsEmitidos, primerTicket);

        Assert.False(permiso.IsExito);
        Assert.Equal("TAMPERING_LOCK", permiso.CodigoError);
        Assert.Equal(EstadoLicencia.Vencida, licencia.Estado);
        Assert.False(licencia.PuedeOperarVenta);
        // Once locked, even a zero-ticket check fails, so the expired state persists in the
        // instance instead of being recomputed from new evidence.
        Assert.False(licencia.ValidarPermisoCobro(0).IsExito);
    }

    [Fact]
    public async Task UnaActivacionSeRechazaYNadaCambia()
    {
        using var servidor = new ServidorLicencias();
        servidor.Iniciar();
        var conexion = Path.Combine(Path.GetTempPath(), $"conexion_{Guid.NewGuid():N}.json");
        // The $$ raw string keeps single braces as JSON text and interpolates only the {{...}}
        // part, which is the server's API URL.
        File.WriteAllText(conexion, $$"""{"UrlServidorLicencias":"{{servidor.UrlApi}}"}""");
        // Pointing the static connection path at this file is how the service gets the license
        // server URL; the finally block resets it so other tests do not read it.
        ConfiguracionConexionLocal.RutaArchivoPersonalizada = conexion;
        var licencia = Licencia();

        try
        {
            var vacia = await licencia.ActivarLicenciaAsync("  ");
            var inventada = await licencia.ActivarLicenciaAsync(Convert.ToBase64String(Guid.NewGuid().ToByteArray()));
            var enLinea = await licencia.SincronizarEstadoLicenciaOnlineAsync();

            Assert.Equal("FORMATO_INCORRECTO", vacia.CodigoError);
            Assert.False(inventada.IsExito);
            Assert.Equal(EstadoLicencia.Prueba, licencia.Estado);
            Assert.False(licencia.EstaLicenciado);
            Assert.Null(licencia.LicenciaActiva);
            // The absence of licencia.key under CommonApplicationData shows that a rejected
            // activation writes nothing to disk.
            Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GalneRen", "licencia.key")));
            Assert.True(licencia.ValidarPermisoCobro(0).IsExito);
            // Sin licencia no se consulta al servidor de licencias.
            Assert.True(enLinea.IsExito);
            Assert.Empty(servidor.Consultas);
        }
        finally
        {
            ConfiguracionConexionLocal.RutaArchivoPersonalizada = null!;
            File.Delete(conexion);
        }
    }
}
