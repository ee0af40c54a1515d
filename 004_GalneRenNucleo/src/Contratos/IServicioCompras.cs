using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Interfaz para el servicio de compras a proveedores (entrada de mercancía).
/// </summary>
public interface IServicioCompras
{
    /// <summary>
    /// Procesa una entrada de mercancía (compra al proveedor) atómicamente:
    /// crea la OrdenCompra y sus detalles, incrementa el stock de productos y
    /// variantes, registra los MovimientoInventario de entrada y actualiza el
    /// precio de lista/costo en los productos.
    /// </summary>
    /// <param name="dto">Datos de la compra: proveedor, items y precio de lista opcional.</param>
    /// <returns>Resultado con el ID de la orden de compra creada.</returns>
    Task<ResultadoOperacion<string>> RegistrarCompraAsync(DtoRegistrarCompra dto);

    /// <summary>
    /// Obtiene el historial de compras recientes para mostrar en el módulo de compras.
    /// </summary>
    /// <param name="limite">Número máximo de registros a recuperar.</param>
    /// <returns>Resultado con la lista de resúmenes de compra.</returns>
    Task<ResultadoOperacion<IEnumerable<DtoResumenCompra>>> ListarHistorialComprasAsync(int limite = 100);

    /// <summary>
    /// Genera el siguiente folio consecutivo de compra de acuerdo a las preferencias de la sucursal actual.
    /// </summary>
    /// <returns>Resultado con el string del folio sugerido.</returns>
    Task<ResultadoOperacion<string>> GenerarSiguienteFolioAsync();

    /// <summary>
    /// Obtiene el detalle completo de una orden de compra para imprimir/generar PDF.
    /// </summary>
    /// <param name="ordenId">ID de la orden de compra.</param>
    /// <returns>Resultado con el detalle de la compra.</returns>
    Task<ResultadoOperacion<DtoCompraDetallada>> ObtenerDetalleCompraAsync(string ordenId);

    /// <summary>
    /// Cancela una compra activa en un plazo de 24 horas.
    /// Ejecuta operación atómica de rollback en inventario (resta stock y variantes) y registro de movimiento inverso.
    /// No modifica costos ni precios de catálogo de productos.
    /// </summary>
    /// <param name="ordenId">ID de la orden de compra.</param>
    /// <param name="motivo">Justificación de la cancelación.</param>
    /// <returns>True si cancelada exitosamente.</returns>
    Task<ResultadoOperacion<bool>> CancelarCompraAsync(string ordenId, string motivo);

    // ============================================
    // Recepción de Mercancía
    // ============================================
    Task<ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>> ObtenerSugerenciasAbastecimientoAsync(string? proveedorId = null);
    /// <summary>
    /// A purchase order is created with the same DTO as RegistrarCompraAsync and returns its id. It
    /// is received later by that id alone, so everything needed at reception must already be stored
    /// in the order when it is created.
    /// </summary>
    Task<ResultadoOperacion<string>> CrearPedidoAsync(DtoRegistrarCompra dto);
    Task<ResultadoOperacion<bool>> RecibirPedidoAsync(string ordenId);
    Task<ResultadoOperacion<string>> GenerarDocumentoPdfAsync(string ordenId, string? rutaDestino = null);
    Task<ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>> ObtenerSucursalesAjustePrecioAsync();
    Task<ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>> ObtenerComprasPorProductoAsync(string productoId, int limite = 50, string? sucursalId = null);
    /// <summary>
    /// Cost corrections are sent per item for an existing order. The replacement list is passed as
    /// a whole for that order.
    /// </summary>
    Task<ResultadoOperacion<bool>> CorregirCostosCompraAsync(string ordenId, List<DtoItemCorregirCosto> nuevosCostos);
    /// <summary>
    /// costoAnterior defaults to 0 when the caller does not know the previous cost. sucursalId is
    /// optional here, so the branch scope depends on whether the caller supplies it. The result
    /// lists the tariffs that the new cost would affect.
    /// </summary>
    Task<ResultadoOperacion<List<DtoTarifaAfectadaCompra>>> ObtenerTarifasAfectadasPorCostoAsync(string productoId, decimal nuevoCosto, decimal costoAnterior = 0, string? sucursalId = null);
}
