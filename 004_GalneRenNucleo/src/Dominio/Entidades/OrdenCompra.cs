/*
 * Header of a purchase order: business, branch, supplier and user ids, folio, purchase date, total
 * in integer cents, a text state and notes.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class OrdenCompra
{
    public string OrdenId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string SucursalId { get; set; } = string.Empty;
    public string ProveedorId { get; set; } = string.Empty;
    public string UsuarioId { get; set; } = string.Empty;
    public string? Folio { get; set; } = string.Empty;
    public DateTime FechaCompra { get; set; } = DateTime.UtcNow;
    public int TotalCentavos { get; set; }
    /// <summary>
    /// Estado is text, defaulting to the description of EstadoOrdenCompra.Completada, so a new
    /// order starts as completed.
    /// </summary>
    public string Estado { get; set; } = EstadoOrdenCompra.Completada.ObtenerDescripcion();
    public string? Notas { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }

    /// <summary>
    /// Divides the cents by 100, so 1234 reads as 12.34.
    /// </summary>
    public decimal TotalDecimal => TotalCentavos / 100m;
}
