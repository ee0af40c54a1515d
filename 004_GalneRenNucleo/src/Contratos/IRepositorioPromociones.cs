/*
 * Declares the asynchronous data contract for a business's promotions: listing, loading, saving,
 * updating, toggling, deleting and checking names, plus kardex summaries, movement lists and usage
 * counts. Listing takes an active-only flag that defaults to false.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioPromociones
    {
        // Promociones CRUD
        Task<List<Promocion>> ListarPromocionesAsync(string negocioId, bool soloActivas = false);
        
        /// <summary>
        /// Obtiene las promociones vigentes del negocio, opcionalmente filtradas por sucursalId.
        /// </summary>
        Task<List<Promocion>> ObtenerPromocionesVigentesAsync(string negocioId, string sucursalId = null);
        
        Task<Promocion> ObtenerPromocionPorIdAsync(string promocionId);
        Task<string> GuardarPromocionAsync(Promocion promocion);
        Task<bool> ActualizarPromocionAsync(Promocion promocion);
        Task<bool> CambiarEstadoAsync(string promocionId, bool activo);
        Task<bool> EliminarPromocionAsync(string promocionId);
        /// <summary>
        /// promocionIdExcluir, null by default, names one promotion to leave out of the name check.
        /// </summary>
        Task<bool> ExisteNombreAsync(string nombre, string negocioId, string promocionIdExcluir = null);

        // Kardex y métricas
        Task<DtoResumenKardexPromocion> ObtenerResumenKardexAsync(string promocionId);
        /// <summary>
        /// limite defaults to 100 when the caller passes none.
        /// </summary>
        Task<List<DtoMovimientoKardexPromocion>> ObtenerMovimientosKardexAsync(string promocionId, int limite = 100);
        /// <summary>
        /// Usage counts cover a whole negocioId at once and come back as a dictionary of string
        /// keys to integer counts.
        /// </summary>
        Task<Dictionary<string, int>> ObtenerConteoUsosPromocionesAsync(string negocioId);
    }
}
