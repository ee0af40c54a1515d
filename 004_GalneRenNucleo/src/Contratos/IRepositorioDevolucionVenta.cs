using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Persistencia transaccional de devoluciones totales o parciales sobre una venta original.
/// Se usa cuando el cliente regresa mercancía y se reintegra dinero o se compensa la cuenta del cliente.
/// </summary>
public interface IRepositorioDevolucionVenta
{
    /// <summary>
    /// Returns null when the return does not exist.
    /// </summary>
    Task<DevolucionVenta?> ObtenerPorIdAsync(string devolucionId);
    /// <summary>
    /// Folios may repeat across branches; pass sucursalId to narrow the search.
    /// </summary>
    Task<DevolucionVenta?> ObtenerPorFolioAsync(string folio, string? sucursalId = null);
    /// <summary>
    /// A ticket can have several partial returns, so this returns a list.
    /// </summary>
    Task<IReadOnlyList<DevolucionVenta>> ListarPorTicketIdAsync(string ticketId);
    /// <summary>
    /// Both dates are UTC and optional; when they are null the range is open on that side.
    /// </summary>
    Task<IReadOnlyList<DevolucionVenta>> ListarPorSucursalAsync(string sucursalId, DateTime? desdeUtc = null, DateTime? hastaUtc = null, int limite = 100);

    /// <summary>
    /// Registra una devolución con sus partidas, movimientos de inventario/cartera/caja y revaluación de envases.
    /// La operación ocurre en una única transacción SQLite.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoDevolucionVenta>> RegistrarDevolucionAsync(
        DevolucionVenta devolucion,
        IReadOnlyList<DevolucionVentaDetalle> partidas,
        MovimientoCaja? movimientoCaja,
        DateTime ahoraUtc);
}
