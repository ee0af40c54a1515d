using GalneRen.Nucleo.Dominio.Enums;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Solicitud inmutable para registrar la devolución de envases de un préstamo.
/// </summary>
public record DtoDevolucionEnvase
{
    /// <summary>
    /// Folio activo de la boleta de préstamo a devolver
    /// </summary>
    public string FolioVale { get; init; } = string.Empty;

    /// <summary>
    /// ID único del boleto de préstamo original
    /// </summary>
    public string PrestamoId { get; init; } = null!;

    /// <summary>
    /// ID de la sucursal donde se procesa la recepción
    /// </summary>
    public string SucursalId { get; init; } = null!;

    /// <summary>
    /// ID de la caja en operación
    /// </summary>
    public string CajaId { get; init; } = null!;

    /// <summary>
    /// ID del operador en turno
    /// </summary>
    public string UsuarioId { get; init; } = string.Empty;

    /// <summary>
    /// ID del turno activo
    /// </summary>
    public string TurnoId { get; init; } = string.Empty;

    /// <summary>
    /// Comentarios
    /// </summary>
    public string? Observaciones { get; init; }
}
