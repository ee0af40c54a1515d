/*
 * Enums for physical card terminals: which provider a terminal belongs to, the status of a charge
 * sent to it, and the reason for a rejection. Each member carries a lowercase snake_case
 * Description alongside its number, and IServicioTerminalPago reports its provider through its
 * Proveedor property.
 */
namespace GalneRen.Nucleo.Dominio.Enumeraciones;

/// <summary>
/// Proveedor electrónico de terminales PIN de cobro físico.
/// 🔒 NUNCA cambiar el valor numérico una vez en producción.
/// </summary>
public enum ProveedorTerminalPago
{
    /// <summary>
    /// Ninguno is zero, so an unset provider field reads as no provider.
    /// </summary>
    [System.ComponentModel.Description("ninguno")]
    Ninguno = 0,
    [System.ComponentModel.Description("mercado_pago")]
    MercadoPago = 1,
    [System.ComponentModel.Description("clip")]
    Clip = 2,
    [System.ComponentModel.Description("getnet")]
    Getnet = 3
}

/// <summary>
/// Estatus operativo de un cobro enviado a una terminal física PIN.
/// 🔒 NUNCA cambiar el valor numérico una vez en producción.
/// </summary>
public enum EstadoTransaccionTerminal
{
    /// <summary>
    /// The first three members describe a charge not yet resolved; the five from Aprobado on name
    /// how it ended.
    /// </summary>
    [System.ComponentModel.Description("pendiente")]
    Pendiente = 0,
    [System.ComponentModel.Description("en_terminal")]
    EnTerminal = 1,
    [System.ComponentModel.Description("procesando")]
    Procesando = 2,
    [System.ComponentModel.Description("aprobado")]
    Aprobado = 3,
    [System.ComponentModel.Description("rechazado")]
    Rechazado = 4,
    [System.ComponentModel.Description("cancelado")]
    Cancelado = 5,
    [System.ComponentModel.Description("expirado")]
    Expirado = 6,
    [System.ComponentModel.Description("error")]
    Error = 7
}

/// <summary>
/// Ninguno = 0 stands for no rejection and is the default value; the twelve specific reasons run 1
/// to 12.
/// </summary>
public enum MotivoRechazoTerminal
{
    [System.ComponentModel.Description("ninguno")]
    Ninguno = 0,
    [System.ComponentModel.Description("fondos_insuficientes")]
    FondosInsuficientes = 1,
    [System.ComponentModel.Description("codigo_seguridad_invalido")]
    CodigoSeguridadInvalido = 2,
    [System.ComponentModel.Description("tarjeta_vencida")]
    TarjetaVencida = 3,
    [System.ComponentModel.Description("tarjeta_bloqueada_o_inactiva")]
    TarjetaBloqueadaOInactiva = 4,
    [System.ComponentModel.Description("requiere_autorizacion")]
    RequiereAutorizacion = 5,
    [System.ComponentModel.Description("limite_intentos_superado")]
    LimiteIntentosSuperado = 6,
    [System.ComponentModel.Description("cobro_duplicado")]
    CobroDuplicado = 7,
    [System.ComponentModel.Description("cuotas_no_permitidas")]
    CuotasNoPermitidas = 8,
    [System.ComponentModel.Description("riesgo_o_politica_emisor")]
    RiesgoOPoliticaEmisor = 9,
    [System.ComponentModel.Description("error_lectura_tarjeta")]
    ErrorLecturaTarjeta = 10,
    [System.ComponentModel.Description("datos_tarjeta_invalidos")]
    DatosTarjetaInvalidos = 11,
    [System.ComponentModel.Description("rechazo_general_banco")]
    RechazoGeneralBanco = 12
}
