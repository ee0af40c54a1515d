/*
 * Holds the totals of a shift's cash reconciliation, set once through init properties. On every
 * read it derives the expected drawer cash, electronic collections, total sales and ticket count
 * from those totals. Each amount shown to users has a text twin formatted as currency with two
 * decimals in the es-MX culture. Cancellations are carried as a bare count and feed none of the
 * derived totals.
 */
using System;
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Resumen consolidado de la conciliación de caja al cierre de un turno.
/// </summary>
public record DtoConciliacionCajaTurno
{
    // --- Efectivo ---
    public decimal FondoInicial { get; init; }
    public decimal VentasEfectivo { get; init; }
    public int ConteoTicketsEfectivo { get; init; }
    public decimal EntradasEfectivo { get; init; }
    public int ConteoEntradas { get; init; }
    public decimal SalidasEfectivo { get; init; }
    public int ConteoSalidas { get; init; }
    public decimal RetirosEfectivo { get; init; }
    public int ConteoRetiros { get; init; }
    public decimal DevolucionesEfectivo { get; init; }
    public int ConteoDevoluciones { get; init; }

    /// <summary>
    /// Cash that should be in the drawer is the starting float plus cash sales and cash entries,
    /// minus cash outflows, withdrawals and cash refunds. For example, 500 + 1200 + 100 - 50 - 300
    /// - 80 gives 1370.
    /// </summary>
    public decimal EfectivoEsperadoEnCajon => FondoInicial + VentasEfectivo + EntradasEfectivo - SalidasEfectivo - RetirosEfectivo - DevolucionesEfectivo;

    // --- Métodos Electrónicos y Otros ---
    public decimal VentasTarjeta { get; init; }
    public int ConteoTicketsTarjeta { get; init; }

    public decimal VentasTransferencia { get; init; }
    public int ConteoTicketsTransferencia { get; init; }

    public decimal VentasCredito { get; init; }
    public int ConteoTicketsCredito { get; init; }

    public decimal VentasVales { get; init; }
    public int ConteoTicketsVales { get; init; }

    public decimal VentasOtros { get; init; }

    // --- Eventos ---
    public int TotalCancelaciones { get; init; }

    /// <summary>
    /// Only card and transfer sales count as electronic; credit, voucher and other sales are left
    /// out.
    /// </summary>
    public decimal TotalCobrosElectronicos => VentasTarjeta + VentasTransferencia;
    public string TotalCobrosElectronicosFormato => TotalCobrosElectronicos.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Cash refunds reduce only cash sales, and that net is clamped at zero. Refunds of 150 against
    /// cash sales of 100 therefore add 0 rather than -50. VentasOtros is included even though it
    /// has no ticket count.
    /// </summary>
    public decimal TotalVentas => Math.Max(0m, VentasEfectivo - DevolucionesEfectivo) + VentasTarjeta + VentasTransferencia + VentasCredito + VentasVales + VentasOtros;

    /// <summary>
    /// Sums only the per-method ticket counts, so refunds, entries, withdrawals and cancellations
    /// add nothing. The clamp to zero matters only when some count is negative.
    /// </summary>
    public int TotalTickets => Math.Max(0, ConteoTicketsEfectivo + ConteoTicketsTarjeta + ConteoTicketsTransferencia + ConteoTicketsCredito + ConteoTicketsVales);

    /// <summary>
    /// Each formatted property formats afresh on every read with "C2" under es-MX, giving that
    /// culture's currency symbol, grouping and two decimals.
    /// </summary>
    public string FondoInicialFormato => FondoInicial.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string VentasEfectivoFormato => VentasEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string EntradasEfectivoFormato => EntradasEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string SalidasEfectivoFormato => SalidasEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string RetirosEfectivoFormato => RetirosEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string DevolucionesEfectivoFormato => DevolucionesEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string EfectivoEsperadoFormato => EfectivoEsperadoEnCajon.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string VentasTarjetaFormato => VentasTarjeta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string VentasTransferenciaFormato => VentasTransferencia.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalVentasFormato => TotalVentas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
}
