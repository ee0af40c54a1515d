/*
 * Walks one register through creation, renaming, soft deletion and reactivation. After each step
 * it counts active registers and asks the licence whether another may be added. The counts, 1
 * before adding and 2 at the end, show the plan stops at two active registers.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasCajas
{
    [Fact]
    public async Task UnaCajaSeCreaSeRenombraSeEliminaYSeReactivaDentroDelPlan()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var negocios = p.Obtener<IRepositorioNegocio>();
        var licencia = p.Obtener<IServicioLicencia>();
        // Counts what the listing returns with no arguments. The count drops after the deletion
        // and rises after the reactivation, so this listing leaves out inactive registers.
        async Task<int> ActivasAsync() => (await negocios.ListarCajasPorSucursalAsync()).Count();

        Assert.True(licencia.PuedeAgregarCaja(await ActivasAsync()));
        var cajaId = await negocios.GuardarCajaAsync(new Caja { SucursalId = sesion.SucursalId, Nombre = "Caja 2", Prefijo = "C02" });
        // The activation's register plus "Caja 2" makes two active registers, and the licence then
        // refuses a third.
        Assert.False(licencia.PuedeAgregarCaja(await ActivasAsync()));

        // The update replaces name, prefix and sequence in one call; SucursalId is passed again
        // and must come back unchanged.
        Assert.True(await negocios.ActualizarCajaAsync(new Caja
        {
            CajaId = cajaId, SucursalId = sesion.SucursalId, Nombre = "Caja Express", Prefijo = "EXP", Secuencial = 100
        }));
        var editada = (await negocios.ObtenerCajaPorIdAsync(cajaId))!;
        Assert.Equal(("Caja Express", "EXP", 100, sesion.SucursalId), (editada.Nombre, editada.Prefijo, editada.Secuencial, editada.SucursalId));

        Assert.False(await negocios.CajaTieneTurnoAbiertoAsync(cajaId));
        Assert.True(await negocios.EliminarCajaAsync(cajaId));
        Assert.DoesNotContain(await negocios.ListarCajasPorSucursalAsync(sesion.SucursalId), c => c.CajaId == cajaId);
        // Deletion is soft: the row remains with Activo false and shows up only when
        // incluirInactivas is set.
        Assert.Contains(await negocios.ListarCajasPorSucursalAsync(sesion.SucursalId, incluirInactivas: true), c => c.CajaId == cajaId && !c.Activo);

        // Once the register is inactive it no longer counts against the plan, so adding is allowed
        // again.
        Assert.True(licencia.PuedeAgregarCaja(await ActivasAsync()));
        var reactivada = await negocios.ReactivarCajaAsync(cajaId);
        Assert.True(reactivada.IsExito, reactivada.Mensaje);
        Assert.True((await negocios.ObtenerCajaPorIdAsync(cajaId))!.Activo);
        Assert.Equal(2, await ActivasAsync());
    }
}
