using System;
using System.Globalization;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Registro del historial de colocaciones transaccionales que vincula
    /// un folio de venta generado en ticket con la promoción aplicada.
    /// </summary>
    public class DtoMovimientoKardexPromocion
    {
        public string KardexId { get; set; } = string.Empty;
        public string PromocionId { get; set; } = string.Empty;
        public string NombrePromocion { get; set; } = string.Empty;
        public string ReglaSnapshot { get; set; } = string.Empty;

        // Enlace hacia el Ticket principal
        public string TicketId { get; set; } = string.Empty;
        public string FolioTicket { get; set; } = string.Empty;

        // Información enriquecida adicional del producto y punto de emisión
        public string? ProductoId { get; set; }
        public string NombreProducto { get; set; } = string.Empty;
        public decimal CantidadVendida { get; set; }
        public decimal DescuentoOtorgado { get; set; }
        public decimal TotalLinea { get; set; }
        public string SucursalId { get; set; } = string.Empty;
        public string? UsuarioId { get; set; }
        public string NombreVendedor { get; set; } = "Cajero";
        public DateTime CreadoEn { get; set; }

        /// <summary>
        /// CreadoEn is passed through the local-date converter before formatting, so display
        /// follows its time-zone rule.
        /// </summary>
        public string FechaFormato => ManejadorFechasGalneRen.AFechaLocal(CreadoEn).ToString("dd/MM/yyyy HH:mm");
        public string DescuentoOtorgadoFormato => $"-{DescuentoOtorgado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))}";
        public string TotalLineaFormato => TotalLinea.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        /// <summary>
        /// Unlike the other amounts, this formats with the current culture and rounds fractional
        /// quantities to whole pieces.
        /// </summary>
        public string CantidadFormato => $"{CantidadVendida.ToString("N0")} pzas";
    }
}
