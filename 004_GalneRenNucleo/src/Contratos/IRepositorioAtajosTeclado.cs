using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioAtajosTeclado
    {
        /// <summary>
        /// Inserta los atajos predeterminados del sistema solo si la tabla
        /// está vacía o faltan claves por contexto — NO sobrescribe
        /// atajos que el administrador haya personalizado.
        /// </summary>
        Task SembrarPredeterminadosSiNoExistenAsync(string negocioId);

        /// <summary>
        /// Shortcuts are scoped by business and by context, so the same key can be reused in
        /// different contexts.
        /// </summary>
        Task<IEnumerable<ConfigAtajoTeclado>> ListarPorContextoAsync(string negocioId, string contexto);

        Task<ConfigAtajoTeclado> ObtenerPorClaveAsync(string negocioId, string claveAccion, string contexto);

        /// <summary>
        /// Persiste la nueva tecla de un atajo. Devuelve false si la tecla
        /// ya está asignada a OTRA acción dentro del mismo contexto.
        /// </summary>
        Task<bool> ActualizarTeclaAsync(string negocioId, string claveAccion, string contexto, string nuevaTecla);

        /// <summary>True si la tecla indicada ya está asignada a otra acción dentro del mismo contexto.</summary>
        Task<bool> TeclaOcupadaAsync(string negocioId, string tecla, string contexto, string excluirClaveAccion = null);

        /// <summary>
        /// Unlike seeding, this resets the context to the defaults and does overwrite customized
        /// shortcuts.
        /// </summary>
        Task RestablecerPredeterminadosAsync(string negocioId, string contexto);
    }
}
