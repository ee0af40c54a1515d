/*
 * Declares the asynchronous data contract for stock transfers, from folio generation through
 * creation, lookup, filtered listing, reception, cancellation and counting of transfers still
 * awaiting reception at a destination branch.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioTraspaso
    {
        /// <summary>Genera el siguiente folio e incrementa el consecutivo.</summary>
        Task<string> GenerarFolioAsync(
            string negocioId,
            string? sucursalOrigenId = null);

        /// <summary>Próximo folio a asignar (solo lectura). No incrementa — para mostrar en la interfaz.</summary>
        Task<string> ObtenerSiguienteFolioPrevistoAsync(
            string? negocioId = null,
            string? sucursalOrigenId = null);

        /// <summary>
        /// The folio arrives as a separate argument, so it comes from GenerarFolioAsync and not
        /// from the preview call, which does not increment.
        /// </summary>
        Task<DtoTraspaso> CrearTraspasoAsync(DtoCrearTraspaso dto, string folio);
        Task<DtoTraspaso?> ObtenerPorIdAsync(string traspasoId);
        Task<IReadOnlyList<DtoTraspaso>> ListarAsync(DtoFiltroTraspasos filtro);

        Task<bool> ConfirmarRecepcionAsync(
            string traspasoId,
            string usuarioRecepcionId,
            string? notaRecepcion);

        /// <summary>
        /// Cancellation requires a user id and a reason, while reception accepts a nullable note.
        /// </summary>
        Task<bool> CancelarTraspasoAsync(
            string traspasoId,
            string usuarioId,
            string motivoCancelacion);

        Task<int> ContarPendientesRecepcionAsync(
            string negocioId,
            string sucursalDestinoId);
    }
}
