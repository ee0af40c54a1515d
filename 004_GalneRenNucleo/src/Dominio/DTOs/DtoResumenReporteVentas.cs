using System;
using GalneRen.Nucleo.Dominio.Modelos;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa el resumen agregado de ventas para un periodo de tiempo específico.
    /// Centraliza las métricas financieras y la distribución por métodos de pago.
    /// </summary>
    public record DtoResumenReporteVentas
    {
        /// <summary>
        /// Fecha de inicio del periodo del reporte.
        /// </summary>
        public DateTime FechaInicio { get; init; }

        /// <summary>
        /// Fecha de fin del periodo del reporte.
        /// </summary>
        public DateTime FechaFin { get; init; }

        /// <summary>
        /// Suma total de las ventas completadas (Total - Descuentos).
        /// </summary>
        public decimal TotalVentas { get; init; }

        /// <summary>
        /// Cantidad de tickets o transacciones registradas.
        /// </summary>
        public int NumeroTransacciones { get; init; }

        /// <summary>
        /// Total de descuentos aplicados en el periodo.
        /// </summary>
        public decimal TotalDescuentos { get; init; }

        /// <summary>
        /// Costo total derivado de las ventas realizadas (suma de costos).
        /// </summary>
        public decimal TotalCosto { get; init; }

        /// <summary>
        /// Unidades de productos vendidos en el periodo.
        /// </summary>
        public decimal UnidadesVendidas { get; init; }

        /// <summary>
        /// Ganancia neta calculada (Ventas - Costo).
        /// </summary>
        public decimal Ganancia { get; init; }

        /// <summary>
        /// Margen de ganancia porcentual.
        /// </summary>
        public decimal MargenGanancia { get; init; }

        /// <summary>
        /// Promedio de venta por transacción.
        /// </summary>
        public decimal TicketPromedio { get; init; }

        /// <summary>
        /// Promedio de artículos o unidades por cada ticket vendido.
        /// </summary>
        public decimal ArticulosPorTicket { get; init; }

        /// <summary>
        /// Distribución detallada del monto total vendido por métodos de pago.
        /// Conserva únicamente las métricas de Efectivo por requerimiento táctico.
        /// </summary>
        public DtoDistribucionCorte DistribucionPagos { get; init; } = new DtoDistribucionCorte();
    }
}
