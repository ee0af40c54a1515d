/*
 * Immutable summary of one payment on a ticket, also exposing the amount as display text.
 */
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    public record DtoPagoTicketResumen
    {
        public string ClaveFormaPago { get; init; } = string.Empty;
        public string NombreFormaPago { get; init; } = string.Empty;
        public decimal Monto { get; init; }
        public decimal Cambio { get; init; }
        public string Referencia { get; init; } = string.Empty;
        /// <summary>
        /// Uses the es-MX culture whatever the machine's culture is, so 1234.5 shows as
        /// "$1,234.50".
        /// </summary>
        public string MontoFormato => Monto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    }
}
