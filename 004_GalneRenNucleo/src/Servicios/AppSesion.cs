using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Implementación del servicio de sesión de usuario.
/// Mantiene los datos de la sesión activa para consultar el usuario actual,
/// su sucursal, su caja y sus permisos.
/// </summary>
public class AppSesion : IAppSesion
{
    /// <summary>
    /// Conjunto de permisos activos.
    /// HashSet con comparador OrdinalIgnoreCase para búsqueda rápida y case-insensitive.
    /// </summary>
    private readonly HashSet<string> _permisos = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Identificador del negocio.
    /// </summary>
    public string NegocioId { get; private set; } = string.Empty;

    /// <summary>
    /// Nombre del negocio.
    /// </summary>
    public string NegocioNombre { get; private set; } = string.Empty;

    /// <summary>
    /// Identificador único del usuario actual.
    /// Vacío (string.Empty) cuando no hay sesión activa.
    /// </summary>
    public string UsuarioId { get; private set; } = string.Empty;

    /// <summary>
    /// Nombre del usuario actual.
    /// </summary>
    public string UsuarioNombre { get; private set; } = string.Empty;

    /// <summary>
    /// Rol del usuario actual.
    /// </summary>
    public RolUsuario Rol { get; private set; } = RolUsuario.Cajero;

    /// <summary>
    /// Clave del rol activo.
    /// </summary>
    public string RolClave { get; private set; } = "cajero";

    /// <summary>
    /// Identificador de la sucursal a la que pertenece el usuario.
    /// </summary>
    public string SucursalId { get; private set; } = string.Empty;

    /// <summary>
    /// Nombre de la sucursal del usuario, para mostrar en UI.
    /// </summary>
    public string SucursalNombre { get; private set; } = string.Empty;

    /// <summary>
    /// Identificador de la sucursal global activa.
    /// </summary>
    public string SucursalGlobalActivaId { get; private set; } = string.Empty;

    /// <summary>
    /// Nombre de la sucursal global activa.
    /// </summary>
    public string SucursalGlobalActivaNombre { get; private set; } = string.Empty;

    /// <summary>
    /// Identificador de la caja asignada.
    /// </summary>
    public string CajaId { get; private set; } = string.Empty;

    /// <summary>
    /// Nombre de la caja.
    /// </summary>
    public string CajaNombre { get; private set; } = string.Empty;

    /// <summary>
    /// Identificador de la sesión de login.
    /// </summary>
    public string SesionId { get; private set; } = string.Empty;

    /// <summary>
    /// Verdadero si un usuario ha iniciado sesión, falso si no hay sesion activa.
    /// Se evalúa como: !string.IsNullOrEmpty(UsuarioId).
    /// </summary>
    public bool EstaAutenticado => !string.IsNullOrEmpty(UsuarioId);

    /// <summary>
    /// Vista de solo lectura de los permisos del usuario actual.
    /// </summary>
    public IReadOnlySet<string> Permisos => _permisos;

    /// <summary>
    /// Inicia una sesión nueva poblando todos las propiedades con los datos del DTO.
    /// </summary>
    /// <param name="sesion">DTO con información del usuario autenticado y su sucursal.</param>
    public void IniciarSesion(DtoUsuarioSesion sesion)
    {
        NegocioId = sesion.NegocioId;
        NegocioNombre = sesion.NegocioNombre;
        UsuarioId = sesion.UsuarioId;
        UsuarioNombre = sesion.Nombre;
        Rol = sesion.Rol;
        // An empty role key falls back to the lowercased enum name, so Cajero becomes "cajero".
        RolClave = !string.IsNullOrEmpty(sesion.RolClave)
            ? sesion.RolClave
            : sesion.Rol.ToString().ToLowerInvariant();
        SucursalId = sesion.SucursalId;
        SucursalNombre = sesion.SucursalNombre;
        // On login, the globally active branch starts out equal to the user's own branch.
        SucursalGlobalActivaId = sesion.SucursalId;
        SucursalGlobalActivaNombre = sesion.SucursalNombre;
        CajaId = sesion.CajaId;
        CajaNombre = sesion.CajaNombre;
        SesionId = sesion.SesionId;

        // Permissions from any earlier session are discarded before loading, so nothing carries
        // over between users.
        _permisos.Clear();

        var fuente = sesion.Permisos;
        if (fuente == null)
        {
            // A null list means "use the role's defaults". An empty list is different: it leaves
            // the user with no permissions.
            fuente = Dominio.Constantes.ConstantesPermisos.ObtenerPermisosPredeterminadosPorRol(sesion.Rol);
        }

        foreach (var permiso in fuente)
        {
            if (string.IsNullOrWhiteSpace(permiso))
            {
                continue;
            }

            // Entries are trimmed, and the case-insensitive set removes duplicates that differ
            // only in case or surrounding spaces.
            _permisos.Add(permiso.Trim());
        }
    }

    /// <summary>Actualiza la caja asignada en la sesión activa.</summary>
    public void ActualizarCaja(string cajaId, string cajaNombre)
    {
        CajaId = cajaId;
        CajaNombre = cajaNombre;
    }

    /// <summary>Actualiza caja y, si se provee, la sucursal del contexto activo.</summary>
    public void ActualizarCajaYSucursal(string cajaId, string cajaNombre, string sucursalId, string sucursalNombre)
    {
        CajaId = cajaId;
        CajaNombre = cajaNombre;
        // An empty branch id keeps the current branch; only the register changes. The global
        // active branch is never touched here.
        if (!string.IsNullOrEmpty(sucursalId))
        {
            SucursalId = sucursalId;
            SucursalNombre = sucursalNombre;
        }
    }

    /// <summary>
    /// Reemplaza el conjunto de permisos activos.
    /// </summary>
    public void CargarPermisos(IEnumerable<string> permisos)
    {
        _permisos.Clear();
        foreach (var permiso in permisos)
        {
            if (string.IsNullOrWhiteSpace(permiso))
            {
                continue;
            }

            _permisos.Add(permiso.Trim());
        }
    }

    /// <summary>
    /// Verifica si el usuario actual tiene al menos el rol especificado.
    /// Usa comparación numérica del enum RolUsuario (menor = más privilegios).
    /// </summary>
    public bool TieneRol(RolUsuario rolMinimo)
    {
        if (!EstaAutenticado) return false;
        // Lower enum values carry more privilege, so reordering RolUsuario changes every check
        // made through this method.
        return Rol <= rolMinimo;
    }

    /// <summary>
    /// Indica si el usuario tiene un permiso por clave técnica.
    /// El rol superadmin (clave o enum) tiene acceso total.
    /// </summary>
    public bool TienePermiso(string clavePermiso)
    {
        if (!EstaAutenticado) return false;
        // Superadmin is recognized either by the enum or by the role key matching its description,
        // ignoring case. In both cases the permission set is skipped.
        if (Rol == RolUsuario.Superadmin || string.Equals(RolClave, RolUsuario.Superadmin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Lookup ignores case but not surrounding spaces, so callers must pass keys already
        // trimmed.
        return _permisos.Contains(clavePermiso);
    }

    /// <summary>
    /// Cambia solo la sucursal visible/activa sin modificar el identificador de la sesión.
    /// </summary>
    public void CambiarSucursalGlobal(string sucursalId, string sucursalNombre)
    {
        SucursalGlobalActivaId = sucursalId;
        SucursalGlobalActivaNombre = sucursalNombre;
    }

    /// <summary>
    /// Limpia todas las propiedades de la sesión, marcando el usuario como no autenticado.
    /// </summary>
    public void CerrarSesion()
    {
        NegocioId = string.Empty;
        NegocioNombre = string.Empty;
        UsuarioId = string.Empty;
        UsuarioNombre = string.Empty;
        // Role goes back to the same defaults as a fresh instance; EstaAutenticado becomes false
        // only because UsuarioId is emptied.
        Rol = RolUsuario.Cajero;
        RolClave = "cajero";
        SucursalId = string.Empty;
        SucursalNombre = string.Empty;
        SucursalGlobalActivaId = string.Empty;
        SucursalGlobalActivaNombre = string.Empty;
        CajaId = string.Empty;
        CajaNombre = string.Empty;
        SesionId = string.Empty;
        _permisos.Clear();
    }
}
