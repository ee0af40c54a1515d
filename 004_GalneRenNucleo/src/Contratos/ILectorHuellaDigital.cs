using System;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface ILectorHuellaDigital : IDisposable
    {
        // Métodos de ciclo de vida y control del lector
        Task<ResultadoOperacion<DtoEstadoLectorHuella>> ObtenerEstadoAsync();
        /// <summary>
        /// Continuous capture raises HuellaCapturada for each read until DetenerCapturaAsync is
        /// called.
        /// </summary>
        Task<ResultadoOperacion<bool>> IniciarCapturaContinuaAsync();
        Task<ResultadoOperacion<bool>> DetenerCapturaAsync();

        // Métodos de captura y procesamiento biométrico
        Task<ResultadoOperacion<DtoCapturaHuella>> CapturarMuestraEnrolamientoAsync(int pasoActual);
        Task<ResultadoOperacion<byte[]>> CrearPlantillaEnrolamientoAsync(System.Collections.Generic.IEnumerable<byte[]> muestras);
        /// <summary>
        /// This is a 1:N match of one captured sample against the given template set.
        /// </summary>
        Task<ResultadoOperacion<DtoResultadoIdentificacionHuella>> IdentificarHuellaAsync(byte[] muestraCapturada, System.Collections.Generic.IEnumerable<DtoPlantillaHuella> plantillas);

        // Eventos reactivos para modo POS (desacoplan UI del hardware)
        event EventHandler<DtoCapturaHuella> HuellaCapturada;
        event EventHandler<DtoEstadoLectorHuella> EstadoCambiado;
    }
}
