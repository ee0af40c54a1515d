/*
 * Holds one CFDI 4.0 tax receipt tied to a ticket and customer. It carries the issuer and receiver
 * fiscal data, SAT payment codes, amounts in integer centavos and the stamping results. Estado
 * starts as the description text of EstadoComprobanteFiscal.Pendiente. The stamp, seal, UUID and
 * cancellation fields stay null until something fills them. Nothing here validates codes, amounts
 * or state changes.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    /// <summary>Comprobante fiscal asociado a un ticket (CFDI 4.0).</summary>
    public class ComprobanteFiscal
    {
        public string   ComprobanteId        { get; set; } = string.Empty;
        public string   NegocioId            { get; set; } = string.Empty;
        public string   TicketId             { get; set; }
        public string   ClienteId            { get; set; }

        // Datos del emisor
        public string   TipoComprobante      { get; set; } = "I";
        /// <summary>
        /// Issuer fields start as empty strings, not null, so code that reads them gets "" until
        /// they are filled in.
        /// </summary>
        public string   RfcEmisor            { get; set; } = string.Empty;
        public string   RazonSocialEmisor    { get; set; } = string.Empty;
        public string   RegimenFiscalEmisor  { get; set; } = string.Empty;
        public string   LugarExpedicion      { get; set; } = string.Empty;

        // Datos del receptor
        public string   RfcReceptor          { get; set; } = string.Empty;
        public string   RazonSocialReceptor  { get; set; } = string.Empty;
        public string   RegimenFiscalReceptor { get; set; } = string.Empty;
        public string   DomicilioFiscalReceptor { get; set; } = string.Empty;
        /// <summary>
        /// Receiver CFDI use defaults to G03, matching the Cliente default.
        /// </summary>
        public string   UsoCfdi              { get; set; } = "G03";

        // Pago
        public string   FormaPagoSat         { get; set; } = "01";
        /// <summary>
        /// Payment defaults are SAT form 01, method PUE and currency MXN.
        /// </summary>
        public string   MetodoPagoSat        { get; set; } = "PUE";
        public string   Moneda               { get; set; } = "MXN";

        // Montos
        public string?  Serie                { get; set; }
        /// <summary>
        /// Series, folio and UUID are nullable and have no default, so null means no value has been
        /// assigned yet.
        /// </summary>
        public int?     Folio                { get; set; }
        public string?  Uuid                 { get; set; }
        /// <summary>
        /// Each amount is stored on its own in centavos; Total is not derived from subtotal,
        /// discount and taxes, so the caller keeps them consistent.
        /// </summary>
        public int      SubtotalCentavos     { get; set; }
        public int      DescuentoCentavos    { get; set; }
        public int      ImpuestosCentavos    { get; set; }
        public int      TotalCentavos        { get; set; }

        // Estado
        public string   Estado               { get; set; } = Enumeraciones.EnumExtensiones.ObtenerDescripcion(Enumeraciones.EstadoComprobanteFiscal.Pendiente);
        /// <summary>
        /// The stamped XML, both seals, the original chain and the QR text are all nullable strings
        /// with no default.
        /// </summary>
        public string?  XmlTimbrado          { get; set; }
        public string?  SelloSat             { get; set; }
        public string?  SelloCfdi            { get; set; }
        public string?  CadenaOriginal       { get; set; }
        public string?  QrCadena             { get; set; }
        public string?  ErrorMensaje         { get; set; }
        public DateTime CreadoEn             { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Stays null until a stamping date is set.
        /// </summary>
        public DateTime? FechaTimbrado       { get; set; }
        /// <summary>
        /// The cancellation time and the reason are set separately and nothing links them.
        /// </summary>
        public DateTime? CanceladoEn         { get; set; }
        public string?  MotivoCancelacion    { get; set; }

        // Propiedades calculadas
        public decimal  Subtotal             => SubtotalCentavos  / 100m;
        /// <summary>
        /// Each amount is divided by 100m, so 11600 centavos reads as 116.00.
        /// </summary>
        public decimal  Descuento            => DescuentoCentavos / 100m;
        public decimal  Impuestos            => ImpuestosCentavos / 100m;
        public decimal  Total                => TotalCentavos     / 100m;
    }
}
