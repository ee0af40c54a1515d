/*
 * Constant strings for the payment-gateway configuration service: provider keys, property names
 * inside the stored credentials JSON, a Guid format, error codes and user messages. Every member
 * is const, so its value is copied into each calling assembly at compile time, and changing one
 * requires rebuilding those callers too.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Recursos;

/// <summary>Textos, claves y códigos de ServicioConfiguracionPasarelas.</summary>
public static class AppTextos
{
    // Claves de proveedor, las mismas que guarda PasarelaPagoConfiguracion.ProveedorClave
    public const string Pasarelas_MercadoPago = "mercado_pago";
    public const string Pasarelas_Clip = "clip";
    public const string Pasarelas_Getnet = "getnet";
    public const string Pasarelas_Zettle = "zettle";

    // Claves del JSON de credenciales
    public const string Pasarelas_JsonAccessToken = "AccessToken";
    public const string Pasarelas_JsonApiKey = "ApiKey";
    public const string Pasarelas_JsonApiSecret = "ApiSecret";
    public const string Pasarelas_JsonMerchantId = "MerchantId";
    public const string Pasarelas_JsonTiempoEspera = "TiempoEsperaSegundos";

    /// <summary>
    /// Passed to Guid.ToString, "N" gives 32 hexadecimal digits with no hyphens or braces.
    /// </summary>
    public const string Pasarelas_FormatoGuid = "N";
    /// <summary>
    /// Display text for a card-terminal option; it is not one of the four provider keys above.
    /// </summary>
    public const string Pasarelas_TarjetaFisica = "Terminal de tarjeta física";

    // Códigos de error
    public const string Pasarelas_CodErrorCredenciales = CodigosError.CredencialesInvalidas;
    /// <summary>
    /// Two of these codes are aliases of CodigosError constants and three are local literals. An
    /// alias always equals its CodigosError value, so comparing against either name gives the same
    /// result.
    /// </summary>
    public const string Pasarelas_CodErrorCredencialesVacias = "CREDENCIALES_VACIAS";
    public const string Pasarelas_CodErrorNoConfigurada = "PASARELA_NO_CONFIGURADA";
    public const string Pasarelas_CodErrorNoEncontrada = CodigosError.RegistroNoEncontrado;
    public const string Pasarelas_CodErrorEliminar = "ERROR_ELIMINAR_PASARELA";

    // Mensajes
    public const string Pasarelas_ObtenidaOK = "Configuración de pasarela obtenida.";
    public const string Pasarelas_GuardadaOK = "Configuración de pasarela guardada.";
    public const string Pasarelas_EliminadaOK = "Configuración de pasarela eliminada.";
    public const string Pasarelas_EliminadaPorProveedorOK = "Configuración del proveedor eliminada.";
    public const string Pasarelas_NoConfigurada = "La pasarela de pago no está configurada o está inactiva.";
    public const string Pasarelas_NoEncontrada = "No se encontró la configuración de pasarela.";
    public const string Pasarelas_NoEncontradaPorId = "No se encontró la configuración de pasarela con ese identificador.";
    public const string Pasarelas_NegocioRequerido = "El negocio es obligatorio.";
    public const string Pasarelas_CredencialesRequeridas = "Capture el token de acceso o la llave API.";
    public const string Pasarelas_CredencialesVacias = "La configuración no tiene credenciales guardadas.";
    public const string Pasarelas_SinLlavesCredencial = "Las credenciales guardadas no tienen token de acceso ni llave API.";
    /// <summary>
    /// The error prefixes end with a colon and a space, so an exception message or other detail can
    /// be appended directly. The success and validation messages above are complete sentences.
    /// </summary>
    public const string Pasarelas_ErrorListar = "Error al listar las pasarelas de pago: ";
    public const string Pasarelas_ErrorObtener = "Error al obtener la pasarela de pago: ";
    public const string Pasarelas_ErrorGuardar = "Error al guardar la pasarela de pago: ";
    public const string Pasarelas_ErrorEliminar = "Error al eliminar la pasarela de pago: ";
    public const string Pasarelas_ErrorEliminarPorProveedor = "Error al eliminar la configuración del proveedor: ";
    public const string Pasarelas_ErrorObtenerCredencial = "Error al obtener la credencial de la pasarela: ";
}
