using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Receipt printing contract. The last four methods (service payment, container voucher, container
/// return, sale return) have default bodies that return success without printing anything. An
/// implementation that does not override them reports every such print as done. Most methods accept
/// a null ConfiguracionImpresora. ImprimirPruebaAsync is the exception and always needs a config.
/// ImprimirResumenEjecutivoAsync returns a plain bool instead of ResultadoOperacion, so callers get
/// no error detail from it. ImprimirTicketCorteAsync and ImprimirGuiaTraspasoAsync take no Negocio
/// or Sucursal. Any header data they print must come from their DTO.
/// </summary>
public interface IServicioImpresion
{
    /// <summary>
    /// Imprime un ticket formal de venta con el formato estándar.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirTicketVentaAsync(DtoTicketCobrado ticket, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null, bool esCopia = false);
    
    /// <summary>
    /// Imprime un ticket de corte de caja (Arqueo) con el resumen de ingresos.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirTicketCorteAsync(DtoCorteImpresion corte, ConfiguracionImpresora? config = null);
    
    /// <summary>
    /// Imprime el resumen ejecutivo detallado de los últimos 30 días de ventas e inventario.
    /// </summary>
    Task<bool> ImprimirResumenEjecutivoAsync(DtoKpisReporte kpis, IEnumerable<DtoTopProductoReporte> topProductos, DateTime fechaInicio, DateTime fechaFin, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null);
    
    /// <summary>
    /// Envía un ticket de prueba a la impresora configurada.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirPruebaAsync(ConfiguracionImpresora config);
    
    /// <summary>
    /// Imprime un ticket formal de movimiento de inventario (traspaso, entrada, salida o merma).
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirTicketMovimientoInventarioAsync(DtoTicketMovimientoInventario movimiento, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null);

    /// <summary>
    /// Imprime un ticket formal de cancelación de venta con leyenda detallada de productos devueltos al inventario.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirTicketCancelacionAsync(DtoTicketCancelacionImpresion ticketCancelacion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null);

    /// <summary>
    /// Imprime la guía de traspaso de mercancías con folio técnico y controles de firma para entrada y salida.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirGuiaTraspasoAsync(DtoImpresionTraspaso traspaso, ConfiguracionImpresora? config = null);

    /// <summary>
    /// Imprime el ticket formal del cobro de servicios públicos y tarjetas.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirComprobanteServicioAsync(ServicioTransaccion transaccion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null) => Task.FromResult(ResultadoOperacion<bool>.Exito(true));

    /// <summary>
    /// Imprime el ticket de entrega de envases con lista de productos y códigos de liberación.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirValeEnvaseAsync(DtoValeEnvaseImpresion vale, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null) => Task.FromResult(ResultadoOperacion<bool>.Exito(true));

    /// <summary>
    /// Imprime el ticket formal de comprobante de devolución, reembolso y abono de envases.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirComprobanteDevolucionEnvaseAsync(DtoDevolucionEnvaseImpresion devolucion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null) => Task.FromResult(ResultadoOperacion<bool>.Exito(true));

    /// <summary>
    /// Imprime el ticket formal de devolución y reembolso de venta.
    /// </summary>
    Task<ResultadoOperacion<bool>> ImprimirTicketDevolucionVentaAsync(DtoTicketDevolucionImpresion devolucion, Negocio negocio, Sucursal sucursal, ConfiguracionImpresora? config = null) => Task.FromResult(ResultadoOperacion<bool>.Exito(true));
}
