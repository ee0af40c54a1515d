/*
 * Two side content modes; CatalogoProductos is 0, the default value.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum ModoContenidoLateral
    {
        CatalogoProductos,
        PublicidadPromociones
    }
}
