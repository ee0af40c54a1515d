using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Record of card terminal payments, traceable by payment or ticket.
    /// </summary>
    public interface IRepositorioTransaccionesTerminal
    {
        /// <summary>
        /// Returns the id of the stored transaction.
        /// </summary>
        Task<string> RegistrarTransaccionAsync(TransaccionTerminal transaccion);
        Task<TransaccionTerminal?> ObtenerPorIdAsync(string transaccionId);
        Task<TransaccionTerminal?> ObtenerPorPagoIdAsync(string pagoId);
        /// <summary>
        /// Null when the ticket was not paid through a terminal.
        /// </summary>
        Task<TransaccionTerminal?> ObtenerPorTicketIdAsync(string ticketId);
        /// <summary>
        /// Consulta las transacciones por terminal bancaria en el rango indicado.
        /// Si se especifica sucursalId, filtra por sucursal. Si se especifica cajaId, filtra por caja.
        /// </summary>
        Task<IEnumerable<TransaccionTerminal>> ListarPorRangoFechasAsync(
            string negocioId,
            DateTime fechaInicioUtc,
            DateTime fechaFinUtc,
            string? sucursalId = null,
            string? cajaId = null);
    }
}
