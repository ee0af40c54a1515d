using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Contratos
{
    /// <summary>
    /// Define el contrato para persistir el carrito de ventas temporal.
    /// </summary>
    public interface IRepositorioVentaEnEspera
    {
        /// <summary>
        /// Held sales are not scoped by business or branch in this contract.
        /// </summary>
        Task<IEnumerable<DtoVentaEnEspera>> ObtenerTodasAsync();
        Task GuardarAsync(DtoVentaEnEspera venta);
        Task EliminarAsync(string esperaId);
        Task ActualizarNotaAsync(string esperaId, string nota);
        /// <summary>
        /// Removes every held sale at once.
        /// </summary>
        Task LimpiarTodasAsync();
    }
}
