/*
 * Declares the asynchronous contract for container loan vouchers. Registering a loan and
 * processing its return both yield a PrestamoEnvase, while lookups by voucher folio, branch
 * listings and a branch summary read vouchers back. The per-business settings (validity days,
 * automatic charging, automatic settlement of expired vouchers) are read as plain values but saved
 * through ResultadoOperacion. Settling expired vouchers returns an int result.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioEnvases
{
    Task<ResultadoOperacion<PrestamoEnvase>> RegistrarPrestamoAsync(DtoRegistrarPrestamoEnvase dto);
    Task<ResultadoOperacion<PrestamoEnvase>> ProcesarDevolucionAsync(DtoDevolucionEnvase dto);
    Task<ResultadoOperacion<DtoResumenPrestamoEnvase>> ConsultarValePorFolioAsync(string folioVale, string? sucursalId = null);
    /// <summary>
    /// sucursalId is the only required argument. estado and both UTC date bounds default to null,
    /// limite defaults to 150 and incluirPendientesHistoricos defaults to false.
    /// </summary>
    Task<ResultadoOperacion<IReadOnlyList<PrestamoEnvase>>> ListarValesAsync(
        string sucursalId,
        string? estado = null,
        DateTime? fechaDesdeUtc = null,
        DateTime? fechaHastaUtc = null,
        int limite = 150,
        bool incluirPendientesHistoricos = false);
    Task<ResultadoOperacion<DtoResumenEnvasesCalle>> ObtenerResumenAsync(string sucursalId);
    Task<ResultadoOperacion<bool>> GenerarVentaDefinitivaAsync(string prestamoId, string usuarioId);
    Task<int> ObtenerDiasVigenciaConfiguradosAsync(string negocioId);
    Task<ResultadoOperacion<bool>> GuardarDiasVigenciaConfiguradosAsync(string negocioId, int diasVigencia);
    Task<bool> ObtenerCobroAutomaticoConfiguradoAsync(string negocioId);
    Task<ResultadoOperacion<bool>> GuardarCobroAutomaticoConfiguradoAsync(string negocioId, bool cobroAutomatico);
    Task<bool> ObtenerLiquidarVencidosAutomaticoConfiguradoAsync(string negocioId);
    Task<ResultadoOperacion<bool>> GuardarLiquidarVencidosAutomaticoConfiguradoAsync(string negocioId, bool liquidarAutomatico);
    Task<ResultadoOperacion<int>> LiquidarValesVencidosAsync(string sucursalId, string usuarioId);
}
