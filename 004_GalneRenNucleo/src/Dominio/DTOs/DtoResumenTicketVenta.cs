using System;
using System.Linq;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Resumen de venta/ticket para listados de caja, búsqueda de tickets y paneles administrativos.
    /// </summary>
    public class DtoResumenTicketVenta
    {
        /// <summary>Identificador único/UUID del ticket en base de datos.</summary>
        public string TicketId { get; set; } = string.Empty;

        /// <summary>Folio corto/secuencial del ticket.</summary>
        public string Folio { get; set; } = string.Empty;

        /// <summary>Fecha y hora de emisión del ticket.</summary>
        public DateTime Fecha { get; set; }

        /// <summary>Subtotal antes de impuestos ni descuentos.</summary>
        public decimal Subtotal { get; set; }

        /// <summary>Monto total de descuentos aplicados a la venta.</summary>
        public decimal Descuento { get; set; }

        /// <summary>Total de impuestos calculados.</summary>
        public decimal Impuestos { get; set; }

        /// <summary>Monto total final pagado.</summary>
        public decimal Total { get; set; }

        /// <summary>Cantidad acumulada de artículos vendidos.</summary>
        public int CantidadArticulos { get; set; }

        /// <summary>ID de la caja o terminal que emitió la venta.</summary>
        public string CajaId { get; set; } = string.Empty;

        /// <summary>Nombre descriptivo de la caja/terminal.</summary>
        public string CajaNombre { get; set; } = "Caja";

        /// <summary>Nombre del cajero que procesó la venta.</summary>
        public string CajeroNombre { get; set; } = "Cajero";

        /// <summary>Nombre del cliente asociado o Público General.</summary>
        public string ClienteNombre { get; set; } = "Público General";

        /// <summary>Estado administrativo del ticket.</summary>
        public string Estado { get; set; } = EnumExtensiones.ObtenerDescripcion(EstadoTicket.Cobrado); // "Cobrado", "Cancelado", "Devuelto", "Parcial"

        /// <summary>Marca de tiempo de la cancelación total del ticket, o `null` si la venta sigue siendo válida.</summary>
        public DateTime? CanceladoEn { get; set; }

        /// <summary>Nombre de quien realizó la cancelación, o `null` si no aplica.</summary>
        public string? CanceladoPorNombre { get; set; }

        /// <summary>Motivo capturado al momento de la cancelación total, o `null` si no está registrado.</summary>
        public string? MotivoCancelacion { get; set; }

        /// <summary>Formas de pago. Ej: "Efectivo", "Tarjeta", "Mixto".</summary>
        public string FormasPago { get; set; } = "Efectivo";

        /// <summary>Proveedores de cobro electrónico registrados en esta venta, separados por coma (ej: `"mercadopago"`, `"taecel"` o `"mercadopago, taecel"`); `null` en pagos sin terminal.</summary>
        public string? ProveedoresTerminal { get; set; }

        /// <summary>Nombre de la tarifa o lista de precio aplicada en la venta (ej: "Lista 1", "Mayoreo").</summary>
        public string? ListaPrecioNombre { get; set; }

        /// <summary>ID de la lista de precios asociada.</summary>
        public string? ListaPrecioId { get; set; }

        // Propiedades calculadas para simplificar la presentación

        /// <summary>Indica si se encuentra cancelado.</summary>
        public bool EstaCancelado => string.Equals(Estado, EnumExtensiones.ObtenerDescripcion(EstadoTicket.Cancelado), StringComparison.OrdinalIgnoreCase);

        /// <summary>Indica si fue devuelto completamente.</summary>
        public bool EstaDevuelto => string.Equals(Estado, EnumExtensiones.ObtenerDescripcion(EstadoTicket.Devuelto), StringComparison.OrdinalIgnoreCase);

        /// <summary>Indica si tiene devolución parcial.</summary>
        public bool TieneDevolucionParcial => string.Equals(Estado, EnumExtensiones.ObtenerDescripcion(EstadoTicket.DevolucionParcial), StringComparison.OrdinalIgnoreCase) || string.Equals(Estado, "parcial", StringComparison.OrdinalIgnoreCase);

        /// <summary>Indica si tiene cualquier estado administrativo diferente a Cobrado.</summary>
        public bool TieneMovimientoEspecial => EstaCancelado || EstaDevuelto || TieneDevolucionParcial;

        /// <summary>Indica si se aplicó algún descuento (mayor a 0).</summary>
        public bool TieneDescuento => Descuento > 0m;

        /// <summary>Indica si la venta tiene un cliente específico (distinto de Público General).</summary>
        public bool TieneClienteEspecifico => !string.IsNullOrWhiteSpace(ClienteNombre) &&
                                               !string.Equals(ClienteNombre.Trim(), "Público General", StringComparison.OrdinalIgnoreCase) &&
                                               !string.Equals(ClienteNombre.Trim(), "PÚBLICO EN GENERAL", StringComparison.OrdinalIgnoreCase);

        /// <summary>Indica si se aplicó una tarifa o lista especial (distinta de General/Precio General).</summary>
        public bool TieneTarifaEspecifica => !string.IsNullOrWhiteSpace(ListaPrecioNombre) &&
                                              !string.Equals(ListaPrecioNombre.Trim(), "General", StringComparison.OrdinalIgnoreCase) &&
                                              !string.Equals(ListaPrecioNombre.Trim(), "Precio General", StringComparison.OrdinalIgnoreCase) &&
                                              !string.Equals(ListaPrecioNombre.Trim(), "Público General", StringComparison.OrdinalIgnoreCase);

        /// <summary>Indica si la venta se cobró con un terminal electrónico de cualquier proveedor
        /// (`true` si `ProveedoresTerminal` contiene al menos un código).</summary>
        public bool FueCobradoConTerminal => !string.IsNullOrWhiteSpace(ProveedoresTerminal);

        /// <summary>Indica si Mercado Pago figura entre los proveedores registrados en la venta.
        /// Ej: `"mercadopago"` → true; `"taecel"` → false; `"mercadopago, taecel"` → true; `null` → false.</summary>
        public bool EsMercadoPago => !string.IsNullOrWhiteSpace(ProveedoresTerminal) &&
                                     ProveedoresTerminal.Contains("mercadopago", StringComparison.OrdinalIgnoreCase);

        /// <summary>¿Posee pago en efectivo o no tiene formas de pago registradas?</summary>
        public bool TienePagoEfectivo => string.IsNullOrWhiteSpace(FormasPago) ||
                                         FormasPago.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                                                   .Any(f => string.Equals(f, "efectivo", StringComparison.OrdinalIgnoreCase));

        /// <summary>Texto formateado para pantalla del método o métodos de pago utilizados ("Efectivo", "T. Débito [MP]", "Mixto [MP]").</summary>
        public string FormasPagoTexto
        {
            // Empty or whitespace FormasPago is treated as cash, matching TienePagoEfectivo, so
            // tickets with no payment record still show "Efectivo".
            get
            {
                if (string.IsNullOrWhiteSpace(FormasPago))
                    return "Efectivo";

                // Codes are comma-separated; empty entries and surrounding spaces are dropped, so
                // "efectivo, ,tarjeta" yields two codes and counts as mixed.
                var formas = FormasPago.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Any ticket with more than one payment code shows "Mixto", whatever the codes
                // are; the [MP] tag depends only on ProveedoresTerminal, not on which code was the
                // card.
                if (formas.Length > 1)
                    return EsMercadoPago ? "Mixto [MP]" : "Mixto";

                // Lowercased so "Tarjeta_Debito" and "tarjeta_debito" map to the same label; the
                // switch arms must stay lowercase.
                var codigo = formas[0].ToLowerInvariant();
                // Unknown codes fall through and are shown lowercased as they came, e.g. "Cheque"
                // displays as "cheque".
                return codigo switch
                {
                    "efectivo" => "Efectivo",
                    "tarjeta_debito" => EsMercadoPago ? "T. Débito [MP]" : "T. Débito",
                    "tarjeta_credito" => EsMercadoPago ? "T. Crédito [MP]" : "T. Crédito",
                    "tarjeta" => EsMercadoPago ? "Tarjeta [MP]" : "Tarjeta",
                    "transferencia" => "Transferencia",
                    "vales" => "Vales",
                    "credito" => "Crédito",
                    _ => codigo
                };
            }
        }

        /// <summary>Variante visual para el badge de pago (exito/info/advertencia/purpura/neutro).</summary>
        public string VarianteFormaPago
        {
            // The branches here must stay aligned with FormasPagoTexto: same empty-as-cash rule
            // and same comma split.
            get
            {
                if (string.IsNullOrWhiteSpace(FormasPago))
                    return "exito";
                var formas = FormasPago.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Mixed payments always get "advertencia", checked before the single-code rules so
                // a mix containing cash is not shown as "exito".
                if (formas.Length > 1)
                    return "advertencia";
                var codigo = formas[0].ToLowerInvariant();
                if (codigo == "efectivo")
                    return "exito";
                // Any code starting with "tarjeta" (debit, credit or plain) is "info";
                // EsMercadoPago also forces "info" for single non-cash codes such as
                // "transferencia", so this test must stay ahead of the transferencia check.
                if (codigo.StartsWith("tarjeta", StringComparison.Ordinal) || EsMercadoPago)
                    return "info";
                if (codigo == "transferencia")
                    return "purpura";
                // "vales", "credito" and any unknown code end up here.
                return "neutro";
            }
        }

        /// <summary>Texto de formato de la tarifa/lista de precio.</summary>
        public string TarifaFormato => string.IsNullOrWhiteSpace(ListaPrecioNombre) ? "General" : ListaPrecioNombre;

        /// <summary>Variante visual para la tarifa aplicada.</summary>
        public string VarianteTarifa => !string.IsNullOrWhiteSpace(ListaPrecioNombre) && !string.Equals(ListaPrecioNombre.Trim(), "General", StringComparison.OrdinalIgnoreCase) && !string.Equals(ListaPrecioNombre.Trim(), "Precio General", StringComparison.OrdinalIgnoreCase) ? "info" : "neutro";

        /// <summary>Total formateado monetariamente.</summary>
        public string TotalFormato => ManejadorMonedaGalneRen.AFormatoMoneda(Total);

        /// <summary>Subtotal formateado monetariamente.</summary>
        public string SubtotalFormato => ManejadorMonedaGalneRen.AFormatoMoneda(Subtotal);

        /// <summary>Descuento formateado monetariamente.</summary>
        public string DescuentoFormato => ManejadorMonedaGalneRen.AFormatoMoneda(Descuento);

        /// <summary>Fecha y hora formateada dd/MM/yyyy HH:mm.</summary>
        public string FechaFormato => Fecha.ToString("dd/MM/yyyy HH:mm");

        /// <summary>Hora formateada HH:mm.</summary>
        public string HoraFormato => Fecha.ToString("HH:mm");
    }
}
