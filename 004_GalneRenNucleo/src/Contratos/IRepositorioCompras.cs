/*
 * Persistence contract for purchase orders: registering an order with its detail lines, reading
 * and updating orders, listing purchase history, suggesting restocking by supplier and proposing
 * folios. Every member is asynchronous, and several are scoped by a business and branch pair.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

public interface IRepositorioCompras
{
    // ─── Órdenes de compra ─────────────────────────────────────────
    Task<string> RegistrarOrdenAsync(OrdenCompra orden, IEnumerable<DetalleOrdenCompra> detalles);
    Task<IEnumerable<DtoResumenCompra>> ListarHistorialComprasAsync(string negocioId, string sucursalId, int limite = 100);
    Task<OrdenCompra?> ObtenerOrdenPorIdAsync(string ordenId);
    Task<IEnumerable<DetalleOrdenCompra>> ObtenerDetallesOrdenAsync(string ordenId);
    Task<IEnumerable<DtoDetalleOrdenCompra>> ObtenerDetallesConProductoAsync(string ordenId);
    /// <summary>
    /// notasActualizadas defaults to null, so a caller may pass only the new state string.
    /// </summary>
    Task<bool> ActualizarEstadoOrdenAsync(string ordenId, string nuevoEstado, string? notasActualizadas = null);
    Task<bool> ActualizarOrdenYDetallesAsync(OrdenCompra orden, IEnumerable<DetalleOrdenCompra> detalles);

    // ─── Abastecimiento con Historial de Compras ───────────────────
    Task<IEnumerable<DtoSugerenciaAbastecimiento>> ObtenerProductosBajoStockPorProveedorAsync(string negocioId, string sucursalId, string? proveedorId = null);
    /// <summary>
    /// The suggested folio and ExisteFolioAsync take the same business and branch pair, so a
    /// suggestion can be checked against existing folios in the same scope before saving.
    /// </summary>
    Task<string> ObtenerSiguienteFolioSugeridoAsync(string negocioId, string sucursalId, string prefijo = "COM");
    Task<bool> ExisteFolioAsync(string folio, string negocioId, string sucursalId);
    Task<IEnumerable<DtoHistorialCompraProducto>> ObtenerComprasPorProductoAsync(string negocioId, string sucursalId, string productoId, int limite = 50);
}
