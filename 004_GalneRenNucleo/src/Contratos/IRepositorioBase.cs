/*
 * Generic CRUD contract for any reference type keyed by string ids. Saving returns a string, while
 * updating and deleting return a bool.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioBase<T> where T : class
    {
        Task<T> ObtenerPorIdAsync(string id);
        Task<IEnumerable<T>> ListarAsync();
        Task<string> GuardarAsync(T entidad);
        Task<bool> ActualizarAsync(T entidad);
        Task<bool> EliminarAsync(string id);
    }
}
