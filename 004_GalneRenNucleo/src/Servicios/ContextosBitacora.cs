namespace GalneRen.Nucleo.Servicios;

/// <summary>Entidades (módulos) con las que se registran eventos en la bitácora.</summary>
public static class ContextosBitacora
{
    public const string Caja = "cajas";
}
