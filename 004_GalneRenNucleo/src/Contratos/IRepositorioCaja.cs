/*
 * Cash-register storage. It finds a caja's active turno, a nullable result, opens turnos and
 * records movements, then lists them per turno or per caja over a date range. It builds a turno's
 * summary, kardex and payment-method reconciliation. It also stores cortes, which can be read back
 * by id, rectified and listed as history.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioCaja
    {
        Task<TurnoCaja?> ObtenerTurnoActivoAsync(string cajaId);
        Task<string> AbrirTurnoAsync(TurnoCaja turno);
        Task<string> RegistrarMovimientoAsync(MovimientoCaja movimiento);
        Task<IEnumerable<MovimientoCaja>> ListarMovimientosPorTurnoAsync(string turnoId);

        Task<IEnumerable<MovimientoCaja>> ListarMovimientosPorRangoAsync(string cajaId, DateTime desde, DateTime hasta);

        Task<DtoResumenTurno> ObtenerResumenTurnoAsync(string turnoId);

        /// <summary>
        /// cerrarTurno defaults to true, so a caller that wants a different outcome has to pass
        /// false explicitly.
        /// </summary>
        Task<string> RegistrarCorteAsync(CorteCaja corte, bool cerrarTurno = true);

        Task<CorteCaja?> ObtenerCortePorIdAsync(string corteId);

        /// <summary>
        /// The rectified cash and difference are int centavos, not decimals; the reason, user id
        /// and rectification time are all supplied by the caller.
        /// </summary>
        Task<bool> RectificarArqueoCorteAsync(string corteId, int efectivoRectificadoCentavos, int diferenciaRectificadaCentavos, string motivo, string usuarioId, DateTime rectificadoEn);

        /// <summary>
        /// All three filters are optional and default to null.
        /// </summary>
        Task<IEnumerable<DtoHistorialCorte>> ObtenerHistorialCortesAsync(string? cajaId = null, DateTime? desde = null, DateTime? hasta = null);

        Task<IEnumerable<DtoMovimientoKardexCaja>> ObtenerKardexTurnoAsync(string turnoId);

        /// <summary>
        /// Conciliación de medios de pago del turno: todo el turno (apertura, ventas e
        /// ingresos/salidas) ya viene tipificado por método de pago con centavos exactos.
        /// </summary>
        Task<DtoConciliacionCajaTurno> ObtenerConciliacionTurnoAsync(string turnoId);
    }
}
