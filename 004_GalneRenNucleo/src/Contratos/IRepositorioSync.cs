/*
 * Declares the asynchronous contract for sync events: fetching pending events in batches, marking
 * them sent one at a time or together, recording failures, and maintenance through counts, purges
 * and retries. Pending queries default to the destination "nube" and a batch of 50. Purging
 * defaults to 30 days of retention. The failed-event calls take a destination that is null by
 * default.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioSync
    {
        // ===== PROCESAMIENTO DE EVENTOS PENDIENTES =====
        Task<IEnumerable<EventoSync>> ObtenerEventosPendientesAsync(int limite = 50, string destino = "nube");
        
        Task MarcarEventoComoEnviadoAsync(string eventoId);
        Task MarcarEventosComoEnviadosAsync(IEnumerable<string> eventoIds);
        
        Task RegistrarFalloEventoAsync(string eventoId, string error);
        
        // ===== MANTENIMIENTO =====
        Task<int> ContarEventosPendientesAsync(string destino = "nube");
        Task<int> PurgarEventosCompletadosAsync(int diasRetencion = 30);
        Task<int> ReintentarEventosFallidosAsync(string? destino = null);
        Task<int> ContarEventosFallidosAsync(string? destino = null);
    }
}
