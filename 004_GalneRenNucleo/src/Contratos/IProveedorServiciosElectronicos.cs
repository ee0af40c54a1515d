using System.Collections.Generic;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IProveedorServiciosElectronicos
    {
        /// <summary>
        /// The key that identifies this provider among several implementations.
        /// </summary>
        string ProveedorClave { get; }
        /// <summary>
        /// Returns the balance as reported by the remote provider for the given configuration.
        /// </summary>
        Task<ResultadoOperacion<decimal>> ConsultarSaldoAsync(ConfiguracionServiciosElectronicos config);
        Task<ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>> ObtenerCatalogoRemotoAsync(ConfiguracionServiciosElectronicos config);
        /// <summary>
        /// ConsultarEstatusAsync allows the outcome of a transaction to be checked again later.
        /// </summary>
        Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> RealizarTransaccionAsync(ConfiguracionServiciosElectronicos config, ServicioTransaccion transaccion);
        Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> ConsultarEstatusAsync(ConfiguracionServiciosElectronicos config, ServicioTransaccion transaccion);

        /// <summary>
        /// Lista las cuentas bancarias reales del comisionista,
        /// único dato que el comisionista NO puede editar.
        /// </summary>
        Task<ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>> ObtenerCuentasBancariasAsync(ConfiguracionServiciosElectronicos config);

        /// <summary>
        /// El cliente avisa que ya hizo el depósito bancario;
        /// el proveedor verifica y traspasa el saldo a la comisión.
        /// </summary>
        Task<ResultadoOperacion<DtoResultadoLiberacionSaldo>> ReportarDepositoAsync(ConfiguracionServiciosElectronicos config, DtoSolicitudLiberacionSaldo solicitud);
    }
}
