/*
 * Data carriers for card terminal payments: a charge request sent to the terminal, the unified
 * response from any provider, and the gateway configuration. Request and response amounts are
 * whole centavos held in long; only the request derives a value in pesos. Request and
 * configuration both default the wait to 90 seconds, and response and configuration both default
 * the provider to MercadoPago.
 */
using System;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Solicitud de cobro para el terminal electrónico de pago.
    /// </summary>
    public class DtoSolicitudCobroTerminal
    {
        public long MontoCentavos { get; set; }
        /// <summary>
        /// Decimal division keeps the cents, e.g. 12550 / 100m = 125.50. It is computed on every
        /// read, so it always follows MontoCentavos.
        /// </summary>
        public decimal MontoPesos => MontoCentavos / 100m;
        public string Descripcion { get; set; } = string.Empty;
        public string ReferenciaExterna { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable here, unlike the response DeviceId, which defaults to an empty string.
        /// </summary>
        public string? DeviceId { get; set; }
        /// <summary>
        /// Same 90-second default as DtoConfiguracionPasarela.TiempoEsperaSegundos, though nothing
        /// here copies one into the other.
        /// </summary>
        public int TiempoEsperaSegundos { get; set; } = 90;
        public bool ImprimirVoucherEnTerminal { get; set; } = true;
    }

    /// <summary>
    /// Respuesta unificada del terminal de pago.
    /// </summary>
    public class DtoRespuestaCobroTerminal
    {
        /// <summary>
        /// Set independently of Estado; the class derives neither from the other.
        /// </summary>
        public bool Exitoso { get; set; }
        public EstadoTransaccionTerminal Estado { get; set; }
        /// <summary>
        /// Defaults to the enum's zero value when not assigned.
        /// </summary>
        public MotivoRechazoTerminal MotivoRechazo { get; set; }
        /// <summary>Código de rechazo original del proveedor, conservado junto a la enumeración
        /// uniforme `MotivoRechazoTerminal` para no perder granularidad.</summary>
        public string? CodigoRechazoProveedor { get; set; }
        /// <summary>Detalle técnico del proveedor para un mensaje más completo al operador.</summary>
        public string? DetalleTecnico { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        public ProveedorTerminalPago Proveedor { get; set; } = ProveedorTerminalPago.MercadoPago;
        public string? IdOrdenExterna { get; set; }
        public string IdTransaccionExterna { get; set; } = string.Empty;
        public string? CodigoAutorizacion { get; set; }
        public string? MarcaTarjeta { get; set; }
        public string? TipoTarjeta { get; set; }
        public string? BinTarjeta { get; set; }
        public string? UltimosDigitos { get; set; }
        public string? TitularTarjeta { get; set; }
        /// <summary>
        /// Defaults to 1 installment.
        /// </summary>
        public int Cuotas { get; set; } = 1;
        public long MontoCentavos { get; set; }
        public long ComisionCentavos { get; set; }
        /// <summary>
        /// Stored separately; this class does not compute it from MontoCentavos minus
        /// ComisionCentavos.
        /// </summary>
        public long MontoNetoCentavos { get; set; }
        /// <summary>
        /// Defaults to the UTC moment the object is created, so an unset value reads as an approval
        /// at construction time.
        /// </summary>
        public DateTime FechaAprobacionUtc { get; set; } = DateTime.UtcNow;
        public string? ModeloTerminal { get; set; }
        public string DeviceId { get; set; } = string.Empty;
        public string? UrlReciboDigital { get; set; }
        public string? PayloadRespuesta { get; set; }
    }

    /// <summary>
    /// Configuración de la pasarela de pagos electrónicos.
    /// </summary>
    public class DtoConfiguracionPasarela
    {
        public string PasarelaId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string? SucursalId { get; set; }
        public ProveedorTerminalPago Proveedor { get; set; } = ProveedorTerminalPago.MercadoPago;
        public string NombreCuenta { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to false.
        /// </summary>
        public bool ModoPruebas { get; set; }
        public bool Activo { get; set; } = true;
        /// <summary>
        /// Non-null with an empty default, while ApiKey, ApiSecret and MerchantId are nullable.
        /// </summary>
        public string AccessToken { get; set; } = string.Empty;
        public string? ApiKey { get; set; }
        public string? ApiSecret { get; set; }
        public string? MerchantId { get; set; }
        public int TiempoEsperaSegundos { get; set; } = 90;
    }
}
