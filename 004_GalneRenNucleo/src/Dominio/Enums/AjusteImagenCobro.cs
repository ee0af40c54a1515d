/*
 * Two image fitting options, numbered 0 and 1 by declaration order.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum AjusteImagenCobro
    {
        ContenerCompleta,
        LlenarRecuadro
    }
}
