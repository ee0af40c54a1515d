/*
 * Describes a business's user role and derives, from its Clave and EsSistema flag, whether it may
 * be edited or deleted and how it is labeled.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class Rol
{
    public string RolId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Clave { get; set; } = string.Empty; // Ej. "ADMIN", "CAMARERO"
    public string Nombre { get; set; } = string.Empty; // Ej. "Gerente Logístico"
    public string? Descripcion { get; set; }
    public bool EsSistema { get; set; } = false; // Si es Raíz (True), no se borra ni edita

    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }

    // Propiedad de enrutado para el frontend
    public int CantidadUsuarios { get; set; } = 0;

    /// <summary>
    /// Super admin is detected by Clave alone, compared case-insensitively with the Superadmin
    /// role's description.
    /// </summary>
    public bool EsSuperAdmin => string.Equals(Clave, RolUsuario.Superadmin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Depends only on EsSuperAdmin; EsSistema plays no part here.
    /// </summary>
    public bool PuedeEditarse => !EsSuperAdmin;

    public bool PuedeEliminarse => !EsSistema && !EsSuperAdmin;

    /// <summary>
    /// Super admin is tested first, so a role that is both reads "Raíz del Sistema".
    /// </summary>
    public string TipoRolTexto => EsSuperAdmin ? "Raíz del Sistema" : (EsSistema ? "Sistema" : "Personalizado");
}
