using System;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Solicitud para procesar una transacción de servicio electrónico en el puente con Taecel.
    /// </summary>
    public class DtoSolicitudTransaccionServicio
    {
        /// <summary>
        /// Defaults to a mobile top-up when the caller does not set the service type.
        /// </summary>
        public TipoServicioElectronico TipoServicio { get; set; } = TipoServicioElectronico.RecargaMovil;
        public string Operador { get; set; } = string.Empty;
        public string SkuProveedor { get; set; } = string.Empty;
        public string DescripcionProducto { get; set; } = string.Empty;
        public string ReferenciaDestino { get; set; } = string.Empty;
        public decimal MontoPesos { get; set; }
        public decimal ComisionTiendaPesos { get; set; }
        /// <summary>
        /// Computed, not stored: e.g. MontoPesos 100 and ComisionTiendaPesos 5 give 105 charged to
        /// the customer.
        /// </summary>
        public decimal TotalCobradoPesos => MontoPesos + ComisionTiendaPesos;
        public string FormaPago { get; set; } = "efectivo";
        public string? ReferenciaPago { get; set; }
        public string? ContactoCliente { get; set; }
    }

    /// <summary>
    /// Resultado de la transacción de servicio en el puente de Taecel.
    /// </summary>
    public class DtoResultadoTransaccionServicio
    {
        public bool Exito { get; set; }
        public string TransaccionId { get; set; } = string.Empty;
        public string FolioInterno { get; set; } = string.Empty;
        public string? FolioProveedor { get; set; }
        public string? AutorizacionProveedor { get; set; }
        public string Mensaje { get; set; } = string.Empty;
        /// <summary>
        /// Null when no balance came back with the result.
        /// </summary>
        public decimal? SaldoPosteriorPesos { get; set; }
        public string? CodigoRespuesta { get; set; }
    }

    /// <summary>
    /// Datos de filtro para la consulta del historial de servicios electrónicos.
    /// </summary>
    public class FiltroHistorialServicios
    {
        public string? SucursalId { get; set; }
        public string? TurnoId { get; set; }
        public DateTime? FechaInicio { get; set; }
        public DateTime? FechaFin { get; set; }
        public string? Operador { get; set; }
        public EstadoTransaccionServicio? Estado { get; set; }
        public string? Referencia { get; set; }
        /// <summary>
        /// Caps the number of history rows returned; defaults to 100 when not set.
        /// </summary>
        public int Limite { get; set; } = 100;
    }

    /// <summary>
    /// Datos bancarios de la cuenta CLABE activa proporcionada por el proveedor Taecel.
    /// </summary>
    public class DtoCuentaBancariaProveedor
    {
        /// <summary>
        /// Defaults to "taecel", the only provider these DTOs refer to.
        /// </summary>
        public string Proveedor { get; set; } = "taecel";
        public string Banco { get; set; } = string.Empty;
        public string Beneficiario { get; set; } = string.Empty;
        public string NumeroCuentaOClabe { get; set; } = string.Empty;
        public string Instrucciones { get; set; } = string.Empty;
        public string? ConvenioCie { get; set; }
        public string? ReferenciaRequerida { get; set; }
        /// <summary>
        /// Tells whether NumeroCuentaOClabe is a direct SPEI CLABE rather than an account used with
        /// ConvenioCie and ReferenciaRequerida.
        /// </summary>
        public bool EsClabeSpeiDirecta { get; set; }
    }

    /// <summary>
    /// Solicitud para liberar o depositar saldo a la cuenta maestra del proveedor Taecel.
    /// </summary>
    public class DtoSolicitudLiberacionSaldo
    {
        public decimal MontoPesos { get; set; }
        public string Banco { get; set; } = string.Empty;
        public string TipoPago { get; set; } = "Transferencia SPEI";
        public string FolioAutorizacion { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the UTC time the object was created, not the actual deposit time, unless the
        /// caller sets it.
        /// </summary>
        public DateTime FechaHoraDeposito { get; set; } = DateTime.UtcNow;
        public string? Notas { get; set; }
    }

    /// <summary>
    /// Resultado de la liberación de saldo (depósito) al proveedor Taecel.
    /// </summary>
    public class DtoResultadoLiberacionSaldo
    {
        public bool Exito { get; set; }
        public string DepositoId { get; set; } = string.Empty;
        public string FolioInterno { get; set; } = string.Empty;
        public string? FolioProveedor { get; set; }
        public decimal? SaldoPosteriorPesos { get; set; }
        /// <summary>
        /// Starts as "Pendiente" until a result sets another status.
        /// </summary>
        public string Estatus { get; set; } = "Pendiente";
        public string Mensaje { get; set; } = string.Empty;
    }
}
