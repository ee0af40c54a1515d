/*
 * Links a product to a price list with a sale price in integer cents. PrecioVentaDecimal divides
 * by 100, so 1550 reads as 15.50.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class ListaPrecioDetalle
{
    public string DetalleId { get; set; } = string.Empty;
    public string ListaId { get; set; } = string.Empty;
    public string ProductoId { get; set; } = string.Empty;
    public int PrecioVenta { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }

    public decimal PrecioVentaDecimal => PrecioVenta / 100m;
}
