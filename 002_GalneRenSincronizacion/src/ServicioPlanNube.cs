using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Sincronizacion;

/// <summary>
/// Implementación del servicio de planes de nube.
/// Determina qué módulos están permitidos y aplica los límites de cada plan.
/// </summary>
public class ServicioPlanNube : IServicioPlanNube
{
    /// <summary>
    /// Optional: when no license service is injected, cloud sync counts as enabled and the plan
    /// comes only from the locally selected id.
    /// </summary>
    private readonly IServicioLicencia? _servicioLicencia;
    private readonly IServicioEstadoConexion? _servicioEstadoConexion;
    private readonly ILogger<ServicioPlanNube> _logger;
    /// <summary>
    /// Plans and preferences are keyed case-insensitively, so "Pyme" and "pyme" refer to the same
    /// entry and a later registration replaces an earlier one.
    /// </summary>
    private readonly Dictionary<string, PlanNubeConfiguracionDto> _planesRegistrados = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _preferenciasModulos = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used only when the license names no registered plan; a license plan that resolves always
    /// wins over this selection.
    /// </summary>
    private string _idPlanActivo = ConstantesSync.PlanStarter;
    /// <summary>
    /// Guards both dictionaries and the active id; every read and write of them happens under this
    /// lock.
    /// </summary>
    private readonly object _bloqueo = new();

    public ServicioPlanNube(
        ILogger<ServicioPlanNube> logger,
        IServicioLicencia? servicioLicencia = null,
        IServicioEstadoConexion? servicioEstadoConexion = null)
    {
        _logger = logger;
        _servicioLicencia = servicioLicencia;
        _servicioEstadoConexion = servicioEstadoConexion;

        InicializarPlanesPreset();
    }

    // Inicializa los planes predefinidos del sistema
    private void InicializarPlanesPreset()
    {
        // Locked although this runs in the constructor, keeping every access to the dictionaries
        // under one discipline.
        lock (_bloqueo)
        {
            var starter = PlanNubeConfiguracionDto.CrearPresetStarter();
            var pyme = PlanNubeConfiguracionDto.CrearPresetPyme();
            var enterprise = PlanNubeConfiguracionDto.CrearPresetEnterprise();
            var ilimitado = PlanNubeConfiguracionDto.CrearPresetIlimitado();

            // Registration is keyed by each preset's own IdPlan, so two presets that share an id
            // would leave only the later one.
            _planesRegistrados[starter.IdPlan] = starter;
            _planesRegistrados[pyme.IdPlan] = pyme;
            _planesRegistrados[enterprise.IdPlan] = enterprise;
            _planesRegistrados[ilimitado.IdPlan] = ilimitado;
        }
    }

    /// <summary>
    /// El módulo Sync Nube depende del add-on comercial Sinc.
    /// Las licencias en modo prueba también lo habilitan.
    /// En cliente LAN siempre queda deshabilitado.
    /// </summary>
    public bool EstaSincronizacionNubeHabilitada
    {
        get
        {
            // A LAN client is checked first, so it stays disabled even with the add-on or a trial
            // license.
            if (_servicioEstadoConexion?.EsClienteLan == true)
                return false;

            // Without a license service nothing can deny the feature, so it defaults to enabled.
            if (_servicioLicencia == null)
                return true;

            return _servicioLicencia.TieneAddon(ConstantesSync.AddonSinc)
                || _servicioLicencia.TieneAddon(ConstantesSync.AddonSincNube)
                || _servicioLicencia.EsModoPrueba;
        }
    }

    /// <summary>
    /// Obtiene el plan actual configurado
    /// </summary>
    public PlanNubeConfiguracionDto ObtenerPlanActivo()
    {
        lock (_bloqueo)
        {
            // The licensed plan overrides any plan chosen through SeleccionarPlanActivo; a blank
            // or unregistered plan name falls back to that selection.
            if (_servicioLicencia?.LicenciaActiva is { } licencia)
            {
                var planLicencia = licencia.Plan;
                if (!string.IsNullOrWhiteSpace(planLicencia) &&
                    _planesRegistrados.TryGetValue(planLicencia, out var planDesdeLicencia))
                {
                    return planDesdeLicencia;
                }
            }

            // If the selected id is somehow missing, a fresh Starter preset is returned rather
            // than null, so callers always get a plan.
            return _planesRegistrados.TryGetValue(_idPlanActivo, out var plan)
                ? plan
                : PlanNubeConfiguracionDto.CrearPresetStarter();
        }
    }

    /// <summary>
    /// Verifica si un módulo está permitido según el plan actual
    /// </summary>
    public bool EsModuloPermitido(string modulo)
    {
        // Checks run cheapest-first: feature switch, input, plan, then user preference. A user
        // preference can only narrow what the plan allows, never widen it.
        if (!EstaSincronizacionNubeHabilitada)
            return false;

        if (string.IsNullOrWhiteSpace(modulo))
            return false;

        var planActivo = ObtenerPlanActivo();

        if (!planActivo.EsModuloPermitido(modulo))
            return false;

        lock (_bloqueo)
        {
            // A missing preference means allowed; only an explicit false blocks the module. The
            // key is trimmed and lower-cased to match how preferences are stored.
            if (_preferenciasModulos.TryGetValue(modulo.Trim().ToLowerInvariant(), out var habilitado) && !habilitado)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Obtiene el límite de registros para un módulo según el plan
    /// </summary>
    public int ObtenerLimiteRegistros(string modulo)
    {
        var planActivo = ObtenerPlanActivo();
        return planActivo.ObtenerLimiteRegistros(modulo);
    }

    /// <summary>
    /// Calcula la fecha de corte para historial completo
    /// </summary>
    public DateTime? ObtenerFechaCorteHistorialUtc()
    {
        var planActivo = ObtenerPlanActivo();
        return planActivo.CalcularFechaCorteHistorialUtc(null);
    }

    /// <summary>
    /// Calcula la fecha de corte para un módulo específico
    /// </summary>
    public DateTime? ObtenerFechaCorteModuloUtc(string modulo)
    {
        var planActivo = ObtenerPlanActivo();
        // A null module becomes an empty string and, like any unknown module, falls to the default
        // arm and gets the sales history cut-off.
        var moduloNormalizado = modulo?.Trim().ToLowerInvariant() ?? string.Empty;

        // Each module family maps to its own plan window: sales use the history window, cash
        // movements the cash-cut window, and purchase receipts the purchases window.
        return moduloNormalizado switch
        {
            ConstantesSync.ModuloVentasCabecera or ConstantesSync.ModuloVentasDetalle
                => planActivo.CalcularFechaCorteHistorialUtc(null),
            ConstantesSync.ModuloCajasMovimiento or ConstantesSync.ModuloCajasMovimientoDetalle
                => planActivo.CalcularFechaCorteCortesUtc(null),
            ConstantesSync.ModuloComprasRecepcion
                => planActivo.CalcularFechaCorteComprasUtc(null),
            _ => planActivo.CalcularFechaCorteHistorialUtc(null)
        };
    }

    /// <summary>
    /// Configura una preferencia de visibilidad para un módulo.
    /// Este estado vive en el servicio de planes y no debe mezclarse con permisos RBAC.
    /// </summary>
    public ResultadoOperacion<bool> ConfigurarPreferenciaModuloUsuario(string modulo, bool habilitado)
    {
        if (string.IsNullOrWhiteSpace(modulo))
        {
            return ResultadoOperacion<bool>.Falla(
                ConstantesSync.MensajeModuloInvalido,
                ConstantesSync.CodigoModuloInvalido);
        }

        var moduloNormalizado = modulo.Trim().ToLowerInvariant();
        var planActivo = ObtenerPlanActivo();
        // Only enabling is checked against the plan. Disabling is always accepted, even for a
        // module the plan does not include.
        if (habilitado && !planActivo.EsModuloPermitido(moduloNormalizado))
        {
            return ResultadoOperacion<bool>.Falla(
                $"No se puede habilitar el módulo {modulo} porque no está incluido en el plan {planActivo.Nombre}. Solo se permite deshabilitar módulos que el plan no autoriza.",
                ConstantesSync.CodigoModuloNoHabilitado);
        }

        lock (_bloqueo)
        {
            // Stored under the normalised name, the same form EsModuloPermitido looks up.
            _preferenciasModulos[moduloNormalizado] = habilitado;
            _logger.LogInformation("Preferencia de módulo configurada: {Modulo}={Habilitado}", moduloNormalizado, habilitado);
        }

        return ResultadoOperacion<bool>.Exito(true, $"Módulo {modulo} {(habilitado ? "habilitado" : "deshabilitado")} para uso.");
    }

    /// <summary>
    /// Obtiene todas las preferencias de módulos configuradas por el usuario
    /// </summary>
    public IReadOnlyDictionary<string, bool> ObtenerPreferenciasModulosUsuario()
    {
        lock (_bloqueo)
        {
            // Returns a copy so callers cannot modify the shared dictionary or iterate it while
            // another thread writes.
            return new Dictionary<string, bool>(_preferenciasModulos, StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// Registra un plan personalizado (puede ser usado por el administrador)
    /// </summary>
    public ResultadoOperacion<bool> RegistrarOActualizarPlan(PlanNubeConfiguracionDto plan)
    {
        if (plan == null || string.IsNullOrWhiteSpace(plan.IdPlan))
        {
            return ResultadoOperacion<bool>.Falla(
                ConstantesSync.MensajePlanInvalido,
                ConstantesSync.CodigoPlanInvalido);
        }

        lock (_bloqueo)
        {
            // The same IdPlan overwrites an existing entry, including the built-in presets. A
            // registered plan whose id matches the license's plan takes effect right away through
            // ObtenerPlanActivo.
            _planesRegistrados[plan.IdPlan] = plan;
            _logger.LogInformation(
                "Plan registrado/actualizado: {IdPlan} - {Nombre} (Historial: {DiasHistorial} días, Productos: {MaxProductos})",
                plan.IdPlan, plan.Nombre, plan.DiasHistorialVentas, plan.MaxProductosCatalogo);
        }

        return ResultadoOperacion<bool>.Exito(
            true,
            $"Plan {plan.Nombre} registrado exitosamente.");
    }

    /// <summary>
    /// Selecciona un plan como activo
    /// </summary>
    public ResultadoOperacion<bool> SeleccionarPlanActivo(string idPlan)
    {
        if (string.IsNullOrWhiteSpace(idPlan))
        {
            return ResultadoOperacion<bool>.Falla(
                ConstantesSync.MensajePlanInvalido,
                ConstantesSync.CodigoPlanInvalido);
        }

        lock (_bloqueo)
        {
            // Only registered plans can be selected, so _idPlanActivo always names an existing
            // entry unless that entry is later replaced.
            if (!_planesRegistrados.ContainsKey(idPlan))
            {
                return ResultadoOperacion<bool>.Falla(
                    $"Plan {idPlan} no existe.",
                    ConstantesSync.CodigoPlanNoEncontrado);
            }

            _idPlanActivo = idPlan;
            _logger.LogInformation("Plan activo cambiado a: {IdPlan}", idPlan);
        }

        return ResultadoOperacion<bool>.Exito(true, $"Plan '{idPlan}' seleccionado como activo.");
    }

    /// <summary>
    /// Obtiene la lista de planes disponibles
    /// </summary>
    public IReadOnlyList<PlanNubeConfiguracionDto> ObtenerCatalogoPlanes()
    {
        lock (_bloqueo)
        {
            // Returns a snapshot list, so later registrations do not show up in a list already
            // handed out.
            return _planesRegistrados.Values.ToList();
        }
    }
}
