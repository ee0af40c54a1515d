/*
 * Three card styles numbered 0 to 2; TextoCompacto is the default value.
 */
namespace GalneRen.Nucleo.Dominio.Enums
{
    public enum EstiloTarjeta
    {
        TextoCompacto,
        VisualImagen,
        MenuGrande
    }
}
