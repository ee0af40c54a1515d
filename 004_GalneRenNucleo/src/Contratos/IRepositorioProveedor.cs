/*
 * Declares the asynchronous data contract for a business's suppliers: basic CRUD, search by term,
 * counts of products and purchases per supplier, and existence checks on business name and RFC.
 * Both existence checks are scoped to a negocioId and take an optional supplier id to exclude,
 * which is null by default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioProveedor
    {
        // CRUD Básico
        Task<IEnumerable<Proveedor>> ListarProveedoresAsync(string negocioId);
        Task<Proveedor> ObtenerProveedorPorIdAsync(string proveedorId);
        Task<string> GuardarProveedorAsync(Proveedor proveedor);
        Task<bool> ActualizarProveedorAsync(Proveedor proveedor);
        Task<bool> EliminarProveedorAsync(string proveedorId);

        // Búsquedas y filtros
        Task<IEnumerable<Proveedor>> BuscarProveedoresAsync(string termino, string negocioId);
        Task<int> ContarProductosPorProveedorAsync(string proveedorId);
        Task<int> ContarComprasPorProveedorAsync(string proveedorId);

        // Validaciones
        Task<bool> ExisteRazonSocialAsync(string razonSocial, string negocioId, string proveedorIdExcluir = null);
        Task<bool> ExisteRfcAsync(string rfc, string negocioId, string proveedorIdExcluir = null);
    }
}
