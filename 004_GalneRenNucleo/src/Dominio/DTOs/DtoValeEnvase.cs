/*
 * Immutable records carry print-ready data for a container deposit voucher and for a container
 * return, which share one line-item type, plus a wholesale price tier whose price can be shown as
 * currency text.
 */
using System;
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoValeEnvaseImpresion(string FolioVale, string NegocioNombre, string SucursalNombre, string CajeroNombre, string CajaNombre, DateTime FechaEmision, DateTime FechaLimite, int DiasVigencia, decimal TotalGarantia, string TicketOrigenFolio, IReadOnlyList<DtoPartidaValeImpresion> Partidas, string? NotaPie = null);

public record DtoDevolucionEnvaseImpresion(string FolioVale, string NegocioNombre, string SucursalNombre, string CajeroNombre, string CajaNombre, DateTime FechaDevolucion, decimal TotalReembolsado, decimal TotalEnvasesDevueltos, string TicketOrigenFolio, IReadOnlyList<DtoPartidaValeImpresion> Partidas, string? NotaPie = null);

public record DtoEscalaMayoreo
{
    public string EscalaId { get; init; } = string.Empty;
    public string ProductoId { get; init; } = string.Empty;
    public string SucursalId { get; init; } = string.Empty;
    public int CantidadMinima { get; init; }
    public decimal PrecioUnitario { get; init; }
    
    /// <summary>
    /// Uses the es-MX culture whatever the current thread culture is, and is recomputed on each
    /// read, so 12.5 prints as $12.50.
    /// </summary>
    public string PrecioUnitarioFormato => PrecioUnitario.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
}
