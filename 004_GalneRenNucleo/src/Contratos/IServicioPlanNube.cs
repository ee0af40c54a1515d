using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para la evaluación del plan local activo de sincronización en la nube.
/// </summary>
public interface IServicioPlanNube
{
    /// <summary>Obtiene las determinaciones comerciales del plan local seleccionado.</summary>
    PlanNubeConfiguracionDto ObtenerPlanActivo();

    /// <summary>True si el plan activo habilita el motor de sincronización a la Nube.</summary>
    bool EstaSincronizacionNubeHabilitada { get; }

    /// <summary>Valida si un módulo está incluido en el plan actual.</summary>
    bool EsModuloPermitido(string modulo);

    /// <summary>Retorna el límite de registros numéricos determinado por el plan para el módulo indicado.</summary>
    int ObtenerLimiteRegistros(string modulo);

    /// <summary>Obtiene la fecha UTC de corte global (historial) o null si es full.</summary>
    DateTime? ObtenerFechaCorteHistorialUtc();

    /// <summary>Obtiene la fecha UTC de corte de un módulo específico.</summary>
    DateTime? ObtenerFechaCorteModuloUtc(string modulo);

    /// <summary>Configura localmente la preferencia de un usuario para deshabilitar un módulo en su cuenta individual.</summary>
    ResultadoOperacion<bool> ConfigurarPreferenciaModuloUsuario(string modulo, bool habilitado);

    /// <summary>Obtiene un diccionario con las preferencias de módulos individuales del usuario logueado.</summary>
    IReadOnlyDictionary<string, bool> ObtenerPreferenciasModulosUsuario();

    /// <summary>Registra o actualiza un plan de nube en la base de datos de configuración local.</summary>
    ResultadoOperacion<bool> RegistrarOActualizarPlan(PlanNubeConfiguracionDto plan);

    /// <summary>Activa el plan indicado para determinar las políticas globales de la sesión activa.</summary>
    ResultadoOperacion<bool> SeleccionarPlanActivo(string idPlan);

    /// <summary>Obtiene la lista de todos los planes comerciales disponibles para renderizar.</summary>
    IReadOnlyList<PlanNubeConfiguracionDto> ObtenerCatalogoPlanes();
}
