/*
 * Exercises the composite-product service. It builds a one-of choice group of two meats and a
 * burger recipe with one fixed input plus that group. It then reads back the recipe's structure
 * and where an input is used, and runs the cost update on the catalogue. The cost is computed in
 * the test itself, from the stored recipe and group elements, and then written to the composite
 * product.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasRecetas
{
    [Fact]
    public async Task RecetaYGrupoDeOpcionesSeGuardanYElCostoSeRecalcula()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var compuestos = p.Obtener<IServicioProductoCompuesto>();
        var categoria = (await catalogo.ListarCategoriasAsync()).Datos!.First().CategoriaId;
        // Producto gives every product the first listed category, so at least one must exist. The
        // sale price is twice the cost plus one: a cost of 5 gives 11, and the zero-cost burger
        // gets 1.
        async Task<string> Producto(string nombre, decimal costo, bool compuesto = false) =>
            (await catalogo.GuardarProductoAsync(new DtoGuardarProducto
            { Nombre = nombre, CategoriaId = categoria, PrecioCosto = costo, PrecioVenta = costo * 2 + 1, EsCompuesto = compuesto })).Datos!;
        var pan = await Producto("Pan de hamburguesa", 5m);
        var res = await Producto("Carne de res", 20m);
        var pollo = await Producto("Pechuga de pollo", 15m);
        var hamburguesa = await Producto("Hamburguesa sencilla", 0m, compuesto: true);

        // CantidadMin and CantidadMax both set to 1 make the group a single required choice.
        var grupo = await compuestos.GuardarGrupoOpcionAsync(new GrupoOpcion { NegocioId = sesion.NegocioId, Nombre = "Carne", CantidadMin = 1, CantidadMax = 1 });
        Assert.True(grupo.IsExito, grupo.Mensaje);
        // The PrecioExtra of 1000 on beef plays no part in the cost computed below, which uses
        // only ProductoPrecioCosto and Cantidad.
        Assert.True((await compuestos.SincronizarElementosDeGrupoAsync(grupo.Datos!, new[]
        {
            new ElementoGrupoOpcion { ProductoId = res, Cantidad = 1m, PrecioExtra = 1000 },
            new ElementoGrupoOpcion { ProductoId = pollo, Cantidad = 1m }
        })).IsExito);
        var elementos = (await compuestos.ListarElementosPorGrupoAsync(grupo.Datos!)).Datos!;
        Assert.Equal(2, elementos.Count);
        Assert.Contains((await compuestos.ListarGruposOpcionesAsync(sesion.NegocioId)).Datos!, g => g.GrupoId == grupo.Datos);

        // One component points at a product through ProductoInsumoId, the other at the group
        // through GrupoId. ObtenerEstructuraCompuestoAsync is expected to split them into one
        // fixed input and one group with two options.
        var guardada = await compuestos.GuardarRecetaCompletaAsync(hamburguesa, new[]
        {
            new ComponenteReceta { RecetaId = Guid.NewGuid().ToString("N"), ProductoPadreId = hamburguesa, ProductoInsumoId = pan, Cantidad = 1m },
            new ComponenteReceta { RecetaId = Guid.NewGuid().ToString("N"), ProductoPadreId = hamburguesa, GrupoId = grupo.Datos, Cantidad = 1m }
        });
        Assert.True(guardada.IsExito, guardada.Mensaje);
        var receta = (await compuestos.ObtenerRecetaPorProductoAsync(hamburguesa)).Datos!;
        Assert.Equal(2, receta.Count);
        var estructura = (await compuestos.ObtenerEstructuraCompuestoAsync(hamburguesa)).Datos!;
        Assert.Equal(pan, Assert.Single(estructura.InsumosFijos).ProductoInsumoId);
        Assert.Equal(2, Assert.Single(estructura.GruposOpciones).Opciones.Count);
        Assert.Contains((await compuestos.ObtenerUsoDeProductoEnRecetasYGruposAsync(pan)).Datos!, u => u.Contains("Hamburguesa sencilla"));

        // Costo como lo calcula el editor: insumos fijos + la opción más barata de cada grupo
        var costo = receta.Where(c => c.ProductoInsumoId != null).Sum(c => c.InsumoPrecioCosto * c.Cantidad)
                  + elementos.Min(e => e.ProductoPrecioCosto * e.Cantidad);
        Assert.Equal(20m, costo);
        Assert.True((await catalogo.ActualizarCostoRecetaAsync(hamburguesa, costo)).IsExito);
        Assert.Equal(20m, (await catalogo.ObtenerProductoPorIdAsync(hamburguesa)).Datos!.PrecioCosto);
        // The bun was saved without EsCompuesto, and setting a recipe cost on it is expected to be
        // refused.
        Assert.False((await catalogo.ActualizarCostoRecetaAsync(pan, 1m)).IsExito);
    }
}
