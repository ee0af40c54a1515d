using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Stock is per branch; quantities are decimal so products sold by weight or fraction fit.
/// </summary>
public interface IRepositorioInventario
{
    // ─── Stock actual ──────────────────────────────────────────────
    Task<IEnumerable<DtoStockProducto>> ObtenerStockPorSucursalAsync(
        string sucursalId, string? filtro = null, string? categoriaId = null);

    /// <summary>
    /// Returns null when the product has no stock row in that branch.
    /// </summary>
    Task<DtoStockProducto?> ObtenerStockProductoAsync(string sucursalId, string productoId);

    /// <summary>
    /// Retorna el stock actual de un producto.
    /// Si no existe registro en InventarioActual, retorna 0.
    /// </summary>
    Task<decimal> ObtenerCantidadActualAsync(string sucursalId, string productoId);

    // ─── Movimientos (kardex) ──────────────────────────────────────

    /// <summary>
    /// Registra un movimiento y actualiza CantidadActual en una sola transacción.
    /// El CostoUnitarioCentavos del movimiento se usa para recalcular el costo promedio ponderado.
    /// </summary>
    Task<string> RegistrarMovimientoYAjustarStockAsync(MovimientoInventario movimiento);

    /// <summary>Retorna el kardex completo de un producto en una sucursal.</summary>
    Task<IEnumerable<DtoItemKardex>> ObtenerKardexPorProductoAsync(
        string sucursalId, string productoId,
        DateTime? fechaInicio = null, DateTime? fechaFin = null,
        int limite = 500);

    // ─── Ventas de productos por receta ────────────────────────────
    /// <summary>
    /// Retorna ventas que consumieron insumos de ese producto.
    /// Filtra SOLO movimientos de venta con RecetaId != null.
    /// </summary>
    Task<IEnumerable<DtoItemVentaReceta>> ObtenerVentasProductoRecetaAsync(
        string sucursalId, string productoId,
        DateTime? fechaInicio = null, DateTime? fechaFin = null,
        int limite = 500);

    // ─── Resumen y alertas ─────────────────────────────────────────
    Task<DtoResumenInventario> ObtenerResumenInventarioAsync(string sucursalId);
    /// <summary>
    /// Number of products below their minimum in the branch, for alerts.
    /// </summary>
    Task<int> ObtenerConteoStockBajoAsync(string sucursalId);
    /// <summary>
    /// operacion optionally limits the adjustment reasons to one kind of operation.
    /// </summary>
    Task<IReadOnlyList<DtoMotivoAjuste>> ObtenerMotivosAjusteAsync(string negocioId, string? operacion = null);
    /// <summary>
    /// Adds a new adjustment reason.
    /// </summary>
    Task<bool> GuardarMotivoAjusteAsync(DtoMotivoAjuste motivo);
    /// <summary>
    /// Renames an existing adjustment reason.
    /// </summary>
    Task<bool> ActualizarMotivoAjusteAsync(string motivoId, string nuevoNombre);
    /// <summary>
    /// Deactivates instead of deleting, so past movements keep their reason.
    /// </summary>
    Task<bool> DesactivarMotivoAjusteAsync(string motivoId);
    /// <summary>
    /// All filtering criteria travel in the filter object.
    /// </summary>
    Task<IReadOnlyList<DtoMovimientoInventarioGlobal>> ObtenerMovimientosGlobalesAsync(DtoFiltroMovimientosInventario filtro);
    /// <summary>
    /// Null when the branch has no movements yet.
    /// </summary>
    Task<DateTime?> ObtenerUltimaFechaMovimientoAsync(string sucursalId);
}
