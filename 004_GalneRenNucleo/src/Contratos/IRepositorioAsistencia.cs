/*
 * Attendance storage for a clock device. It covers the main device's settings and punch records
 * saved in batches. Punches are read back filtered by a UTC date range and an optional employee
 * id, which is null by default. It also keeps employee-to-device-user links and the last sync time
 * per device id. Every call is async and wraps its result in ResultadoOperacion.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IRepositorioAsistencia
    {
        Task<ResultadoOperacion<DtoDispositivoChecador>> ObtenerDispositivoPrincipalAsync();
        Task<ResultadoOperacion<DtoDispositivoChecador>> GuardarDispositivoPrincipalAsync(DtoDispositivoChecador dto);

        Task<ResultadoOperacion<int>> GuardarMarcajesLoteAsync(IEnumerable<DtoMarcajeChecador> marcajes);
        Task<ResultadoOperacion<List<DtoMarcajeChecador>>> ObtenerMarcajesFiltradosAsync(DateTime fechaInicioUtc, DateTime fechaFinUtc, string? empleadoId = null);

        Task<ResultadoOperacion<List<DtoEmpleadoVinculoChecador>>> ObtenerVinculosEmpleadosAsync();
        /// <summary>
        /// The device-side user id is a long, while the employee id is a string, so the link joins
        /// two different key types.
        /// </summary>
        Task<ResultadoOperacion<bool>> GuardarVinculoEmpleadoAsync(string empleadoId, long checadorUserId);

        Task<ResultadoOperacion<bool>> ActualizarUltimaSincronizacionAsync(string dispositivoId, DateTime fechaUtc);
    }
}
