using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// DTO que describe el estado de monitoreo o ping contra la matriz (sucursal central)
    /// </summary>
    public class DiagnosticoEnlaceServidorDto
    {
        /// <summary>
        /// IP Destino evaluada
        /// </summary>
        public string IpDestino { get; set; } = string.Empty;

        /// <summary>
        /// Puerto destino evaluado
        /// </summary>
        public int Puerto { get; set; } = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto;

        /// <summary>
        /// Estado de enlace detectado
        /// </summary>
        public EstadoEnlaceMatriz Estado { get; set; }

        /// <summary>
        /// Tiempo de respuesta o RTT en milisegundos
        /// </summary>
        public long LatenciaMs { get; set; }

        /// <summary>
        /// Indica si el ping/conexión fue exitosa
        /// </summary>
        public bool EsExitoso => Estado == EstadoEnlaceMatriz.EnLinea;

        /// <summary>
        /// Mensaje descriptivo de diagnóstico
        /// </summary>
        public string Mensaje { get; set; } = string.Empty;

        /// <summary>
        /// Obtiene el icono correspondiente al estado del enlace
        /// </summary>
        public string ObtenerIcono()
        {
            // Icon names returned here are resource keys resolved by the UI; any state not listed,
            // including future enum members, shows the neutral globe icon.
            return Estado switch
            {
                EstadoEnlaceMatriz.EnLinea => "CheckmarkCircle24",
                EstadoEnlaceMatriz.ServidorApagado => "Warning24",
                EstadoEnlaceMatriz.SinInternetLocal => "DismissCircle24",
                _ => "Globe24"
            };
        }

        /// <summary>
        /// Obtiene la clave de color correspondiente al estado del enlace
        /// </summary>
        public string ObtenerColorBrushKey()
        {
            // Colour keys mirror the icon switch one to one: online is success, server down is a
            // warning and no local internet is danger. Keep both switches in step when adding a
            // state, or the icon and colour will disagree. Unlisted states use the secondary text
            // brush, matching the globe icon fallback.
            return Estado switch
            {
                EstadoEnlaceMatriz.EnLinea => "ExitoBrush",
                EstadoEnlaceMatriz.ServidorApagado => "AdvertenciaBrush",
                EstadoEnlaceMatriz.SinInternetLocal => "PeligroBrush",
                _ => "TextoSecundarioBrush"
            };
        }
    }

    /// <summary>
    /// DTO con las estadísticas de tráfico y estado de la interfaz VPN local del cliente o la matriz
    /// </summary>
    public class EstadoEnlaceVpnLocalDto
    {
        /// <summary>
        /// Interfaz de red virtual activa
        /// </summary>
        public bool Activo { get; set; }

        /// <summary>
        /// Indica si el motor VPN integrado está disponible
        /// </summary>
        public bool MotorIntegradoDisponible { get; set; }

        /// <summary>
        /// Indica si el servicio VPN está instalado
        /// </summary>
        public bool ServicioInstalado { get; set; }

        /// <summary>
        /// Nombre de la interfaz virtual
        /// </summary>
        public string NombreAdaptador { get; set; } = "GalneRen-VPN";

        /// <summary>
        /// IP privada asignada por el pool VPN
        /// </summary>
        public string IpAsignada { get; set; } = string.Empty;

        /// <summary>
        /// Subred del pool VPN
        /// </summary>
        public string Subred { get; set; } = string.Empty;

        /// <summary>
        /// Cuenta con la que está activo el enlace
        /// </summary>
        public string CuentaActiva { get; set; } = string.Empty;

        /// <summary>
        /// Texto del estado del servicio VPN
        /// </summary>
        public string EstadoServicioTexto { get; set; } = "Detenido";

        /// <summary>
        /// Bytes recibidos del servidor VPN
        /// </summary>
        public long BytesRecibidos { get; set; }

        /// <summary>
        /// Bytes enviados al servidor VPN
        /// </summary>
        public long BytesEnviados { get; set; }

        /// <summary>
        /// Latencia o RTT al IP Gateway del pool VPN
        /// </summary>
        public long? LatenciaGatewayMs { get; set; }
    }
}
