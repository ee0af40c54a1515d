/*
 * Gathers the application's error codes as string constants grouped by area: domain and queries,
 * internal balance, authentication and licensing, license and add-on checks, hardware devices,
 * general validation, and technical failures. Because they are const, their values are copied into
 * each caller at compile time, so changing a value requires rebuilding those callers.
 */
namespace GalneRen.Nucleo.Resultados;

/// <summary>
/// Códigos de error estandarizados y consistentes en toda la aplicación.
/// </summary>
public static class CodigosError
{
    // Dominio / consultas
    public const string ProductoNoEncontrado = "PRODUCTO_NO_ENCONTRADO";
    public const string CodigoBarrasDuplicado = "CODIGO_BARRAS_DUPLICADO";
    /// <summary>
    /// Holds the same text as CodigoBarrasDuplicado, so a receiver comparing strings cannot tell
    /// which constant produced it; duplicate internal codes use CodigoInternoDuplicado instead.
    /// </summary>
    public const string CodigoDuplicado = "CODIGO_BARRAS_DUPLICADO";
    public const string CodigoInternoDuplicado = "CODIGO_INTERNO_DUPLICADO";
    public const string StockInsuficiente = "STOCK_INSUFICIENTE";
    public const string MovimientoInvalido = "MOVIMIENTO_INVALIDO";
    public const string CajaNoAbierta = "CAJA_NO_ABIERTA";
    public const string TicketNoEncontrado = "TICKET_NO_ENCONTRADO";
    public const string TicketYaCobrado = "TICKET_YA_COBRADO";
    public const string PagoInsuficiente = "PAGO_INSUFICIENTE";

    // Saldo interno
    public const string SaldoInsuficiente = "SALDO_INSUFICIENTE";

    // Autenticación / autorización / licencia
    public const string CredencialesInvalidas = "CREDENCIALES_INVALIDAS";
    /// <summary>
    /// Distinct from NoAutorizado in the general group; the two are separate strings and do not
    /// match each other.
    /// </summary>
    public const string PermisoInsuficiente = "PERMISO_INSUFICIENTE";
    public const string SesionExpirada = "SESION_EXPIRADA";
    public const string UsuarioInactivo = "USUARIO_INACTIVO";
    public const string LicenciaInvalida = "LICENCIA_INVALIDA";
    public const string LicenciaNoActivada = "LICENCIA_NO_ACTIVADA";

    // Seguridad de licencia/add-ons
    public const string LicenciaFalsificada = "LICENCIA_FALSIFICADA";
    public const string LicenciaVencida = "LICENCIA_VENCIDA";
    public const string LicenciaRevocada = "LICENCIA_REVOCADA";
    /// <summary>
    /// Receivers see the value LIMITE_ADICIONAL_REQUERIDO, which is the text to compare against
    /// rather than the constant name.
    /// </summary>
    public const string LimiteAdicionRequerido = "LIMITE_ADICIONAL_REQUERIDO";
    public const string AddonNoDisponible = "ADDON_NO_DISPONIBLE";

    // Hardware / dispositivos
    public const string ImpresoraNoDisponible = "IMPRESORA_NO_DISPONIBLE";
    public const string BasculaNoConectada = "BASCULA_NO_CONECTADA";
    public const string CajonNoDisponible = "CAJON_NO_DISPONIBLE";
    public const string TerminalNoDisponible = "TERMINAL_NO_DISPONIBLE";
    public const string ChecadorNoDisponible = "CHECADOR_NO_DISPONIBLE";
    public const string LectorHuellaNoDisponible = "LECTOR_HUELLA_NO_DISPONIBLE";
    public const string HuellaNoReconocida = "HUELLA_NO_RECONOCIDA";
    public const string HuellaCalidadInsuficiente = "HUELLA_CALIDAD_INSUFICIENTE";
    public const string HuellaYaRegistrada = "HUELLA_YA_REGISTRADA";
    public const string TerminalOcupada = "TERMINAL_OCUPADA";
    public const string TransaccionRechazada = "TRANSACCION_RECHAZADA";
    public const string TransaccionCancelada = "TRANSACCION_CANCELADA";

    /// <summary>
    /// General codes that any area can return for bad input, missing or conflicting records,
    /// forbidden operations and exceeded limits.
    /// </summary>
    public const string DatosInvalidos = "DATOS_INVALIDOS";
    public const string RegistroNoEncontrado = "REGISTRO_NO_ENCONTRADO";
    public const string ConflictoDeRegistro = "CONFLICTO_DE_REGISTRO";
    public const string OperacionNoPermitida = "OPERACION_NO_PERMITIDA";
    public const string NoAutorizado = "NO_AUTORIZADO";
    public const string LimiteExcedido = "LIMITE_EXCEDIDO";

    // Técnicos
    public const string ErrorInterno = "ERROR_INTERNO";
    public const string ConexionPerdida = "CONEXION_PERDIDA";
    public const string ErrorComunicacion = "ERROR_COMUNICACION";
    public const string BaseDatosNoDisponible = "BASE_DATOS_NO_DISPONIBLE";
}
