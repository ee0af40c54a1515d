/*
 * Holds one cash-drawer movement as immutable values and derives display text and style keys from
 * them. The raw values (type code, payment method, amounts, cash flags) are set once at
 * construction. The computed properties turn them into currency strings in the es-MX culture, a
 * type label, a badge variant and an impact label. Every type comparison lower-cases Tipo first,
 * so codes match regardless of casing. The switches also accept alias codes beyond those listed
 * beside Tipo, such as "corte_x" or "reembolso".
 */
using System;
using System.Globalization;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Representa la proyección de un movimiento de caja de forma limpia, optimizada para ser renderizada directamente en la UI.
/// </summary>
public record DtoMovimientoKardexCaja
{
    public string Id { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the local time when the record is created, not to the time the movement
    /// happened, unless a value is supplied.
    /// </summary>
    public DateTime FechaHora { get; init; } = DateTime.Now;
    public string Tipo { get; init; } = string.Empty; // "apertura", "corte_parcial", "corte_z", "retiro", "cancelacion", "venta", "entrada", "salida"
    public string Referencia { get; init; } = string.Empty; // "T-1045", "CH-1045", "APERTURA"
    public string FormaPago { get; init; } = string.Empty; // "Efectivo", "Tarjeta", "Transferencia", "Crédito Clientes", "Vales o Monederos Electrónicos", "N/A"
    public string Concepto { get; init; } = string.Empty;
    public decimal Monto { get; init; }
    public decimal SaldoCajon { get; init; }
    public string UsuarioNombre { get; init; } = string.Empty;
    public string TicketId { get; init; } = string.Empty;
    public bool EsIngresoEfectivo { get; init; }
    public bool EsEgresoEfectivo { get; init; }
    public bool EsSoloInformativo { get; init; }
    public bool EsCancelado { get; init; }

    // Propiedades calculadas y formateadas
    public string HoraFormato => FechaHora.ToString("HH:mm");
    public string FechaHoraFormato => FechaHora.ToString("dd/MM/yyyy HH:mm");
    
    public string MontoFormato
    {
        get
        {
            // Informative rows show the amount with no added sign, because they do not move cash
            // in the drawer.
            if (EsSoloInformativo)
            {
                return Monto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
            }

            // Cash rows carry an explicit sign, built from the absolute value. For example, -150.5
            // gives "-" followed by the es-MX currency text for 150.5.
            if (Monto > 0)
            {
                return $"+{Monto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}";
            }
            else if (Monto < 0)
            {
                return $"-{Math.Abs(Monto).ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}";
            }

            // Zero does not go through the culture formatter; it returns this fixed string.
            return "$0.00";
        }
    }

    public string SaldoCajonFormato => SaldoCajon.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string TipoEtiqueta => Tipo.ToLowerInvariant() switch
    {
        "apertura" => "Apertura",
        "venta" => "Venta",
        "entrada" => "Entrada",
        "salida" => "Salida / Gasto",
        "retiro" or "retiro_seguridad" => "Retiro",
        "devolucion" or "cancelacion" or "reembolso" => "Devolución",
        "corte_x" or "corte_parcial" => "Corte Parcial",
        "corte_z" or "corte_final" => "Cierre de Turno",
        _ => Tipo
    };

    /// <summary>
    /// Maps the same type codes to style variant keys, and unknown codes get "neutro".
    /// </summary>
    public string VarianteBadge => Tipo.ToLowerInvariant() switch
    {
        "apertura" => "info",
        "venta" => "exito",
        "entrada" => "exito",
        "salida" => "peligro",
        "retiro" or "retiro_seguridad" => "advertencia",
        "devolucion" or "cancelacion" or "reembolso" => "peligro",
        "corte_x" or "corte_parcial" => "primario",
        "corte_z" or "corte_final" => "info",
        _ => "neutro"
    };

    public string ImpactoFlujoTexto
    {
        get
        {
            // Fixed-meaning types return at once. Entrada, salida and retiro return here only when
            // the matching cash flag is set; otherwise they break out to the flag checks below.
            switch (Tipo.ToLowerInvariant())
            {
                case "apertura":
                    return "Fondo Inicial";
                case "corte_parcial" or "corte_x":
                    return "Arqueo Informativo";
                case "corte_z" or "corte_final":
                    return "Cierre de Turno";
                case "entrada":
                    if (EsIngresoEfectivo) return "Entrada Efectivo";
                    break;
                case "salida":
                    if (EsEgresoEfectivo) return "Salida Efectivo";
                    break;
                case "retiro" or "retiro_seguridad":
                    if (EsEgresoEfectivo) return "Retiro Efectivo";
                    break;
                case "cancelacion" or "devolucion" or "reembolso":
                    if (EsEgresoEfectivo) return "Devolución Efectivo";
                    // Payment methods are matched by case-insensitive substring, and the first
                    // match wins, so the order of these checks decides the label.
                    if (FormaPago.Contains("Tarjeta", StringComparison.OrdinalIgnoreCase)) return "Cancelación Tarjeta";
                    if (FormaPago.Contains("Transferencia", StringComparison.OrdinalIgnoreCase)) return "Cancelación Transfer.";
                    if (FormaPago.Contains("Credito", StringComparison.OrdinalIgnoreCase)) return "Cancelación Crédito";
                    if (FormaPago.Contains("Vales", StringComparison.OrdinalIgnoreCase)) return "Cancelación Vales";
                    return "Devolución / Sin Efec.";
            }

            // Venta, unknown types, and cash types whose flag was not set land here and are
            // labeled by the flags alone.
            if (EsIngresoEfectivo) return "Ingreso Efectivo";
            if (EsEgresoEfectivo) return "Salida Efectivo";
            // For non-cash informative rows, the payment method picks the label, with
            // "Informativo" when none matches.
            if (EsSoloInformativo)
            {
                if (FormaPago.Contains("Tarjeta", StringComparison.OrdinalIgnoreCase)) return "Tarjeta / Sin Efectivo";
                if (FormaPago.Contains("Transferencia", StringComparison.OrdinalIgnoreCase)) return "Transferencia / Bancos";
                if (FormaPago.Contains("Credito", StringComparison.OrdinalIgnoreCase)) return "Crédito / Por Cobrar";
                if (FormaPago.Contains("Vales", StringComparison.OrdinalIgnoreCase)) return "Vales / Sin Efectivo";
                return "Informativo";
            }

            return "Informativo";
        }
    }

    public string VarianteImpacto
    {
        get
        {
            // Only the fixed-meaning types get a set color; entrada, salida and venta are colored
            // by their cash flags below.
            switch (Tipo.ToLowerInvariant())
            {
                case "apertura":
                    return "info";
                case "corte_parcial" or "corte_x":
                    return "primario";
                case "corte_z" or "corte_final":
                    return "info";
                case "retiro" or "retiro_seguridad":
                    return "advertencia";
                case "cancelacion" or "devolucion" or "reembolso":
                    return "peligro";
            }

            if (EsIngresoEfectivo) return "exito";
            if (EsEgresoEfectivo) return "peligro";
            if (EsSoloInformativo) return "neutro";

            // Rows with no flag set fall back to the same neutral variant as informative ones.
            return "neutro";
        }
    }
}
