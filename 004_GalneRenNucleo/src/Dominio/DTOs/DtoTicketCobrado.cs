using GalneRen.Nucleo.Utilidades;
using System.Globalization;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa un ticket de venta (ya sea reimpresión o estatus local).
    /// </summary>
    public record DtoTicketCobrado
    {
        // ==========================================
        // MAPEO DE BASE DE DATOS UNIVERSAL
        // ==========================================
        public string TicketId { get; init; } = string.Empty;
        public string Folio { get; init; } = string.Empty;
        /// <summary>
        /// Evaluated once, when the record is created without an explicit Fecha, using local time
        /// rather than UTC.
        /// </summary>
        public DateTime Fecha { get; init; } = DateTime.Now;

        // Contexto de Negocio y Caja
        public string NegocioId { get; init; } = string.Empty;
        public string NegocioNombre { get; init; } = string.Empty;
        public string SucursalNombre { get; init; } = string.Empty;
        public string CajaId { get; init; } = string.Empty;
        public string CajaNombre { get; init; } = string.Empty;
        public string CajeroNombre { get; init; } = string.Empty;
        /// <summary>
        /// Default name used when a ticket is built without a customer.
        /// </summary>
        public string ClienteNombre { get; init; } = "PÚBLICO EN GENERAL";

        public string ListaPrecioId { get; init; } = string.Empty;
        public string ListaPrecioNombre { get; init; } = string.Empty;

        public bool EstaCancelado { get; init; }

        // Matemática y Metadatos Referenciales
        public decimal Subtotal { get; init; }
        public decimal Descuento { get; init; }
        public decimal Total { get; init; }
        public decimal MontoRecibido { get; init; }
        public decimal Cambio { get; init; }
        /// <summary>
        /// Kept alongside Pagos; nothing here makes this summary agree with the breakdown.
        /// </summary>
        public string FormaPago { get; init; } = "Efectivo";

        // Pagos desglosados (soporta pago combinado)
        public IReadOnlyList<DtoPagoTicketResumen> Pagos { get; init; } = Array.Empty<DtoPagoTicketResumen>();

        // Indica si fue un pago combinado (más de una forma de pago)
        public bool EsPagoCombinado => Pagos.Count > 1;

        /// <summary>
        /// Can be null when assigned explicitly, so derived counts guard against it with
        /// null-conditional access.
        /// </summary>
        public IEnumerable<DtoItemTicket> Partidas { get; init; } = Array.Empty<DtoItemTicket>();


        // Propiedades auxiliares para UI dinámica
        public bool TieneCambio => Cambio > 0;
        /// <summary>
        /// Sums quantities, not lines: two lines of 1.5 and 2 give 3.5 articles.
        /// </summary>
        public decimal CantidadArticulos => Partidas?.Sum(p => p.Cantidad) ?? 0;
        /// <summary>
        /// Fixed to the es-MX culture so the output does not change with the machine culture;
        /// 1234.5 renders as $1,234.50.
        /// </summary>
        public string SubtotalFormato => Subtotal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string DescuentoFormato => Descuento.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string TotalFormato => Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string CambioFormato => Cambio.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string MontoRecibidoFormato => MontoRecibido.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    }
}
