namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// Tipo de precio aplicable al calcular el precio efectivo de una venta.
/// </summary>
public enum OrigenPrecedenciaPrecio
{
    /// <summary>
    /// There are no explicit values, so Lista is 0 and the default source. Reordering changes the
    /// meaning of any stored number.
    /// </summary>
    Lista,
    Oferta,
    Mayoreo,

    /// <summary>
    /// La venta se ligó a una lista de precios (Precio 1/2/3 o una lista personalizada).
    /// </summary>
    ListaAsignada
}
