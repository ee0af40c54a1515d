/*
 * Holds the fixed strings of the cloud sync client: API routes that are appended to a resolved
 * base URL, preference keys that are read per business, error codes taken from the core contracts,
 * and the user messages and log templates. In the event-stream worker, the stream address is built
 * by trimming any trailing '/' from the base and appending RutaEventosNube, so a base with or
 * without a final slash gives a single slash.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Sincronizacion;

/// <summary>
/// Rutas, claves de preferencias, códigos y mensajes del cliente de la API GalneRen en Nube.
/// </summary>
public static class Constantes
{
    // ===== API en Nube =====
    /// <summary>
    /// Base used when no URL is stored. A base equal to it means "cloud not configured", so nothing is
    /// sent; a stored URL is resolved through ConfiguracionNubeGalneRen.ResolverUrlApi instead.
    /// </summary>
    public const string UrlNubeDefault = "http://localhost:5000";
    /// <summary>
    /// Each route starts with '/', so the base it is joined to must not end with one.
    /// </summary>
    public const string RutaPingNube = "/api/v1/ping";
    public const string RutaSincronizacion = "/api/v1/sync/eventos-lote";
    public const string RutaAutenticacion = "/api/v1/auth/negocio";
    public const string RutaEventosNube = "/api/v1/sync/eventos/stream";
    /// <summary>
    /// Goes before the stored token in the Authorization header, and only when the token is not
    /// blank.
    /// </summary>
    public const string EsquemaAutorizacionNube = "Bearer";

    // ===== Preferencias (por negocio) =====
    public const string ClaveSincronizacionHabilitada = "sync_habilitado";
    /// <summary>
    /// These keys are read with the session's NegocioId, so each business keeps its own URL, token
    /// and cloud id.
    /// </summary>
    public const string ClaveApiUrl = "sync_api_url";
    public const string ClaveApiToken = "sync_api_token";
    public const string ClaveNegocioIdNube = "sync_negocio_id_nube";
    /// <summary>
    /// Sync counts as on when the stored value equals this text ignoring case, or equals
    /// ValorHabilitadoNumerico exactly: "TRUE" turns it on, but " 1" with a space does not.
    /// </summary>
    public const string ValorHabilitado = "true";
    public const string ValorHabilitadoNumerico = "1";

    // ===== Códigos de error =====
    public const string MensajeCodigoErrorApi = CodigosError.DatosInvalidos;
    /// <summary>
    /// Being const, these aliases are copied into each caller when it is compiled, so a changed
    /// core code only reaches callers that are rebuilt.
    /// </summary>
    public const string MensajeCodigoErrorAutenticacion = CodigosError.NoAutorizado;
    public const string MensajeErrorAutenticacion = CodigosError.CredencialesInvalidas;
    public const string MensajeErrorEnviandoLote = ConstantesSync.CodigoErrorEnvioLote;

    // ===== Mensajes de resultado =====
    public const string MensajeSincronizacionSinPendientes = "No hay eventos pendientes por sincronizar.";
    public const string MensajeSincronizacionSinNube = "Sincronización postergada: la nube no está habilitada o configurada.";
    public const string MensajeSincronizacionCompletada = "Lote sincronizado con la nube.";
    public const string MensajeSincronizacionPostergadaCircuito = "Sincronización postergada: la API en nube no está disponible por el momento.";
    public const string MensajeSincronizacionPostergadaTimeout = "Sincronización postergada: la API en nube tardó demasiado en responder.";
    public const string MensajeCredencialesInvalidas = "Las credenciales de la nube no son válidas. Vuelve a vincular el negocio.";
    public const string MensajeUrlVacia = "La URL de la API no puede estar vacía.";
    public const string MensajeFormatoUrlInvalido = "La URL de la API no tiene un formato válido (http o https).";
    public const string MensajeConexionExitosa = "Conexión exitosa con la API en nube";
    public const string MensajeTokenInvalido = "El token de acceso no es válido o no tiene permisos.";
    public const string MensajeApiRespondio = "La API respondió con un error";
    public const string MensajeTiempoDeEsperaAgotado = "Se agotó el tiempo de espera al conectar con la API.";
    /// <summary>
    /// Ends with ": " so that the error detail can be appended straight after it.
    /// </summary>
    public const string MensajeErrorConectandoMix = "Error al conectar con la nube: ";
    public const string MensajeErrorConectandoApi = "Error al conectar con la API: ";

    // ===== Plantillas de log =====
    public const string MensajeErrorVerificandoConectividad = "No se pudo verificar la conectividad con la nube: {Error}";
    /// <summary>
    /// When given to ILogger, the names in braces become structured-log fields, and they are filled
    /// by argument position, not by name.
    /// </summary>
    public const string MensajeSincronizacionPostergadaInformativa = "Sincronización postergada: {Cantidad} eventos esperan a que la nube esté habilitada y configurada.";
    public const string MensajeSincronizacionPostergadaTransitoria = "Sincronización postergada por circuito abierto: {Error}";
    public const string MensajeTimeoutTransitorio = "Tiempo de espera agotado al sincronizar: {Error}";
    public const string MensajeReintentoEsperado = "Reintento {Intento} del envío a la nube: {Motivo}";
    public const string MensajeApiNoDisponibleCircuitBreaker = "API en nube no disponible: circuito abierto, se pausan los envíos.";
    public const string MensajeApiRecuperadaCircuitBreaker = "API en nube recuperada: circuito cerrado.";
    public const string MensajeAutenticacionExitosa = "Autenticación automática con la nube exitosa.";
    public const string MensajeErrorAutenticacionAuto = "Falló la autenticación automática con la nube.";
}
