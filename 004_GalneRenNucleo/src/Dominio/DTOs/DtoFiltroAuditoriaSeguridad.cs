namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Filtros de búsqueda para el panel centralizado de auditoría y seguridad.
/// </summary>
public record DtoFiltroAuditoriaSeguridad
{
    /// <summary>
    /// Límite inferior de búsqueda temporal (inclusivo).
    /// </summary>
    public DateTime? FechaInicioUtc { get; init; }

    /// <summary>
    /// Límite superior de búsqueda temporal (exclusivo).
    /// </summary>
    public DateTime? FechaFinUtc { get; init; }

    /// <summary>
    /// Filtrar por un miembro específico.
    /// </summary>
    public string? UsuarioId { get; init; }

    /// <summary>
    /// Filtrar por tipo de evento/acción (ej: login_exitoso, cancelacion_ticket).
    /// </summary>
    public string? Accion { get; init; }

    /// <summary>
    /// Texto libre para búsqueda en detalle o nombre de usuario.
    /// </summary>
    public string? TextoBusqueda { get; init; }

    /// <summary>
    /// Cantidad máxima de registros a recuperar (por defecto 300).
    /// </summary>
    public int Limite { get; init; } = 300;
}
