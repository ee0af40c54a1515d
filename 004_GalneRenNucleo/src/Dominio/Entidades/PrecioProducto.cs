using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Price of one product at one branch, kept in whole cents; the decimal views divide by 100, so
/// 4900 reads as 49.00.
/// </summary>
public class PrecioProducto
{
    public string PrecioId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty;
    public string SucursalId { get; set; } = string.Empty; // Vital: El precio varía por sede
    
    // Precios redondeados en Centavos
    public int PrecioVenta { get; set; } // Ej. 4900 ($49.00)
    public int? PrecioMayoreo { get; set; } // Mayoreo (Opcional o Nulable)
    public int MinimoMayoreo { get; set; } // Ej. 12 piezas para disparar el PrecioMayoreo por defecto
    
    // OFERTAS EXCLUSIVAS POR SUCURSAL
    public int? PrecioOferta { get; set; } // Precio Rebajado en Centavos (Ej. 4500 ($45.00))
    public DateTime? OfertaDesde { get; set; } // Fecha/Hora UTC de inicio
    public DateTime? OfertaHasta { get; set; } // Fecha/Hora UTC de fin
    
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }

    // --- PROPIEDADES ENRUTADAS ---
    public decimal PrecioVentaDecimal => PrecioVenta / 100m;
    /// <summary>
    /// Null stays null rather than becoming 0, so "no wholesale price" and "wholesale price of
    /// zero" remain distinct.
    /// </summary>
    public decimal? PrecioMayoreoDecimal => PrecioMayoreo.HasValue ? PrecioMayoreo.Value / 100m : null;
    public decimal? PrecioOfertaDecimal => PrecioOferta.HasValue ? PrecioOferta.Value / 100m : null;

    public bool TieneOfertaVigente
    {
        get
        {
            // A missing, zero or negative offer price never counts as live, whatever the date
            // window says.
            if (!PrecioOferta.HasValue || PrecioOferta.Value <= 0) return false;
            // The date window check is delegated, so both bounds may be null; this property only
            // adds the price guard.
            return ManejadorFechasGalneRen.EstaOfertaVigente(OfertaDesde, OfertaHasta);
        }
    }
}
