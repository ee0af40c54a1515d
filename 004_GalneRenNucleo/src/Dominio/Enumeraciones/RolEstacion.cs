namespace GalneRen.Nucleo.Dominio.Enumeraciones;

/// <summary>
/// Rol de la estación dentro de la red LAN del negocio.
/// Completamente independiente de la licencia — puede cambiarse sin restricción.
/// 🔒 NUNCA cambiar el valor numérico una vez en producción.
/// </summary>
public enum RolEstacion
{
    /// <summary>
    /// Server roles are 0 and 2 and client roles are 1 and 3, so checks must name members, not
    /// compare ranges.
    /// </summary>
    [System.ComponentModel.Description("servidor")]
    Servidor = 0,

    [System.ComponentModel.Description("cliente")]
    Cliente = 1,

    /// <summary>Servidor solo para configuración administrativa (conjuntos inventario/configuración/usuarios).</summary>
    [System.ComponentModel.Description("servidor_administrativo")]
    ServidorAdministrativo = 2,

    /// <summary>Cliente administrativo remoto por PIN.</summary>
    [System.ComponentModel.Description("cliente_administrativo")]
    ClienteAdministrativo = 3
}
