/*
 * Positional record holding the result of looking up a sale ticket for a return, with its header,
 * sale totals in cents and in decimal, and its line items.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Resultado de consulta de ticket para devolución
/// </summary>
public record DtoConsultaTicketDevolucion(
    string TicketId,
    string? Folio,
    string SucursalId,
    string? CajaId,
    string? UsuarioId,
    string? CajeroNombre,
    string? ClienteId,
    string? ClienteNombre,
    DateTime FechaVentaUtc,
    string FechaVentaFormato,
    int TotalVentaCentavos,
    decimal TotalVentaDecimal,
    string? FormaPagoPrincipal,
    bool FueCobradoConTerminal,
    bool EstaCancelado,
    IReadOnlyList<DtoPartidaTicketDevolucion> Partidas)
{
    /// <summary>
    /// True when at least one line item has a positive available quantity; an empty list gives
    /// false, and items at zero or below count as unavailable.
    /// </summary>
    public bool TienePartidasDisponibles => Partidas.Any(p => p.CantidadDisponible > 0m);
}
