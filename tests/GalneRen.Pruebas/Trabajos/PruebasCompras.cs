/*
 * Runs a supplier purchase of a product carrying IVA and IEPS through the purchasing, catalogue
 * and inventory services of a started test program, asserting stock, cost and totals after each
 * step. That purchase is then cost-corrected and cancelled. A second purchase repeats the product
 * in two lines to test cancellation against combined stock, an order is created and later
 * received, and a per-box purchase has its cost corrected with a captured subtotal. Each stock
 * check reads the inventory service afresh, so it reflects every movement before it.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasCompras
{
    [Fact]
    public async Task CompraConIvaIepsPedidoRecibidoHistorialCorreccionYCancelacion()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var compras = p.Obtener<IServicioCompras>();
        var inventario = p.Obtener<IServicioInventario>();
        var impuestos = await catalogo.ListarImpuestosActivosAsync();
        var iva = impuestos.First(i => i.Codigo == "IVA" && i.Porcentaje == 16m).ImpuestoId;
        var ieps = impuestos.First(i => i.Codigo == "IEPS").ImpuestoId;
        var proveedor = (await p.Obtener<IServicioProveedor>().GuardarProveedorAsync(new DtoGuardarProveedor { Rfc = "BEB010101AA1", RazonSocial = "Bebidas del Centro" })).Datos!;
        var refresco = (await catalogo.GuardarProductoAsync(new DtoGuardarProducto
        { Nombre = "Refresco cola 600ml", PrecioCosto = 10m, PrecioVenta = 20m, ImpuestoVentaId = iva, ImpuestoCompraId = iva, ImpuestoIepsId = ieps, ProveedorId = proveedor })).Datos!;
        var lista = (await p.Obtener<IRepositorioListasPrecio>().ObtenerPredeterminadaAsync(sesion.NegocioId))!;
        // Stored as 2000, it is reported as a current price of 20m by the affected-lists query
        // below.
        await p.Obtener<IRepositorioListasPrecio>().GuardarPrecioProductoAsync(lista.ListaId, refresco, 2000);
        // Blocks on the async stock call and reads missing data as zero, the value expected after
        // each full cancellation.
        decimal Stock() => inventario.ObtenerStockProductoAsync(refresco).Result.Datos?.Cantidad ?? 0m;
        DtoRegistrarCompra Compra(decimal cantidad, decimal costo) => new()
        { ProveedorId = proveedor, Partidas = [new DtoItemCompra { ProductoId = refresco, ProductoNombre = "Refresco cola 600ml", Cantidad = cantidad, CostoUnitario = costo }] };

        // Listas afectadas por el nuevo costo
        var tarifas = (await compras.ObtenerTarifasAfectadasPorCostoAsync(refresco, 12m, 10m)).Datos!;
        Assert.Contains(tarifas, t => t.TarifaId == lista.ListaId && t.PrecioActual == 20m);

        // 10 units at 12 each: stock goes from 0 to 10, the product cost becomes 12 and the
        // history shows a total of 10 × 12 = 120.
        var compra = await compras.RegistrarCompraAsync(Compra(10m, 12m));
        Assert.True(compra.IsExito, compra.Mensaje);
        Assert.Equal(10m, Stock());
        Assert.Equal(12m, (await catalogo.ObtenerProductoPorIdAsync(refresco)).Datos!.PrecioCosto);
        Assert.Contains((await compras.ListarHistorialComprasAsync()).Datos!, c => c.OrdenId == compra.Datos && c.Total == 120m);
        var detalle = (await compras.ObtenerDetalleCompraAsync(compra.Datos!)).Datos!;
        Assert.Equal(("Bebidas del Centro", 1), (detalle.ProveedorNombre, detalle.CantidadPartidas));
        Assert.True(detalle.TotalIva > 0 && detalle.TotalIeps > 0);
        // The captured 120 is split into base, IEPS and IVA, rather than having both taxes added
        // on top of it.
        Assert.Equal(120m, detalle.TotalBase + detalle.TotalIeps + detalle.TotalIva);
        Assert.Contains((await compras.ObtenerComprasPorProductoAsync(refresco)).Datos!, h => h.OrdenId == compra.Datos);

        // The same 10 units re-costed at 11 give a total of 10 × 11 = 110, and the product cost
        // follows to 11.
        var correccion = await compras.CorregirCostosCompraAsync(compra.Datos!, [new DtoItemCorregirCosto { ProductoId = refresco, Cantidad = 10m, NuevoCosto = 11m }]);
        Assert.True(correccion.IsExito, correccion.Mensaje);
        Assert.Equal(110m, (await compras.ObtenerDetalleCompraAsync(compra.Datos!)).Datos!.Total);
        Assert.Equal(11m, (await catalogo.ObtenerProductoPorIdAsync(refresco)).Datos!.PrecioCosto);

        // Cancelling takes back the 10 received units, leaving stock at 0, and sets the state to
        // cancelada.
        var cancelada = await compras.CancelarCompraAsync(compra.Datos!, "Factura duplicada");
        Assert.True(cancelada.IsExito, cancelada.Mensaje);
        Assert.Equal(0m, Stock());
        Assert.Equal("cancelada", (await compras.ObtenerDetalleCompraAsync(compra.Datos!)).Datos!.Estado);

        // El mismo producto en dos partidas: las existencias se comparan con la suma de ambas y la compra se anula
        var doble = await compras.RegistrarCompraAsync(new DtoRegistrarCompra { ProveedorId = proveedor, Partidas = [.. Compra(3m, 12m).Partidas, .. Compra(4m, 12m).Partidas] });
        Assert.True(doble.IsExito, doble.Mensaje);
        // A physical count sets stock to 5. Either line alone (3 or 4) would fit, but their sum of
        // 7 does not, so the cancellation is refused and stock stays 5.
        Assert.True((await inventario.RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = refresco, Cantidad = 5m, EsConteoFisico = true })).IsExito);
        Assert.False((await compras.CancelarCompraAsync(doble.Datos!, "Error de captura")).IsExito);
        Assert.Equal(5m, Stock());
        // A count of 7 makes the sum fit, so the cancellation goes through and removes all 7.
        Assert.True((await inventario.RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = refresco, Cantidad = 7m, EsConteoFisico = true })).IsExito);
        var canceladaDoble = await compras.CancelarCompraAsync(doble.Datos!, "Error de captura");
        Assert.True(canceladaDoble.IsExito, canceladaDoble.Mensaje);
        Assert.Equal(0m, Stock());

        // Pedido: se guarda sin mover existencias y se recibe después
        var pedido = await compras.CrearPedidoAsync(Compra(6m, 11m));
        Assert.True(pedido.IsExito, pedido.Mensaje);
        Assert.Equal(0m, Stock());
        var recibido = await compras.RecibirPedidoAsync(pedido.Datos!);
        Assert.True(recibido.IsExito, recibido.Mensaje);
        Assert.Equal(6m, Stock());
        Assert.Equal("completada", (await compras.ObtenerDetalleCompraAsync(pedido.Datos!)).Datos!.Estado);

        // Corrección con subtotal capturado (como la envía la pantalla) de una compra por caja: el costo de la
        // partida sigue siendo por pieza
        var porCaja = await compras.RegistrarCompraAsync(new DtoRegistrarCompra { ProveedorId = proveedor, Partidas = [new DtoItemCompra
        { ProductoId = refresco, ProductoNombre = "Refresco cola 600ml", EmpaqueCompra = "Caja", CantidadPorEmpaque = 12m, ComprarPorEmpaque = true, Cantidad = 2m, CostoUnitario = 120m }] });
        Assert.True(porCaja.IsExito, porCaja.Mensaje);
        // Corrected to 132 a box with a captured subtotal of 264 (2 × 132): the stored line keeps
        // the per-piece cost, 132 / 12 = 11, and the subtotal 264.
        var correccionCaja = await compras.CorregirCostosCompraAsync(porCaja.Datos!, [new DtoItemCorregirCosto { ProductoId = refresco, NuevoCostoUnitario = 132m, NuevoSubtotalManual = 264m }]);
        Assert.True(correccionCaja.IsExito, correccionCaja.Mensaje);
        var partidaCaja = Assert.Single((await compras.ObtenerDetalleCompraAsync(porCaja.Datos!)).Datos!.Partidas);
        Assert.Equal((11m, 264m), (partidaCaja.CostoUnitario, partidaCaja.Subtotal));
    }
}
