namespace GalneRen.Nucleo.Resultados;

/// <summary>Códigos de error del módulo de Control de Asistencia.</summary>
public static class ErroresAsistenciaGalneRen
{
    public const string ERROR_INTERNO = CodigosError.ErrorInterno;
    public const string ERROR_BASE_DATOS = "ERROR_BASE_DATOS";
    public const string ERROR_CONFIGURACION = "ERROR_CONFIGURACION";
}
