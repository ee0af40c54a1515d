/*
 * Immutable records carry container-loan data: per-line guarantee amounts, a loan summary with
 * both UTC timestamps and preformatted text fields, street-wide totals, and printable voucher
 * lines. None of them computes values except one cents-to-decimal property.
 */
using System;
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>DTO para el resumen de garantía en el frontend.</summary>
public record DtoDetallePrestamoResumen(
    string NombreEnvase,
    decimal Cantidad,
    decimal PrecioGarantiaUnitario,
    decimal SubtotalGarantia);

/// <summary>
/// UTC dates and their formatted local strings are set separately, so the builder must keep them
/// consistent.
/// </summary>
public record DtoResumenPrestamoEnvase(
    string PrestamoId,
    string Folio,
    string SucursalId,
    string NombreSucursal,
    string Estado,
    string EstadoTexto,
    string EstadoBadgeTipo,
    decimal CantidadTotal,
    decimal ImporteTotalGarantia,
    int DiasVigencia,
    DateTime FechaEmisionUtc,
    DateTime FechaVencimientoUtc,
    string CreadoEnLocalFormato,
    string FechaVencimientoLocalFormato,
    string FolioTicket,
    string NombreCliente,
    DateTime? DevueltoEn,
    bool EstaVencido,
    IReadOnlyList<DtoDetallePrestamoResumen> Detalles);

public record DtoResumenEnvasesCalle
{
    public decimal TotalEnvasesEnCalle { get; init; }

    /// <summary>Centavos enteros.</summary>
    public int TotalGarantiaRetenidaCentavos { get; init; }

    /// <summary>Propiedad de conveniencia — convierte centavos a pesos decimales.</summary>
    public decimal TotalGarantiaRetenida =>
        TotalGarantiaRetenidaCentavos / 100m;

    public int TotalValesPendientes { get; init; }
    public int TotalValesVencidos { get; init; }
}

/// <summary>
/// Subtotal is supplied rather than derived from Cantidad and PrecioUnitario.
/// </summary>
public record DtoPartidaValeImpresion(
    decimal Cantidad,
    string Descripcion,
    decimal PrecioUnitario,
    decimal Subtotal);
