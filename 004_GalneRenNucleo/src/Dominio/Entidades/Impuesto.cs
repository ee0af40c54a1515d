namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Tasa de impuesto del catálogo (Supabase pos_impuestos): IVA 16%, IVA 8%, NORMAL 0/Exento, etc.
/// Un impuesto por producto (campo impuesto_id en pos_productos).
/// </summary>
public class Impuesto
{
    /// <summary>
    /// A new hex id is generated on construction.
    /// </summary>
    public string ImpuestoId { get; set; } = Guid.NewGuid().ToString("N");
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string Codigo { get; set; } = "IVA";
    /// <summary>
    /// Percent value, e.g. 16 means 16%, not 0.16.
    /// </summary>
    public decimal Porcentaje { get; set; } = 0.00m;
    public bool Activo { get; set; } = true;
    public bool EsPredeterminado { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
    /// <summary>
    /// Count loaded for display; it is not kept in sync by this class.
    /// </summary>
    public int CantidadProductosAsignados { get; set; }
    public bool TieneProductosAsignados => CantidadProductosAsignados > 0;

    /// <summary>Texto amigable para UI y reportes. Ej: "IVA Exento (0%)", "IVA General (16%)".</summary>
    public string DisplayTexto
    {
        get
        {
            // With no name, only the percentage is shown, e.g. "16%".
            if (string.IsNullOrWhiteSpace(Nombre)) return $"{Porcentaje:G29}%";
            // Both the G29 and 0.## formats are checked, so a name that already contains "16%" is
            // not given a second percentage.
            return Nombre.Contains($"{Porcentaje:G29}%") || Nombre.Contains($"{Porcentaje:0.##}%")
                ? Nombre 
                : $"{Nombre} ({Porcentaje:G29}%)";
        }
    }
}
