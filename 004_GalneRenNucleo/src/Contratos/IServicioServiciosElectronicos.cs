using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Gateway unificado para recargas electrónicas y pagos de servicios.
/// Propaga operaciones del catálogo y transacciones coordinando con Bóveda Central (Deuda).
/// </summary>
public interface IServicioServiciosElectronicos
{
    /// <summary>
    /// Consulta el saldo disponible en el sistema de dispersión del proveedor.
    /// </summary>
    Task<ResultadoOperacion<decimal>> ConsultarSaldoAsync();

    /// <summary>
    /// Obtiene el catálogo de productos/operadores filtrado por tipo (recarga o servicio).
    /// </summary>
    Task<ResultadoOperacion<IReadOnlyList<ServicioCatalogoProducto>>> ObtenerCatalogoAsync(TipoServicioElectronico? tipo = null, string operador = null);

    /// <summary>
    /// Sincroniza el catálogo de productos desde Taecel hacia la base de datos local.
    /// </summary>
    Task<ResultadoOperacion<int>> SincronizarCatalogoAsync();

    /// <summary>
    /// Ejecuta una transacción hacia el proveedor, efectúa auto-balanceo de deuda con Bóveda Central y registra el historial.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> EjecutarTransaccionAsync(DtoSolicitudTransaccionServicio solicitud);

    /// <summary>
    /// Consulta el estatus actualizado de una referencia/transacción en el sistema del proveedor de forma directa.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoTransaccionServicio>> ConsultarEstatusTransaccionAsync(string transaccionId);

    /// <summary>
    /// Obtiene el historial de transacciones cifradas y registradas con saldos balanceados.
    /// </summary>
    Task<ResultadoOperacion<IReadOnlyList<ServicioTransaccion>>> ObtenerHistorialAsync(FiltroHistorialServicios filtro);

    /// <summary>
    /// Obtiene la configuración general (IDs cifrados, degradación de saldos, proveedor activo).
    /// </summary>
    Task<ResultadoOperacion<ConfiguracionServiciosElectronicos>> ObtenerConfiguracionAsync();

    /// <summary>
    /// Persiste y cifra la configuración global en disco.
    /// </summary>
    Task<ResultadoOperacion<ConfiguracionServiciosElectronicos>> GuardarConfiguracionAsync(ConfiguracionServiciosElectronicos config);

    /// <summary>
    /// Cambia activación o desactivación de un producto del catálogo.
    /// </summary>
    Task<ResultadoOperacion<bool>> CambiarEstadoProductoAsync(string productoId, bool activo);

    /// <summary>
    /// Consulta en tiempo real el saldo pendiente, DUI/cuenta e historial incluyendo recargos (Mora/IVA) en proveedores dinámicos como Baz.
    /// </summary>
    Task<ResultadoOperacion<DtoConsultaReciboServicio>> ConsultarReciboServicioAsync(string operador, string referencia);

    /// <summary>
    /// Consulta las cuentas bancarias en pesos de GalneRen para depósitos de liberación de saldo.
    /// </summary>
    Task<ResultadoOperacion<IReadOnlyList<DtoCuentaBancariaProveedor>>> ObtenerCuentasBancariasAsync();

    /// <summary>
    /// Envía el reporte de un abono/depósito en banco para liberación de los fondos bloqueados.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoLiberacionSaldo>> ReportarLiberacionSaldoAsync(DtoSolicitudLiberacionSaldo solicitud);

    /// <summary>
    /// Obtiene el historial de liberaciones y depósitos reportados localmente.
    /// </summary>
    Task<ResultadoOperacion<IReadOnlyList<ServicioDeposito>>> ObtenerHistorialDepositosAsync(int limite = 30);
}
