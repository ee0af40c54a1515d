/*
 * Asynchronous storage of payment gateway configurations, listed per business and found by id or
 * by the business, branch and provider triple; deletion is offered by id or by that same triple.
 */
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

public interface IRepositorioPasarelasPago
{
    Task<IEnumerable<PasarelaPagoConfiguracion>> ListarPorNegocioAsync(string negocioId);
    Task<PasarelaPagoConfiguracion?> ObtenerPorIdAsync(string pasarelaId);
    Task<PasarelaPagoConfiguracion?> ObtenerPorProveedorAsync(string negocioId, string sucursalId, string proveedor);
    Task<string> GuardarAsync(PasarelaPagoConfiguracion pasarela);
    Task<bool> EliminarAsync(string pasarelaId);
    Task<bool> EliminarPorProveedorAsync(string negocioId, string sucursalId, string proveedor);
}
