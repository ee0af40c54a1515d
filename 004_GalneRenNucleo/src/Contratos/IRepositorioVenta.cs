using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Sales repository contract. Two members have default bodies, so implementers may skip them.
/// InvalidarCacheRecetas does nothing by default. ObtenerMetricasTrialVentasAsync returns (0, null)
/// by default, which callers cannot tell apart from a caja with no sales. RegistrarVentaAsync
/// allows selling without stock unless the caller passes false. ObtenerPorFolioAsync takes an
/// optional null sucursalId, so a folio lookup without it is not limited to one branch.
/// </summary>
public interface IRepositorioVenta
{
    /// <summary>
    /// Genera el siguiente folio técnico disponible en la caja.
    /// </summary>
    Task<string> GenerarSiguienteFolioAsync(string cajaId, string sucursalId);

    /// <summary>
    /// Registra la venta completa (cabecera, conceptos y pagos) descontando inventario en lote.
    /// </summary>
    Task<ResultadoOperacion<string>> RegistrarVentaAsync(
        Ticket ticket, 
        IEnumerable<DetalleTicket> detalles,
        IEnumerable<PagoTicket> pagos,
        bool permitirVentaSinStock = true);
    
    /// <summary>
    /// Obtiene un ticket por su ID primario.
    /// </summary>
    Task<Ticket> ObtenerPorIdAsync(string ticketId);

    /// <summary>
    /// Obtiene un ticket por su folio técnico.
    /// </summary>
    Task<Ticket> ObtenerPorFolioAsync(string folio, string sucursalId = null);
    
    /// <summary>
    /// Obtiene los conceptos/detalles de un ticket específico.
    /// </summary>
    Task<IEnumerable<DetalleTicket>> ObtenerDetallesAsync(string ticketId);
    
    /// <summary>
    /// Lista las últimas ventas cobradas en una caja específica.
    /// </summary>
    Task<IEnumerable<Ticket>> ListarUltimasVentasAsync(string cajaId, int limite = 20);
    
    /// <summary>
    /// Lista los tickets históricos de la sucursal con información de la caja y usuario responsable.
    /// </summary>
    Task<IEnumerable<DtoResumenTicketVenta>> ListarTicketsHistorialAsync(string sucursalId, DateTime? fechaInicio = null, DateTime? fechaFin = null, int limite = 100);

    /// <summary>
    /// Obtiene los pagos registrados de un ticket.
    /// </summary>
    Task<IEnumerable<PagoTicket>> ObtenerPagosAsync(string ticketId);

    /// <summary>
    /// Cancela un ticket de venta de forma segura con integración offline/LAN.
    /// </summary>
    Task<ResultadoOperacion<bool>> CancelarVentaAsync(string ticketId, string usuarioId, string motivo, bool confirmoDevolucionEfectivo = false);

    /// <summary>
    /// Invalida la cache en memoria de recetas.
    /// </summary>
    void InvalidarCacheRecetas(string productoPadreId = null) { }

    /// <summary>
    /// Obtiene el total de ventas realizadas (reales) y la fecha de la primera venta del trial (si aplica).
    /// </summary>
    Task<(int TotalVentas, DateTime? FechaPrimeraVenta)> ObtenerMetricasTrialVentasAsync(string? cajaId = null) 
        => Task.FromResult((0, (DateTime?)null));
}
