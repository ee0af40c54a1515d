namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Contenedor de Métricas Maestras de Desempeño (KPIs) para los reportes ejecutivos.
/// </summary>
public record DtoKpisReporte
{
    /// <summary>
    /// Ingreso total bruto generado por las ventas cerradas durante el periodo.
    /// </summary>
    public decimal TotalVentas { get; init; }

    /// <summary>
    /// Número de tickets cerrados exitosamente.
    /// </summary>
    public int NumeroTickets { get; init; }

    /// <summary>
    /// Venta promedio por ticket (TicketPromedio), calculado como TotalVentas / NumeroTickets.
    /// </summary>
    public decimal TicketPromedio => NumeroTickets > 0 ? Math.Round(TotalVentas / NumeroTickets, 2) : 0m;

    /// <summary>
    /// Costo de la mercancía vendida (Costo Total de Mercancía Vendida).
    /// </summary>
    public decimal CostoTotal { get; init; }

    /// <summary>
    /// Utilidad financiera bruta (Ganancia Bruta) neta de los costos de productos.
    /// </summary>
    public decimal UtilidadBruta => TotalVentas - CostoTotal;

    /// <summary>
    /// Margen de utilidad bruta expresado en porcentaje (%).
    /// </summary>
    public decimal MargenUtilidadPorcentaje
    {
        get
        {
            // A zero or negative total would divide by zero or give a meaningless ratio, so the
            // margin falls back to 0.
            if (TotalVentas <= 0m)
            {
                return 0m;
            }
            
            // UtilidadBruta can go below zero, so a sale below cost shows a negative margin.
            // Example: sales 200, cost 150, profit 50, margin 25.0.
            return Math.Round((UtilidadBruta / TotalVentas) * 100m, 1);
        }
    }

    /// <summary>
    /// Total de cobros de deuda recibidos de clientes (Total Abonos Cobrados) en el periodo.
    /// </summary>
    public decimal TotalAbonosCobrados { get; init; }

    /// <summary>
    /// Inventario despachado físicamente (Total de artículos vendidos).
    /// </summary>
    public int TotalArticulosVendidos { get; init; }

    // =========================================================
    // PROPIEDADES FORMATEADAS (UI-READY)
    // =========================================================
    public string TotalVentasFormato => TotalVentas.ToString("C2");
    /// <summary>
    /// C2 formats with the currency symbol and separators of the current culture, so the same value
    /// displays differently per machine locale.
    /// </summary>
    public string TicketPromedioFormato => TicketPromedio.ToString("C2");
    public string UtilidadBrutaFormato => UtilidadBruta.ToString("C2");
    /// <summary>
    /// The margin is already rounded to one decimal, so F1 only pads, e.g. 25 becomes "25.0%".
    /// </summary>
    public string MargenFormato => $"{MargenUtilidadPorcentaje:F1}%";
    public string AbonosFormato => TotalAbonosCobrados.ToString("C2");
}
