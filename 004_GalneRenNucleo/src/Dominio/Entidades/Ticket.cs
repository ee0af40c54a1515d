/*
 * Represents one sale ticket with its branch, box, customer and price-list references, its
 * amounts, and its sync and cancellation tracking. Amounts are integers in centavos, each with a
 * decimal view that divides by 100, and no relation between Subtotal, Descuento, Impuestos and
 * Total is enforced here.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class Ticket
    {
        public string TicketId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string? UsuarioId { get; set; }
        public string Folio { get; set; } = string.Empty;
        public string? ClienteId { get; set; }
        public string? ClienteNombre { get; set; }
        public string? ListaPrecioId { get; set; }
        public string? ListaPrecioNombre { get; set; }
        /// <summary>
        /// Estado is stored as text and starts as the description
        /// EnumExtensiones.ObtenerDescripcion gives for EstadoTicket.Cobrado.
        /// </summary>
        public string Estado { get; set; } = EnumExtensiones.ObtenerDescripcion(EstadoTicket.Cobrado);
        public string Origen { get; set; } = "local";
        public int Subtotal { get; set; }
        public int Descuento { get; set; }
        public int Impuestos { get; set; }
        public int Total { get; set; }
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Dividing by 100m keeps the result decimal, so a Subtotal of 12345 reads as 123.45 and a
        /// negative value keeps its sign.
        /// </summary>
        public decimal SubtotalDecimal => Subtotal / 100m;
        public decimal DescuentoDecimal => Descuento / 100m;
        public decimal ImpuestosDecimal => Impuestos / 100m;
        public decimal TotalDecimal => Total / 100m;

        /// <summary>
        /// A new ticket starts unsynchronized, with SincronizadoEn null.
        /// </summary>
        public bool Sincronizado { get; set; } = false;
        public DateTime? SincronizadoEn { get; set; }
        public DateTime? ModificadoEn { get; set; }
        public DateTime? CanceladoEn { get; set; }
        public string? CanceladoPor { get; set; }
        public string? MotivoCancelacion { get; set; }
    }
}
