/*
 * A brand record owned by a business, with a name, an optional description, an active flag, and
 * creation, modification and deletion timestamps. New instances start active.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class Marca
{
    public string MarcaId { get; set; } = string.Empty;
    public string NegocioId { get; set; } = string.Empty;
    public string Nombre { get; set; } = string.Empty;
    public string? Descripcion { get; set; }
    public bool Activo { get; set; } = true;
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
    public DateTime? EliminadoEn { get; set; }
}
