namespace GalneRen.Nucleo.Dominio.Enumeraciones;

/// <summary>
/// Estado del ciclo de vida de una licencia local.
/// 🔒 NUNCA cambiar el valor numérico una vez en producción.
/// </summary>
public enum EstadoLicencia
{
    /// <summary>
    /// Pendiente is zero, so a license with no state set reads as pending rather than Prueba or
    /// Activa.
    /// </summary>
    [System.ComponentModel.Description("pendiente")]
    Pendiente = 0,
    [System.ComponentModel.Description("prueba")]
    Prueba = 1,
    [System.ComponentModel.Description("activa")]
    Activa = 2,
    [System.ComponentModel.Description("suspendida")]
    Suspendida = 3,
    [System.ComponentModel.Description("vencida")]
    Vencida = 4,
    [System.ComponentModel.Description("manipulada")]
    Manipulada = 5,
    [System.ComponentModel.Description("revocada")]
    Revocada = 6
}
