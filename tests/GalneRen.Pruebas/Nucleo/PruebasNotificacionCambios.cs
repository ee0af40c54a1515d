/*
 * Checks that the change-notification bus from AddNucleoServicios invokes every handler of the
 * raised event in subscription order, and nothing else.
 */
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Nucleo;

public class PruebasNotificacionCambios
{
    [Fact]
    public void CadaNotificacionLlegaATodosLosSuscriptoresDeSuEvento()
    {
        var bus = new ServiceCollection().AddNucleoServicios().BuildServiceProvider()
            .GetRequiredService<IServicioNotificacionCambios>();
        var recibidos = new List<string>();
        bus.CatalogoModificado += () => recibidos.Add("catalogo-1");
        bus.CatalogoModificado += () => recibidos.Add("catalogo-2");
        bus.StockModificado += () => recibidos.Add("stock");
        bus.SucursalGlobalCambiada += id => recibidos.Add("sucursal:" + id);

        bus.NotificarCatalogoModificado();
        bus.NotificarSucursalGlobalCambiada("SUC-2");
        bus.NotificarClientesModificado();

        // StockModificado has a handler but is never raised, and clients are notified with no
        // handler attached, so neither adds an entry.
        Assert.Equal(new[] { "catalogo-1", "catalogo-2", "sucursal:SUC-2" }, recibidos);
    }
}
