using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para operaciones de persistencia de listas de precio.
/// Define la interfaz CRUD y consultas esenciales para gestionar
/// listas de precio y precios de productos por tipo de cliente.
/// </summary>
public interface IRepositorioListasPrecio
{
    /// <summary>
    /// Lista todas las listas de precio del negocio.
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <param name="soloActivas">Si true, retorna solo listas con Activo=1.</param>
    Task<List<ListaPrecio>> ListarPorNegocioAsync(string negocioId, bool soloActivas = false);

    /// <summary>
    /// Obtiene una lista de precio por su identificador.
    /// </summary>
    /// <param name="listaId">Identificador de la lista.</param>
    Task<ListaPrecio?> ObtenerPorIdAsync(string listaId);

    /// <summary>
    /// Obtiene la lista predeterminada del negocio.
    /// </summary>
    Task<ListaPrecio?> ObtenerPredeterminadaAsync(string negocioId);

    /// <summary>
    /// Guarda una nueva lista de precio.
    /// </summary>
    Task<string> GuardarListaAsync(ListaPrecio lista);

    /// <summary>
    /// Actualiza una lista de precio existente.
    /// </summary>
    Task<bool> ActualizarListaAsync(ListaPrecio lista);

    /// <summary>
    /// Verifica si existe una lista con el nombre indicado en el negocio.
    /// </summary>
    Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? listaIdExcluir = null);

    /// <summary>
    /// Obtiene el impacto de eliminar una lista (clientes y productos con precios).
    /// </summary>
    Task<DtoImpactoEliminacionListaPrecio> ObtenerImpactoEliminacionAsync(string listaId);

    /// <summary>
    /// Elimina una lista de precio si no tiene dependencias.
    /// Retorna false si la lista tiene clientes, productos con precios o es predeterminada.
    /// </summary>
    Task<bool> EliminarListaAsync(string listaId);

    /// <summary>
    /// Establece una lista como predeterminada del negocio.
    /// Retorna false si la lista es global (negocioId = GlobalId).
    /// Desmarca cualquier lista predeterminada previa.
    /// </summary>
    Task<bool> EstablecerPredeterminadaAsync(string negocioId, string listaId);

    /// <summary>
    /// Siembra listas de precio predeterminadas si el negocio no tiene ninguna.
    /// </summary>
    Task<List<ListaPrecio>> SembrarListasPredeterminadasSiNoExistenAsync(string negocioId);

    // ─── Detalles de precios (ListaPrecioDetalle) ──────────────────────────

    /// <summary>
    /// Lista todos los precios de una lista específica.
    /// </summary>
    Task<List<ListaPrecioDetalle>> ListarDetallesPorListaAsync(string listaId);

    /// <summary>
    /// Lista todos los precios de un producto en todas las listas.
    /// </summary>
    Task<List<ListaPrecioDetalle>> ListarPreciosPorProductoAsync(string productoId);

    /// <summary>
    /// Obtiene el precio de un producto en una lista específica.
    /// Retorna null si el producto no tiene precio en esa lista.
    /// </summary>
    Task<ListaPrecioDetalle?> ObtenerPrecioProductoEnListaAsync(string listaId, string productoId);

    /// <summary>
    /// Guarda o actualiza el precio de un producto en una lista.
    /// Crea el registro si no existe, lo actualiza si ya existe.
    /// </summary>
    Task<bool> GuardarPrecioProductoAsync(string listaId, string productoId, int precioVentaCentavos);

    /// <summary>
    /// Guarda o actualiza múltiples precios de un producto en diferentes listas.
    /// </summary>
    Task<bool> GuardarPreciosMultiplesAsync(
        string productoId,
        Dictionary<string, int> preciosPorListaCentavos);

    /// <summary>
    /// Elimina el precio de un producto en una lista específica.
    /// </summary>
    Task<bool> EliminarPrecioProductoAsync(string listaId, string productoId);

    /// <summary>
    /// Obtiene los precios de múltiples productos en una lista (para performance).
    /// </summary>
    Task<Dictionary<string, int>> ObtenerPreciosDeProductosEnListaAsync(
        string listaId,
        IEnumerable<string> productosIds);
}
