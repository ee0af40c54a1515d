namespace GalneRen.Nucleo.Resultados;

/// <summary>Códigos de resultado del catálogo (ServicioCatalogo.GeneracionYGuardado), con los valores de CodigosError.</summary>
public static class CodigosResultado
{
    public const string DATOS_INVALIDOS = CodigosError.DatosInvalidos;
    public const string DUPLICADO = CodigosError.ConflictoDeRegistro;
    public const string ENTIDAD_NO_ENCONTRADA = CodigosError.RegistroNoEncontrado;
    public const string ERROR_INESPERADO = CodigosError.ErrorInterno;
    public const string OPERACION_NO_PERMITIDA = CodigosError.OperacionNoPermitida;
}
