using System;
using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Checks for, downloads and runs application updates from an online manifest.
    /// </summary>
    public interface IServicioActualizacion
    {
        /// <summary>
        /// Obtiene la versión actual del sistema.
        /// </summary>
        string ObtenerVersionActual();

        /// <summary>
        /// Busca en el archivo manifiesto en línea si existe una versión más reciente.
        /// </summary>
        Task<ResultadoOperacion<DtoInfoActualizacion>> VerificarActualizacionAsync(string? urlManifiestoOpcional = null, CancellationToken cancellationToken = default);

        /// <summary>
        /// Descarga el instalador de la última versión mostrando progreso.
        /// </summary>
        Task<ResultadoOperacion<string>> DescargarActualizacionAsync(string urlDescarga, IProgress<double>? progreso = null, CancellationToken cancellationToken = default, string? sha256Esperado = null);

        /// <summary>
        /// Lanza el instalador descargado.
        /// </summary>
        ResultadoOperacion<bool> EjecutarInstalador(string rutaArchivoDescargado, bool reiniciarInmediatamente = false);

        /// <summary>
        /// Obtiene la URL del manifiesto configurada.
        /// </summary>
        Task<string?> ObtenerUrlManifiestoConfiguradaAsync();

        /// <summary>
        /// Guarda una nueva URL de manifiesto.
        /// </summary>
        Task<ResultadoOperacion<bool>> GuardarUrlManifiestoAsync(string? nuevaUrl);
    }
}
