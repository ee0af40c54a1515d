namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Contenedor de desempeño de un producto específico (Ranking de Rentabilidad y Margen).
/// </summary>
public record DtoTopProductoReporte
{
    /// <summary>
    /// Identificador del producto en la base de datos.
    /// </summary>
    public string ProductoId { get; init; } = string.Empty;

    /// <summary>
    /// Código de barras impreso en el artículo.
    /// </summary>
    public string CodigoBarras { get; init; } = string.Empty;

    /// <summary>
    /// Nombre comercial completo del artículo.
    /// </summary>
    public string Nombre { get; init; } = string.Empty;

    /// <summary>
    /// Nombre de la categoría (Depto) a la que pertenece el producto.
    /// </summary>
    public string Categoria { get; init; } = string.Empty;

    /// <summary>
    /// Cantidad despachada físicamente de este producto en el periodo de análisis.
    /// </summary>
    public decimal CantidadVendida { get; init; }

    /// <summary>
    /// Monto total de facturación bruta del producto en el periodo.
    /// </summary>
    public decimal TotalVendido { get; init; }

    /// <summary>
    /// Costo total acumulado del inventario despachado.
    /// </summary>
    public decimal CostoTotal { get; init; }

    /// <summary>
    /// Utilidad financiera bruta generada (TotalVendido - CostoTotal).
    /// </summary>
    public decimal UtilidadGenerada => TotalVendido - CostoTotal;

    /// <summary>
    /// Margen de utilidad bruta del producto expresado en porcentaje (%).
    /// </summary>
    public decimal MargenPorcentaje
    {
        get
        {
            // With nothing billed the ratio is undefined, so the margin is reported as 0 rather
            // than throwing.
            if (TotalVendido <= 0m)
            {
                return 0m;
            }
            
            // UtilidadGenerada can go below zero, so a product sold at a loss shows a negative
            // margin. Example: billed 80, cost 60, profit 20, margin 25.0.
            return Math.Round((UtilidadGenerada / TotalVendido) * 100m, 1);
        }
    }

    /// <summary>
    /// Precio promedio de facturación por unidad vendida (TotalVendido / CantidadVendida).
    /// </summary>
    public decimal PrecioPromedio
    {
        get
        {
            // Quantity is decimal to allow fractional units such as weight; zero or negative
            // quantity returns 0 to avoid dividing by zero.
            if (CantidadVendida <= 0m)
            {
                return 0m;
            }
            
            // Example: 37.50 billed over 2.5 units gives an average price of 15.00.
            return Math.Round(TotalVendido / CantidadVendida, 2);
        }
    }

    /// <summary>
    /// Porcentaje de participación en la venta total de la categoría o tienda (%).
    /// </summary>
    public decimal PorcentajeParticipacion { get; set; }

    // =========================================================
    // PROPIEDADES FORMATEADAS (UI-READY)
    // =========================================================
    public string CantidadFormato => $"{CantidadVendida:N2}";
    /// <summary>
    /// Currency text follows the current culture, like the other formatted values.
    /// </summary>
    public string TotalVendidoFormato => TotalVendido.ToString("C2");
    public string CostoTotalFormato => CostoTotal.ToString("C2");
    public string UtilidadFormato => UtilidadGenerada.ToString("C2");
    public string MargenFormato => $"{MargenPorcentaje:F1}%";
    public string PrecioPromedioFormato => PrecioPromedio.ToString("C2");
    /// <summary>
    /// PorcentajeParticipacion is settable and not computed here, so it stays 0 until the caller
    /// fills it in against the chosen total.
    /// </summary>
    public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";
}
