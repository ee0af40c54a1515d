/*
 * Carries transfer query criteria: a business id, plus an optional branch, status, date range and
 * search text, each left null when not set.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO para filtrar traspasos en consultas.
/// </summary>
public class DtoFiltroTraspasos
{
    public string NegocioId { get; set; } = string.Empty;
    
    public string? SucursalId { get; set; }
    public EstadoTraspaso? Estado { get; set; }
    public DateTime? FechaInicio { get; set; }
    public DateTime? FechaFin { get; set; }
    public string? TerminoBusqueda { get; set; }
}
