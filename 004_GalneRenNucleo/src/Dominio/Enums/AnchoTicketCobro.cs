/*
 * Three ticket widths, numbered 0 to 2 by declaration order.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum AnchoTicketCobro
    {
        Compacto,
        Normal,
        Amplio
    }
}
