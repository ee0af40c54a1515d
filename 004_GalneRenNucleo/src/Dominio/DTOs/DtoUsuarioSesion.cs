using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Genérico de usuario en sesión que abstrae los nombres del usuario,
/// del negocio, la sucursal y la caja actual del dispositivo.
/// </summary>
public record DtoUsuarioSesion
{
    public string UsuarioId { get; init; } = string.Empty;
    public string Nombre { get; init; } = string.Empty;
    public string Username { get; init; } = string.Empty;
    /// <summary>
    /// Rol and RolClave are set separately; nothing here keeps them in agreement, and both default
    /// to the cashier role.
    /// </summary>
    public RolUsuario Rol { get; init; } = RolUsuario.Cajero;
    public string RolClave { get; init; } = "cajero";
    /// <summary>
    /// Defaults to an empty list, never null, so callers can check membership without a null test.
    /// </summary>
    public IEnumerable<string> Permisos { get; init; } = new List<string>();

    public string NegocioId { get; init; } = string.Empty;
    public string NegocioNombre { get; init; } = string.Empty;

    public string SucursalId { get; init; } = string.Empty;
    public string SucursalNombre { get; init; } = string.Empty;

    public string CajaId { get; init; } = string.Empty;
    public string CajaNombre { get; init; } = string.Empty;

    /// <summary>
    /// Every identifier defaults to an empty string rather than null, so an unset session shows as
    /// empty ids.
    /// </summary>
    public string SesionId { get; init; } = string.Empty;
}
