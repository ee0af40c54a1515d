using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Plain mutable carrier for a VPN pool; the Firebird server address is not stored but derived
    /// from Subred on every read, so changing Subred changes IpMatrizFirebird.
    /// </summary>
    public class InformacionPoolVpnDto
    {
        /// <summary>
        /// Identificador del pool
        /// </summary>
        public Guid PoolId { get; set; }

        /// <summary>
        /// Subred de gestión reservada para dispositivos VPN del pool
        /// </summary>
        public string Subred { get; set; } = string.Empty;

        /// <summary>
        /// Total de dispositivos registrados en el pool
        /// </summary>
        public int TotalDispositivos { get; set; }

        /// <summary>
        /// IP del servidor/gateway de la subred
        /// </summary>
        public string GatewayIp { get; set; } = string.Empty;

        /// <summary>
        /// Proveedor de VPN activo (WireGuard o OpenVPN)
        /// </summary>
        public string Proveedor { get; set; } = "wireguard";

        /// <summary>
        /// Endpoint público del servidor (IP:Puerto) requerido por los clientes en sus archivos .conf
        /// </summary>
        public string ServidorEndpoint { get; set; } = string.Empty;

        /// <summary>
        /// IP coordinada y preestablecida por el pool para el servidor Box PC Firebird
        /// </summary>
        public string IpMatrizFirebird
        {
            get
            {
                // Null, empty or whitespace Subred falls back to the fixed default instead of
                // failing.
                if (string.IsNullOrWhiteSpace(Subred)) return "10.100.1.2";
                // The prefix after '/' is discarded; without a '/' the whole string is split on
                // dots, so "10.5.7" still works.
                string[] partes = Subred.Split('/')[0].Split('.');
                // Fewer than three dot-separated parts (e.g. "garbage") cannot form an address and
                // falls through to the default; parts are not checked to be numeric.
                if (partes.Length >= 3)
                {
                    return $"{partes[0]}.{partes[1]}.{partes[2]}.2";
                }
                return "10.100.1.2";
            }
        }
    }

    /// <summary>
    /// Información de configuración de un dispositivo remoto (laptop/tablet) de una cuenta administrativa
    /// </summary>
    public class DispositivoVpnConfigDto
    {
        /// <summary>
        /// Identificador del dispositivo VPN en la base de datos
        /// </summary>
        public Guid DispositivoId { get; set; }

        /// <summary>
        /// Identificador de la cuenta negocio/cliente
        /// </summary>
        public Guid NegocioId { get; set; }

        /// <summary>
        /// Alias del dispositivo
        /// </summary>
        public string Nombre { get; set; } = string.Empty;

        /// <summary>
        /// Proveedor de VPN (wireguard o openvpn)
        /// </summary>
        public string Proveedor { get; set; } = "wireguard";

        /// <summary>
        /// Tipo de dispositivo (Laptop, Celular, Tablet, Otro)
        /// </summary>
        public string TipoDispositivo { get; set; } = string.Empty;

        /// <summary>
        /// Dirección IP VPN asignada al dispositivo
        /// </summary>
        public string IpAsignada { get; set; } = string.Empty;

        /// <summary>
        /// Clave pública de WireGuard/OpenVPN del dispositivo
        /// </summary>
        public string? PublicKey { get; set; }

        /// <summary>
        /// Texto completo de configuración autocontenido para WireGuard o OpenVPN
        /// </summary>
        public string ConfigTexto { get; set; } = string.Empty;

        /// <summary>
        /// Extensión sugerida para el archivo descargado (.conf o .ovpn)
        /// </summary>
        public string ExtensionArchivo { get; set; } = ".conf";

        /// <summary>
        /// Indica si el perfil está vigente y activo
        /// </summary>
        public bool Activo { get; set; }
    }
}
