/*
 * Declares the asynchronous data contract for roles and their permission keys. Roles are found by
 * id or by clave, and permission keys are read by role id or by role clave, with negocioId
 * optional throughout. Saving and updating take the role together with its keys. Deletion takes a
 * second role id for reassignment and returns a ResultadoOperacion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioRol
    {
        Task<IEnumerable<Rol>> ListarRolesAsync(string negocioId = null);
        Task<Rol> ObtenerRolPorIdAsync(string rolId);
        Task<Rol> ObtenerRolPorClaveAsync(string clave, string negocioId = null);
        
        Task<IEnumerable<Permiso>> ListarPermisosDelSistemaAsync();
        Task<IEnumerable<string>> ObtenerClavesPermisosPorRolAsync(string rolId);
        Task<IEnumerable<string>> ObtenerClavesPermisosPorRolClaveAsync(string claveRol, string negocioId = null);
        
        Task<string> GuardarRolAsync(Rol rol, IEnumerable<string> clavesPermisos);
        Task<bool> ActualizarRolAsync(Rol rol, IEnumerable<string> clavesPermisos);
        Task<ResultadoOperacion<bool>> EliminarRolAsync(string rolId, string rolIdReasignacion);
        Task SembrarRolesPredeterminadosAsync(string negocioId);
    }
}
