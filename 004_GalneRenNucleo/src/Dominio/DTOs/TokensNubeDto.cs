namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO que solo transporta los tokens de sesión del servidor Cloud.
/// </summary>
public sealed class TokensNubeDto
{
    /// <summary>
    /// Both tokens default to empty, never null, so a missing session shows up as an empty string.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
}
