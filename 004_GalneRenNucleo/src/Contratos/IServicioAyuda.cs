/*
 * Declares the asynchronous help contract: listing manual modules, loading one module's guide by
 * key, searching the guides by term, and returning keyboard shortcuts both as a read-only list and
 * as an HTML string, each wrapped in a ResultadoOperacion.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IServicioAyuda
    {
        Task<ResultadoOperacion<IReadOnlyList<DtoModuloManual>>> ListarModulosAsync();
        Task<ResultadoOperacion<DtoGuiaManual>> ObtenerGuiaModuloAsync(string claveModulo);
        Task<ResultadoOperacion<IReadOnlyList<DtoResultadoBusquedaAyuda>>> BuscarEnGuiasAsync(string termino);
        Task<ResultadoOperacion<IReadOnlyList<DtoAtajoTeclado>>> ObtenerAtajosTecladoAsync();
        Task<ResultadoOperacion<string>> ObtenerHtmlAtajosAsync();
    }
}
