using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Conjunto de parámetros operativos requerido para la generación de estadísticas
/// y métricas de ventas en el Módulo de Informes y Métricas.
/// </summary>
public record DtoFiltroReporte
{
    /// <summary>
    /// Inicio del rango temporal a auditar (por defecto al inicio de la jornada de hoy).
    /// </summary>
    public DateTime FechaInicio { get; init; }

    /// <summary>
    /// Fin del rango temporal a auditar (por defecto al final de la jornada de hoy).
    /// </summary>
    public DateTime FechaFin { get; init; }

    /// <summary>
    /// ID de la sucursal seleccionada en filtros globales o nulo para auditar
    /// las ventas integradas de todas las sucursales a la vez.
    /// </summary>
    public string? SucursalId { get; init; }

    /// <summary>
    /// ID del usuario o cajero que operó la caja (nulo para auditar a todos).
    /// </summary>
    public string? UsuarioId { get; init; }

    /// <summary>
    /// ID de la categoría de productos para agrupar el desglose (nulo si el reporte es general).
    /// </summary>
    public string? CategoriaId { get; init; }

    /// <summary>
    /// ID de un producto específico a auditar individualmente (nulo si el reporte es general).
    /// </summary>
    public string? ProductoId { get; init; }
    
    /// <summary>
    /// Restringe el análisis estadístico a una forma de pago específica (nulo si se auditan todas).
    /// </summary>
    public FormaPago? FormaPagoFiltro { get; init; }

    /// <summary>
    /// Constructor primario que inicializa el filtro de reporte con fechas por defecto
    /// (periodo estrictamente diario de hoy 00:00:00 a 23:59:59).
    /// </summary>
    public DtoFiltroReporte()
    {
        // Today has a zero time of day in local time, so the range starts at midnight of the
        // current local day.
        FechaInicio = DateTime.Today;
        // One tick before the next midnight makes the end inclusive, covering up to
        // 23:59:59.9999999 without reaching tomorrow; a comparison of FechaFin with <= relies on
        // this.
        FechaFin = DateTime.Today.AddDays(1).AddTicks(-1);
    }
}
