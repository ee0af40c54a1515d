namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// 📥 DTO para resultado del conteo de movimientos locales.
/// </summary>
public class DtoConteoMovimientosLocales
{
    /// <summary>
    /// Total de ventas (tickets) guardados.
    /// </summary>
    public int TotalVentas { get; set; }

    /// <summary>
    /// Total de turnos guardados.
    /// </summary>
    public int TotalTurnos { get; set; }

    /// <summary>
    /// Total de movimientos de caja guardados.
    /// </summary>
    public int TotalMovimientosCaja { get; set; }

    /// <summary>
    /// Total de movimientos de inventario guardados.
    /// </summary>
    public int TotalMovimientosInventario { get; set; }

    /// <summary>
    /// Indica si hay movimientos que transmitir.
    /// </summary>
    public bool TieneMovimientos => TotalVentas > 0 || TotalTurnos > 0 || TotalMovimientosCaja > 0 || TotalMovimientosInventario > 0;
}
