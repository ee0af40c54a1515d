/*
 * Declares the asynchronous data contract for composite products: a parent product's recipe of
 * components, the option groups and their elements, and lookups that name which recipes or groups
 * refer to a given group, input product or product. The structure query takes both the parent
 * product id and a branch id, while the recipe query takes only the parent id. The three reverse
 * lookups return read-only lists of strings rather than entities.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioProductoCompuesto
    {
        Task<DtoEstructuraCompuesto> ObtenerEstructuraCompuestoAsync(string productoPadreId, string sucursalId);
        Task<IEnumerable<ComponenteReceta>> ObtenerRecetaPorProductoAsync(string productoPadreId);
        Task<IEnumerable<GrupoOpcion>> ListarGruposOpcionesAsync(string negocioId);
        Task<IEnumerable<ElementoGrupoOpcion>> ListarElementosPorGrupoAsync(string grupoId);
        Task<string> GuardarGrupoOpcionAsync(GrupoOpcion grupo);
        Task<bool> EliminarGrupoOpcionAsync(string grupoId);
        Task<bool> AgregarElementoAGrupoAsync(ElementoGrupoOpcion elemento);
        Task<bool> EliminarElementoDeGrupoAsync(string elementoId);
        /// <summary>
        /// Clears a group's elements by group id, as the bulk counterpart of
        /// EliminarElementoDeGrupoAsync, which removes a single element by its own id.
        /// </summary>
        Task<bool> LimpiarElementosDeGrupoAsync(string grupoId);
        Task<string> GuardarComponenteRecetaAsync(ComponenteReceta componente);
        Task<bool> EliminarRecetaDeProductoAsync(string productoPadreId);
        Task<bool> MarcarProductoComoCompuestoAsync(string productoId, bool esCompuesto);
        Task<IReadOnlyList<string>> ObtenerNombresRecetasQueUsanGrupoAsync(string grupoId);
        Task<IReadOnlyList<string>> ObtenerNombresRecetasQueUsanInsumoAsync(string productoInsumoId);
        Task<IReadOnlyList<string>> ObtenerNombresGruposQueUsanProductoAsync(string productoId);
    }
}
