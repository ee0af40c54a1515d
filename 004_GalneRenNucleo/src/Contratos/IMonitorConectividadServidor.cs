/*
 * Server connectivity check contract: Iniciar takes an interval, 15 seconds by default, and
 * EjecutarVerificacionAsync returns a bool.
 */
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Contratos
{
    public interface IMonitorConectividadServidor
    {
        void Iniciar(int intervaloSegundos = 15);
        Task<bool> EjecutarVerificacionAsync();
    }
}
