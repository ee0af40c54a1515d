using GalneRen.Nucleo.Dominio.Constantes;

namespace GalneRen.Nucleo.Servicios;

/// <summary>Valores fijos del punto de venta.</summary>
public static class ServicioPuntoVenta
{
    /// <summary>Id reservado del artículo común de venta manual.</summary>
    public const string SkuReservado = ProductoConstantes.IdArticuloComun;
}
