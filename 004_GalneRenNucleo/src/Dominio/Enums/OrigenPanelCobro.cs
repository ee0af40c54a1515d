/*
 * Two panel sources; AccesosRapidos is 0, the default value.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum OrigenPanelCobro
    {
        AccesosRapidos,
        CatalogoCompleto
    }
}
