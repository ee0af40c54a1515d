using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Interfaz de alto nivel para orquestar la sincronización y respaldos con la nube / servidor local.
/// </summary>
public interface IServicioSincronizacion : IServicioSincronizacionNube
{
    /// <summary>
    /// Envía un lote de tickets y registros de servicios públicos pendientes en la cola de sincronización.
    /// </summary>
    Task<ResultadoOperacion<int>> SincronizarLoteAsync(CancellationToken cancellationToken = default) => SincronizarLoteNubeAsync(cancellationToken);
}
