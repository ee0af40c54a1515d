/*
 * Runs a product through stock adjustments and reads every inventory view that reflects them. A
 * custom reason for outgoing stock is created, used for a loss and then deactivated. Afterwards
 * the stock grid, the summary, the product's kardex and the global movement list must all agree.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasInventario
{
    [Fact]
    public async Task AjustesConMotivoKardexResumenYMovimientosGlobales()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var inventario = p.Obtener<IServicioInventario>();
        var producto = (await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Leche entera 1L", PrecioCosto = 18m, PrecioVenta = 26m, StockMinimo = 5m })).Datos!;
        // A local helper that returns only success, so a rejected adjustment shows up as false.
        async Task<bool> Ajustar(TipoMovimientoInventario tipo, decimal cantidad, string nota, bool conteo = false) =>
            (await inventario.RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = producto, SucursalId = sesion.SucursalId, Tipo = tipo, Cantidad = cantidad, Nota = nota, EsConteoFisico = conteo })).IsExito;

        var motivo = await inventario.CrearMotivoAjusteAsync("Caducidad", "salida", "merma");
        Assert.True(motivo.IsExito, motivo.Mensaje);
        Assert.Contains((await inventario.ObtenerMotivosAjusteAsync("salida")).Datos!, m => m.MotivoId == motivo.Datos!.MotivoId && m.TipoFormal == "merma");

        Assert.True(await Ajustar(TipoMovimientoInventario.Entrada, 20m, "Inventario inicial"));
        // 20 − 3 leaves 17; the reason's name goes into the note.
        Assert.True(await Ajustar(TipoMovimientoInventario.Merma, 3m, motivo.Datos!.Nombre));
        Assert.False(await Ajustar(TipoMovimientoInventario.Merma, 50m, motivo.Datos.Nombre)); // más que la existencia
        // A physical count sets the quantity to 15 instead of adding 15, so 17 becomes 15.
        Assert.True(await Ajustar(TipoMovimientoInventario.Ajuste, 15m, "Conteo de anaquel", conteo: true));

        Assert.True((await inventario.DesactivarMotivoAjusteAsync(motivo.Datos.MotivoId)).IsExito);
        Assert.DoesNotContain((await inventario.ObtenerMotivosAjusteAsync("salida")).Datos!, m => m.MotivoId == motivo.Datos.MotivoId);

        var fila = Assert.Single((await inventario.ListarStockAsync("Leche")).Datos!);
        Assert.Equal(15m, fila.Cantidad);
        var resumen = (await inventario.ObtenerResumenInventarioAsync()).Datos!;
        Assert.Equal((1, 15m), (resumen.TotalProductos, resumen.TotalExistencias));

        var kardex = (await inventario.ObtenerKardexAsync(producto)).Datos!.ToList();
        // The pairs are sorted, so kardex order is not relied on. Entry 0→20, loss 20→17 and count
        // 17→15; the refused loss left no row.
        Assert.Equal([(0m, 20m), (17m, 15m), (20m, 17m)], kardex.Select(k => (k.CantidadAntes, k.CantidadDespues)).Order());
        Assert.Equal("Caducidad", kardex.Single(k => k.CantidadAntes == 20m).Nota);

        var globales = (await inventario.ObtenerMovimientosGlobalesAsync(new DtoFiltroMovimientosInventario { SucursalId = sesion.SucursalId })).Datos!;
        // Three movements for the product; the refused loss is not among them.
        Assert.Equal(3, globales.Count(g => g.ProductoId == producto));
    }
}
