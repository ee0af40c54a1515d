using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

/// <summary>
/// The licence panel after first-run activation. Activation refused (licence server stand-in) is
/// Hosts/PruebasLicenciaPrueba: ServicioLicencia is AddNucleoServicios' singleton and takes nothing
/// from the other parts, so that test already runs it as the program registers it.
/// </summary>
public class PruebasLicencia
{
    [Fact]
    public async Task ElPanelMuestraLaPruebaYSusLimitesFrenteALoQueHayDadoDeAlta()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var licencia = p.Obtener<IServicioLicencia>();
        var negocios = p.Obtener<IRepositorioNegocio>();

        Assert.Equal(EstadoLicencia.Prueba, licencia.Estado);
        Assert.True(licencia.EsModoPrueba && !licencia.EstaLicenciado);
        Assert.InRange(licencia.InfoTrial!.DiasRestantes, 1, 30);
        Assert.Equal(licencia.InfoTrial.MaximoTicketsPermitidos - licencia.InfoTrial.TicketsEmitidos, licencia.InfoTrial.TicketsRestantes);

        // "Sucursales 1 de 2", "Cajas 1 de 2", "Usuarios 1 de 5": what activation created against the plan.
        Assert.Equal((2, 2, 5), (licencia.MaxSucursales, licencia.MaxCajas, licencia.MaxUsuarios));
        Assert.Single(await negocios.ListarSucursalesAsync(sesion.NegocioId));
        Assert.Single(await negocios.ListarCajasPorSucursalAsync());
        var usuarios = (await p.Obtener<IRepositorioUsuario>().ListarUsuariosActivosAsync(sesion.NegocioId)).Count();
        Assert.Equal(1, usuarios);
        Assert.True(licencia.PuedeAgregarUsuario(usuarios));
    }
}
