using System.Threading;
using System.Threading.Tasks;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contract for the VPN link between this terminal and head office. The default tunnel name
/// "GalneRen-VPN" is repeated in the start, auto-connect, stop and detailed-status methods. These
/// defaults must stay identical, or a call that relies on one default would act on a different
/// tunnel than the others. Port 3051 is likewise the shared default for both head-office diagnosis
/// and hybrid discovery. The cloud calls take the API URL and token on every call instead of
/// holding them, so callers must pass a fresh JWT, or renew it through RenovarSesionNubeAsync with
/// the persisted refresh token. ValidarTunelRealmenteActivo and the two Abrir methods are
/// synchronous and return only bool. UltimoEstadoDiagnostico exposes the last stored diagnosis
/// without running a new probe.
/// </summary>
public interface IServicioEnlaceVpn
{
    /// <summary>
    /// Indica si hay un túnel VPN establecido.
    /// </summary>
    bool EstaTunelActivo { get; }

    /// <summary>
    /// Dirección IP local actual asignada virtualmente al adaptador de red VPN de este equipo.
    /// </summary>
    string? IpLocalVpn { get; }

    /// <summary>
    /// IP canónica del servidor Gateway Matriz en la VPN.
    /// </summary>
    string IpMatrizCanonica { get; }

    /// <summary>
    /// Último estado de diagnóstico de red obtenido (para pre-cargar banners en la UI sin hacer polling redundante).
    /// </summary>
    EstadoEnlaceMatriz UltimoEstadoDiagnostico { get; }

    /// <summary>
    /// Consulta en la nube el pool VPN asignado al usuario autenticado (IP VPN del servidor/Matriz).
    /// </summary>
    Task<ResultadoOperacion<InformacionPoolVpnDto>> ConsultarMiPoolAsync(string urlApi, string tokenJwt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Consulta el email del usuario autenticado en la nube usando su token JWT.
    /// </summary>
    Task<ResultadoOperacion<string>> ConsultarEmailUsuarioAsync(string urlApi, string tokenJwt, CancellationToken cancellationToken = default);

    /// <summary>
    /// Renueva silenciosamente la sesión en la nube usando el refresh token persistido.
    /// Devuelve nuevos tokens (JWT + refresh) o fallo si la sesión expiró/fue revocada.
    /// </summary>
    Task<ResultadoOperacion<TokensNubeDto>> RenovarSesionNubeAsync(string urlApi, string refreshToken, CancellationToken cancellationToken = default);

    /// <summary>
    /// Registra el dispositivo local en la nube o recupera su configuración vinculada.
    /// </summary>
    Task<ResultadoOperacion<DispositivoVpnConfigDto>> RegistrarOEvaluarDispositivoAsync(string urlApi, string tokenJwt, string nombreEquipo, string tipoDispositivo, CancellationToken cancellationToken = default);

    /// <summary>
    /// Instala e inicia el servicio de túnel nativo L3 en el SO (requiere permiso de Administrador).
    /// </summary>
    Task<ResultadoOperacion<bool>> IniciarTunelVpnAsync(string configTexto, string nombreTunel = "GalneRen-VPN", bool permitirElevacion = true, bool forzarReinstalacion = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Intenta conectar automáticamente en segundo plano si hay una configuración de túnel guardada.
    /// </summary>
    Task<ResultadoOperacion<bool>> IntentarAutoConectarSiConfiguradoAsync(string? ipEsperada = null, string nombreTunel = "GalneRen-VPN", CancellationToken cancellationToken = default);

    /// <summary>
    /// Detiene el túnel nativo L3 del SO y opcionalmente desinstala su servicio.
    /// </summary>
    Task<ResultadoOperacion<bool>> DetenerTunelVpnAsync(string nombreTunel = "GalneRen-VPN", bool desinstalarServicio = false, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verifica si la interfaz de red virtual está realmente activa en el sistema y posee la IP VPN asignada.
    /// </summary>
    bool ValidarTunelRealmenteActivo(string? ipEsperada = null);

    /// <summary>
    /// Diagnostica de forma asíncrona y granular el pool VPN del dispositivo local, con puntaje de salud local.
    /// </summary>
    Task<EstadoEnlaceVpnLocalDto> ObtenerEstadoDetalladoLocalAsync(string? ipEsperada = null, string? subred = null, string? cuentaActiva = null, string nombreTunel = "GalneRen-VPN", CancellationToken cancellationToken = default);

    /// <summary>
    /// Abre la pantalla de gestión de WireGuard para verificar estado.
    /// </summary>
    bool AbrirGestionWireGuard();

    /// <summary>
    /// Abre la pantalla clásica "Conexiones de red" de Windows (ncpa.cpl) para diagnóstico directo.
    /// </summary>
    bool AbrirConexionesDeRedWindows();

    /// <summary>
    /// Diagnostica la conectividad de red hacia la Matriz.
    /// </summary>
    Task<DiagnosticoEnlaceServidorDto> DiagnosticarMatrizAsync(string ipMatriz, int puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto, CancellationToken cancellationToken = default);

    /// <summary>
    /// Escanea ambas subredes (LAN directa y VPN) para localizar el servidor GalneRen vivo en cualquier dirección.
    /// </summary>
    Task<ResultadoOperacion<string>> AutoDescubrirMatrizHibridaAsync(string ipLanPrevia, string ipVpnMatriz, int puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto, CancellationToken cancellationToken = default);
}
