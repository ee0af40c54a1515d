using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Repositorio del catálogo de productos y categorías.
/// Todas las operaciones son async. SQLite es síncrono internamente,
/// pero Task.Run() es necesario en MAUI para no bloquear el hilo de UI.
/// </summary>
public interface IRepositorioCatalogo
{
    // ─── Categorías ────────────────────────────────────────────────

    /// <summary>Lista todas las categorías del negocio. Útil para administración.</summary>
    Task<IEnumerable<Categoria>> ListarCategoriasAsync(string negocioId);

    /// <summary>Lista categorías visibles en POS (excluye categorías ocultas).</summary>
    Task<IEnumerable<Categoria>> ListarCategoriasPosAsync(string negocioId);

    /// <summary>
    /// Returns null when no category has this id, so callers must handle an absent category.
    /// </summary>
    Task<Categoria?> ObtenerCategoriaPorIdAsync(string categoriaId);
    /// <summary>
    /// Returns the id of the stored category, which callers keep to link products to it.
    /// </summary>
    Task<string> GuardarCategoriaAsync(Categoria categoria);
    /// <summary>
    /// False means nothing was updated, for example when the id no longer exists.
    /// </summary>
    Task<bool> ActualizarCategoriaAsync(Categoria categoria);

    /// <summary>
    /// Elimina la categoría solo si no tiene productos activos.
    /// Retorna false si hay productos asociados — nunca forzar eliminación.
    /// </summary>
    Task<bool> EliminarCategoriaAsync(string categoriaId);

    /// <summary>Cuenta los productos activos de una categoría (para validar antes de borrar).</summary>
    Task<int> ContarProductosPorCategoriaAsync(string categoriaId);

    /// <summary>
    /// categoriaIdExcluir lets an edit keep its own name without counting itself as a duplicate.
    /// </summary>
    Task<bool> ExisteNombreCategoriaAsync(string nombre, string negocioId, string? categoriaIdExcluir = null);

    // ─── Productos ─────────────────────────────────────────────────

    /// <summary>
    /// Guarda el producto y su precio inicial en una sola transacción.
    /// PrecioProducto es su hijo directo y nunca vive sin el producto.
    /// </summary>
    Task<string> GuardarProductoConPrecioAsync(Producto producto, PrecioProducto precio);

    /// <summary>
    /// Actualiza datos del producto. El precio vigente se actualiza
    /// inactivando el anterior y creando uno nuevo (historial).
    /// </summary>
    Task<bool> ActualizarProductoConPrecioAsync(Producto producto, PrecioProducto precio);

    /// <summary>
    /// Obtiene un producto con toda su información enriquecida:
    /// nombre de categoría, precio vigente y último costo.
    /// </summary>
    Task<DtoProductoCatalogo?> ObtenerProductoPorIdAsync(string productoId, string sucursalId);

    /// <summary>
    /// Returns a single product even when several share the barcode; use the list variant to see
    /// them all.
    /// </summary>
    Task<DtoProductoCatalogo?> ObtenerProductoPorCodigoBarrasAsync(string codigoBarras, string negocioId, string sucursalId);

    /// <summary>
    /// Retorna TODOS los productos con ese código de barras (no solo el primero).
    /// Útil para el catálogo donde queremos ver duplicados y corregirlos.
    /// </summary>
    Task<IEnumerable<DtoProductoCatalogo>> ObtenerProductosPorCodigoBarrasAsync(string codigoBarras, string negocioId, string sucursalId);

    /// <summary>
    /// Lista todos los productos del negocio con datos enriquecidos.
    /// Optimizado: una sola query con JOINs, sin N+1.
    /// </summary>
    Task<IEnumerable<DtoProductoCatalogo>> ListarProductosAsync(string negocioId, string sucursalId, string? categoriaId = null);

    /// <summary>Retorna productos marcados como favoritos, ordenados por nombre.</summary>
    Task<IEnumerable<DtoProductoCatalogo>> ObtenerProductosFrecuentesAsync(string negocioId, string sucursalId, int limite = 10);

    /// <summary>
    /// Búsqueda en tiempo real con LIKE en nombre, SKU y código de barras.
    /// </summary>
    Task<IEnumerable<DtoProductoCatalogo>> BuscarProductosAsync(string termino, string negocioId, string sucursalId, string? categoriaId = null, int limite = 50, bool soloDisponiblesParaVenta = false);

    // ─── POS (Alineación de Visibilidad) ───────────────────────────
    
    /// <summary>Retorna productos de la categoría ENVASES (no suspendidos).</summary>
    Task<IEnumerable<DtoProductoCatalogo>> ListarEnvasesAsync(string negocioId, string sucursalId);

    /// <summary>
    /// Lista productos visibles en POS con enriquecimiento de precios y costos.
    /// Filtra productos según ProductoEsVisibleEnPuntoVenta().
    /// </summary>
    Task<IEnumerable<DtoProductoCatalogo>> ListarProductosPosAsync(string negocioId, string sucursalId, string? categoriaId = null);

    /// <summary>
    /// POS counterpart of ObtenerProductosFrecuentesAsync, limited to products visible at the point
    /// of sale.
    /// </summary>
    Task<IEnumerable<DtoProductoCatalogo>> ObtenerProductosFrecuentesPosAsync(string negocioId, string sucursalId, int limite = 10);

    /// <summary>
    /// Verifica si ya existe un producto con ese código de barras en el negocio.
    /// Útil para validar antes de guardar o para detectar escaneos duplicados.
    /// </summary>
    Task<bool> ExisteCodigoBarrasAsync(string codigoBarras, string negocioId, string? productoIdExcluir = null);

    /// <summary>
    /// Verifica si existe un producto con ese código de barras Y MISMO NOMBRE.
    /// Indica redundancia real (producto ya registrado previamente con los mismos datos).
    /// Si es distinto nombre, sí puede ser duplicidad intencional o error de captura.
    /// </summary>
    Task<bool> ExisteCodigoBarrasConMismoNombreAsync(string codigoBarras, string nombre, string negocioId, string? productoIdExcluir = null);

    /// <summary>
    /// productoIdExcluir leaves out the product being edited so that its own name is not counted as
    /// taken.
    /// </summary>
    Task<bool> ExisteNombreProductoAsync(string nombre, string negocioId, string? productoIdExcluir = null);

    /// <summary>
    /// Obtiene el siguiente SKU sugerido disponible sin colisiones.
    /// La secuencia se construye a partir de SKUs existentes para conservar consecutivos.
    /// </summary>
    Task<string> ObtenerSiguienteSkuSugeridoAsync(string negocioId, string prefijo = "SKU");

    /// <summary>
    /// Check ProductoTieneHistorialVentasAsync and ProductoTieneHistorialOperativoAsync before
    /// calling, so products with history are not removed.
    /// </summary>
    Task<bool> EliminarProductoAsync(string productoId);

    /// <summary>Alterna el estado de favorito del producto.</summary>
    Task<bool> AlternarFavoritoAsync(string productoId);

    /// <summary>
    /// Actualiza el último costo y el costo promedio de un producto
    /// cuando llega una nueva orden de compra.
    /// Usado por RepositorioCompras al cerrar una recepción.
    /// </summary>
    Task<bool> ActualizarCostosYPrecioAsync(
        string productoId,
        string sucursalId,
        int ultimoCostoCentavos,
        int costoPromedioCentavos,
        int? nuevoPrecioVentaCentavos = null,
        int? nuevoPrecioEmpaqueCentavos = null);

    /// <summary>
    /// Muestra si el producto cuenta con movimiento en ventas que impida borrarlo.
    /// </summary>
    Task<bool> ProductoTieneHistorialVentasAsync(string productoId);
    /// <summary>
    /// Broader than sales history; used together with it to decide whether a product can be
    /// deleted.
    /// </summary>
    Task<bool> ProductoTieneHistorialOperativoAsync(string productoId);

    // ─── Precios Mayoreo por Volumen (Rangos) ──────────────────────

    /// <summary>Guarda los rangos de mayoreo (crea o actualiza) para un producto en una sucursal.</summary>
    Task GuardarEscalasMayoreoAsync(string productoId, string sucursalId, IEnumerable<DtoEscalaMayoreo> escalas);

    /// <summary>Recupera los precios escalonados por volumen activos de un producto.</summary>
    Task<IReadOnlyList<DtoEscalaMayoreo>> ObtenerEscalasMayoreoAsync(string productoId, string sucursalId);

    // ─── Edición en Línea ──────────────────────────────────────────

    /// <summary>Actualiza el precio de una escala de mayoreo específica inline.</summary>
    Task<bool> ActualizarPrecioEscalaMayoreoAsync(string escalaId, int nuevoPrecioCentavos);

    /// <summary>Actualiza el precio de mayoreo rápido legacy del producto inline.</summary>
    Task<bool> ActualizarPrecioMayoreoProductoAsync(string productoId, int nuevoPrecioMayoreoCentavos);

    // ─── Imágenes de producto (tabla dedicada) ──────────────────────
    Task GuardarImagenProductoAsync(string productoId, string negocioId, string nombreArchivo, byte[] bytes);
    /// <summary>
    /// Returns null when the product has no active image.
    /// </summary>
    Task<byte[]?> ObtenerImagenProductoBytesAsync(string productoId);
    /// <summary>
    /// Looks up by file name inside one business, so the same name in another business is not
    /// matched.
    /// </summary>
    Task<byte[]?> ObtenerImagenProductoPorNombreAsync(string nombreArchivo, string negocioId);
    /// <summary>
    /// Only active rows are listed; images marked inactive by deletion or sync are left out.
    /// </summary>
    Task<IReadOnlyList<string>> ListarNombresImagenesActivasAsync(string negocioId);
    /// <summary>Marca la imagen del producto como inactiva (soft delete) y limpia NombreImagen.</summary>
    Task EliminarImagenProductoAsync(string productoId);
    /// <summary>
    /// Alinea filas en <c>ProductoImagenArchivo</c> con los ficheros de <c>ProductosImg</c> en disco
    /// (alta/actualización y marcado inactivo si el archivo desapareció), sin borrar nada del disco.
    /// </summary>
    Task SincronizarImagenesLocalesHaciaBdAsync(string negocioId, string rutaCarpetaLocal);
    /// <summary>
    /// Batch lookup that avoids one query per image; names without a stored image are absent from
    /// the dictionary.
    /// </summary>
    Task<IReadOnlyDictionary<string, byte[]>> ObtenerImagenesPorNombresLoteAsync(IEnumerable<string> nombresArchivos, string negocioId);
}
