/*
 * Describes one selectable checkout layout template: its display text, icon, sort position and
 * default flag, plus the full set of layout preference values that choosing it applies.
 */
namespace GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;

public class DefinicionPlantillaDisenoCobro
{
    public string Clave { get; set; } = string.Empty;
    public string NombreVisible { get; set; } = string.Empty;
    public string DescripcionCorta { get; set; } = string.Empty;
    public string Icono { get; set; } = "Apps24";
    public int Orden { get; set; }
    public bool EsPredeterminada { get; set; }
    public DtoPreferenciaDisenoCobro Valores { get; set; } = new();
}
