namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Acciones y entidad de auditoría de inicio y cierre de sesión (las que traduce DtoEventoAuditoriaSeguridad).
/// </summary>
public static class ConstantesAuditoria
{
    public const string CategoriaAuth = "auth_usuarios";
    public const string Login = "login_exitoso";
    public const string LoginFallido = "login_fallido";
    public const string Logout = "logout";
}
