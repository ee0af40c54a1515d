/*
 * Maps keyboard shortcut names to point-of-sale actions for the main screen and the payment modal.
 * Each property starts with a default key. DesdeLista overlays stored ConfigAtajoTeclado rows onto
 * those defaults, matching each row by context and action key. Clonar gives an independent copy
 * for editing. ValidarColisiones scans a subset of the main-screen keys and reports the first key
 * used by more than one action. Two properties are aliases of others, so writing one changes the
 * other.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    /// <summary>
    /// Keys are plain strings such as "F5" or "Alt + C"; an empty string leaves an action with no
    /// key.
    /// </summary>
    public class ConfiguracionAtajosCobro
    {
        /// <summary>
        /// Fixed catalogue of key names. Combinations use the "Modifier + Key" form with a space on
        /// each side of the plus, so stored values must use that same spelling to match an entry.
        /// </summary>
        public static readonly string[] TeclasPermitidas = new[]
        {
            "F1", "F2", "F3", "F4", "F5", "F6", "F7", "F8", "F9", "F10", "F11", "F12",
            "Enter", "Insert", "Delete", "Supr", "Home", "End", "PageUp", "PageDown", "Espacio",
            "Alt + A", "Alt + B", "Alt + C", "Alt + D", "Alt + E", "Alt + F", "Alt + G", "Alt + H", "Alt + I", "Alt + K", "Alt + L", "Alt + M", "Alt + N", "Alt + O", "Alt + P", "Alt + R", "Alt + S", "Alt + T", "Alt + U", "Alt + V", "Alt + X", "Alt + Z", "Alt + 1", "Alt + 2", "Alt + 3", "Alt + 4", "Alt + 5", "Alt + Enter", "Alt + Espacio",
            "Ctrl + A", "Ctrl + B", "Ctrl + C", "Ctrl + D", "Ctrl + E", "Ctrl + F", "Ctrl + G", "Ctrl + H", "Ctrl + K", "Ctrl + L", "Ctrl + M", "Ctrl + N", "Ctrl + P", "Ctrl + R", "Ctrl + S", "Ctrl + T", "Ctrl + U", "Ctrl + Enter", "Ctrl + Espacio"
        };

        // ==========================================
        // Atajos POS Principal
        // ==========================================
        public string ArticuloComun { get; set; } = "Insert";
        /// <summary>
        /// Main-screen defaults: each action gets its own key among the actions checked by
        /// ValidarColisiones.
        /// </summary>
        public string BuscarArticulo { get; set; } = "F3";
        public string HistorialTickets { get; set; } = "F4";
        public string Cobrar { get; set; } = "F5";
        public string EnEspera { get; set; } = "F6";
        public string EntradaEfectivo { get; set; } = "F7";
        public string SalidaGasto { get; set; } = "F8";
        public string Bascula { get; set; } = "F9";
        public string VerificadorPrecios { get; set; } = "F10";
        public string CancelarTicket { get; set; } = "Alt + B";
        public string Bloquear { get; set; } = "F12";
        public string RecargasServicios { get; set; } = "Alt + R";
        public string DevolucionEnvases { get; set; } = "Alt + E";
        public string DevolucionVenta { get; set; } = "Alt + D";
        public string AlternarEnvase { get; set; } = "Ctrl + E";
        public string Ayuda { get; set; } = "F1";

        // ==========================================
        // Atajos Modal de Cobro (POS HTML Origen)
        // ==========================================
        public string Descuento { get; set; } = "F4";
        /// <summary>
        /// Alias of Cobrar with no storage of its own, so the cash key in the modal always equals
        /// the main-screen charge key.
        /// </summary>
        public string CobrarEfectivo { get => Cobrar; set => Cobrar = value; }
        public string CobrarTarjeta { get; set; } = "F6";
        public string CancelarPartida { get; set; } = "F7";
        /// <summary>
        /// Alias of ModalConfirmar; both read and write the same value, Enter by default.
        /// </summary>
        public string ConfirmarCobro { get => ModalConfirmar; set => ModalConfirmar = value; }
        public string AbrirCajon { get; set; } = "Alt + C";
        public string CorteCaja { get; set; } = "F10";

        /// <summary>
        /// Modal keys repeat main-screen keys on purpose, such as F5 for Cobrar and ModalEfectivo,
        /// because each set is used in its own context.
        /// </summary>
        public string ModalEfectivo { get; set; } = "F5";
        public string ModalTarjeta { get; set; } = "F6";
        public string ModalCredito { get; set; } = "F4";
        public string ModalConfirmar { get; set; } = "Enter";
        /// <summary>
        /// Returns a new object holding the property defaults above.
        /// </summary>
        public static ConfiguracionAtajosCobro CrearPredeterminada() => new ConfiguracionAtajosCobro();

        /// <summary>
        /// Rows are applied in sequence over a default object, so a later row with the same context
        /// and action wins. Unknown contexts or action keys are ignored and leave the default in
        /// place. A null list throws when the foreach begins.
        /// </summary>
        public static ConfiguracionAtajosCobro DesdeLista(IEnumerable<ConfigAtajoTeclado> atajos)
        {
            var cfg = new ConfiguracionAtajosCobro();
            foreach (var a in atajos)
            {
                // String switches compare case-sensitively, so "POS_Principal" matches no case and
                // that row is skipped.
                switch (a.Contexto)
                {
                    case "pos_principal":
                        switch (a.ClaveAccion)
                        {
                            case "articulo_comun": cfg.ArticuloComun = a.Tecla; break;
                            case "buscar": cfg.BuscarArticulo = a.Tecla; break;
                            // Two action keys are accepted for one target; "historial_tickets" and
                            // "tickets" both set HistorialTickets.
                            case "historial_tickets":
                            case "tickets": cfg.HistorialTickets = a.Tecla; break;
                            case "cobrar":
                            // Writing Cobrar also changes CobrarEfectivo, because that property is
                            // an alias of Cobrar.
                            case "cobrar_efectivo": cfg.Cobrar = a.Tecla; break;
                            case "en_espera": cfg.EnEspera = a.Tecla; break;
                            case "entrada_efectivo": cfg.EntradaEfectivo = a.Tecla; break;
                            case "salida_gasto": cfg.SalidaGasto = a.Tecla; break;
                            case "bascula": cfg.Bascula = a.Tecla; break;
                            case "verificador_precios": cfg.VerificadorPrecios = a.Tecla; break;
                            case "cancelar_ticket":
                            case "limpiar_ticket": cfg.CancelarTicket = a.Tecla; break;
                            case "bloquear": cfg.Bloquear = a.Tecla; break;
                            case "recargas_servicios": cfg.RecargasServicios = a.Tecla; break;
                            case "devolucion_envases": cfg.DevolucionEnvases = a.Tecla; break;
                            case "devolucion_venta": cfg.DevolucionVenta = a.Tecla; break;
                            case "alternar_envase": cfg.AlternarEnvase = a.Tecla; break;
                            case "ayuda": cfg.Ayuda = a.Tecla; break;
                            case "descuento": cfg.Descuento = a.Tecla; break;
                            case "cobrar_tarjeta": cfg.CobrarTarjeta = a.Tecla; break;
                            case "cancelar_partida": cfg.CancelarPartida = a.Tecla; break;
                            case "abrir_cajon": cfg.AbrirCajon = a.Tecla; break;
                            case "corte_caja": cfg.CorteCaja = a.Tecla; break;
                            // A pos_principal row can also set the modal confirm key, as can
                            // modal_confirmar or confirmar under modal_cobro.
                            case "confirmar_cobro": cfg.ModalConfirmar = a.Tecla; break;
                        }
                        break;
                    case "modal_cobro":
                        switch (a.ClaveAccion)
                        {
                            case "modal_efectivo": cfg.ModalEfectivo = a.Tecla; break;
                            case "modal_tarjeta": cfg.ModalTarjeta = a.Tecla; break;
                            case "modal_credito": cfg.ModalCredito = a.Tecla; break;
                            // Synonyms for the same target; whichever row comes last sets
                            // ModalConfirmar.
                            case "modal_confirmar":
                            case "confirmar": cfg.ModalConfirmar = a.Tecla; break;
                        }
                        break;
                }
            }
            // Returns the defaults overlaid with every matching row.
            return cfg;
        }

        /// <summary>
        /// Strings are immutable, so copying each value gives a copy that edits cannot reach back
        /// through. The aliases are not set here because copying Cobrar and ModalConfirmar already
        /// carries them.
        /// </summary>
        public ConfiguracionAtajosCobro Clonar() => new ConfiguracionAtajosCobro
        {
            ArticuloComun = this.ArticuloComun,
            BuscarArticulo = this.BuscarArticulo,
            HistorialTickets = this.HistorialTickets,
            Cobrar = this.Cobrar,
            EnEspera = this.EnEspera,
            EntradaEfectivo = this.EntradaEfectivo,
            SalidaGasto = this.SalidaGasto,
            Bascula = this.Bascula,
            VerificadorPrecios = this.VerificadorPrecios,
            CancelarTicket = this.CancelarTicket,
            Bloquear = this.Bloquear,
            RecargasServicios = this.RecargasServicios,
            DevolucionEnvases = this.DevolucionEnvases,
            DevolucionVenta = this.DevolucionVenta,
            AlternarEnvase = this.AlternarEnvase,
            Ayuda = this.Ayuda,
            Descuento = this.Descuento,
            CobrarTarjeta = this.CobrarTarjeta,
            CancelarPartida = this.CancelarPartida,
            AbrirCajon = this.AbrirCajon,
            CorteCaja = this.CorteCaja,
            ModalEfectivo = this.ModalEfectivo,
            ModalTarjeta = this.ModalTarjeta,
            ModalCredito = this.ModalCredito,
            ModalConfirmar = this.ModalConfirmar
        };

        /// <summary>
        /// Only these fourteen main-screen actions are compared. Modal keys and the other
        /// properties are left out, so the defaults F4 for both HistorialTickets and Descuento pass
        /// without a report.
        /// </summary>
        public string? ValidarColisiones()
        {
            // The labels here are only used in the message; the tuple order sets which action is
            // named first.
            var asignaciones = new List<(string tecla, string accion)>
            {
                (ArticuloComun, "Artículo Común"),
                (BuscarArticulo, "Buscar producto"),
                (HistorialTickets, "Historial de Tickets"),
                (Cobrar, "Cobrar Ticket"),
                (EnEspera, "Venta en Espera"),
                (EntradaEfectivo, "Entrada de Dinero"),
                (SalidaGasto, "Salida / Gasto"),
                (Bascula, "Pesar en Báscula"),
                (VerificadorPrecios, "Verificador de Precios"),
                (CancelarTicket, "Limpiar Ticket"),
                (Bloquear, "Bloquear Pantalla"),
                (DevolucionEnvases, "Devolución de Envases"),
                (DevolucionVenta, "Devolución de Mercancía"),
                (AlternarEnvase, "Alternar Envase Retornable")
            };

            // Blank keys are dropped so disabled actions never collide. Keys are trimmed and
            // grouped ignoring case, so "F5" and "f5 " fall in one group. GroupBy keeps the order
            // of first appearance, so the first duplicated key in the list is the one reported.
            var colisionItem = asignaciones
                .Where(p => !string.IsNullOrWhiteSpace(p.tecla))
                .GroupBy(p => p.tecla.Trim(), StringComparer.OrdinalIgnoreCase)
                .FirstOrDefault(g => g.Count() > 1);

            // Only one collision is reported, even if several keys are duplicated.
            if (colisionItem != null)
            {
                // Joins every action sharing the key, such as "'Cobrar Ticket' y 'Pesar en
                // Báscula'" when Bascula is also set to F5.
                var accionesColisionadas = string.Join(" y ", colisionItem.Select(c => $"'{c.accion}'"));
                return $"La tecla '{colisionItem.Key}' está asignada a más de una acción en el Punto de Venta: {accionesColisionadas}.";
            }
            // Null means no checked key is shared by two actions.
            return null;
        }
    }
}
