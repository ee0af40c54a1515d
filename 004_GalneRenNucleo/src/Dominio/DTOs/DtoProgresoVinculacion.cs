namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Representa un dato estructurado que expone el progreso técnico del proceso
/// de resincronización o provisión inicial de clave de la terminal satélite.
/// </summary>
public sealed class DtoProgresoVinculacion
{
    /// <summary>
    /// Porcentaje completado del asistente de instalación (de 0 a 100).
    /// </summary>
    public int Porcentaje { get; set; }

    /// <summary>
    /// Nombre descriptivo del paso técnico en ejecución asíncrona (ej. Conectando, Autenticando).
    /// </summary>
    public string Paso { get; set; } = string.Empty;

    /// <summary>
    /// Descripción o mensaje de diagnóstico técnico detallado del paso actual.
    /// </summary>
    public string Detalle { get; set; } = string.Empty;

    /// <summary>
    /// Constructor sin parámetros para serialización e inyecciones.
    /// </summary>
    public DtoProgresoVinculacion()
    {
    }

    /// <summary>
    /// Constructor primario inicializado para notificaciones de curso.
    /// </summary>
    public DtoProgresoVinculacion(int porcentaje, string paso, string detalle = "")
    {
        // Values are stored as given: nothing here clamps the percentage to 0..100 or rejects a
        // null step name, so callers keep those ranges themselves.
        Porcentaje = porcentaje;
        Paso = paso;
        Detalle = detalle;
    }
}
