/*
 * Records a balance deposit made by a user for a business, with the amount in integer centavos,
 * the bank, the authorization folio and a free-text Estado that starts as "Pendiente". The
 * provider folio, provider message and ActualizadoEn stay null until later updates fill them, and
 * each new instance gets its own GUID-based DepositoId.
 */
using System;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class ServicioDeposito
    {
        public string DepositoId { get; set; } = Guid.NewGuid().ToString("N");
        public string NegocioId { get; set; } = string.Empty;

        public string? SucursalId { get; set; }
        public string UsuarioId { get; set; } = string.Empty;
        public string Proveedor { get; set; } = "taecel";

        public int MontoCentavos { get; set; }
        public decimal MontoPesos => ManejadorMonedaGalneRen.ACantidadPesos(MontoCentavos);

        public string Banco { get; set; } = string.Empty;
        public string TipoPago { get; set; } = "Transferencia SPEI";
        public string FolioAutorizacion { get; set; } = string.Empty;
        public string? FolioProveedor { get; set; }
        public DateTime FechaDeposito { get; set; } = DateTime.UtcNow;
        public string Estado { get; set; } = "Pendiente";
        public string? MensajeProveedor { get; set; }
        public DateTime? ActualizadoEn { get; set; }
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
    }
}
