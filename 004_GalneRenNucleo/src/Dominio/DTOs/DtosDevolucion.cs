using System;
using System.Collections.Generic;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa una línea de producto con potencial de devolución exacta dentro de un ticket previo.
    /// Soporta cantidades parciales mediante límites inclusivos y excluyentes, respetando devoluciones anteriores.
    /// </summary>
    public class DtoPartidaTicketDevolucion
    {
        /// <summary>
        /// Identifies the exact ticket line, so two lines of the same product on one ticket keep
        /// separate returnable quantities.
        /// </summary>
        public string DetalleTicketId { get; init; } = string.Empty;
        public string ProductoId { get; init; } = string.Empty;
        public string ProductoNombre { get; init; } = string.Empty;
        public string? Sku { get; init; }
        public string? CodigoBarras { get; init; }
        public string? UnidadMedida { get; init; }

        /// <summary>
        /// Cantidad original física adquirida por el cliente en la tienda.
        /// Utilizado para acotar límites de Revisión Inclusivo (Inclusive Bounds).
        /// </summary>
        public decimal CantidadComprada { get; init; }

        /// <summary>
        /// Cantidad neta ya devuelta de esta linea en tiquetes anteriores (Excluyente o Exclusive Bound).
        /// </summary>
        public decimal CantidadPreviamenteDevuelta { get; init; }
        
        /// <summary>
        /// Piezas que realmente quedan disponibles para devolver hacia la bodega real.
        /// </summary>
        public decimal CantidadDisponible => Math.Max(0, CantidadComprada - CantidadPreviamenteDevuelta);

        /// <summary>
        /// Valor capturado originalmente al emitir el ticket para auditar contra desviaciones de precio.
        /// </summary>
        public int PrecioUnitarioCentavos { get; init; }
        /// <summary>
        /// Derived from the stored cents on every read; the cents value is the source of truth, so
        /// quantity times price is computed in pesos and converted back below.
        /// </summary>
        public decimal PrecioUnitarioDecimal => ManejadorMonedaGalneRen.ACantidadPesos(PrecioUnitarioCentavos);

        /// <summary>
        /// Cantidad que el cajero nominó para reingreso físico en la UI. 
        /// </summary>
        public decimal CantidadADevolver { get; set; }

        /// <summary>
        /// Importe neto a reembolsar por esta línea.
        /// </summary>
        public decimal SubtotalADevolverDecimal => CantidadADevolver * PrecioUnitarioDecimal;
        /// <summary>
        /// Rounds the decimal line subtotal to whole cents, so a fractional quantity can give a
        /// value between two cents that depends on that helper's rounding rule.
        /// </summary>
        public int SubtotalADevolverCentavos => ManejadorMonedaGalneRen.APrecioCentavos(SubtotalADevolverDecimal);
        
        /// <summary>
        /// Condición para incluir estrictamente este objeto en el payload final de procesamiento.
        /// </summary>
        public bool EstaSeleccionado => CantidadADevolver > 0;
    }

    /// <summary>
    /// Contrato primario para transicionar una transacción de devolución desde la UI (Vista).
    /// </summary>
    public record DtoSolicitudDevolucionVenta(
        string TicketId,
        string NegocioId,
        string SucursalId,
        string CajaId,
        string UsuarioId,
        string Motivo,
        IReadOnlyList<DtoItemSolicitudDevolucion> Partidas
    );

    /// <summary>
    /// Carries only ids and quantity, not price; the refund amount has to be recomputed from the
    /// original ticket line rather than trusted from the caller.
    /// </summary>
    public record DtoItemSolicitudDevolucion(
        string DetalleTicketId,
        string ProductoId,
        decimal CantidadADevolver
    );

    /// <summary>
    /// Reports the total both as a number and already formatted for display, plus an occurrence
    /// time in UTC; the piece count is an int even though returned quantities are decimal.
    /// </summary>
    public record DtoResultadoDevolucionVenta(
        string DevolucionId,
        string FolioDevolucion,
        string TicketFolio,
        decimal TotalReembolsado,
        string TotalReembolsadoFormato,
        int TotalPiezasDevueltas,
        DateTime OcurridoEnUtc
    );

    // ==========================================
    // MODELOS DE IMPRESIÓN (DEVOLUCIÓN)
    // ==========================================
    public record DtoTicketDevolucionImpresion(
        string FolioDevolucion,
        string FolioTicketOriginal,
        string NegocioNombre,
        string NegocioRfc,
        string SucursalNombre,
        string CajaNombre,
        string CajeroNombre,
        string ClienteNombre,
        DateTime FechaEmision,
        string Motivo,
        decimal TotalReembolsado,
        IReadOnlyList<DtoPartidaDevolucionImpresion> Partidas
    );
}
