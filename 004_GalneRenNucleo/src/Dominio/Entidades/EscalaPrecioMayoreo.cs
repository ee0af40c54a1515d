/*
 * A wholesale price tier for one product at one branch, pairing a minimum quantity with a unit
 * price. Its id defaults to a new GUID in 32-digit "N" form.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class EscalaPrecioMayoreo
{
    public string EscalaId { get; set; } = Guid.NewGuid().ToString("N");
    public string ProductoId { get; set; } = string.Empty;
    public string SucursalId { get; set; } = string.Empty;
    public int CantidadMinima { get; set; }
    public int PrecioUnitario { get; set; }
    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    public DateTime? ModificadoEn { get; set; }
}
