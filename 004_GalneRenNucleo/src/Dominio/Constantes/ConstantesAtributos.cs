namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Nombres de atributo del detalle JSON de auditoría de sesión (los que lee DtoEventoAuditoriaSeguridad).
/// </summary>
public static class ConstantesAtributos
{
    public const string UsuarioNombre = "usuario";
    public const string Rol = "rol";
    public const string SucursalId = "sucursal_id";
    public const string SucursalNombre = "sucursal";
    public const string CajaId = "caja_id";
    public const string CajaNombre = "caja";
    public const string Version = "version";
}
