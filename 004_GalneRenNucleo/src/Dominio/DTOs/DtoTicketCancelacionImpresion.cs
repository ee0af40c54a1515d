/*
 * Holds the data needed to print a cancellation ticket: identifiers, business and register names,
 * amounts, payment form, reason and line items. Properties are init-only, so the creator sets them
 * once. Computed properties then sum each item's Cantidad and format the amounts and cancellation
 * time with Mexican Spanish culture, so printing code receives ready-made text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO del ticket de cancelación para impresión.
/// </summary>
public record DtoTicketCancelacionImpresion
{
    // Identificación del ticket
    public string TicketId { get; init; } = string.Empty;
    public string Folio { get; init; } = string.Empty;
    /// <summary>
    /// Both dates default to the local time at construction, so an unset value prints that moment.
    /// </summary>
    public DateTime Fecha { get; init; } = DateTime.Now;
    public DateTime FechaCancelacion { get; init; } = DateTime.Now;

    // Negocio/Sucursal
    public string NegocioId { get; init; } = string.Empty;
    public string NegocioNombre { get; init; } = string.Empty;
    public string SucursalNombre { get; init; } = string.Empty;

    // Caja y cajero que realizó la cancelación
    public string CajaId { get; init; } = string.Empty;
    public string CajaNombre { get; init; } = string.Empty;
    public string CajeroNombre { get; init; } = string.Empty;

    // Cliente
    public string ClienteNombre { get; init; } = "PÚBLICO EN GENERAL";

    // Montos
    public decimal Subtotal { get; init; }
    public decimal Descuento { get; init; }
    public decimal Total { get; init; }

    // Detalles de pago
    public string FormaPago { get; init; } = "Efectivo";

    // Motivo de cancelación
    public string MotivoCancelacion { get; init; } = string.Empty;

    // Usuario que autorizó la cancelación (si aplica)
    public string CanceladoPorNombre { get; init; } = string.Empty;

    // Partidas del ticket
    public IEnumerable<DtoItemTicket> Partidas { get; init; } = Array.Empty<DtoItemTicket>();

    // Propiedades calculadas
    public decimal CantidadArticulos => Partidas?.Sum(p => p.Cantidad) ?? 0;

    /// <summary>
    /// "C2" with es-MX yields currency with two decimals, so 1234.5 prints as "$1,234.50".
    /// </summary>
    public string SubtotalFormato =>
        Subtotal.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    public string DescuentoFormato =>
        Descuento.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    public string TotalFormato =>
        Total.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// The fixed pattern uses 24-hour HH, so 2 PM prints as 14, not 02.
    /// </summary>
    public string FechaCancelacionFormato =>
        FechaCancelacion.ToString(
            "dd/MM/yyyy HH:mm:ss",
            System.Globalization.CultureInfo.GetCultureInfo("es-MX")
        );
}
