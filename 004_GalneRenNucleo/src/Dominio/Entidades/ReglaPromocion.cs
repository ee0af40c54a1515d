namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Single promotion rule; the scope fields select a product, category or brand.
/// </summary>
public class ReglaPromocion
{
    public string ReglaId { get; set; } = string.Empty;
    public string PromocionId { get; set; } = string.Empty;
    
    // Divergencia de Alcance
    public string? ProductoId { get; set; } // Aplica para Producto Exacto
    public string? CategoriaId { get; set; } // Aplica para toda la Categoría
    public string? MarcaId { get; set; } // Aplica para toda la Marca

    // Parámetros numéricos
    public decimal CantidadDisparador { get; set; } = 1; // Ej. 2 para un 2x1, 12 para mayoreo
    public decimal? CantidadBeneficio { get; set; } // Ej. 1 para un 2x1
    /// <summary>
    /// Read as an amount or a percentage depending on the promotion type; null counts as 0.
    /// </summary>
    public decimal? ValorDescuento { get; set; } // Monto fijo o porcentaje directo
    public bool EsObligatorio { get; set; } = true;
    /// <summary>
    /// Rules sharing a group name are pooled for mix and match.
    /// </summary>
    public string? GrupoCombinacion { get; set; } // Ej: "GrupoA," para Mix & Match
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
}
