using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Gestión de clientes y cartera de cuentas por cobrar (cuentas por cobrar multi-moneda MXN/USD).
/// </summary>
public interface IServicioCliente
{
    /// <summary>
    /// soloConSaldo narrows the list to clients with an outstanding balance. The filter is optional
    /// text, so a null filter is part of the contract.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<DtoClienteResumen>>> ListarClientesAsync(string? filtro = null, bool soloConSaldo = false);
    Task<ResultadoOperacion<DtoClienteResumen>> ObtenerClienteAsync(string clienteId);
    Task<ResultadoOperacion<string>> GuardarClienteAsync(DtoGuardarCliente dto);
    Task<ResultadoOperacion<bool>> EliminarClienteAsync(string clienteId);

    /// <summary>
    /// A payment returns a receipt DTO instead of an id, so the caller can print it directly.
    /// </summary>
    Task<ResultadoOperacion<DtoComprobanteAbono>> RegistrarAbonoAsync(DtoRegistrarAbono dto);
    Task<ResultadoOperacion<IEnumerable<DtoItemEstadoCuenta>>> ObtenerEstadoCuentaAsync(string clienteId);
    Task<ResultadoOperacion<DtoResumenCartera>> ObtenerResumenCarteraAsync();

    /// <summary>
    /// Indica si el cliente puede absorber el monto de una venta a crédito sin exceder
    /// su límite de crédito. El límite siempre se compara contra el saldo en MXN.
    /// </summary>
    Task<ResultadoOperacion<bool>> ValidarCreditoDisponibleAsync(string clienteId, decimal montoVenta);
}
