/*
 * Immutable record for one entry in the outgoing sync queue. A new event starts with zero
 * attempts, a limit of five, the pending state text and a UTC creation time. Because every
 * property is init-only, later states need new instances.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Evento de la cola de sincronización. Se envía a la nube cuando hay internet.
/// </summary>
public record EventoSync
{
    public string EventoId { get; init; } = string.Empty;
    public string TipoEvento { get; init; } = string.Empty;
    public string Entidad { get; init; } = string.Empty;
    public string EntidadId { get; init; } = string.Empty;
    public string Payload { get; init; } = string.Empty;
    public string Destino { get; init; } = ConstantesSync.DestinoNube;
    public int Intentos { get; init; }
    public int MaxIntentos { get; init; } = 5;
    /// <summary>
    /// Holds the pending state's description string, not the enum value itself.
    /// </summary>
    public string Estado { get; init; } = EstadoEventoSync.Pendiente.ObtenerDescripcion();
    public string? ErrorMensaje { get; init; }
    public DateTime CreadoEn { get; init; } = DateTime.UtcNow;
    public DateTime? EnviadoEn { get; init; }
}
