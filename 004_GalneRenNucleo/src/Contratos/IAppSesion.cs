using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Sesión del usuario activo.
/// Los módulos de dominio la consultan para negocio y usuario.
/// </summary>
public interface IAppSesion
{
    string NegocioId { get; }
    string NegocioNombre { get; }
    string UsuarioId { get; }
    string UsuarioNombre { get; }
    RolUsuario Rol { get; }
    bool EstaAutenticado { get; }

    /// <summary>
    /// Verifica si la sesión actual cuenta con los niveles de jerarquía suficientes.
    /// </summary>
    bool TieneRol(RolUsuario rolMinimo);

    /// <summary>
    /// Invalida la sesión actual.
    /// </summary>
    void CerrarSesion();

    /// <summary>
    /// Lower-cased with the invariant culture, so the key stays the same on every machine locale.
    /// </summary>
    string RolClave => Rol.ToString().ToLowerInvariant();
    string SucursalId { get; }
    string SucursalNombre { get; }
    string CajaId { get; }
    string CajaNombre { get; }
    /// <summary>
    /// By default the global active branch is simply the session's own branch; implementations that
    /// switch branches must override both members.
    /// </summary>
    string SucursalGlobalActivaId => SucursalId;
    string SucursalGlobalActivaNombre => SucursalNombre;
    /// <summary>
    /// Defaults to an empty id and a new empty permission set on every read, unless an
    /// implementation overrides them.
    /// </summary>
    string SesionId => string.Empty;
    IReadOnlySet<string> Permisos => new HashSet<string>();
    /// <summary>
    /// Not authenticated always means false; Admin passes any key; other roles are checked against
    /// the role's default permissions, ignoring case, and not against Permisos.
    /// </summary>
    bool TienePermiso(string clavePermiso)
        => EstaAutenticado &&
           (Rol == RolUsuario.Admin ||
            ConstantesPermisos.ObtenerPermisosPredeterminadosPorRol(Rol).Contains(clavePermiso, StringComparer.OrdinalIgnoreCase));

    /// <summary>
    /// These mutators do nothing by default, so an implementation that does not override them
    /// ignores logins, register and branch changes and loaded permissions.
    /// </summary>
    void IniciarSesion(DtoUsuarioSesion sesion)
    {
    }

    void ActualizarCaja(string cajaId, string cajaNombre)
    {
    }

    void ActualizarCajaYSucursal(string cajaId, string cajaNombre, string sucursalId, string sucursalNombre)
    {
    }

    void CambiarSucursalGlobal(string sucursalId, string sucursalNombre)
    {
    }

    void CargarPermisos(IEnumerable<string> permisos)
    {
    }
}
