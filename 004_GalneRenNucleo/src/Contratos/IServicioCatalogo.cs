using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Interfaz para el servicio de gestión de catálogo (categorías y productos).
/// </summary>
public interface IServicioCatalogo
{
    // ============================================
    // Categorías
    // ============================================

    /// <summary>
    /// Obtiene todas las categorías activas del negocio.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<Categoria>>> ListarCategoriasAsync();

    /// <summary>
    /// Guarda una categoría (crear o actualizar).
    /// </summary>
    Task<ResultadoOperacion<string>> GuardarCategoriaAsync(DtoGuardarCategoria dto);

    /// <summary>
    /// Elimina una categoría (desactiva si tiene productos asociados).
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarCategoriaAsync(string categoriaId);

    // ============================================
    // Productos
    // ============================================

    /// <summary>
    /// Obtiene productos del catálogo, opcionalmente filtrados por categoría y sucursal.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosAsync(string? categoriaId = null, string? sucursalId = null);

    /// <summary>
    /// Obtiene los productos frecuentes del catálogo, hasta el límite indicado.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosFrecuentesAsync(int limite = 10);

    /// <summary>
    /// Busca productos por nombre, descripción o código de barras.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> BuscarProductosAsync(string termino, string? categoriaId = null, string? sucursalId = null, bool soloDisponiblesParaVenta = false, int limite = 25);

    /// <summary>
    /// Obtiene los productos marcados como envase retornable (para el selector de cobro en POS).
    /// Si <paramref name="sucursalId"/> se indica, filtra los que estén habilitados en esa sucursal.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarEnvasesAsync(string? sucursalId = null);

    /// <summary>
    /// Obtiene las categorías que se muestran en el punto de venta.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<Categoria>>> ListarCategoriasPosAsync();

    /// <summary>
    /// Obtiene los productos que se muestran en el punto de venta, opcionalmente filtrados por categoría.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosPosAsync(string? categoriaId = null);

    /// <summary>
    /// Obtiene los productos frecuentes que se muestran en el punto de venta.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosFrecuentesPosAsync(int limite = 10);

    /// <summary>
    /// Obtiene un producto por su código de barras.
    /// </summary>
    Task<ResultadoOperacion<DtoProductoCatalogo>> ObtenerPorCodigoBarrasAsync(string codigoBarras, string? sucursalId = null);

    /// <summary>
    /// Obtiene todos los productos activos del catálogo que coincidan exactamente con el código de barras especificado.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosPorCodigoBarrasAsync(string codigoBarras);

    /// <summary>
    /// Guarda un producto (crear o actualizar).
    /// </summary>
    /// <param name="notificarCambio">
    /// Si <c>true</c> (default), emite la notificación de cambio para que
    /// los terminales refresquen su catálogo. Pasar <c>false</c> cuando el caller está
    /// aplicando un cambio recibido de otro equipo (evita eco infinito entre peers).
    /// </param>
    Task<ResultadoOperacion<string>> GuardarProductoAsync(DtoGuardarProducto dto, bool notificarCambio = true);

    /// <summary>
    /// Elimina un producto (desactiva si tiene ventas asociadas).
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarProductoAsync(string productoId);

    /// <summary>
    /// Marca o desmarca un producto como frecuente (favorito) de su negocio.
    /// </summary>
    Task<ResultadoOperacion<bool>> AlternarFavoritoAsync(string productoId);

    /// <summary>
    /// Obtiene las escalas de precio mayoreo activas de un producto.
    /// </summary>
    Task<ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>> ObtenerEscalasMayoreoAsync(string productoId);

    /// <summary>
    /// Indica si un producto tiene historial operativo (movimientos/ventas) y por lo tanto
    /// no debe permitirse su borrado físico.
    /// </summary>
    Task<ResultadoOperacion<bool>> ProductoTieneHistorialOperativoAsync(string productoId);

    /// <summary>
    /// Obtiene un producto por su ID.
    /// </summary>
    Task<ResultadoOperacion<DtoProductoCatalogo>> ObtenerProductoPorIdAsync(string productoId, string? sucursalId = null);

    /// <summary>
    /// Actualiza el costo de producción de una receta.
    /// </summary>
    Task<ResultadoOperacion<bool>> ActualizarCostoRecetaAsync(string productoId, decimal nuevoCosto);

    /// <summary>
    /// Invalida cualquier caché de productos para forzar ver cambios inmediatos.
    /// </summary>
    void InvalidarCacheCatalogo();

    // ============================================
    // Códigos de barras internos
    // ============================================

    /// <summary>
    /// Genera un código de barras interno EAN-13 único.
    /// </summary>
    Task<ResultadoOperacion<string>> GenerarCodigoBarrasInternoAsync();

    /// <summary>
    /// Asigna un código de barras a un producto existente.
    /// </summary>
    /// <param name="productoId">ID del producto.</param>
    /// <param name="codigoBarras">Código a asignar (null para generar uno interno).</param>
    Task<ResultadoOperacion<DtoProductoCatalogo>> AsignarCodigoBarrasAsync(string productoId, string? codigoBarras = null);

    // ============================================
    // SKU interno
    // ============================================

    /// <summary>
    /// Genera un SKU interno único con secuencia atómica.
    /// Formato: {PREFIJO}-{NNN}.
    /// </summary>
    /// <param name="prefijo">Prefijo del SKU (default: "SKU").</param>
    Task<ResultadoOperacion<string>> GenerarSkuInternoAsync(string prefijo = "SKU");

    // ============================================
    // Importación de catálogo (CSV)
    // ============================================

    /// <summary>
    /// Analiza un archivo CSV sin escribir, detectando duplicados y validando datos.
    /// Los productos SIN DUPLICADOS llegan con Seleccionado=true.
    /// El usuario revisa y ajusta antes de llamar a AplicarImportacionConfirmadaAsync.
    /// </summary>
    Task<ResultadoOperacion<DtoAnalisisImportacion>> AnalizarCatalogoCsvAsync(string rutaArchivoCsv);

    /// <summary>
    /// Aplica solo los ítems marcados como Seleccionado=true.
    /// Atómico: si un ítem falla se registra el error pero el resto continúa.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoImportacion>> AplicarImportacionConfirmadaAsync(List<DtoItemImportacionAnalizado> items);

    /// <summary>
    /// Atajo: analiza y aplica en un solo paso, sin confirmación del usuario.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoImportacion>> ImportarCatalogoCsvAsync(string rutaArchivoCsv);

    /// <summary>
    /// Genera un CSV de plantilla con las columnas que el sistema espera.
    /// </summary>
    Task<ResultadoOperacion<string>> GenerarPlantillaImportacionAsync(string rutaDestino);

    /// <summary>
    /// Guarda los bytes de la imagen de un producto y actualiza los campos del entity.
    /// </summary>
    Task<ResultadoOperacion<bool>> GuardarImagenProductoAsync(string productoId, string nombreArchivo, byte[] bytes);

    /// <summary>
    /// Lee los bytes de la imagen de un producto, utilizando una caché en memoria para optimizar el rendimiento.
    /// </summary>
    Task<ResultadoOperacion<byte[]>> ObtenerImagenProductoBytesAsync(string productoId);

    /// <summary>
    /// Lee los bytes de la imagen de un producto por su nombre de archivo buscando primero en imagenes_productos.
    /// </summary>
    Task<ResultadoOperacion<byte[]>> ObtenerImagenProductoPorNombreAsync(string nombreArchivo);

    /// <summary>
    /// Elimina la imagen de un producto (tabla + quita campo ImagenPath).
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarImagenProductoAsync(string productoId);

    // ── Migración de imágenes al BLOB (SEC-A2) ───────────────────
    /// <summary>Importa (una sola vez) las imágenes sueltas de la carpeta local a la BD.</summary>
    Task SincronizarImagenesLocalesHaciaBdAsync(string rutaCarpetaLocal);
    /// <summary>Borra de la carpeta local las imágenes que ya viven en la BD y ya no
    /// se referencian como ruta local (huérfanas tras el corte al BLOB).</summary>
    Task DepurarImagenesLocalesHuerfanasAsync(string rutaCarpetaLocal);

    /// <summary>Al arrancar en modo BLOB, carga en caché las imágenes locales que aún
    /// están referenciadas como ruta pero cuyo BLOB falta en BD (producto nuevo desde
    /// la LAN sin ruta remota). Conserva la caché solo para lo faltante.</summary>
    Task PrecargarImagenesFaltantesAsync(string rutaCarpetaLocal);

    // ============================================
    // Tipos de empaque (catálogo normalizado para DropEdit)
    // ============================================
    Task<IReadOnlyList<TipoEmpaque>> ListarTiposEmpaqueAsync();
    /// <summary>
    /// Empaque types are listed as a plain read-only list rather than a ResultadoOperacion, so a
    /// caller cannot tell a failed read from an empty catalog. Saving takes only a name and returns
    /// the stored TipoEmpaque, so callers that offer a new name in a dropdown should use the
    /// returned entity, with its identity, instead of the text they sent.
    /// </summary>
    Task<ResultadoOperacion<TipoEmpaque>> GuardarTipoEmpaqueAsync(string nombre);

    // ============================================
    // Impuestos y Sucursales (Catálogos normalizados)
    // ============================================
    Task<IReadOnlyList<Impuesto>> ListarImpuestosActivosAsync();
    /// <summary>
    /// Taxes and branches come back as plain read-only lists of active records only, with no
    /// failure channel. An empty list is the only signal a caller gets when nothing is configured,
    /// so screens that build selectors from these lists must handle zero items.
    /// </summary>
    Task<IReadOnlyList<Sucursal>> ListarSucursalesActivasAsync();

    // ============================================
    // Preferencias de configuración por sucursal
    // ============================================
    Task<string?> ObtenerPreferenciaAsync(string clave);
    /// <summary>
    /// Branch preferences are plain string pairs. The single-key read returns null when the key has
    /// no value. The module read gathers every key starting with the given prefix into a read-only
    /// dictionary, so keys for one module must share a common prefix to be loaded together.
    /// </summary>
    Task<IReadOnlyDictionary<string, string>> ObtenerPreferenciasModuloAsync(string prefijoModulo);
    /// <summary>
    /// Saving reports only true or false with no message. Values are stored as strings, so numbers
    /// and flags must be formatted by the caller and parsed back the same way on read.
    /// </summary>
    Task<bool> GuardarPreferenciaAsync(string clave, string valor);
}
