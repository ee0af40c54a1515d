using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Métrica analítica de desempeño comercial agrupada por cajero o usuario operativo.
    /// </summary>
    public record DtoVentaPorCajero
    {
        /// <summary>
        /// Identificador único del usuario en el directorio local.
        /// </summary>
        public string UsuarioId { get; init; } = string.Empty;

        /// <summary>
        /// Nombre o alias del usuario operativo registrado en el sistema.
        /// </summary>
        public string UsuarioNombre { get; init; } = "Sin Nombre";

        /// <summary>
        /// Cantidad de tickets o transacciones despachadas por el cajero en el periodo.
        /// </summary>
        public int NumeroTickets { get; init; } = 0;

        /// <summary>
        /// Monto total de ventas generadas por el cajero en pesos MXN.
        /// </summary>
        public decimal TotalVendido { get; init; } = 0m;

        /// <summary>
        /// Volumen total de artículos comerciales despachados fraccionario/entero.
        /// </summary>
        public decimal TotalArticulosVendidos { get; init; } = 0m;

        /// <summary>
        /// Suma total de descuentos aplicados por el cajero en el periodo en pesos MXN.
        /// </summary>
        public decimal TotalDescuentos { get; init; } = 0m;

        /// <summary>
        /// Monto del ticket individual de menor valor registrado por el cajero en el periodo.
        /// </summary>
        public decimal TicketMinimo { get; init; } = 0m;

        /// <summary>
        /// Monto del ticket individual de mayor valor registrado por el cajero en el periodo.
        /// </summary>
        public decimal TicketMaximo { get; init; } = 0m;

        /// <summary>
        /// Promedio monetario por transacción (TotalVendido / NumeroTickets).
        /// </summary>
        public decimal TicketPromedio => NumeroTickets > 0 ? Math.Round(TotalVendido / NumeroTickets, 2) : 0m;

        /// <summary>
        /// Promedio de artículos comerciales despachados por cada ticket individual (TotalArticulos / NumeroTickets).
        /// </summary>
        public decimal ArticulosPorTicket => NumeroTickets > 0 ? Math.Round(TotalArticulosVendidos / NumeroTickets, 1) : 0m;

        /// <summary>
        /// Porcentaje decimal de participación comercial del cajero sobre la facturación bruta del periodo (0.0 a 100.0).
        /// </summary>
        public decimal PorcentajeParticipacion { get; set; } = 0m;

        /// <summary>
        /// Representación textual estándar del total facturado por el cajero (ej. "$8,625.00").
        /// </summary>
        public string TotalVendidoFormato => TotalVendido.ToString("C2");

        /// <summary>
        /// Representación textual estándar del ticket promedio facturado por el cajero (ej. "$143.75").
        /// </summary>
        public string TicketPromedioFormato => TicketPromedio.ToString("C2");

        /// <summary>
        /// Representación textual estándar del porcentaje de participación (ej. "22.5%").
        /// </summary>
        public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";

        /// <summary>
        /// Representación textual formateada del volumen total de artículos despachados (ej. "45.00").
        /// </summary>
        public string TotalArticulosFormato => $"{TotalArticulosVendidos:N2}";

        /// <summary>
        /// Representación textual formateada de los artículos despachados por ticket promedio (ej. "1.5").
        /// </summary>
        public string ArticulosPorTicketFormato => $"{ArticulosPorTicket:N1}";

        /// <summary>
        /// Representación textual formateada del monto mínimo individual por ticket (ej. "$15.00").
        /// </summary>
        public string TicketMinimoFormato => TicketMinimo.ToString("C2");

        /// <summary>
        /// Representación textual formateada del monto máximo individual por ticket (ej. "$450.00").
        /// </summary>
        public string TicketMaximoFormato => TicketMaximo.ToString("C2");

        /// <summary>
        /// Representación textual estándar de los descuentos totales aplicados (ej. "$85.50").
        /// </summary>
        public string TotalDescuentosFormato => TotalDescuentos.ToString("C2");
    }
}
