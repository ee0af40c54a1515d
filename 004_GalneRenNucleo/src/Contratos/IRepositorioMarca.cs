/*
 * Asynchronous persistence for brands: listing per business, lookup by id, insert returning a
 * string id, update, delete, a name check that can exclude one id, and a per-brand product count.
 */
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

public interface IRepositorioMarca
{
    Task<IEnumerable<Marca>> ListarMarcasAsync(string negocioId);
    Task<Marca?> ObtenerMarcaPorIdAsync(string marcaId);
    Task<string> GuardarMarcaAsync(Marca marca);
    Task<bool> ActualizarMarcaAsync(Marca marca);
    Task<bool> EliminarMarcaAsync(string marcaId);
    Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? marcaIdExcluir = null);
    Task<int> ContarProductosPorMarcaAsync(string marcaId);
}
