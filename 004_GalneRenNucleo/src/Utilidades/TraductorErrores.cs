using System.Net.Sockets;
using System.Reflection;
using System.Text;

namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// Traduce excepciones técnicas de .NET a mensajes amigables
/// para el usuario cajero sin exponer interiores del sistema.
/// </summary>
public static class TraductorErrores
{
    /// <summary>
    /// Obtiene un mensaje amigable basado en el tipo de excepción.
    /// Categoriza errores comunes de conexión, base de datos y archivos.
    /// </summary>
    /// <param name="ex">Excepción a traducir. Si es null, retorna mensaje genérico.</param>
    /// <param name="contexto">Contexto opcional donde ocurrió el error (antepuesto al mensaje de fallback).</param>
    /// <returns>Mensaje amigable en idioma español mexicano.</returns>
    public static string TraducirMensajeAmigable(Exception? ex, string? contexto = null)
    {
        if (ex is null)
        {
            return Constantes.TraductorErroresConstantes.AlertaOperacionFallidaGen;
        }

        // Matching is done on the lowercased message text, so the order of the checks decides
        // which category wins.
        var message = ex.Message?.ToLowerInvariant() ?? string.Empty;

        // A message containing "sql" lands here unless it also names a lock or a constraint,
        // which the later categories handle.
        if (ex is SocketException or TimeoutException
            || message.Contains("connection")
            || message.Contains("conexi")
            || message.Contains("timeout")
            || message.Contains("expired")
            || (message.Contains("sql")
                && !message.Contains("locked")
                && !message.Contains("busy")
                && !message.Contains("unique")
                && !message.Contains("duplicate")
                && !message.Contains("constraint"))
            || message.Contains("npgsql"))
        {
            return Constantes.TraductorErroresConstantes.AlertaSinConexionLocal;
        }

        // The plain "locked" and "busy" checks already cover their longer forms; any message with
        // these words is reported as a lock.
        if (message.Contains("database is locked")
            || message.Contains("locked")
            || message.Contains("busy")
            || message.Contains("database is busy"))
        {
            return Constantes.TraductorErroresConstantes.AlertaArchivoOcupadoBloqueado;
        }

        // The bare "constraint" check sends every constraint violation, not only uniqueness, to
        // the duplicate message.
        if (message.Contains("unique constraint failed")
            || message.Contains("unique")
            || message.Contains("duplicate")
            || message.Contains("constraint"))
        {
            return Constantes.TraductorErroresConstantes.AlertaRegistroDuplicadoIntento;
        }

        if (ex is IOException)
        {
            // An IOException without these words falls through to the generic fallback.
            if (message.Contains("disk") || message.Contains("full") || message.Contains("space"))
            {
                return Constantes.TraductorErroresConstantes.AlertaDiscoLleno;
            }
        }

        if (ex is UnauthorizedAccessException)
        {
            if (message.Contains("disk") || message.Contains("space"))
            {
                return Constantes.TraductorErroresConstantes.AlertaSinPermisosUsuario;
            }
        }

        if (ex is FileNotFoundException)
        {
            return Constantes.TraductorErroresConstantes.AlertaArchivoDatosNoEncontrado;
        }

        if (ex is DirectoryNotFoundException)
        {
            return Constantes.TraductorErroresConstantes.AlertaCarpetaDatosNoExiste;
        }

        // Reached only when the message lacked "disk" and "space" in the earlier
        // UnauthorizedAccessException check.
        if (ex is UnauthorizedAccessException)
        {
            return Constantes.TraductorErroresConstantes.AlertaSinPermisosArchivoMutable;
        }

        // The context is joined directly to the template with no separator, so the template must
        // supply its own spacing.
        if (!string.IsNullOrWhiteSpace(contexto))
        {
            return contexto + Constantes.TraductorErroresConstantes.AlertaOperacionFallidaAmigablePlantilla;
        }

        return Constantes.TraductorErroresConstantes.AlertaFalloProcesamiento;
    }

    /// <summary>
    /// Captura información técnica detallada de la excepción para logs locales.
    /// </summary>
    /// <param name="ex">Excepción de la cual extraer detalles técnicos.</param>
    /// <returns>Texto con tipo de excepción, mensaje técnico, StackTrace e información de inner exception.</returns>
    public static string ObtenerDetalleTecnico(Exception? ex)
    {
        if (ex is null)
        {
            return Constantes.TraductorErroresConstantes.DetalleTecnicoVacioPlantilla;
        }

        var builder = new StringBuilder();
        builder.AppendLine($"Tipo: {ex.GetType().FullName}");
        builder.AppendLine($"Mensaje: {ex.Message}");
        builder.AppendLine($"Origen: {ex.Source}");
        // TargetSite can be null, for example when the exception was never thrown. The line is
        // then omitted.
        if (ex.TargetSite is MethodBase targetSite)
        {
            builder.AppendLine($"Sitio: {targetSite.DeclaringType?.FullName}.{targetSite.Name}");
        }

        // Only the first level of inner exception is recorded; deeper ones and the inner stack
        // trace are left out.
        if (ex.InnerException is not null)
        {
            builder.AppendLine();
            builder.AppendLine(Constantes.TraductorErroresConstantes.EncabezadoExcepcionInterna);
            builder.AppendLine($"Tipo: {ex.InnerException.GetType().FullName}");
            builder.AppendLine($"Mensaje: {ex.InnerException.Message}");
        }

        builder.AppendLine();
        builder.AppendLine(Constantes.TraductorErroresConstantes.EncabezadoStackTrace);
        builder.AppendLine(ex.StackTrace ?? Constantes.TraductorErroresConstantes.StackTraceNoDisponiblePlantilla);

        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Genera código único de referencia para ligar errores amigables con logs técnicos.
    /// Formato: prefijo seguido de 6 caracteres de un GUID en mayúsculas.
    /// </summary>
    /// <returns>Código de referencia.</returns>
    public static string GenerarCodigoReferencia()
    {
        // Six hexadecimal characters give about 16.7 million values, enough to correlate log
        // entries but not guaranteed unique.
        return Constantes.TraductorErroresConstantes.PrefijoCodigoErrorReferencia
               + Guid.NewGuid().ToString(Constantes.TraductorErroresConstantes.FormatoGuidCompletoSinGuiones)[..6].ToUpperInvariant();
    }
}
