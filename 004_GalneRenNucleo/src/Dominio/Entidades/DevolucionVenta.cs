/*
 * Models a refund against a sale ticket and the lines it returns, with amounts kept as integer
 * cents. The header carries business, branch, register, user and ticket ids plus total, method and
 * reason. Each DevolucionVentaDetalle points back to its header and to the ticket line it returns.
 * Peso and formatted views are derived through ManejadorMonedaGalneRen on each read.
 */
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Devolución o cancelación parcial/total de una venta.
/// Precios en CENTAVOS.
/// </summary>
public class DevolucionVenta
{
    public string DevolucionId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string SucursalId { get; set; } = string.Empty;
    public string CajaId { get; set; } = string.Empty;
    public string UsuarioId { get; set; } = string.Empty;
    public string TicketId { get; set; } = string.Empty;
    public string Folio { get; set; } = string.Empty;

    /// <summary>
    /// Integer cents; the decimal and formatted properties below are computed from this value on
    /// every read.
    /// </summary>
    public int TotalReembolsado { get; set; }
    /// <summary>
    /// Nullable text that defaults to "efectivo" and is not tied to an enum here.
    /// </summary>
    public string? MetodoReembolso { get; set; } = "efectivo";
    public string? Motivo { get; set; }
    public string? MovimientoCajaId { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Peso value from the shared money helper, not a stored field.
    /// </summary>
    public decimal TotalReembolsadoDecimal => ManejadorMonedaGalneRen.ACantidadPesos(TotalReembolsado);

    public string TotalReembolsadoFormato =>
        ManejadorMonedaGalneRen.AFormatoMoneda(
            ManejadorMonedaGalneRen.ACantidadPesos(TotalReembolsado));

    /// <summary>Folio del ticket original — no persistido.</summary>
    public string? FolioTicket { get; set; }

    public string? UsuarioNombre { get; set; }

    public string? ClienteNombre { get; set; }
    /// <summary>
    /// Starts as an empty list, so lines can be added to a new refund without a null check.
    /// </summary>
    public List<DevolucionVentaDetalle> Partidas { get; set; } = new();
}

/// <summary>
/// Línea devuelta dentro de una <see cref="DevolucionVenta"/>.
/// </summary>
public class DevolucionVentaDetalle
{
    public string DevolucionDetalleId { get; set; } = string.Empty;
    public string DevolucionId { get; set; } = string.Empty;
    /// <summary>
    /// Id of the ticket detail row being returned, which links this line to the original sale line.
    /// </summary>
    public string DetalleTicketId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty;

    public decimal Cantidad { get; set; }
    public int PrecioUnitario { get; set; }
    /// <summary>
    /// Stored as given; nothing in this class multiplies Cantidad by PrecioUnitario or checks the
    /// two against each other.
    /// </summary>
    public int Subtotal { get; set; }

    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;

    // ── denormalizados para la UI ───────────────
    public string? ProductoNombre { get; set; }
    /// <summary>
    /// Filled for display alongside ProductoNombre and Sku; none of the three is needed for the
    /// amounts.
    /// </summary>
    public string? CodigoBarras { get; set; }
    public string? Sku { get; set; }

    public decimal PrecioUnitarioDecimal => ManejadorMonedaGalneRen.ACantidadPesos(PrecioUnitario);

    public decimal SubtotalDecimal => ManejadorMonedaGalneRen.ACantidadPesos(Subtotal);
}
