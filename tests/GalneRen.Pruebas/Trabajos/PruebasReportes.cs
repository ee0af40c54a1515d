using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasReportes
{
    [Fact]
    public async Task LosReportesResumenLasVentasHechasYSeExportanACsv()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosOrganizacion.ActivarYEntrarAsync(p);
        Assert.True((await p.Obtener<IServicioCaja>().AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 200m })).IsExito);
        var categorias = (await p.Obtener<IServicioCatalogo>().ListarCategoriasAsync()).Datos!.Take(2).ToList();
        var cafe = await PasosOrganizacion.CrearProductoAsync(p, "Café 250 g", 60m, categorias[0].CategoriaId);
        var pan = await PasosOrganizacion.CrearProductoAsync(p, "Pan de caja", 40m, categorias[1].CategoriaId);
        await PasosOrganizacion.VenderAsync(p, cafe, 3, "efectivo");
        await PasosOrganizacion.VenderAsync(p, pan, 1, "tarjeta");
        var ventas = p.Obtener<IRepositorioVenta>();
        var hora = DateTime.Now.Hour;
        DateTime desde = DateTime.Today, hasta = DateTime.Today;
        var reportes = p.Obtener<IServicioReportes>();

        var kpis = (await reportes.ObtenerKpisAsync(desde, hasta)).Datos!;
        Assert.Equal((220m, 2, 110m), (kpis.TotalVentas, kpis.NumeroTickets, kpis.TicketPromedio));
        Assert.Equal(110m, kpis.CostoTotal);
        Assert.Equal((220m, 2), (await Unico(reportes.ObtenerVentasPorHoraAsync(desde, hasta), h => h.Hora == hora, h => (h.TotalVendido, h.NumeroTickets))));
        var cajero = Assert.Single((await reportes.ObtenerVentasPorCajeroAsync(desde, hasta)).Datos!);
        Assert.Equal((sesion.UsuarioId, 2, 220m, 4m), (cajero.UsuarioId, cajero.NumeroTickets, cajero.TotalVendido, cajero.TotalArticulosVendidos));
        var formas = (await reportes.ObtenerVentasPorFormaPagoAsync(desde, hasta)).Datos!.ToDictionary(f => f.FormaPago, f => f.MontoTotal);
        Assert.Equal((180m, 40m), (formas[FormaPago.Efectivo], formas[FormaPago.Tarjeta]));
        var porCategoria = (await reportes.ObtenerVentasPorCategoriaAsync(desde, hasta)).Datos!.ToDictionary(c => c.CategoriaId, c => c.TotalVendido);
        Assert.Equal((180m, 40m), (porCategoria[categorias[0].CategoriaId], porCategoria[categorias[1].CategoriaId]));
        var lista = Assert.Single((await reportes.ObtenerVentasPorListaPrecioAsync(desde, hasta)).Datos!);
        Assert.Equal((2, 220m), (lista.NumeroTickets, lista.TotalVendido));
        var tipo = Assert.Single((await reportes.ObtenerVentasPorTipoPrecioAsync(desde, hasta)).Datos!);
        Assert.Equal((4m, 220m), (tipo.CantidadArticulos, tipo.TotalVendido));
        Assert.Equal(new[] { "Café 250 g", "Pan de caja" }, (await reportes.ObtenerTopProductosAsync(desde, hasta)).Datos!.Select(t => t.Nombre));
        var detalle = (await reportes.ObtenerProductosVendidosDetalleAsync(desde, hasta, productoId: cafe)).Datos!;
        Assert.Equal((3m, 180m), (Assert.Single(detalle).CantidadVendida, detalle.Single().TotalVendido));

        var csv = Path.Combine(Path.GetTempPath(), $"ventas_{Guid.NewGuid():N}.csv");
        var exportado = await reportes.ExportarVentasCsvAsync(desde, hasta, csv);
        Assert.True(exportado.IsExito, exportado.Mensaje);
        var lineas = File.ReadAllLines(exportado.Datos ?? csv);
        Assert.Contains("Número de Tickets Cerrados,2", lineas);
        Assert.Contains("Efectivo,180,1,81.8%", lineas);
        Assert.Contains(lineas, l => l.Contains(",Café 250 g,") && l.Contains(",3,60,180,"));
        File.Delete(exportado.Datos ?? csv);
    }

    private static async Task<TR> Unico<T, TR>(Task<GalneRen.Nucleo.Resultados.ResultadoOperacion<IEnumerable<T>>> consulta, Func<T, bool> filtro, Func<T, TR> valor)
    {
        var r = await consulta;
        Assert.True(r.IsExito, r.Mensaje);
        return valor(Assert.Single(r.Datos!, x => filtro(x)));
    }
}
