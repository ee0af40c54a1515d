using System;
using System.Collections.Generic;
using System.Globalization;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Record para impresión de corte de caja con todos los campos requeridos.
/// </summary>
public record DtoCorteImpresion
{
    // ========================================================================
    // DATOS DE IDENTIFICACIÓN DEL CORTE
    // ========================================================================
    
    /// <summary>ID único del corte (GUID)</summary>
    public string CorteId { get; init; } = string.Empty;
    
    /// <summary>Folio del corte (ej: CORTE-20260314-0001)</summary>
    public string Folio { get; init; } = string.Empty;
    
    /// <summary>Tipo de corte: "parcial" o "final"</summary>
    public string Tipo { get; init; } = "final";
    
    /// <summary>Fecha y hora del corte</summary>
    public DateTime FechaCorte { get; init; } = DateTime.Now;
    
    /// <summary>Hora de inicio (apertura de caja)</summary>
    public DateTime IniciadoEn { get; init; } = DateTime.Now;
    
    // ========================================================================
    // DATOS DEL NEGOCIO
    // ========================================================================
    
    /// <summary>Nombre del negocio</summary>
    public string NegocioNombre { get; init; } = string.Empty;
    
    /// <summary>Nombre de la sucursal</summary>
    public string SucursalNombre { get; init; } = string.Empty;
    
    /// <summary>Nombre de la caja</summary>
    public string CajaNombre { get; init; } = string.Empty;
    
    /// <summary>Nombre del cajero (simplificado)</summary>
    public string CajeroNombre { get; init; } = string.Empty;

    /// <summary>
    /// Ruta absoluta del logo del negocio.
    /// </summary>
    public string? LogoPath { get; init; }
    
    // ========================================================================
    // DATOS FINANCIEROS
    // ========================================================================
    
    /// <summary>Fondo inicial de caja</summary>
    public decimal FondoInicial { get; init; }
    
    /// <summary>Total de ventas</summary>
    public decimal TotalVentas { get; init; }
    
    /// <summary>Ventas en efectivo</summary>
    public decimal VentasEfectivo { get; init; }
    
    /// <summary>Ventas en tarjeta</summary>
    public decimal VentasTarjeta { get; init; }
    
    /// <summary>Ventas por transferencia</summary>
    public decimal VentasTransferencia { get; init; }
    
    /// <summary>Total entradas (depósitos)</summary>
    public decimal TotalEntradas { get; init; }
    
    /// <summary>Total salidas (retiros/pagos)</summary>
    public decimal TotalSalidas { get; init; }
    
    /// <summary>Cantidad de tickets/ventas</summary>
    public int ConteoTickets { get; init; }
    
    /// <summary>Efectivo esperado en caja</summary>
    public decimal EfectivoEsperado { get; init; }
    
    /// <summary>Efectivo declarado/contado físicamente</summary>
    public decimal EfectivoDeclarado { get; init; }
    
    /// <summary>Diferencia (sobrante o faltante)</summary>
    public decimal Diferencia { get; init; }
    
    /// <summary>Observaciones del cierre</summary>
    public string? Observaciones { get; init; }
    
    // ========================================================================
    // RECTIFICACIÓN DE CORTE (Impacto Financiero)
    // ========================================================================
    
    /// <summary>
    /// Efectivo contado durante rectificación (null si no ha sido rectificado).
    /// </summary>
    public decimal? EfectivoRectificado { get; init; }
    
    /// <summary>
    /// Nueva diferencia después de rectificación (null si no ha sido rectificado).
    /// </summary>
    public decimal? DiferenciaRectificada { get; init; }
    
    /// <summary>
    /// Motivo de la rectificación del corte.
    /// </summary>
    public string? MotivoRectificacion { get; init; }
    
    /// <summary>
    /// Nombre del usuario que rectificó el corte.
    /// </summary>
    public string? RectificadoPorNombre { get; init; }
    
    /// <summary>
    /// Fecha y hora de la rectificación.
    /// </summary>
    public DateTime? RectificadoEn { get; init; }
    
    /// <summary>
    /// Indica si el corte ha sido rectificado.
    /// </summary>
    public bool EsRectificado => EfectivoRectificado.HasValue;
    
    /// <summary>
    /// Efectivo formateado de rectificación.
    /// </summary>
    public string? EfectivoRectificadoFormato => EfectivoRectificado?.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>
    /// Diferencia formateada de rectificación.
    /// </summary>
    public string? DiferenciaRectificadaFormato => DiferenciaRectificada switch
    {
        null => null,
        > 0 => $"+{DiferenciaRectificada.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}",
        < 0 => $"-{Math.Abs(DiferenciaRectificada.Value).ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}",
        _ => "$0.00"
    };

    // ========================================================================
    // ENVASES Y VALES (Vía B - Liquidación unificada)
    // ========================================================================

    /// <summary>
    /// Cantidad de vales de envases liquidados en este corte.
    /// 0 si no hay envases retornables activos en el negocio o no hubo movimientos.
    /// </summary>
    public int ValesEnvasesLiquidados { get; init; }

    /// <summary>
    /// Cantidad de envases entregados en este turno.
    /// </summary>
    public int EnvasesPrestadosConteo { get; init; }

    /// <summary>
    /// Monto estimado de envases entregados (al precio registrado en la venta).
    /// </summary>
    public decimal EnvasesPrestadosMonto { get; init; }

    /// <summary>
    /// Cantidad de envases devueltos/recibidos en este turno.
    /// </summary>
    public int EnvasesDevueltosConteo { get; init; }

    /// <summary>
    /// Monto estimado de envases recibidos.
    /// </summary>
    public decimal EnvasesDevueltosMonto { get; init; }

    /// <summary>
    /// Balance neto en monto (prestados – devueltos).
    /// Positivo = cliente debe. Negativo = negocio debe.
    /// </summary>
    public decimal EnvasesBalanceNetoMonto => EnvasesPrestadosMonto - EnvasesDevueltosMonto;

    /// <summary>
    /// Cantidad de vales que caducaron en este turno (sin devolución registrada).
    /// Se muestran en la sección de liquidación de vales vencidos.
    /// </summary>
    public int EnvasesValesCaducadosConteo { get; init; }

    /// <summary>
    /// Monto ignorado por vales caducados.
    /// </summary>
    public decimal EnvasesValesCaducadosMonto { get; init; }

    /// <summary>
    /// Indica si hay movimientos de envases en el turno (para ocultar secciones si no aplica).
    /// </summary>
    public bool TieneMovimientosEnvases =>
        EnvasesPrestadosConteo > 0 || EnvasesDevueltosConteo > 0 ||
        EnvasesValesCaducadosConteo > 0 || ValesEnvasesLiquidados > 0;

    /// <summary>
    /// Monto de prestados formateado (ej. "$320.00").
    /// </summary>
    public string EnvasesPrestadosMontoFormato => EnvasesPrestadosMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Monto de devueltos formateado.
    /// </summary>
    public string EnvasesDevueltosMontoFormato => EnvasesDevueltosMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Balance neto formateado.
    /// </summary>
    public string EnvasesBalanceNetoMontoFormato => EnvasesBalanceNetoMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Monto de vales caducados formateado.
    /// </summary>
    public string EnvasesValesCaducadosMontoFormato => EnvasesValesCaducadosMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // ========================================================================
    // MOVIMIENTOS DE CAJA
    // ========================================================================
    
    /// <summary>Lista de movimientos de caja (depósitos y retiros)</summary>
    public IReadOnlyList<DtoMovimientoCajaCorte> Movimientos { get; init; } = Array.Empty<DtoMovimientoCajaCorte>();
    
    // ========================================================================
    // RESUMEN DE PERÍODO (diferencial desde corte anterior)
    // ========================================================================
    
    /// <summary>True si existe un corte previo en esta caja; false para el primer corte</summary>
    public bool TieneCortePrevio { get; init; }
    
    /// <summary>Folio del corte anterior (ej: "CORTE-20260313-0002")</summary>
    public string? FolioCortePrevio { get; init; }
    
    /// <summary>Inicio del período actual (= FinalizadoEn del corte previo, o null si es el primero)</summary>
    public DateTime? PeriodoDesde { get; init; }
    
    /// <summary>Ventas en efectivo en el período actual</summary>
    public decimal VentasEfectivoPeriodo { get; init; }
    
    /// <summary>Ventas en tarjeta en el período actual</summary>
    public decimal VentasTarjetaPeriodo { get; init; }
    
    /// <summary>Ventas por transferencia en el período actual</summary>
    public decimal VentasTransferenciaPeriodo { get; init; }
    
    /// <summary>Total de ventas (efectivo + tarjeta + transferencias + otros) en el período</summary>
    public decimal TotalVentasPeriodo { get; init; }
    
    /// <summary>Conteo de tickets/ventas en el período actual</summary>
    public int ConteoTicketsPeriodo { get; init; }
    
    /// <summary>Efectivo esperado en caja para el período (fondo + ventas efectivo + entradas - salidas)</summary>
    public decimal EfectivoEsperadoPeriodo { get; init; }
    
    // ========================================================================
    // PROPIEDADES CALCULADAS
    // ========================================================================
    
    /// <summary>Fondo inicial con formato de moneda</summary>
    public string FondoInicialFormato => FondoInicial.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Total ventas con formato de moneda</summary>
    public string TotalVentasFormato => TotalVentas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Ventas efectivo con formato de moneda</summary>
    public string VentasEfectivoFormato => VentasEfectivo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Ventas tarjeta con formato de moneda</summary>
    public string VentasTarjetaFormato => VentasTarjeta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Ventas transferencia con formato de moneda</summary>
    public string VentasTransferenciaFormato => VentasTransferencia.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Total entradas con formato de moneda</summary>
    public string TotalEntradasFormato => TotalEntradas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Total salidas con formato de moneda</summary>
    public string TotalSalidasFormato => TotalSalidas.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Efectivo esperado con formato de moneda</summary>
    public string EfectivoEsperadoFormato => EfectivoEsperado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Efectivo declarado con formato de moneda</summary>
    public string EfectivoDeclaradoFormato => EfectivoDeclarado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Diferencia con formato de moneda</summary>
    public string DiferenciaFormato => Diferencia.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    // ========================================================================
    // PROPIEDADES CALCULADAS - RESUMEN DE PERÍODO
    // ========================================================================
    
    /// <summary>Ventas en efectivo del período con formato de moneda</summary>
    public string VentasEfectivoPeriodoFormato => VentasEfectivoPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Ventas en tarjeta del período con formato de moneda</summary>
    public string VentasTarjetaPeriodoFormato => VentasTarjetaPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Ventas por transferencia del período con formato de moneda</summary>
    public string VentasTransferenciaPeriodoFormato => VentasTransferenciaPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Total ventas del período con formato de moneda</summary>
    public string TotalVentasPeriodoFormato => TotalVentasPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Efectivo esperado del período con formato de moneda</summary>
    public string EfectivoEsperadoPeriodoFormato => EfectivoEsperadoPeriodo.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    
    /// <summary>Etiqueta del tipo de corte</summary>
    public string TipoEtiqueta => string.Equals(Tipo, TipoCorte.Final.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)
        ? "Cierre de Turno"
        : "Corte Parcial";

    /// <summary>
    /// True only when Tipo equals the description of TipoCorte.Final, compared ordinally and
    /// ignoring case, so "FINAL" and "final" count the same.
    /// </summary>
    public bool EsCorteZ => string.Equals(Tipo, TipoCorte.Final.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);
}
