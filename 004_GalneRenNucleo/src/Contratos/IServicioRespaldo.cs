/*
 * Declares the backup contract: create a backup with an optional destination, progress text and
 * cancellation, read the last backup date, list local backups, inspect a backup's manifest, and
 * restore one. Every async member wraps its outcome in ResultadoOperacion; only the default-folder
 * query returns a bare string.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Servicio para la administración de respaldos por ZIP.
    /// </summary>
    public interface IServicioRespaldo
    {
        Task<ResultadoOperacion<DtoResultadoRespaldo>> CrearRespaldoAsync(string? rutaDestino = null, IProgress<string>? progreso = null, CancellationToken cancellationToken = default);
        Task<ResultadoOperacion<DateTime?>> ObtenerFechaUltimoRespaldoAsync();
        Task<ResultadoOperacion<List<DtoArchivoRespaldo>>> ListarRespaldosLocalesAsync();
        string ObtenerCarpetaPredeterminadaRespaldos();
        /// <summary>
        /// Returns the manifest without restoring, so a file can be checked before
        /// RestaurarRespaldoAsync is called.
        /// </summary>
        Task<ResultadoOperacion<DtoManifiestoRespaldo>> InspeccionarRespaldoAsync(string rutaArchivoMixBak, CancellationToken cancellationToken = default);
        Task<ResultadoOperacion<DtoResultadoRestauracion>> RestaurarRespaldoAsync(string rutaArchivoMixBak, IProgress<string>? progreso = null, CancellationToken cancellationToken = default);
    }
}
