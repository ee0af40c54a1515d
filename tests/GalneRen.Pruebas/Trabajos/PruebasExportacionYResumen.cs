/*
 * Runs a stock-grid export and then a sale through a freshly started program. Two products get 10
 * units each, and the stock list, sorted by name, is written to a temporary CSV through per-column
 * selectors. A cash sale then feeds the sales KPIs and the top-products report. The CSV checks pin
 * down the quoting rules, and the report checks depend on this sale being the only one recorded.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasExportacionYResumen
{
    [Fact]
    public async Task CuadriculaExportadaACsvYDatosDelResumenEjecutivo()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 100m);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var inventario = p.Obtener<IServicioInventario>();
        // Both names exercise CSV escaping: one holds a comma and the other holds embedded double
        // quotes. Cost is price minus 10, so 16 and 35.
        foreach (var (nombre, precio) in new[] { ("Leche, entera 1L", 26m), ("Pan \"Bimbo\" grande", 45m) })
        {
            var id = (await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = nombre, PrecioCosto = precio - 10m, PrecioVenta = precio })).Datos!;
            await inventario.RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = id, SucursalId = sesion.SucursalId, Tipo = TipoMovimientoInventario.Entrada, Cantidad = 10m, Nota = "Inicial" });
        }

        // La cuadrícula de existencias, exportada como la exporta la pantalla
        var filas = (await inventario.ListarStockAsync()).Datos!.OrderBy(f => f.Nombre).ToList();
        // A fresh temporary subdirectory keeps the file from colliding with earlier runs.
        var ruta = Path.Combine(Directory.CreateTempSubdirectory("galneren_export_").FullName, "existencias.csv");
        var exportado = await p.Obtener<IServicioExportacion>().ExportarAExcelCsvAsync(filas, ruta, new Dictionary<string, Func<DtoStockProducto, object>>
        {
            ["Producto"] = f => f.Nombre, ["Existencia"] = f => f.Cantidad, ["Precio"] = f => f.PrecioVenta
        });
        Assert.True(exportado.IsExito, exportado.Mensaje);
        var lineas = await File.ReadAllLinesAsync(ruta);
        Assert.Equal("\"Producto\",\"Existencia\",\"Precio\"", lineas[0]);
        // Only the start of the quantity cell is checked, so the export may write 10 with
        // decimals.
        Assert.StartsWith("\"Leche, entera 1L\",\"10", lineas[1]);
        // Embedded quotes come out doubled inside a quoted field.
        Assert.StartsWith("\"Pan \"\"Bimbo\"\" grande\"", lineas[2]);

        // Datos del resumen ejecutivo tras una venta en efectivo
        var leche = filas[0];
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(new DtoCobroVenta
        {
            Items = [new DtoItemTicket { ProductoId = leche.ProductoId, Nombre = leche.Nombre, Cantidad = 2m, PrecioUnitario = 26m, PrecioMenudeo = 26m, CostoUnitario = 16m }],
            Subtotal = 52m, Total = 52m, FormaPagoPrincipal = FormaPago.Efectivo, MontoRecibido = 100m
        });
        Assert.True(venta.IsExito, venta.Mensaje);
        var reportes = p.Obtener<IServicioReportes>();
        // A window from yesterday to tomorrow always contains today's sale, whatever time the test
        // runs. Two units at 26 give 52 in one ticket.
        var (desde, hasta) = (DateTime.Today.AddDays(-1), DateTime.Today.AddDays(1));
        var kpis = (await reportes.ObtenerKpisAsync(desde, hasta)).Datos!;
        Assert.Equal((52m, 1), (kpis.TotalVentas, kpis.NumeroTickets));
        var top = Assert.Single((await reportes.ObtenerTopProductosAsync(desde, hasta)).Datos!);
        Assert.Equal(("Leche, entera 1L", 2m), (top.Nombre, top.CantidadVendida));
    }
}
