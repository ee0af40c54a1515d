/*
 * Records a container loan slip tied to a sale ticket, with its deposit held in cents, and derives
 * the loan's effective state from the stored status text and the deadline. EstaVencido takes
 * precedence over the stored status, so a pending loan past FechaLimite reads as Vencido in
 * EstadoOperativo.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class PrestamoEnvase
{
    public string PrestamoId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string SucursalId { get; set; } = string.Empty;
    public string CajaId { get; set; } = string.Empty;
    public string UsuarioId { get; set; } = string.Empty;
    public string FolioVale { get; set; } = string.Empty;
    public string Estado { get; set; } = EnumExtensiones.ObtenerDescripcion(EstadoPrestamoEnvase.Pendiente);

    // Garantía y Devolución
    public string? TicketVentaId { get; set; }
    public string? FolioTicketVenta { get; set; }
    public int TotalGarantia { get; set; }
    public decimal TotalEnvases { get; set; }
    public int DiasVigencia { get; set; } = 7;
    public DateTime FechaPrestamo { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to seven days after creation on its own; changing DiasVigencia does not recompute
    /// it.
    /// </summary>
    public DateTime FechaLimite { get; set; } = DateTime.UtcNow.AddDays(7);
    public DateTime? FechaDevolucion { get; set; }
    public string? CajeroDevolucionId { get; set; }
    public string? MovimientoCajaId { get; set; }
    public string? Observaciones { get; set; }

    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }

    public decimal TotalGarantiaDecimal => TotalGarantia / 100m;

    public bool EstaVencido => Estado == EnumExtensiones.ObtenerDescripcion(EstadoPrestamoEnvase.Pendiente)
        && DateTime.UtcNow > FechaLimite;

    /// <summary>
    /// A stored "liquidado_venta", in any letter case, maps to Vendido; any other text is parsed by
    /// description, with Pendiente passed as the fallback.
    /// </summary>
    public EstadoPrestamoEnvase EstadoOperativo => EstaVencido
        ? EstadoPrestamoEnvase.Vencido
        : (string.Equals(Estado, "liquidado_venta", StringComparison.OrdinalIgnoreCase)
            ? EstadoPrestamoEnvase.Vendido
            : Estado.ParsearDesdeDescripcion<EstadoPrestamoEnvase>(EstadoPrestamoEnvase.Pendiente));
}
