/*
 * Records one card payment taken on a physical payment terminal for a ticket, together with the
 * provider's identifiers, the card data returned and the amounts in long centavos. The other
 * read-only properties turn those raw values into display text: fixed lowercase keys for provider
 * and state, a cleaned card brand and type, a masked card summary, a terminal model label and a
 * serial number taken from DeviceId. Each computed property reads the stored fields on every
 * access, so it stays current but raises no change notification.
 */
using System;
using System.Globalization;
using System.Linq;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class TransaccionTerminal
    {
        public string TransaccionId { get; set; } = string.Empty;
        public string PagoId { get; set; } = string.Empty;
        public string TicketId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string CajaId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public ProveedorTerminalPago Proveedor { get; set; } = ProveedorTerminalPago.MercadoPago;
        /// <summary>
        /// Maps the provider enum to a fixed lowercase key, and any value without its own arm
        /// yields "ninguno".
        /// </summary>
        public string ProveedorClave => Proveedor switch
        {
            ProveedorTerminalPago.MercadoPago => "mercado_pago",
            ProveedorTerminalPago.Clip => "clip",
            ProveedorTerminalPago.Getnet => "getnet",
            _ => "ninguno"
        };

        public string IdTransaccionExterna { get; set; } = string.Empty;
        public string? IdOrdenExterna { get; set; }

        /// <summary>
        /// A new record defaults to the approved state, so a caller recording a pending or failed
        /// payment must set Estado explicitly.
        /// </summary>
        public EstadoTransaccionTerminal Estado { get; set; } = EstadoTransaccionTerminal.Aprobado;
        /// <summary>
        /// Any state without its own arm maps to "pendiente".
        /// </summary>
        public string EstadoClave => Estado switch
        {
            EstadoTransaccionTerminal.Aprobado => "aprobado",
            EstadoTransaccionTerminal.Rechazado => "rechazado",
            EstadoTransaccionTerminal.Cancelado => "cancelado",
            EstadoTransaccionTerminal.Expirado => "expirado",
            EstadoTransaccionTerminal.EnTerminal => "en_terminal",
            EstadoTransaccionTerminal.Procesando => "procesando",
            _ => "pendiente"
        };

        public string? CodigoAutorizacion { get; set; }
        public string? DetalleEstado { get; set; }
        public string? MarcaTarjeta { get; set; }
        public string? TipoTarjeta { get; set; }
        public string? BinTarjeta { get; set; }
        public string? UltimosDigitos { get; set; }
        public string? TitularTarjeta { get; set; }

        public long MontoCentavos { get; set; }
        /// <summary>
        /// Decimal division by 100.0m, so 15099 centavos reads as 150.99.
        /// </summary>
        public decimal MontoPesos => MontoCentavos / 100.0m;

        public long ComisionCentavos { get; set; }
        public decimal ComisionPesos => ComisionCentavos / 100.0m;

        public long MontoNetoCentavos { get; set; }

        /// <summary>
        /// Defaults to a single installment.
        /// </summary>
        public int Cuotas { get; set; } = 1;
        public string DeviceId { get; set; } = string.Empty;
        public string? ModeloTerminal { get; set; }
        public string? UrlReciboDigital { get; set; }
        public string? PayloadRespuesta { get; set; }
        public DateTime CreadoEn { get; set; } = DateTime.UtcNow;

        // 🔥 ¡MOTOR DE FORMATEO PROFESIONAL PARA LA GUI!
        // Normaliza los códigos feos de las APIs de bancos (IZTAC, DEBVISA, etc.) a marcas premium legibles

        public decimal MontoNetoPesos => MontoNetoCentavosCalculado / 100.0m;

        /// <summary>
        /// A stored net above zero wins. Otherwise the net is the amount minus the commission,
        /// floored at zero. Example: MontoCentavos 10000, ComisionCentavos 350 and
        /// MontoNetoCentavos 0 give 9650, which MontoNetoPesos shows as 96.50; a commission of
        /// 12000 on the same amount gives 0.
        /// </summary>
        public long MontoNetoCentavosCalculado => MontoNetoCentavos > 0 ? MontoNetoCentavos : Math.Max(0, MontoCentavos - ComisionCentavos);

        /// <summary>
        /// Yields an empty string when no digits are known, while ResumenTarjeta uses a bullet
        /// placeholder in that case.
        /// </summary>
        public string UltimosDigitosEnmascarados => string.IsNullOrWhiteSpace(UltimosDigitos) ? string.Empty : $"**** {UltimosDigitos}";

        public string MarcaTarjetaLimpia
        {
            get
            {
                if (string.IsNullOrWhiteSpace(MarcaTarjeta)) return "Tarjeta";
                // Trimming and lowering first make the match ignore case and surrounding spaces,
                // so " DebVisa " hits the same arm as "visa".
                string m = MarcaTarjeta.Trim().ToLowerInvariant();
                // Unlisted brands fall back to title case under the current culture, applied to
                // the trimmed original, so "red local" becomes "Red Local"; words already all in
                // capitals, such as "JCB", are left as they are.
                return m switch
                {
                    "debmaster" or "master" or "mastercard" => "Mastercard",
                    "debvisa" or "visa" => "Visa",
                    "amex" or "american_express" or "american express" => "American Express",
                    "debcarnet" or "carnet" => "Carnet",
                    "sodexo" or "edenred" or "si vale" or "vales" => "Vales",
                    _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(MarcaTarjeta.Trim())
                };
            }
        }

        public string TipoTarjetaLimpia
        {
            get
            {
                if (string.IsNullOrWhiteSpace(TipoTarjeta)) return string.Empty;
                // Same normalization as the brand: "TARJETA_DEBITO" reads as "Débito", a blank
                // type gives an empty string, and an unlisted value such as "gift card" is
                // title-cased to "Gift Card".
                string t = TipoTarjeta.Trim().ToLowerInvariant();
                return t switch
                {
                    "debit" or "debito" or "tarjeta_debito" => "Débito",
                    "credit" or "credito" or "tarjeta_credito" => "Crédito",
                    "vales" or "prepaid" => "Vales",
                    _ => CultureInfo.CurrentCulture.TextInfo.ToTitleCase(TipoTarjeta.Trim())
                };
            }
        }

        public string ResumenTarjeta
        {
            get
            {
                string marca = MarcaTarjetaLimpia;
                string digitos = string.IsNullOrWhiteSpace(UltimosDigitos) ? "••••" : UltimosDigitos;
                string tipo = TipoTarjetaLimpia;

                // Example: brand "debvisa", digits "1234" and type "credit" give the cleaned brand
                // followed by "**** 1234 (Crédito)". Without a type, the parentheses are dropped.
                return string.IsNullOrWhiteSpace(tipo) ? $"{marca} **** {digitos}" : $"{marca} **** {digitos} ({tipo})";
            }
        }

        // 🔥 Formateador de marcas y modelos de terminales físicas a nombres comerciales premium
        public string ModeloTerminalLimpio
        {
            get
            {
                // An explicit ModeloTerminal is returned as stored, untrimmed, before DeviceId is
                // inspected.
                if (!string.IsNullOrWhiteSpace(ModeloTerminal)) return ModeloTerminal;

                if (!string.IsNullOrWhiteSpace(DeviceId))
                {
                    // The checks run in order on the uppercased id and match substrings, so the
                    // first matching group wins. An id containing both "AIR" and "PRO" gets the
                    // second label, not the fourth. An id that matches nothing gets the generic
                    // label, and a blank DeviceId gets the first label.
                    string id = DeviceId.ToUpperInvariant();
                    if (id.Contains("NEWLAND_N950") || id.Contains("PAX_A910") || id.Contains("SMART")) return "Point Smart";
                    if (id.Contains("D195") || id.Contains("D199") || id.Contains("AIR")) return "Point Air";
                    if (id.Contains("D200") || id.Contains("NEXGO") || id.Contains("PLUS")) return "Point Plus";
                    if (id.Contains("D210") || id.Contains("S920") || id.Contains("PRO")) return "Point Pro";
                    if (id.Contains("GERTEC") || id.Contains("MP10") || id.Contains("BLUE")) return "Point Blue";
                    return "Point";
                }
                return "Point Smart";
            }
        }

        // Extrae el número de serie limpio destilado del DeviceId (Ej: "MP75__SERIE" -> "SERIE")
        public string NumeroSerieVisible
        {
            get
            {
                if (string.IsNullOrWhiteSpace(DeviceId)) return string.Empty;
                // Both separators split the id and empty pieces are dropped, so "AB-C1__X77"
                // yields three parts and returns "X77". An id with no separator comes back whole.
                var partes = DeviceId.Split(new[] { "__", "-" }, StringSplitOptions.RemoveEmptyEntries);
                return partes.Length > 1 ? partes[partes.Length - 1] : DeviceId;
            }
        }

        public string TerminalDetalleVisible
        {
            get
            {
                string modelo = ModeloTerminalLimpio;
                string serie = NumeroSerieVisible;
                // Returns just the model when there is no serial, or when the serial equals the
                // model ignoring case, so the label is not repeated inside parentheses.
                if (string.IsNullOrWhiteSpace(serie) || string.Equals(modelo, serie, StringComparison.OrdinalIgnoreCase))
                    return modelo;
                return $"{modelo} ({serie})";
            }
        }
    }
}
