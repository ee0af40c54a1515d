/*
 * Declares the fingerprint service contract: reader status, background capture reported through
 * two events, sign-in and supervisor checks from a captured sample, and multi-finger enrollment
 * and removal per user. A supervisor check names the permission required, and an optional audit
 * action can be passed with it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IServicioBiometria
    {
        Task<ResultadoOperacion<DtoEstadoLectorHuella>> ObtenerEstadoLectorAsync();
        Task<ResultadoOperacion<bool>> IniciarCapturaEnSegundoPlanoAsync();
        Task DetenerCapturaEnSegundoPlanoAsync();

        event EventHandler<DtoCapturaHuella>? HuellaDetectadaEnSegundoPlano;
        event EventHandler<DtoEstadoLectorHuella>? EstadoLectorCambiado;

        Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConHuellaAsync(byte[] muestraCapturada, string cajaId);
        Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarSupervisorHuellaAsync(byte[] muestraCapturada, string permisoRequerido, string? accionAuditoria = null);

        // Enrolamiento y gestión multi-dedo
        Task<ResultadoOperacion<List<DtoPlantillaHuella>>> ListarHuellasUsuarioAsync(string usuarioId);
        /// <summary>
        /// Each call captures one enrollment sample for the step given in pasoActual.
        /// GuardarHuellaEnroladaAsync then stores the collected samples for one finger, with an
        /// optional alias.
        /// </summary>
        Task<ResultadoOperacion<DtoCapturaHuella>> CapturarMuestraEnrolamientoAsync(int pasoActual);
        Task<ResultadoOperacion<bool>> GuardarHuellaEnroladaAsync(
            string negocioId,
            string usuarioId,
            DedoMano dedo,
            IEnumerable<byte[]> muestrasCapturadas,
            string? aliasDedo = null);
        Task<ResultadoOperacion<bool>> EliminarHuellaUsuarioAsync(string usuarioId, DedoMano dedo);
        /// <summary>
        /// Reloads the cached templates for a single negocioId.
        /// </summary>
        Task RecargarCachePlantillasAsync(string negocioId);
    }
}
