/*
 * Declares asynchronous inventory reads and writes: stock listing and per-product stock, kardex
 * and recipe sale history, summaries and low-stock counts, adjustment registration, an
 * adjustment-reason catalog and a filtered global movement history.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioInventario
{
    Task<ResultadoOperacion<IEnumerable<DtoSucursalAlmacen>>> ObtenerSucursalesAlmacenAsync();
    Task<ResultadoOperacion<IEnumerable<DtoStockProducto>>> ListarStockAsync(string? filtro = null, string? categoriaId = null, string? sucursalId = null);
    /// <summary>
    /// The DtoStockProducto inside the result is nullable, so a successful result may still carry
    /// no stock record.
    /// </summary>
    Task<ResultadoOperacion<DtoStockProducto?>> ObtenerStockProductoAsync(string productoId, string? sucursalId = null);
    Task<ResultadoOperacion<string>> RegistrarAjusteAsync(DtoAjusteStock dto);
    /// <summary>
    /// Both date bounds default to null and limite defaults to 500. The recipe sales query below
    /// takes the same filter shape.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoItemKardex>>> ObtenerKardexAsync(string productoId, DateTime? fechaInicio = null, DateTime? fechaFin = null, int limite = 500, string? sucursalId = null);
    Task<ResultadoOperacion<IEnumerable<DtoItemVentaReceta>>> ObtenerVentasProductoRecetaAsync(string productoId, DateTime? fechaInicio = null, DateTime? fechaFin = null, int limite = 500, string? sucursalId = null);
    Task<ResultadoOperacion<DtoResumenInventario>> ObtenerResumenInventarioAsync(string? sucursalId = null);
    Task<ResultadoOperacion<int>> ObtenerConteoStockBajoAsync(string? sucursalId = null);

    // Catálogo de motivos de ajuste
    Task<ResultadoOperacion<IReadOnlyList<DtoMotivoAjuste>>> ObtenerMotivosAjusteAsync(string? operacion = null);
    /// <summary>
    /// Creating a reason takes the operation and formal type as plain strings, while renaming and
    /// deactivation address the reason only by motivoId.
    /// </summary>
    Task<ResultadoOperacion<DtoMotivoAjuste>> CrearMotivoAjusteAsync(string nombre, string operacion, string tipoFormal);
    Task<ResultadoOperacion<bool>> ActualizarMotivoAjusteAsync(string motivoId, string nuevoNombre);
    Task<ResultadoOperacion<bool>> DesactivarMotivoAjusteAsync(string motivoId);

    // Histórico global
    Task<ResultadoOperacion<IReadOnlyList<DtoMovimientoInventarioGlobal>>> ObtenerMovimientosGlobalesAsync(DtoFiltroMovimientosInventario filtro);
}
