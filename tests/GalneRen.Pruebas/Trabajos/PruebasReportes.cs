/*
 * Checks the reporting service against two ordinary sales and one loss-making sale. It also holds
 * two helpers used by other tests: CrearProductoAsync saves a priced product, and VenderAsync
 * charges a single-line ticket. The report test opens a shift, then sells 3 coffees at 60 in cash
 * and 1 loaf of bread at 40 by card. It compares the KPIs, the breakdowns by hour, cashier,
 * payment, category, price list and price type, the top products and the per-product detail, then
 * the CSV export, all over a one-day range of today.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasReportes
{
    /// <summary>Un producto nuevo del catálogo, con su precio en la sucursal de la sesión.</summary>
    internal static async Task<string> CrearProductoAsync(ProgramaPrueba p, string nombre, decimal precio, string? categoriaId = null)
    {
        var catalogo = p.Obtener<IServicioCatalogo>();
        categoriaId ??= (await catalogo.ListarCategoriasAsync()).Datos!.First().CategoriaId;
        var r = await catalogo.GuardarProductoAsync(new DtoGuardarProducto
        {
            Nombre = nombre,
            CategoriaId = categoriaId,
            CodigoBarras = Random.Shared.NextInt64(750_000_000_000, 759_999_999_999).ToString(),
            PrecioCosto = precio / 2,
            PrecioVenta = precio
        });
        Assert.True(r.IsExito, r.Mensaje);
        return r.Datos!;
    }

    /// <summary>Una venta cobrada de un solo pago, como la arma la pantalla de cobro; sin existencia suficiente, antes un conteo físico.</summary>
    internal static async Task<DtoTicketCobrado> VenderAsync(ProgramaPrueba p, string productoId, decimal cantidad, string claveFormaPago)
    {
        var producto = (await p.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(productoId)).Datos!;
        // When stock is short, a physical count of exactly the quantity to sell is recorded and
        // the product reloaded, so StockDisponible on the line reflects the count.
        if (producto.StockActual < cantidad)
        {
            var conteo = await p.Obtener<IServicioInventario>().RegistrarAjusteAsync(new DtoAjusteStock
            {
                ProductoId = productoId, Cantidad = cantidad, EsConteoFisico = true, Nota = "Conteo"
            });
            Assert.True(conteo.IsExito, conteo.Mensaje);
            producto = (await p.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(productoId)).Datos!;
        }
        var partida = new DtoItemTicket
        {
            ProductoId = producto.ProductoId, CategoriaId = producto.CategoriaId, Nombre = producto.Nombre, CodigoBarras = producto.CodigoBarras,
            Cantidad = cantidad, PrecioMenudeo = producto.PrecioVenta, PrecioUnitario = producto.PrecioVenta,
            PoliticaStock = producto.PoliticaStock, StockDisponible = producto.StockActual, CostoUnitario = producto.PrecioCosto
        };
        var total = partida.Importe;
        // The single payment covers the total exactly. The key "efectivo" maps to cash and allows
        // change; any other key maps to card.
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(new DtoCobroVenta
        {
            Items = [partida], Subtotal = total, Total = total,
            FormaPagoPrincipal = claveFormaPago == "efectivo" ? FormaPago.Efectivo : FormaPago.Tarjeta,
            ClaveFormaPago = claveFormaPago, PermiteCambio = claveFormaPago == "efectivo", MontoRecibido = total
        });
        Assert.True(venta.IsExito, venta.Mensaje + " " + venta.DetalleTecnico);
        return venta.Datos!;
    }

    [Fact]
    public async Task LosReportesResumenLasVentasHechasYSeExportanACsv()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        Assert.True((await p.Obtener<IServicioCaja>().AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 200m })).IsExito);
        var categorias = (await p.Obtener<IServicioCatalogo>().ListarCategoriasAsync()).Datos!.Take(2).ToList();
        var cafe = await CrearProductoAsync(p, "Café 250 g", 60m, categorias[0].CategoriaId);
        var pan = await CrearProductoAsync(p, "Pan de caja", 40m, categorias[1].CategoriaId);
        await VenderAsync(p, cafe, 3, "efectivo");
        await VenderAsync(p, pan, 1, "tarjeta");
        var ventas = p.Obtener<IRepositorioVenta>();
        // The hour is read after both sales, and the hourly report is expected to hold both of
        // them in that hour's bucket.
        var hora = DateTime.Now.Hour;
        DateTime desde = DateTime.Today, hasta = DateTime.Today;
        var reportes = p.Obtener<IServicioReportes>();

        // Worked example: 3 × 60 + 40 = 220 over 2 tickets, for an average of 110. Cost at half
        // price is 90 + 20 = 110, and the cashier sold 3 + 1 = 4 articles.
        var kpis = (await reportes.ObtenerKpisAsync(desde, hasta)).Datos!;
        Assert.Equal((220m, 2, 110m), (kpis.TotalVentas, kpis.NumeroTickets, kpis.TicketPromedio));
        Assert.Equal(110m, kpis.CostoTotal);
        Assert.Equal((220m, 2), (await Unico(reportes.ObtenerVentasPorHoraAsync(desde, hasta), h => h.Hora == hora, h => (h.TotalVendido, h.NumeroTickets))));
        var cajero = Assert.Single((await reportes.ObtenerVentasPorCajeroAsync(desde, hasta)).Datos!);
        Assert.Equal((sesion.UsuarioId, 2, 220m, 4m), (cajero.UsuarioId, cajero.NumeroTickets, cajero.TotalVendido, cajero.TotalArticulosVendidos));
        var formas = (await reportes.ObtenerVentasPorFormaPagoAsync(desde, hasta)).Datos!.ToDictionary(f => f.FormaPago, f => f.MontoTotal);
        // Cash holds the coffee sale (3 × 60 = 180) and card holds the bread (40). The same split
        // appears by category, because each product was put in a different one of the first two
        // categories.
        Assert.Equal((180m, 40m), (formas[FormaPago.Efectivo], formas[FormaPago.Tarjeta]));
        var porCategoria = (await reportes.ObtenerVentasPorCategoriaAsync(desde, hasta)).Datos!.ToDictionary(c => c.CategoriaId, c => c.TotalVendido);
        Assert.Equal((180m, 40m), (porCategoria[categorias[0].CategoriaId], porCategoria[categorias[1].CategoriaId]));
        var lista = Assert.Single((await reportes.ObtenerVentasPorListaPrecioAsync(desde, hasta)).Datos!);
        Assert.Equal((2, 220m), (lista.NumeroTickets, lista.TotalVendido));
        var tipo = Assert.Single((await reportes.ObtenerVentasPorTipoPrecioAsync(desde, hasta)).Datos!);
        Assert.Equal((4m, 220m), (tipo.CantidadArticulos, tipo.TotalVendido));
        // The top-products list is ordered coffee first, 180 sold against 40.
        Assert.Equal(new[] { "Café 250 g", "Pan de caja" }, (await reportes.ObtenerTopProductosAsync(desde, hasta)).Datos!.Select(t => t.Nombre));
        var detalle = (await reportes.ObtenerProductosVendidosDetalleAsync(desde, hasta, productoId: cafe)).Datos!;
        Assert.Equal((3m, 180m), (Assert.Single(detalle).CantidadVendida, detalle.Single().TotalVendido));

        // The file name is unique under the temp folder. The path returned by the export is used
        // when present, otherwise the requested one.
        var csv = Path.Combine(Path.GetTempPath(), $"ventas_{Guid.NewGuid():N}.csv");
        var exportado = await reportes.ExportarVentasCsvAsync(desde, hasta, csv);
        Assert.True(exportado.IsExito, exportado.Mensaje);
        var lineas = File.ReadAllLines(exportado.Datos ?? csv);
        Assert.Contains("Número de Tickets Cerrados,2", lineas);
        // The cash row reads amount, ticket count and share: 180 of 220 is 81.8%.
        Assert.Contains("Efectivo,180,1,81.8%", lineas);
        Assert.Contains(lineas, l => l.Contains(",Café 250 g,") && l.Contains(",3,60,180,"));
        File.Delete(exportado.Datos ?? csv);

        // A product sold below its cost shows the loss: in its own line and in the period's profit.
        var remate = await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto
        {
            Nombre = "Remate", CategoriaId = categorias[0].CategoriaId, CodigoBarras = "750000000001", PrecioCosto = 500m, PrecioVenta = 100m
        });
        Assert.True(remate.IsExito, remate.Mensaje);
        await VenderAsync(p, remate.Datos!, 1, "efectivo");
        // Remate sells 1 at 100 against a cost of 500, a profit of -400. The period's gross profit
        // becomes (220 - 110) + (100 - 500) = -290.
        Assert.Equal(-400m, Assert.Single((await reportes.ObtenerProductosVendidosDetalleAsync(desde, hasta, productoId: remate.Datos)).Datos!).UtilidadGenerada);
        Assert.Equal(-400m, (await reportes.ObtenerTopProductosAsync(desde, hasta)).Datos!.Single(t => t.Nombre == "Remate").UtilidadGenerada);
        Assert.Equal(-290m, (await reportes.ObtenerKpisAsync(desde, hasta)).Datos!.UtilidadBruta);
    }

    /// <summary>
    /// Unico awaits the query and asserts that it succeeded. It then takes the one element that
    /// matches filtro, failing on none or several, and returns the projection of that element.
    /// </summary>
    private static async Task<TR> Unico<T, TR>(Task<GalneRen.Nucleo.Resultados.ResultadoOperacion<IEnumerable<T>>> consulta, Func<T, bool> filtro, Func<T, TR> valor)
    {
        var r = await consulta;
        Assert.True(r.IsExito, r.Mensaje);
        return valor(Assert.Single(r.Datos!, x => filtro(x)));
    }
}
