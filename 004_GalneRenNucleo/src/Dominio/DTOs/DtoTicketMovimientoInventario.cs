/*
 * Holds the data printed on an inventory movement ticket and turns a movement-type string into the
 * label shown on that ticket. The record's string fields default to empty rather than null, while
 * barcode, SKU and the extra note are nullable and may be absent. ObtenerTexto normalizes its
 * input and compares it against each movement type's description in a fixed sequence, returning
 * the label of the first match.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoTicketMovimientoInventario
{
    public string Folio { get; init; } = string.Empty;
    /// <summary>
    /// Unless an initializer sets it, Fecha takes the UTC time at which the record is created.
    /// </summary>
    public DateTime Fecha { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Without an initializer, the movement type is Ajuste.
    /// </summary>
    public TipoMovimientoInventario TipoMovimiento { get; init; } = TipoMovimientoInventario.Ajuste;

    public string ProductoNombre { get; init; } = string.Empty;
    public string? CodigoBarras { get; init; }
    public string? Sku { get; init; }
    public string UnidadMedida { get; init; } = string.Empty;

    public decimal CantidadAfectada { get; init; }
    public decimal CantidadAntes { get; init; }
    public decimal CantidadDespues { get; init; }

    public string Motivo { get; init; } = string.Empty;
    public string? NotaAdicional { get; init; }

    public string OperadorNombre { get; init; } = string.Empty;
    public string CajaNombre { get; init; } = string.Empty;
    public string SucursalNombre { get; init; } = string.Empty;
    public string NegocioNombre { get; init; } = string.Empty;
}

/// <summary>
/// Formatea el tipo de movimiento para el ticket.
/// </summary>
public static class FormateadorTipoMovimientoInventario
{
    /// <summary>
    /// Obtiene el texto legible del tipo de movimiento para mostrar en el ticket.
    /// </summary>
    /// <param name="tipo">Tipo de movimiento de inventario.</param>
    /// <returns>Texto descriptivo del tipo de movimiento.</returns>
    public static string ObtenerTexto(string tipo)
    {
        // Null, empty or whitespace-only input yields an empty label and never reaches the
        // comparisons.
        if (string.IsNullOrWhiteSpace(tipo))
        {
            return string.Empty;
        }

        // Trimming and lowercasing with the invariant culture makes "  VENTA " and "venta" both
        // become "venta" before comparing, and the == checks that follow compare ordinally.
        string tipoCanonico = tipo.Trim().ToLowerInvariant();

        // The checks run top to bottom and the first match returns, so if two descriptions were
        // equal only the earlier label could ever be produced.
        if (tipoCanonico == TipoMovimientoInventario.Entrada.ObtenerDescripcion())
        {
            return "Entrada";
        }

        if (tipoCanonico == TipoMovimientoInventario.Salida.ObtenerDescripcion())
        {
            return "Salida";
        }

        if (tipoCanonico == TipoMovimientoInventario.Venta.ObtenerDescripcion())
        {
            return "Venta";
        }

        if (tipoCanonico == TipoMovimientoInventario.CancelacionVenta.ObtenerDescripcion())
        {
            return "Cancelación Venta";
        }

        if (tipoCanonico == TipoMovimientoInventario.DevolucionEnvase.ObtenerDescripcion())
        {
            return "Devolución de Envase";
        }

        if (tipoCanonico == TipoMovimientoInventario.Devolucion.ObtenerDescripcion())
        {
            return "Devolución";
        }

        if (tipoCanonico == TipoMovimientoInventario.Ajuste.ObtenerDescripcion())
        {
            return "Ajuste";
        }

        if (tipoCanonico == TipoMovimientoInventario.Merma.ObtenerDescripcion())
        {
            return "Merma";
        }

        if (tipoCanonico == TipoMovimientoInventario.TraspasoSalida.ObtenerDescripcion())
        {
            return "Salida Traspaso";
        }

        if (tipoCanonico == TipoMovimientoInventario.TraspasoEntrada.ObtenerDescripcion())
        {
            return "Entrada Traspaso";
        }

        if (tipoCanonico == TipoMovimientoInventario.TraspasoCancelacion.ObtenerDescripcion())
        {
            return "Cancelación Traspaso";
        }

        // Unmatched input comes back as the caller passed it, untrimmed and in its original case,
        // so " XYZ " stays " XYZ ".
        return tipo;
    }
}
