using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Perifericos.Biometria;

/// <summary>
/// Fábrica que selecciona automáticamente el lector físico de Windows o el simulador virtual
/// según la configuración del entorno (ej: simulador activo para VM/CI) o falla de hardware.
/// </summary>
public static class FabricaLectorHuella
{
    /// <summary>
    /// Instancia el lector de huella apropiado. Utiliza el simulador si las variables de entorno 
    /// de pruebas están activas o si falla la conexión física con el SDK nativo de DigitalPersona.
    /// </summary>
    public static ILectorHuellaDigital CrearLector(IServiceProvider sp)
    {
        // Si estamos en modo de pruebas automatizadas o VM explícita, usamos el simulador
        var modoSimulador = Environment.GetEnvironmentVariable("GALNEREN_BIOMETRIA_SIMULADOR");
        // Only the value "1" (surrounding spaces ignored) forces the simulator; any other value or
        // an unset variable tries the physical reader.
        if (string.Equals(modoSimulador?.Trim(), "1", StringComparison.OrdinalIgnoreCase))
        {
            return sp.GetRequiredService<AdaptadorLectorHuellaSimulador>();
        }

        try
        {
            // Only exceptions thrown while resolving the registered adapter (its logger included)
            // trigger the fallback; failures after it is returned are not caught here.
            var lectorFisico = sp.GetRequiredService<AdaptadorDigitalPersonaUareU>();
            
            // Intentamos construir el físico y dejamos que el SDK verifique su presencia.
            return lectorFisico;
        }
        catch (Exception ex)
        {
            // GetService may return null, so the warning is skipped when no logger is registered.
            var logger = sp.GetService<ILogger<AdaptadorLectorHuellaSimulador>>();
            logger?.LogWarning(ex, "Falla al inicializar adaptador DigitalPersona. Activando fallback a simulador.");
            return sp.GetRequiredService<AdaptadorLectorHuellaSimulador>();
        }
    }
}
