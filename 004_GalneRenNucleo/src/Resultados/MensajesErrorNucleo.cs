namespace GalneRen.Nucleo.Resultados;

/// <summary>
/// Códigos de error del núcleo usados por ServicioActualizacion. Donde CodigosError ya tiene el
/// mismo código se usa su valor.
/// </summary>
public static class MensajesErrorNucleo
{
    public const string ParametrosInvalidos = CodigosError.DatosInvalidos;
    public const string ErrorInternoOperacion = CodigosError.ErrorInterno;
    public const string ErrorConsultaHistorial = "ERROR_CONSULTA_HISTORIAL";
    public const string SesionNoValida = "SESION_NO_VALIDA";
    public const string RegistroNoEncontrado = CodigosError.RegistroNoEncontrado;
}
