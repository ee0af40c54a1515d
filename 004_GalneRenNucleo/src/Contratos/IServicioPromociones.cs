using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Promotion catalog, evaluation against the cart and usage kardex.
    /// </summary>
    public interface IServicioPromociones
    {
        /// <summary>
        /// soloActivas defaults to false, so inactive promotions are listed too.
        /// </summary>
        Task<ResultadoOperacion<List<Promocion>>> ListarPromocionesAsync(string negocioId, bool soloActivas = false);
        Task<ResultadoOperacion<Promocion>> ObtenerPorIdAsync(string promocionId);
        Task<ResultadoOperacion<string>> GuardarPromocionAsync(DtoGuardarPromocion dto);
        /// <summary>
        /// Switches the active flag without deleting the promotion, unlike EliminarPromocionAsync.
        /// </summary>
        Task<ResultadoOperacion<bool>> CambiarEstadoAsync(string promocionId, bool activo);
        Task<ResultadoOperacion<bool>> EliminarPromocionAsync(string promocionId);

        /// <summary>
        /// Evalúa las promociones activas contra la lista de partidas de la venta en curso (Motor de Promociones).
        /// </summary>
        /// <param name="partidas">Partidas vigentes en el DtoItemTicket del carrito.</param>
        /// <param name="negocioId">ID de la empresa.</param>
        /// <param name="sucursalId">ID de la sucursal actual.</param>
        /// <param name="forzarRecarga">Si true, ignora el cache en memoria y recarga las promociones.</param>
        Task<ResultadoOperacion<System.Collections.Generic.List<DtoResultadoEvaluacionPromocion>>> EvaluarPromocionesTicketAsync(
            System.Collections.Generic.IReadOnlyList<DtoItemTicket> partidas, 
            string negocioId, 
            string sucursalId,
            bool forzarRecarga = false);

        /// <summary>
        /// Call after promotions change so the next evaluation does not use stale cached rules.
        /// </summary>
        void InvalidarCache();

        /// <summary>
        /// Obtiene el resumen estadístico del Kardex de una promoción.
        /// </summary>
        Task<ResultadoOperacion<DtoResumenKardexPromocion>> ObtenerResumenKardexAsync(string promocionId);

        /// <summary>
        /// Obtiene los últimos movimientos del Kardex de una promoción.
        /// </summary>
        Task<ResultadoOperacion<System.Collections.Generic.List<DtoMovimientoKardexPromocion>>> ObtenerMovimientosKardexAsync(string promocionId, int limite = 100);

        /// <summary>
        /// Carga en lote el conteo de usos de todas las promociones del negocio.
        /// </summary>
        Task<ResultadoOperacion<System.Collections.Generic.Dictionary<string, int>>> ObtenerConteoUsosPromocionesAsync(string negocioId);
    }

}
