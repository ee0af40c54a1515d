/*
 * Declares the asynchronous contract for checkout shortcut settings per business. Reading, saving
 * and resetting to defaults each return a ResultadoOperacion, while the shortcuts already taken
 * come back as plain strings.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IServicioAtajosCobro
    {
        Task<ResultadoOperacion<ConfiguracionAtajosCobro>> ObtenerConfiguracionAsync(string negocioId);
        Task<ResultadoOperacion<bool>> GuardarConfiguracionAsync(string negocioId, ConfiguracionAtajosCobro config);
        Task<ResultadoOperacion<ConfiguracionAtajosCobro>> RestablecerPredeterminadosAsync(string negocioId);
        Task<IEnumerable<string>> ObtenerAtajosOcupadosAsync(string negocioId);
    }
}
