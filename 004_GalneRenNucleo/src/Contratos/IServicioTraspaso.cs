using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Stock transfers between branches. EstadoTraspaso holds their states: EnTransito, Completado
    /// and Cancelado.
    /// </summary>
    public interface IServicioTraspaso
    {
        /// <summary>
        /// Despacha un nuevo traspaso, descontando el stock de origen y registrando los movimientos.
        /// </summary>
        Task<ResultadoOperacion<DtoTraspaso>> DespacharTraspasoAsync(DtoCrearTraspaso dto);

        /// <summary>
        /// Obtiene el siguiente folio de traspaso previsto sin consumirlo (NumeroSerie config + Contador + 1).
        /// </summary>
        Task<ResultadoOperacion<string>> ObtenerSiguienteFolioPrevistoAsync(string? sucursalOrigenId = null, string? negocioId = null);

        /// <summary>
        /// Obtiene un traspaso por su ID con todas sus líneas detalladas.
        /// </summary>
        Task<ResultadoOperacion<DtoTraspaso>> ObtenerTraspasoPorIdAsync(string traspasoId);

        /// <summary>
        /// Lista los traspasos filtrando por rango de fechas, estatus, origen o destino.
        /// </summary>
        Task<ResultadoOperacion<System.Collections.Generic.IReadOnlyList<DtoTraspaso>>> ListarTraspasosAsync(DtoFiltroTraspasos filtro);

        /// <summary>
        /// Confirma la recepción física de un traspaso, sumando nuevo stock o registrando diferencias.
        /// </summary>
        Task<ResultadoOperacion<bool>> ConfirmarRecepcionAsync(DtoConfirmarRecepcionTraspaso dto);

        /// <summary>
        /// Cancellation takes the acting user and a reason along with the transfer id.
        /// </summary>
        Task<ResultadoOperacion<bool>> CancelarTraspasoAsync(string traspasoId, string usuarioId, string motivo);

        /// <summary>
        /// Counts transfers awaiting reception at one destination branch, scoped to one business.
        /// </summary>
        Task<ResultadoOperacion<int>> ObtenerConteoPendientesRecepcionAsync(string negocioId, string sucursalDestinoId);

        /// <summary>
        /// Obtiene los datos completos para imprimir la nota de traspaso, incluyendo el evaluador fiscal del escalón de precio.
        /// </summary>
        Task<ResultadoOperacion<DtoImpresionTraspaso>> ObtenerDatosImpresionAsync(string traspasoId);
    }
}
