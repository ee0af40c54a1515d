namespace GalneRen.Nucleo.Textos;

/// <summary>
/// Códigos de error con los que ServicioCompras responde al cancelar una orden. Usan los mismos valores que
/// <see cref="GalneRen.Nucleo.Resultados.CodigosError"/> cuando allí existe el código.
/// </summary>
public static class CodigosError
{
    public const string Validacion = GalneRen.Nucleo.Resultados.CodigosError.DatosInvalidos;
    public const string NoEncontrado = GalneRen.Nucleo.Resultados.CodigosError.RegistroNoEncontrado;
    public const string ReglaNegocio = GalneRen.Nucleo.Resultados.CodigosError.OperacionNoPermitida;
    public const string ErrorActualizacion = "ERROR_ACTUALIZACION";
}
