/*
 * Mutable summary of what still references a price list before deletion: counts of assigned
 * branches and clients, products with a rate, and the branch names.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public class DtoImpactoEliminacionListaPrecio
{
    public string ListaId { get; set; } = string.Empty;
    public string ListaNombre { get; set; } = string.Empty;
    public int CantidadSucursalesAsignadas { get; set; }
    public List<string> NombresSucursales { get; set; } = [];
    public int CantidadClientesAsignados { get; set; }
    public int CantidadProductosConTarifa { get; set; }
    /// <summary>
    /// The three Tiene flags are recomputed from their counts on each read, so they track later
    /// count changes; a count of zero or below yields false.
    /// </summary>
    public bool TieneSucursalesAsignadas => CantidadSucursalesAsignadas > 0;
    public bool TieneClientesAsignados => CantidadClientesAsignados > 0;
    public bool TieneProductosConTarifa => CantidadProductosConTarifa > 0;
}
