using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioBiometria
    {
        /// <summary>
        /// Método masivo obligatorio para alimentar el motor LPMS/LScan de bucle 
        /// abierto (Identificación 1:N) trayendo todas las plantillas del negocio.
        /// </summary>
        Task<IEnumerable<DtoPlantillaHuella>> ObtenerTodasLasPlantillasActivasAsync(string negocioId);

        /// <summary>
        /// Returns only the templates of one user, not the business-wide set used for 1:N
        /// identification.
        /// </summary>
        Task<IEnumerable<DtoPlantillaHuella>> ObtenerPlantillasPorUsuarioAsync(string usuarioId);
        Task<bool> GuardarPlantillaAsync(DtoPlantillaHuella plantilla);
        /// <summary>
        /// Removes one finger's template. EliminarTodasLasPlantillasUsuarioAsync removes every
        /// template for the user.
        /// </summary>
        Task<bool> EliminarPlantillaAsync(string usuarioId, DedoMano dedo);
        Task<bool> EliminarTodasLasPlantillasUsuarioAsync(string usuarioId);
    }
}
