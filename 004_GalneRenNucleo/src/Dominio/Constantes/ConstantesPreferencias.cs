namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// Claves de preferencia del vínculo equipo–caja; las mismas que escriben y leen
/// ModeloVistaOrganizacion y MonitorConectividadServidor.
/// </summary>
public static class ConstantesPreferencias
{
    /// <summary>terminal_hwid_{hardwareId} → caja vinculada al equipo.</summary>
    public const string HardwareTerminalPrefix = "terminal_hwid_";
    /// <summary>terminal_sucursal_hwid_{hardwareId} → sucursal de esa caja.</summary>
    public const string HardwareTerminalSucursalPrefix = "terminal_sucursal_hwid_";
    /// <summary>Caja del servidor principal (clave completa).</summary>
    public const string HardwareTerminalPrincipalPrefix = "terminal_caja_id";
    /// <summary>Sucursal del servidor principal (clave completa).</summary>
    public const string HardwareTerminalPrincipalSucursalPrefix = "terminal_sucursal_id";
    /// <summary>terminal_caja_{cajaId}_hwid → equipo vinculado a la caja.</summary>
    public const string LocalCajaIdPrefix = "terminal_caja_";
    public const string LocalCajaIdSuffix = "_hwid";
    /// <summary>terminal_info_caja_{cajaId} → ficha de hardware del equipo vinculado.</summary>
    public const string LocalOverridePrefix = "terminal_info_caja_";
}
