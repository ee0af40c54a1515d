using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Servicio para procesar el cobro y descuento en inventario de ventas rápidas de mostrador.
    /// </summary>
    public interface IServicioVenta
    {
        /// <summary>
        /// Procesa una venta rápida de mostrador, calcula impuestos descendentes, descuenta el stock y registra el ticket cobrado.
        /// </summary>
        Task<ResultadoOperacion<DtoTicketCobrado>> ProcesarVentaAsync(DtoCobroVenta dto);

        /// <summary>
        /// Consulta el detalle completo de un ticket de venta y sus desgloses de impuestos.
        /// </summary>
        Task<ResultadoOperacion<DtoTicketCobrado>> ConsultarTicketAsync(string ticketId);

        /// <summary>
        /// Consulta el historial de ventas cobradas en un rango de fechas.
        /// </summary>
        Task<ResultadoOperacion<List<DtoResumenTicketVenta>>> ObtenerHistorialVentasAsync(
            string? sucursalId = null,
            DateTime? fechaInicio = null,
            DateTime? fechaFin = null,
            int limite = 100);

        /// <summary>
        /// Cancela una venta en progreso o completada, regresa el inventario al stock local y anexa la salida a la bitácora de caja.
        /// </summary>
        Task<ResultadoOperacion<bool>> CancelarVentaAsync(
            string ticketId,
            string motivo,
            string? pinSupervisor = null,
            bool confirmoDevolucionEfectivo = false);
    }
}
