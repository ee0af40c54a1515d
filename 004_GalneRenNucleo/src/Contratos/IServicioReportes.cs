/*
 * Declares sales reporting over a date range. It offers KPIs, top products, breakdowns by payment
 * method, category, hour, price list, price type and cashier, and detailed sold-product rows. It
 * also provides a synchronous report catalog, CSV export to a path and printing of an executive
 * summary. Every method except the catalog takes fechaInicio and fechaFin first and accepts an
 * optional sucursalId.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioReportes
{
    // Resumen por rango
    Task<ResultadoOperacion<DtoKpisReporte>> ObtenerKpisAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

    /// <summary>
    /// limite defaults to 10 and comes before sucursalId, so a positional call that passes a branch
    /// must also pass a limit first.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoTopProductoReporte>>> ObtenerTopProductosAsync(
        DateTime fechaInicio, DateTime fechaFin, int limite = 10, 
        string? sucursalId = null, string? productoId = null, string? categoriaId = null);

    Task<ResultadoOperacion<IEnumerable<DtoVentaPorFormaPago>>> ObtenerVentasPorFormaPagoAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

    Task<ResultadoOperacion<IEnumerable<DtoVentaPorCategoria>>> ObtenerVentasPorCategoriaAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null, string? categoriaId = null);

    Task<ResultadoOperacion<IEnumerable<DtoVentaPorHora>>> ObtenerVentasPorHoraAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

    Task<ResultadoOperacion<IEnumerable<DtoVentaPorListaPrecio>>> ObtenerVentasPorListaPrecioAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

    Task<ResultadoOperacion<IEnumerable<DtoVentaPorTipoPrecio>>> ObtenerVentasPorTipoPrecioAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

    /// <summary>
    /// Unlike the top-products query, limite here is nullable and defaults to null.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoVendidoDetalle>>> ObtenerProductosVendidosDetalleAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null, 
        string? productoId = null, string? categoriaId = null, int? limite = null);

    Task<ResultadoOperacion<IEnumerable<DtoVentaPorCajero>>> ObtenerVentasPorCajeroAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

    // Operaciones e infraestructura
    IEnumerable<OpcionReporteCatalogo> ObtenerCatalogoReportesDisponibles();

    /// <summary>
    /// rutaDestino precedes the optional sucursalId, and the result carries a string.
    /// </summary>
    Task<ResultadoOperacion<string>> ExportarVentasCsvAsync(
        DateTime fechaInicio, DateTime fechaFin, string rutaDestino, string? sucursalId = null);

    Task<ResultadoOperacion<bool>> ImprimirResumenEjecutivoAsync(
        DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);
}
