/*
 * Captures one electronic-service sale made at a cash register during a shift: what was sold, the
 * destination reference, how it was paid and the provider's reply. Every money field is an integer
 * in centavos with a read-only peso view computed through ManejadorMonedaGalneRen, so the centavo
 * properties are the ones to set.
 */
using System;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class ServicioTransaccion
    {
        /// <summary>
        /// New instances get a GUID in "N" format, 32 hex digits without hyphens.
        /// </summary>
        public string TransaccionId { get; set; } = Guid.NewGuid().ToString("N");

        public string SucursalId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string TurnoId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public TipoServicioElectronico TipoServicio { get; set; } = TipoServicioElectronico.RecargaMovil;
        public string Operador { get; set; } = string.Empty;
        public string SkuProveedor { get; set; } = string.Empty;
        public string DescripcionProducto { get; set; } = string.Empty;
        public string ReferenciaDestino { get; set; } = string.Empty; // Teléfono o número de servicio

        // 🔥 Cálculos y montos base (Siempre en Centavos internamente)
        public int MontoCentavos { get; set; }
        public decimal MontoPesos => ManejadorMonedaGalneRen.ACantidadPesos(MontoCentavos);

        public int ComisionTiendaCentavos { get; set; }
        public decimal ComisionTiendaPesos => ManejadorMonedaGalneRen.ACantidadPesos(ComisionTiendaCentavos);

        /// <summary>
        /// TotalCobradoCentavos is stored, not computed from MontoCentavos and
        /// ComisionTiendaCentavos, so the caller must keep the three consistent.
        /// </summary>
        public int TotalCobradoCentavos { get; set; }
        public decimal TotalCobradoPesos => ManejadorMonedaGalneRen.ACantidadPesos(TotalCobradoCentavos);

        public string FormaPago { get; set; } = "efectivo";
        public string Proveedor { get; set; } = "simulador";
        public string? ReferenciaPago { get; set; }
        public string FolioInterno { get; set; } = string.Empty;
        public string? FolioProveedor { get; set; }
        public string? AutorizacionProveedor { get; set; }

        public int? SaldoPosteriorCentavos { get; set; }
        /// <summary>
        /// Stays null while no post-transaction balance has been recorded, instead of showing zero.
        /// </summary>
        public decimal? SaldoPosteriorPesos => SaldoPosteriorCentavos.HasValue ? ManejadorMonedaGalneRen.ACantidadPesos(SaldoPosteriorCentavos.Value) : null;

        /// <summary>
        /// Estado has no initializer, so a new transaction starts at the enum's zero value until
        /// the caller sets it.
        /// </summary>
        public EstadoTransaccionServicio Estado { get; set; }
        public string? CodigoRespuesta { get; set; }
        public string? MensajeProveedor { get; set; }
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    }
}
