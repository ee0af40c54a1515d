using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa una transacción pendiente de sincronización para mostrar en la UI.
    /// Versión pobre - contiene datos usados directamente por la UI.
    /// </summary>
    public class DtoTransaccionPendienteSync
    {
        /// <summary>
        /// ID interno del evento en SyncLocal.
        /// </summary>
        public string EventoId { get; set; } = string.Empty;

        /// <summary>
        /// Tipo técnico del evento (TicketCerrado, CorteCajaCerrado, etc.)
        /// </summary>
        public string TipoEvento { get; set; } = string.Empty;

        /// <summary>
        /// Entidad afectada (Ticket, DesgloseCaja, Traspaso, etc.)
        /// </summary>
        public string Entidad { get; set; } = string.Empty;

        /// <summary>
        /// ID de la entidad afectada (TicketId, DesgloseCajaId, etc.)
        /// </summary>
        public string EntidadId { get; set; } = string.Empty;

        // ==========================================
        // DATOS PRE-PROCESADOS PARA UI (POBRE)
        // ==========================================

        /// <summary>
        /// Tipo amigable para mostrar en UI (venta, retiro, entrada).
        /// Pre-calculado para evitar lógica en código XAML.
        /// </summary>
        public string TipoAmigable { get; set; } = string.Empty;

        /// <summary>
        /// Referencia a los datos (TicketId, CorteId, etc.).
        /// </summary>
        public string Referencia { get; set; } = string.Empty;

        /// <summary>
        /// Detalle para mostrar en la interfaz.
        /// Para retiros muestra el nombre/referencia proporcionado por la persona que realiza el retiro, no el nombre de caja.
        /// </summary>
        public string Detalle { get; set; } = string.Empty;

        /// <summary>
        /// Monto formateado como moneda (-$500.00)
        /// </summary>
        public string MontoFormateado { get; set; } = "-";

        /// <summary>
        /// Monto numérico (para cálculos)
        /// </summary>
        public decimal? Monto { get; set; }

        /// <summary>
        /// Fecha y hora del evento (formato completo)
        /// </summary>
        public DateTime Fecha { get; set; }

        /// <summary>
        /// Fecha formateada para mostrar en UI (HH:mm:ss)
        /// </summary>
        public string HoraFormateada => Fecha.ToString("HH:mm:ss");

        /// <summary>
        /// Fecha formateada completa (dd/MM/yyyy HH:mm)
        /// </summary>
        public string FechaFormateada => Fecha.ToString("dd/MM/yyyy HH:mm");

        /// <summary>
        /// Together with Intentos, lets the UI show events that are still pending or have failed
        /// retries.
        /// </summary>
        public EstadoEventoSync Estado { get; set; }
        /// <summary>
        /// Number of synchronization attempts made for this event so far.
        /// </summary>
        public int Intentos { get; set; }
    }
}
