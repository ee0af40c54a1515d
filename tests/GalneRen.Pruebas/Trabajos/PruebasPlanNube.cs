using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

/// <summary>
/// The cloud plan's rules as the repositories apply them when they queue changes. "Sync now" and
/// the URL/token test against the cloud stand-in are Sincronizacion/PruebasSincronizacionNube,
/// which already runs on the program joined as App joins it (ProgramaPrueba).
/// </summary>
public class PruebasPlanNube
{
    [Fact]
    public async Task ElPlanDecideQueModulosSeEncolanParaLaNubeYSusFechasDeCorte()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p);
        var plan = p.Obtener<IServicioPlanNube>();
        var clientes = p.Obtener<IServicioCliente>();
        var sync = p.Obtener<IRepositorioSync>();
        async Task<bool> SeEncolaAsync(string nombre)
        {
            var id = (await clientes.GuardarClienteAsync(new DtoGuardarCliente { Nombre = nombre })).Datos!;
            return (await sync.ObtenerEventosPendientesAsync()).Any(e => e.EntidadId == id);
        }

        // In the trial the cloud link is on, with the Starter plan: 30 days of sales, no clients, no purchases.
        Assert.True(plan.EstaSincronizacionNubeHabilitada);
        Assert.Equal("starter", plan.ObtenerPlanActivo().IdPlan);
        Assert.InRange(plan.ObtenerFechaCorteModuloUtc("ventas_tickets")!.Value, DateTime.UtcNow.AddDays(-30).AddMinutes(-1), DateTime.UtcNow.AddDays(-30).AddMinutes(1));
        Assert.True(plan.EsModuloPermitido("ventas"));
        Assert.False(plan.EsModuloPermitido("compras"));
        Assert.False(await SeEncolaAsync("Cliente Starter"));
        Assert.False(plan.ConfigurarPreferenciaModuloUsuario("clientes", true).IsExito);

        Assert.True(plan.SeleccionarPlanActivo("pyme").IsExito);
        Assert.True(await SeEncolaAsync("Cliente Pyme"));
        Assert.InRange(plan.ObtenerFechaCorteModuloUtc("compras_recepcion")!.Value, DateTime.UtcNow.AddDays(-90).AddMinutes(-1), DateTime.UtcNow.AddDays(-90).AddMinutes(1));

        // The user can switch off a module the plan allows.
        Assert.True(plan.ConfigurarPreferenciaModuloUsuario("clientes", false).IsExito);
        Assert.False(await SeEncolaAsync("Cliente Apagado"));
    }
}
