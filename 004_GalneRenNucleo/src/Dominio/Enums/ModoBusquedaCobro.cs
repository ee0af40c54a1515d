/*
 * Two search modes; Independiente is 0, the default when unset.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum ModoBusquedaCobro
    {
        Independiente,
        FiltrarCatalogo
    }
}
