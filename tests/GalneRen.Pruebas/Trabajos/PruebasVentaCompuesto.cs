/*
 * Exercises the sale of a composite product built from a fixed ingredient plus one choice from an
 * option group. The test builds the group and the recipe, then checks how the structure is read
 * back and how a selection is validated. A sale carrying the chosen components as JSON on its line
 * deducts only the ingredients used. Cancelling a ticket with such a line and a plain line must
 * restore every stock exactly once.
 */
using System.Text.Json;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasVentaCompuesto
{
    [Fact]
    public async Task VenderProductoCompuestoConOpcionesDescuentaSusInsumos()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var compuestos = p.Obtener<IServicioProductoCompuesto>();
        var pan = await PruebasVenta.ProductoAsync(p, "Pan telera", "7502000000017", 3m, 10m);
        var jamon = await PruebasVenta.ProductoAsync(p, "Rebanada de jamón", "7502000000024", 5m, 10m);
        var milanesa = await PruebasVenta.ProductoAsync(p, "Milanesa de res", "7502000000031", 20m, 10m);
        var categoriaId = (await catalogo.ListarCategoriasAsync()).Datos!.First().CategoriaId;
        // The torta is marked composite and gets the first listed category; its stock comes from
        // its ingredients.
        var alta = await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Torta", CodigoBarras = "7502000000048", CategoriaId = categoriaId, PrecioVenta = 50m, EsCompuesto = true });
        Assert.True(alta.IsExito, alta.Mensaje);

        // Grupo "Carne" (elige una) con un recargo por milanesa, y la receta: pan fijo más el grupo.
        var grupo = await compuestos.GuardarGrupoOpcionAsync(new GrupoOpcion { NegocioId = sesion.NegocioId, Nombre = "Carne", CantidadMin = 1, CantidadMax = 1 });
        Assert.True(grupo.IsExito, grupo.Mensaje);
        // Ham has no surcharge; milanesa carries an extra of 1000.
        Assert.True((await compuestos.SincronizarElementosDeGrupoAsync(grupo.Datos!,
            [new ElementoGrupoOpcion { ProductoId = jamon.ProductoId }, new ElementoGrupoOpcion { ProductoId = milanesa.ProductoId, PrecioExtra = 1000 }])).IsExito);
        // The recipe has two parts: bread as a fixed ingredient and the meat group as a choice.
        Assert.True((await compuestos.GuardarRecetaCompletaAsync(alta.Datos!,
            [new ComponenteReceta { ProductoInsumoId = pan.ProductoId }, new ComponenteReceta { GrupoId = grupo.Datos }])).IsExito);

        var torta = (await catalogo.ObtenerProductoPorIdAsync(alta.Datos!)).Datos!;
        Assert.True(torta.EsCompuesto);
        var estructura = (await compuestos.ObtenerEstructuraCompuestoAsync(torta.ProductoId)).Datos!;
        // The read-back structure separates the fixed bread from the group, whose two options are
        // ham and milanesa.
        Assert.Equal(pan.ProductoId, Assert.Single(estructura.InsumosFijos).ProductoInsumoId);
        var opciones = Assert.Single(estructura.GruposOpciones).Opciones;
        Assert.Equal(2, opciones.Count);

        // La selección como la entrega el selector de opciones: las opciones elegidas más los insumos fijos.
        DtoComponenteSeleccionado Elegida(DtoOpcionElegible o) => new() { ProductoId = o.ProductoId, Nombre = o.Nombre, Cantidad = o.CantidadPorcion, PrecioExtraCentavos = o.PrecioExtraCentavos, PoliticaStock = o.PoliticaStock, StockDisponible = o.StockActual };
        var fijos = (await compuestos.ObtenerInsumosFijosAsync(torta.ProductoId)).Datos!;
        var conMilanesa = opciones.Where(o => o.ProductoId == milanesa.ProductoId).Select(Elegida).Concat(fijos).ToList();
        // Fixed ingredients alone fail the group's minimum of 1; choosing both meats fails its
        // maximum of 1.
        Assert.False((await compuestos.ValidarSeleccionCompuestoAsync(torta.ProductoId, fijos)).IsExito);
        Assert.False((await compuestos.ValidarSeleccionCompuestoAsync(torta.ProductoId, opciones.Select(Elegida).Concat(fijos))).IsExito);
        Assert.True((await compuestos.ValidarSeleccionCompuestoAsync(torta.ProductoId, conMilanesa)).IsExito);

        // Each torta is priced at 50 + 10 for the milanesa, so two come to 120.
        var partida = PruebasVenta.Partida(torta, 2, torta.PrecioVenta + 10m);
        // The chosen components travel on the line as JSON; the sale reads them to know which
        // ingredients to deduct.
        partida.ComponentesJson = JsonSerializer.Serialize(conMilanesa);
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([partida], "efectivo", 120m));
        Assert.True(venta.IsExito, venta.Mensaje + venta.DetalleTecnico);

        var detalle = Assert.Single(await p.Obtener<IRepositorioVenta>().ObtenerDetallesAsync(venta.Datos!.TicketId));
        // The line amount is stored in cents: 120 becomes 12000.
        Assert.Equal(12000, detalle.Importe);
        var inventario = p.Obtener<IServicioInventario>();
        async Task<decimal> Stock(DtoProductoCatalogo x) => (await inventario.ObtenerStockProductoAsync(x.ProductoId)).Datos!.Cantidad;
        // Two tortas take 2 bread and 2 milanesa, leaving 8 of each, while ham stays at 10.
        Assert.Equal((8m, 10m, 8m), (await Stock(pan), await Stock(jamon), await Stock(milanesa)));

        // Cancelar un ticket con la torta (insumos guardados) y una partida simple devuelve cada existencia una vez.
        async Task<decimal> StockTorta() => (await inventario.ObtenerStockProductoAsync(torta.ProductoId)).Datos?.Cantidad ?? 0m;
        var antes = (await Stock(pan), await Stock(jamon), await Stock(milanesa), await StockTorta());
        var otraTorta = PruebasVenta.Partida(torta, 1, torta.PrecioVenta + 10m);
        otraTorta.ComponentesJson = JsonSerializer.Serialize(conMilanesa);
        // This ticket holds one torta with milanesa and one plain ham, so bread, milanesa and ham
        // each drop by 1.
        var mixta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([otraTorta, PruebasVenta.Partida(jamon, 1)], "efectivo", 100m));
        Assert.True(mixta.IsExito, mixta.Mensaje + mixta.DetalleTecnico);
        // The final true argument asks the cancellation to return stock.
        var cancelada = await p.Obtener<IRepositorioVenta>().CancelarVentaAsync(mixta.Datos!.TicketId, sesion.UsuarioId, "Cliente se arrepintió", true);
        Assert.True(cancelada.IsExito, cancelada.Mensaje);
        // Every stock, the torta's included, must match the snapshot taken before the sale, with
        // nothing returned twice.
        Assert.Equal(antes, (await Stock(pan), await Stock(jamon), await Stock(milanesa), await StockTorta()));
    }
}
