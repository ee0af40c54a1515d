using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Servicio de sincronización periódica con la nube GalneRen (Nivel 1).
    /// </summary>
    public interface IServicioSincronizacionNube
    {
        /// <summary>
        /// Extrae eventos pendientes de sync_cola y los publica en la nube GalneRen.
        /// </summary>
        Task<ResultadoOperacion<int>> SincronizarLoteNubeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// Stream reactivo del estado de sincronización para la API de la bandeja.
        /// </summary>
        IObservable<EstadoSyncNubeInfo> EstadoSyncStream { get; }

        /// <summary>
        /// Estado de la última sincronización.
        /// </summary>
        EstadoSyncNubeInfo EstadoActual { get; }
    }
}
