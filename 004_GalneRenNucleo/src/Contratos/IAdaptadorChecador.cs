/*
 * Contract for one clock device model, named by Modelo. Each of the three async calls takes the
 * same connection options DTO and an optional cancellation token. Each call returns its state,
 * users or punches wrapped in ResultadoOperacion.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IAdaptadorChecador
    {
        string Modelo { get; }
        Task<ResultadoOperacion<DtoEstadoChecador>> ObtenerEstadoAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct = default);
        Task<ResultadoOperacion<List<DtoUsuarioChecador>>> DescargarUsuariosAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct = default);
        Task<ResultadoOperacion<List<DtoMarcajeChecador>>> DescargarMarcajesAsync(DtoOpcionesConexionChecador opciones, CancellationToken ct = default);
    }
}
