using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Sales reporting queries; every query takes a start and end date, and a null sucursalId
    /// covers all branches of the business.
    /// </summary>
    public interface IRepositorioReportes
    {
        // KPIs y resumen
        Task<DtoKpisReporte> ObtenerKpisAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

        // Productos más vendidos (con filtrado opcional)
        Task<IEnumerable<DtoTopProductoReporte>> ObtenerTopProductosAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, int limite = 10,
            string? sucursalId = null, string? productoId = null, string? categoriaId = null);

        // Ventas por forma de pago
        Task<IEnumerable<DtoVentaPorFormaPago>> ObtenerVentasPorFormaPagoAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

        // Ventas por categoría (con filtrado opcional)
        Task<IEnumerable<DtoVentaPorCategoria>> ObtenerVentasPorCategoriaAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null,
            string? categoriaId = null);

        // Ventas por hora (para gráfica)
        Task<IEnumerable<DtoVentaPorHora>> ObtenerVentasPorHoraAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

        // Ventas por lista de precios
        Task<IEnumerable<DtoVentaPorListaPrecio>> ObtenerVentasPorListaPrecioAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

        // Ventas por tipo de precio
        Task<IEnumerable<DtoVentaPorTipoPrecio>> ObtenerVentasPorTipoPrecioAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);

        // Reporte detallado de productos vendidos (cada línea de venta individual)
        Task<IEnumerable<DtoProductoVendidoDetalle>> ObtenerProductosVendidosDetalleAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin,
            string? sucursalId = null, string? productoId = null, string? categoriaId = null,
            int? limite = null);

        // Ventas por cajero
        Task<IEnumerable<DtoVentaPorCajero>> ObtenerVentasPorCajeroAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null);
    }
}
