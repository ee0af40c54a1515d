namespace GalneRen.Nucleo.Dominio.Seguridad;

/// <summary>
/// Codifica la situación del período de prueba, incluida la manipulación detectada.
/// </summary>
public enum EstadoPeriodoPrueba
{
    /// <summary>
    /// NoIniciado is 0, so an uninitialized value reads as a trial that was never started.
    /// </summary>
    NoIniciado = 0,
    Activo = 1,
    Expirado = 2,
    ManipulacionDetectada = 3
}
