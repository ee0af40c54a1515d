/*
 * Follows a second tax rate through its life in one business. The rate is created, made the
 * default, and picked up by a new product. It is then deactivated and removed once its products
 * move back to the original default. The local helper rewrites every rate so that the default flag
 * ends up on exactly one.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasImpuestos
{
    [Fact]
    public async Task UnaTasaNuevaSeVuelvePredeterminadaSeUsaSeDesactivaYSusProductosSeReasignan()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var impuestos = p.Obtener<IRepositorioImpuesto>();
        var catalogo = p.Obtener<IServicioCatalogo>();
        var original = (await impuestos.ObtenerPredeterminadoAsync(sesion.NegocioId))!;

        // An 8% IVA rate added beside the default read above.
        var frontera = new Impuesto { NegocioId = sesion.NegocioId, Nombre = "IVA Frontera", Codigo = "IVA", Porcentaje = 8m };
        await impuestos.GuardarAsync(frontera);
        // "Establecer predeterminado" writes every rate, so exactly one keeps the flag.
        async Task PredeterminarAsync(string id)
        {
            foreach (var i in await impuestos.ListarPorNegocioAsync(sesion.NegocioId))
            {
                i.EsPredeterminado = i.ImpuestoId == id;
                await impuestos.ActualizarAsync(i);
            }
        }
        await PredeterminarAsync(frontera.ImpuestoId);
        Assert.Equal(frontera.ImpuestoId, (await impuestos.ObtenerPredeterminadoAsync(sesion.NegocioId))!.ImpuestoId);

        // A product saved without a tax takes the default one.
        var productoId = await PruebasReportes.CrearProductoAsync(p, "Agua 1 l", 12m);
        Assert.Equal(frontera.ImpuestoId, (await catalogo.ObtenerProductoPorIdAsync(productoId)).Datos!.ImpuestoVentaId);
        var uso = await impuestos.ObtenerResumenUsoAsync(frontera.ImpuestoId);
        // The one product counts both in the total and among the products on sale.
        Assert.Equal((1, 1), (uso.TotalProductos, uso.EnVenta));
        Assert.Equal(["Agua 1 l"], uso.EjemplosProductos);

        // The default goes back to the original before the deactivation, so the rate switched off
        // is no longer the default.
        await PredeterminarAsync(original.ImpuestoId);
        await impuestos.CambiarEstadoActivoAsync(frontera.ImpuestoId, false);
        // Inactive rates drop out of the active-rates list.
        Assert.DoesNotContain(await catalogo.ListarImpuestosActivosAsync(), i => i.ImpuestoId == frontera.ImpuestoId);

        // "Reasignar y eliminar": its products move to the default rate, then it goes.
        await impuestos.ReasignarProductosAsync(frontera.ImpuestoId, original.ImpuestoId);
        await impuestos.EliminarAsync(frontera.ImpuestoId);
        Assert.Equal(original.ImpuestoId, (await catalogo.ObtenerProductoPorIdAsync(productoId)).Datos!.ImpuestoVentaId);
        Assert.False((await impuestos.ObtenerResumenUsoAsync(frontera.ImpuestoId)).EstaEnUso);
        // The original rate's count of 1 is the reassigned product.
        Assert.Equal(1, (await impuestos.ObtenerConteoProductosPorImpuestoAsync(sesion.NegocioId))[original.ImpuestoId]);
        Assert.DoesNotContain(await impuestos.ListarPorNegocioAsync(sesion.NegocioId), i => i.ImpuestoId == frontera.ImpuestoId);
    }
}
