/*
 * Declares the asynchronous data contract for a business's units of measure: CRUD, uniqueness
 * checks on clave and name that can exclude one unit id, a count of products using a unit, listing
 * by category, and seeding of default units.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioUnidadMedida
    {
        Task<IEnumerable<UnidadMedida>> ListarUnidadesAsync(string negocioId);
        Task<UnidadMedida> ObtenerUnidadPorIdAsync(string unidadId);
        Task<string> GuardarUnidadAsync(UnidadMedida unidad);
        Task<bool> ActualizarUnidadAsync(UnidadMedida unidad);
        Task<bool> EliminarUnidadAsync(string unidadId);
        Task<bool> ExisteClaveAsync(string clave, string negocioId, string unidadIdExcluir = null);
        Task<bool> ExisteNombreAsync(string nombre, string negocioId, string unidadIdExcluir = null);
        Task<int> ContarProductosPorUnidadAsync(string unidadId);
        Task<IEnumerable<UnidadMedida>> ListarPorCategoriaAsync(string negocioId, string categoria);
        Task SembrarUnidadesPredeterminadasAsync(string negocioId);
    }
}
