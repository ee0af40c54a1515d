/*
 * Three card sizes numbered 0 to 2; Compacto is the default value.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum TamanoTarjeta
    {
        Compacto,
        Normal,
        Grande
    }
}
