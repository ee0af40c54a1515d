/*
 * Declares the scale contract: an awaited weight read with optional configuration, a settable
 * simulated weight and an observable weight stream. Implementations are also disposable.
 */
using System;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IServicioBascula : IDisposable
    {
        Task<ResultadoOperacion<decimal>> LeerPesoAsync(ConfiguracionBascula? config = null);
        decimal PesoSimulado { get; set; }
        IObservable<decimal> FlujoPeso { get; }
    }
}
