using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Contrato de acceso a datos para los tipos de empaque.
    /// </summary>
    public interface IRepositorioTipoEmpaque
    {
        /// <summary>
        /// Lists the packaging types defined for a business.
        /// </summary>
        Task<IEnumerable<TipoEmpaque>> ListarEmpaquesAsync(string negocioId);
        Task<TipoEmpaque> ObtenerPorIdAsync(string tipoEmpaqueId);
        Task<TipoEmpaque> ObtenerPorNombreAsync(string negocioId, string nombre);

        Task<string> GuardarEmpaqueAsync(TipoEmpaque empaque);
        Task<bool> ActualizarEmpaqueAsync(TipoEmpaque empaque);
        /// <summary>
        /// Removes a packaging type by id; the flag reports whether it succeeded.
        /// </summary>
        Task<bool> EliminarEmpaqueAsync(string tipoEmpaqueId);

        /// <summary>
        /// Siembra los empaques predeterminados del negocio.
        /// </summary>
        Task SembrarEmpaquesPredeterminadosAsync(string negocioId);
    }
}
