/*
 * Two ticket sides; Derecha is 0 and therefore the default value.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum LadoTicketCobro
    {
        Derecha,
        Izquierda
    }
}
