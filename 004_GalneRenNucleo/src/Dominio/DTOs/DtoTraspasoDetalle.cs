/*
 * Describes one product line of a transfer, keeping the sent and received quantities apart and the
 * unit cost in centavos. Read-only aliases expose the same data under the names that print
 * templates use.
 */
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO que representa una línea/producto dentro de un traspaso.
/// </summary>
public class DtoTraspasoDetalle
{
    public string DetalleId { get; set; } = string.Empty;
    public string TraspasoId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty;
    public string? CodigoBarras { get; set; }
    public string ProductoNombre { get; set; } = string.Empty;
    public string UnidadMedida { get; set; } = string.Empty;

    public decimal CantidadEnviada { get; set; }
    public decimal CantidadRecibida { get; set; }
    public long CostoUnitarioCentavos { get; set; }
    public decimal CostoUnitario => ManejadorMonedaGalneRen.ACantidadPesos(CostoUnitarioCentavos);
    /// <summary>
    /// The subtotal uses the sent quantity, not the received one; for example, 3 sent at a
    /// CostoUnitario of 12.50 gives 37.50, whatever CantidadRecibida holds.
    /// </summary>
    public decimal Subtotal => CantidadEnviada * CostoUnitario;

    public string? Notas { get; set; }

    // Propiedades de compatibilidad para plantillas de impresión
    public string Sku => CodigoBarras ?? string.Empty;
    public string Descripcion => ProductoNombre;
    public decimal Cantidad => CantidadEnviada;
    public string Unidad => UnidadMedida;
}
