/*
 * Three ticket density levels, numbered 0 to 2 by declaration order.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum DensidadTicketCobro
    {
        Compacto,
        Normal,
        Comodo
    }
}
