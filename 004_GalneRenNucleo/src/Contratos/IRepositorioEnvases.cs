using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Container loans are tracked by voucher; a voucher ends as returned, sold outright, or settled in
/// a cash-up.
/// </summary>
public interface IRepositorioEnvases
{
    /// <summary>
    /// Saves the loan header and its lines together; any failure is reported through the result.
    /// </summary>
    Task<ResultadoOperacion<string>> GuardarPrestamoAsync(PrestamoEnvase prestamo, IEnumerable<DetallePrestamoEnvase> detalles);
    /// <summary>
    /// Folios may repeat across branches; pass sucursalId to narrow the search.
    /// </summary>
    Task<PrestamoEnvase?> ObtenerPorFolioAsync(string folioVale, string? sucursalId = null);
    /// <summary>
    /// Returns null when no loan has this id.
    /// </summary>
    Task<PrestamoEnvase?> ObtenerPorIdAsync(string prestamoId);
    /// <summary>
    /// Lines of one loan voucher.
    /// </summary>
    Task<IEnumerable<DetallePrestamoEnvase>> ObtenerDetallesPorPrestamoIdAsync(string prestamoId);
    /// <summary>
    /// incluirPendientesHistoricos also brings pending vouchers from before the date range.
    /// </summary>
    Task<IEnumerable<PrestamoEnvase>> ListarPorSucursalAsync(string sucursalId, string? estado = null, DateTime? fechaDesdeUtc = null, DateTime? fechaHastaUtc = null, int limite = 150, bool incluirPendientesHistoricos = false);
    /// <summary>
    /// Summary of containers still out with customers for the branch.
    /// </summary>
    Task<DtoResumenEnvasesCalle> ObtenerResumenEnvasesEnCalleAsync(string sucursalId);
    /// <summary>
    /// movimientoCaja is null when no cash changes hands on the return.
    /// </summary>
    Task<ResultadoOperacion<bool>> RegistrarDevolucionAsync(string prestamoId, string cajeroDevolucionId, MovimientoCaja? movimientoCaja, DateTime fechaDevolucionUtc);
    /// <summary>
    /// Turns the loan into a final sale so the containers are no longer expected back.
    /// </summary>
    Task<bool> RegistrarVentaDefinitivaAsync(string prestamoId, string usuarioId, DateTime fechaUtc);

    /// <summary>
    /// Liquida masivamente en un corte los vales PendienteDevolucionEnvases de la sucursal,
    /// cuya fecha sea anterior o igual a <paramref name="fechaUtc"/> (ignorando hora, usa solo fecha).
    /// Cada vale se convierte a VendidoPorOtrasVias y sus detalles se registran como mermas parciales.
    /// Retorna el numero de vales liquidados.
    /// </summary>
    Task<int> LiquidarValesVencidosAsync(string sucursalId, string usuarioId, DateTime fechaUtc);
}
