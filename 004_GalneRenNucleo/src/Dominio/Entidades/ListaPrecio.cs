/*
 * A named price list for a business, with display order starting at 1, active, default and system
 * flags, and creation, modification and deletion timestamps.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class ListaPrecio
{
    public string ListaId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public int Orden { get; set; } = 1;
    public bool Activo { get; set; } = true;
    public bool EsPredeterminada { get; set; }
    public bool EsSistema { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
}
