namespace GalneRen.Nucleo.Dominio.Enumeraciones;

/// <summary>
/// Modalidad de datos solicitada para el envío de recargas en planes duales.
/// </summary>
public enum ModalidadRecargaMovil
{
    /// <summary>
    /// Plan normal de minutos y SMS únicamente, sin paquetes de datos.
    /// </summary>
    [System.ComponentModel.Description("saldo_regular")]
    SaldoRegular = 1,

    /// <summary>
    /// Paquete exclusivo de datos móviles, Apps o WhatsApp.
    /// </summary>
    [System.ComponentModel.Description("paquete_datos")]
    PaqueteDatos = 2,

    /// <summary>
    /// Internet hogar o banda ancha fija residencial.
    /// </summary>
    [System.ComponentModel.Description("internet")]
    Internet = 3
}
