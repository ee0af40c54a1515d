namespace GalneRen.Nucleo.Resultados;

/// <summary>Códigos de error de ServicioDevolucionVenta, tomados de <see cref="CodigosError"/>.</summary>
public static class ErroresGalneRen
{
    public const string OperacionInvalida = CodigosError.OperacionNoPermitida;
    public const string ParametrosInvalidos = CodigosError.DatosInvalidos;
    public const string Autorizacion = CodigosError.PermisoInsuficiente;
    public const string CajaCerrada = CodigosError.CajaNoAbierta;
}
