/*
 * Backs the checkout modal's payment step: loading payment methods, received-amount commands,
 * split payments of up to two methods, the choice to print or skip the ticket, and the decision to
 * charge through a linked bank terminal. Payment methods are fetched once from the payment-method
 * service and tracked in static fields shared by every instance until InvalidarCacheFormasPago
 * resets them. CargarFormasPagoAsync fills FormasPagoDisponibles on the UI thread and then calls
 * SeleccionarFormaPago with a starting key. Most commands change MontoRecibido, FormaPagoActiva or
 * PagosCombinados and finish with NotificarCambiosCalculados so the derived totals refresh.
 * CargarModoImpresionAsync loads print and terminal settings into instance fields and static
 * caches, which the terminal panel properties and DebeCobrarConTerminal then read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Controls;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    public partial class ModeloVistaModalCobro : ModeloVistaBase
    {
        /// <summary>
        /// Builds a new list on every call with five built-in methods. Among them only cash has
        /// PermiteCambio, the two card entries require both a reference and a terminal, the
        /// client-credit entry is flagged EsCredito, and the transfer entry has no keyboard
        /// shortcut.
        /// </summary>
        private static List<FormaPagoPersonalizada> ObtenerPredeterminadasEnMemoria()
        {
            return new List<FormaPagoPersonalizada>
            {
                new() { Clave = "efectivo",          Nombre = "Efectivo",              Icono = "Money24",         ClaveSat = "01", AtajoTeclado = "F1", PermiteCambio = true,                                              Activo = true, Orden = 1 },
                new() { Clave = "tarjeta_debito",    Nombre = "Tarjeta de Débito",     Icono = "Payment24",       ClaveSat = "28", AtajoTeclado = "F2", RequiereReferencia = true, RequiereTerminal = true,                Activo = true, Orden = 2 },
                new() { Clave = "tarjeta_credito",   Nombre = "Tarjeta de Crédito",    Icono = "Payment24",       ClaveSat = "04", AtajoTeclado = "F3", RequiereReferencia = true, RequiereTerminal = true,                Activo = true, Orden = 3 },
                new() { Clave = "credito",           Nombre = "Crédito Cliente",       Icono = "PersonMoney24",   ClaveSat = "99", AtajoTeclado = "F4", EsCredito = true,                                                 Activo = true, Orden = 4 },
                new() { Clave = "transferencia",     Nombre = "Transferencia SPEI",    Icono = "Receipt24",       ClaveSat = "03",              RequiereReferencia = true, RequiereTerminal = false,                Activo = true, Orden = 5 },
            };
        }

        /// <summary>Invalida el caché. Llamar tras editar métodos de pago en Configuración.</summary>
        public static void InvalidarCacheFormasPago()
        {
            // With the flag cleared, the next CargarFormasPagoAsync call queries the service
            // again, even if an open modal already has methods in its collection.
            _formasPagoDesdeBdCargadas = false;
            _cacheFormasPago = null;
        }

        public async Task CargarFormasPagoAsync(FormaPago formaPagoInicial = FormaPago.Efectivo)
        {
            // Si ya se cargaron y hay datos, no volver a consultar
            if (_formasPagoDesdeBdCargadas && FormasPagoDisponibles.Count > 0)
                return;

            try
            {
                var res = await _servicioFormaPago.ListarFormasPagoAsync(true);

                // On an unsuccessful result or null data nothing is assigned, the flag stays
                // false, and the next call tries again.
                if (res.IsExito && res.Datos != null)
                {
                    // The result is materialized once, so the cache and the bound collection hold
                    // the same method objects.
                    var lista = res.Datos.ToList();
                    _cacheFormasPago          = lista;
                    _formasPagoDesdeBdCargadas = true;

                    // Maps the requested enum to a method key. The generic Tarjeta value maps to
                    // debit, and any value not listed falls back to "efectivo".
                    var claveInicial = formaPagoInicial switch
                    {
                        FormaPago.Efectivo     => "efectivo",
                        FormaPago.TarjetaDebito  => "tarjeta_debito",
                        FormaPago.TarjetaCredito => "tarjeta_credito",
                        FormaPago.Tarjeta        => "tarjeta_debito",
                        FormaPago.Credito        => "credito",
                        FormaPago.Transferencia  => "transferencia",
                        FormaPago.Vales          => "vales",
                        _                        => "efectivo"
                    };

                    // Poblar colección en el hilo UI
                    var app = System.Windows.Application.Current;
                    // When called off the UI thread, Invoke marshals the update synchronously, so
                    // this method does not continue until the collection has been refilled. If
                    // there is no Application, or the caller is already on the dispatcher thread,
                    // the collection is changed directly.
                    if (app != null && !app.Dispatcher.CheckAccess())
                    {
                        app.Dispatcher.Invoke(() =>
                        {
                            FormasPagoDisponibles.Clear();
                            foreach (var f in lista)
                                FormasPagoDisponibles.Add(f);
                            // Passing the key as a string uses the string branch of
                            // SeleccionarFormaPago. For example, "vales" with no matching key
                            // parses as FormaPago.Vales, goes to the enum branch, and ends on the
                            // first available method.
                            SeleccionarFormaPago(claveInicial);
                        });
                    }
                    else
                    {
                        FormasPagoDisponibles.Clear();
                        foreach (var f in lista)
                            FormasPagoDisponibles.Add(f);
                        SeleccionarFormaPago(claveInicial);
                    }
                }
            }
            catch
            {
            }
        }


        [RelayCommand]
        private void EstablecerMontoRecibido(object? valor)
        {
            // Replaces the received amount. Values that cannot be converted leave the amount and
            // the error state unchanged.
            if (ConvertirADecimal(valor, out var monto))
            {
                MontoRecibido = monto;
                TieneError = false;
                NotificarCambiosCalculados();
            }
        }

        [RelayCommand]
        private void AgregarMontoRecibido(object? valor)
        {
            if (ConvertirADecimal(valor, out var monto))
            {
                // Adds the button's value to MontoRecibidoEfectivo instead of replacing it. With
                // MontoRecibidoEfectivo at 200, a press of 50 sets MontoRecibido to 250.
                MontoRecibido = MontoRecibidoEfectivo + monto;
                TieneError = false;
                NotificarCambiosCalculados();
            }
        }

        /// <summary>
        /// Only decimal, int and string are accepted, and any other type returns false with 0.
        /// Strings are tried with the invariant culture first and with the current culture only if
        /// that parse fails, so "12.50" is read the same on every machine.
        /// </summary>
        private static bool ConvertirADecimal(object? valor, out decimal resultado)
        {
            // Maneja cualquier tipo en que el convertidor o el XAML puedan pasar el valor
            switch (valor)
            {
                case decimal d:
                    resultado = d;
                    return true;
                case int i:
                    resultado = i;
                    return true;
                case string s when decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var parsed):
                    resultado = parsed;
                    return true;
                case string s when decimal.TryParse(s, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.CurrentCulture, out var parsed2):
                    resultado = parsed2;
                    return true;
                default:
                    resultado = 0m;
                    return false;
            }
        }

        [RelayCommand]
        private void EstablecerMontoExacto()
        {
            // Sets received equal to Total, so no change is due.
            MontoRecibido = Total;
            TieneError = false;
            NotificarCambiosCalculados();
        }

        [RelayCommand]
        private void SeleccionarFormaPago(object? parametro)
        {
            // The parameter can be a method object, a FormaPago enum value, or a key string. All
            // three paths end either by setting FormaPagoActiva or by taking the enum-only
            // fallback.
            FormaPagoPersonalizada? formaPagoEncontrada = null;

            if (parametro is FormaPagoPersonalizada fpc)
            {
                formaPagoEncontrada = fpc;
            }
            else if (parametro is FormaPago fp)
            {
                // Buscar la forma personalizada que corresponde a este enum
                var claveEsperada = fp switch
                {
                    FormaPago.Efectivo      => "efectivo",
                    FormaPago.TarjetaDebito => "tarjeta_debito",
                    FormaPago.TarjetaCredito => "tarjeta_credito",
                    FormaPago.Tarjeta        => "tarjeta_debito",
                    FormaPago.Credito       => "credito",
                    FormaPago.Transferencia => "transferencia",
                    FormaPago.Vales         => "vales",
                    _ => "efectivo"
                };
                // Looks for the mapped key first and otherwise takes the first loaded method. This
                // result is null only when no methods are loaded.
                formaPagoEncontrada = FormasPagoDisponibles.FirstOrDefault(f => f.Clave == claveEsperada)
                                   ?? FormasPagoDisponibles.FirstOrDefault();

                if (formaPagoEncontrada == null)
                {
                    // Lista vacía: fallar de manera graciosa asignando el enum directamente
                    FormaPagoSeleccionada = fp;
                    // With no method objects loaded, non-cash payments are assumed to be paid
                    // exactly, so the received amount is set to Total. Cash keeps whatever has
                    // been typed.
                    if (fp != FormaPago.Efectivo)
                        MontoRecibido = Total;
                    TieneError = false;
                    NotificarCambiosCalculados();
                    return;
                }
            }
            else if (parametro is string clave)
            {
                // The key match ignores case, so "Efectivo" finds the "efectivo" entry.
                formaPagoEncontrada = FormasPagoDisponibles.FirstOrDefault(f => string.Equals(f.Clave, clave, StringComparison.OrdinalIgnoreCase));

                // A key with no matching method is retried as an enum name, ignoring case. A
                // string that is neither a key nor an enum name leaves the selection unchanged.
                if (formaPagoEncontrada == null && Enum.TryParse<FormaPago>(clave, true, out var fpEnum))
                {
                    SeleccionarFormaPago(fpEnum);
                    return;
                }
            }

            if (formaPagoEncontrada != null)
            {
                FormaPagoActiva = formaPagoEncontrada;
                // Every successful selection resets the terminal toggle to the configured
                // auto-charge setting. It defaults to true when no terminal configuration has been
                // loaded.
                UsarTerminalIntegrada = _configTerminal?.CobroAutomaticoAlSeleccionarTarjeta ?? true;
                NotificarCambiosCalculados();
            }
        }

        [RelayCommand]
        private void AlternarModoCombinado()
        {
            // The error state is cleared on both switches, so a message from the other mode does
            // not carry over.
            EsModoCombinado = !EsModoCombinado;
            TieneError = false;
            MensajeError = string.Empty;

            if (EsModoCombinado)
            {
                // Inicializar MontoParteCombinada con el saldo restante acumulado si hay pagos previos
                if (PagosCombinados.Count == 0)
                {
                    // With no parts yet, the next part starts at the full total. Otherwise it
                    // starts at the remaining balance, so parts added earlier are kept when the
                    // mode is switched off and on again.
                    MontoParteCombinada = Total;
                }
                else
                {
                    MontoParteCombinada = MontoRestanteCombinado;
                }
            }
            else
            {
                // Leaving split mode does not clear PagosCombinados. It only resets the
                // single-payment received amount to Total.
                MontoRecibido = Total;
            }

            NotificarCambiosCalculados();
        }

        [RelayCommand]
        private void AgregarPagoCombinado()
        {
            if (FormaPagoActiva == null)
            {
                MostrarError("Selecciona un método de pago.");
                return;
            }

            // The checks run in this order, and each failure shows a message and adds nothing:
            // selected method, two-part limit, duplicate, positive amount, no-change limits, then
            // credit.
            if (PagosCombinados.Count >= 2)
            {
                MostrarError("El pago mixto solo permite un máximo de 2 métodos de pago.");
                return;
            }

            // Validar si el método de pago ya fue agregado (comparar por ID o por Clave)
            if (PagosCombinados.Any(p =>
                (!string.IsNullOrEmpty(p.FormaPago.FormaPagoId) && p.FormaPago.FormaPagoId == FormaPagoActiva.FormaPagoId) ||
                string.Equals(p.Clave, FormaPagoActiva.Clave, StringComparison.OrdinalIgnoreCase)))
            {
                MostrarError($"El método de pago '{FormaPagoActiva.Nombre}' ya fue agregado. Elimínalo si deseas modificar su monto.");
                return;
            }

            if (MontoParteCombinadaEfectiva <= 0)
            {
                MostrarError("El monto del pago debe ser mayor a cero.");
                return;
            }

            // Validar que si el método no genera cambio (ej. tarjeta o crédito), no exceda el saldo pendiente exacto
            if (!FormaPagoActiva.PermiteCambio && MontoParteCombinadaEfectiva > MontoRestanteCombinado)
            {
                MostrarError($"El pago con {FormaPagoActiva.Nombre} (${MontoParteCombinadaEfectiva:N2}) no puede ser mayor al saldo pendiente por cubrir (${MontoRestanteCombinado:N2}) porque no genera cambio.");
                return;
            }

            // La suma total de los métodos SIN cambio no puede exceder el total de la venta
            if (!FormaPagoActiva.PermiteCambio && (TotalSinCambioCombinado + MontoParteCombinadaEfectiva) > Total)
            {
                MostrarError($"Los pagos sin cambio no pueden exceder el total (${Total:F2}). Solo el efectivo puede entregar cambio.");
                return;
            }

            if (FormaPagoActiva.EsCredito)
            {
                if (ClienteSeleccionado == null)
                {
                    MostrarError("Selecciona un cliente antes de agregar un pago a crédito.");
                    return;
                }

                // Validar límite crediticio
                decimal creditoYaUsadoEnCombinado = PagosCombinados
                    .Where(p => p.EsCredito)
                    .Sum(p => p.Monto);
                decimal creditoNecesario = creditoYaUsadoEnCombinado + MontoParteCombinadaEfectiva;

                if (ClienteSeleccionado.CreditoDisponible < creditoNecesario)
                {
                    MostrarError($"Crédito insuficiente. Disponible: ${ClienteSeleccionado.CreditoDisponible:N2}, Total a cargar: ${creditoNecesario:N2}.");
                    return;
                }
            }

            PagosCombinados.Add(new ItemPagoCombinadoCobro
            {
                FormaPago   = FormaPagoActiva,
                Monto       = MontoParteCombinadaEfectiva,
                Referencia  = ReferenciaParteCombinada
            });

            // The reference is cleared so it is not attached to the next part by mistake.
            ReferenciaParteCombinada = null;
            TieneError = false;

            // Actualizar el monto restante para la siguiente parte
            var nuevoRestante = Math.Max(0m, Total - PagosCombinados.Sum(p => p.Monto));
            MontoParteCombinada = nuevoRestante;

            // Si aún no se llega al máximo de 2, mover la forma de pago activa al primer método no usado (para que se sienta natural)
            if (PagosCombinados.Count < 2)
            {
                // Moves the active method to the first loaded method not yet used, using the same
                // id-or-key rule as the duplicate check. If every method is used, the active one
                // stays as it is.
                var otraDisponible = FormasPagoDisponibles.FirstOrDefault(f => !PagosCombinados.Any(p => 
                    (!string.IsNullOrEmpty(p.FormaPago.FormaPagoId) && p.FormaPago.FormaPagoId == f.FormaPagoId) ||
                    string.Equals(p.Clave, f.Clave, StringComparison.OrdinalIgnoreCase)));
                if (otraDisponible != null)
                    FormaPagoActiva = otraDisponible;
            }

            NotificarCambiosCalculados();
        }

        [RelayCommand]
        private void EliminarPagoCombinado(ItemPagoCombinadoCobro? item)
        {
            // Null items, or items no longer in the list, are ignored and nothing is recalculated.
            if (item != null && PagosCombinados.Contains(item))
            {
                PagosCombinados.Remove(item);
                // After a removal, the next part's amount is recalculated from what is still
                // unpaid.
                var nuevoRestante = Math.Max(0m, Total - PagosCombinados.Sum(p => p.Monto));
                MontoParteCombinada = nuevoRestante;
                TieneError = false;
                NotificarCambiosCalculados();
            }
        }

        [RelayCommand]
        private void LimpiarPagosCombinados()
        {
            PagosCombinados.Clear();
            // Clearing all parts restores the full total as the next part's amount.
            MontoParteCombinada = Total;
            TieneError = false;
            NotificarCambiosCalculados();
        }

        public ModoImpresionTicketVenta? ModoImpresion
        {
            // Reads the instance value first and falls back to the static cache shared across
            // instances. Setting null clears only the instance value, so the getter then returns
            // the cached mode.
            get => _modoImpresionInstancia ?? _modoImpresionCache;
            set
            {
                _modoImpresionInstancia = value;
                if (value.HasValue)
                    _modoImpresionCache = value;
            }
        }

        public static void InvalidarCacheModoImpresion()
        {
            // Only the static caches are cleared. Instances that are already open keep their own
            // print mode and terminal configuration.
            _modoImpresionCache = null;
            _configTerminalCache = null;
        }

        /// <summary>
        /// True only when a charged ticket exists and its change is greater than zero.
        /// </summary>
        public bool TieneCambioPendiente => TicketCobradoPendiente != null && TicketCobradoPendiente.Cambio > 0;

        private async Task CargarModoImpresionAsync()
        {
            // Nothing loads without the configuration service, a session, and a non-empty business
            // id. In that case the terminal properties keep their defaults.
            if (_servicioConfiguracion != null && _sesion != null && !string.IsNullOrEmpty(_sesion.NegocioId))
            {
                try
                {
                    var res = await _servicioConfiguracion.ObtenerConfiguracionAsync(_sesion.NegocioId, _sesion.CajaId);
                    if (res.IsExito && res.Datos != null)
                    {
                        // Each setting is written to the instance field and to its static cache,
                        // so later instances can read the cached print mode through ModoImpresion.
                        _modoImpresionInstancia = res.Datos.Impresora.ModoImpresionVenta;
                        _modoImpresionCache = _modoImpresionInstancia;
                        _configTerminal = res.Datos.TerminalPago;
                        _configTerminalCache = _configTerminal;
                        // The computed properties below read _configTerminal, so each one is
                        // raised by hand after the configuration arrives. If loading throws, the
                        // previous values are kept.
                        UsarTerminalIntegrada = _configTerminal.CobroAutomaticoAlSeleccionarTarjeta;
                        OnPropertyChanged(nameof(TieneTerminalVinculada));
                        OnPropertyChanged(nameof(TerminalCobroAutomatico));
                        OnPropertyChanged(nameof(MostrarPanelTerminalIntegrada));
                        OnPropertyChanged(nameof(MostrarPanelCobroManualTarjeta));
                        OnPropertyChanged(nameof(NombreProveedorVisible));
                        OnPropertyChanged(nameof(NombreTerminalVisible));
                        OnPropertyChanged(nameof(ResumenTerminalIntegrada));
                        OnPropertyChanged(nameof(TextoBotonConfirmar));
                        OnPropertyChanged(nameof(IconoBotonConfirmar));
                    }
                }
                catch
                {
                    // Error silencioso
                }
            }
        }

        [RelayCommand]
        public void ConfirmarImpresionTicket()
        {
            if (TicketCobradoPendiente != null)
            {
                // The ticket is copied to a local first, so the print job keeps this ticket even
                // if TicketCobradoPendiente changes later.
                var ticket = TicketCobradoPendiente;
                // Fire-and-forget. The ticket is handed off at once and does not wait for the
                // print; print errors are logged or shown by ImprimirTicketVentaConfirmadoAsync.
                _ = Task.Run(() => ImprimirTicketVentaConfirmadoAsync(ticket));
                // The sale is finalized right away and does not wait for the print job to finish.
                VentaFinalizada?.Invoke(ticket);
            }
        }

        [RelayCommand]
        public void OmitirImpresionTicket()
        {
            if (TicketCobradoPendiente != null)
            {
                // Finalizes the sale the same way as ConfirmarImpresionTicket, but starts no print
                // job.
                VentaFinalizada?.Invoke(TicketCobradoPendiente);
            }
        }

        public bool TieneSerieTerminalLimpia => !string.IsNullOrWhiteSpace(TerminalSerieLimpia);
        public string TextoTiempoRestante => $"{SegundosRestantesTerminal}s restantes";
        public bool TieneFalloTerminal => EsTerminalRechazada || EsTerminalCancelada;

        /// <summary>
        /// A terminal counts as linked only when it is enabled and has a non-blank DeviceId.
        /// Without a loaded configuration this is false.
        /// </summary>
        public bool TieneTerminalVinculada => _configTerminal?.Habilitado == true && !string.IsNullOrWhiteSpace(_configTerminal?.DeviceId);
        public bool TerminalCobroAutomatico => _configTerminal?.CobroAutomaticoAlSeleccionarTarjeta ?? true;

        /// <summary>
        /// For a card payment outside split mode, exactly one of these two panels is shown, because
        /// the manual condition is the negation of the integrated one. Outside that case both are
        /// hidden.
        /// </summary>
        public bool MostrarPanelTerminalIntegrada => TieneTerminalVinculada && UsarTerminalIntegrada && EsTarjeta && !EsModoCombinado;
        public bool MostrarPanelCobroManualTarjeta => EsTarjeta && !EsModoCombinado && (!TieneTerminalVinculada || !UsarTerminalIntegrada);

        /// <summary>
        /// With no configuration or an unlisted provider, the generic "Terminal Bancaria" label is
        /// shown.
        /// </summary>
        public string NombreProveedorVisible => _configTerminal?.Proveedor switch
        {
            ProveedorTerminalPago.MercadoPago => "Mercado Pago Point",
            ProveedorTerminalPago.Clip => "Clip",
            ProveedorTerminalPago.Getnet => "Getnet",
            _ => "Terminal Bancaria"
        };

        /// <summary>
        /// A configured terminal name takes priority. Otherwise a default name for the provider is
        /// used.
        /// </summary>
        public string NombreTerminalVisible => !string.IsNullOrWhiteSpace(_configTerminal?.NombreTerminal)
            ? _configTerminal!.NombreTerminal!
            : _configTerminal?.Proveedor switch
            {
                ProveedorTerminalPago.MercadoPago => "Point Smart",
                ProveedorTerminalPago.Clip => "Clip Pro",
                ProveedorTerminalPago.Getnet => "Getnet POS",
                _ => "Terminal Bancaria"
            };

        public string ResumenTerminalIntegrada => $"{NombreTerminalVisible} • {NombreProveedorVisible}";

        [RelayCommand]
        public void CambiarAModoManualTerminal()
        {
            // These computed properties depend on UsarTerminalIntegrada, so they are raised here
            // explicitly after the toggle changes.
            UsarTerminalIntegrada = false;
            OnPropertyChanged(nameof(MostrarPanelTerminalIntegrada));
            OnPropertyChanged(nameof(MostrarPanelCobroManualTarjeta));
            OnPropertyChanged(nameof(TextoBotonConfirmar));
            OnPropertyChanged(nameof(IconoBotonConfirmar));
        }

        [RelayCommand]
        public void CambiarAModoTerminalIntegrada()
        {
            // Mirrors CambiarAModoManualTerminal and raises the same four properties.
            UsarTerminalIntegrada = true;
            OnPropertyChanged(nameof(MostrarPanelTerminalIntegrada));
            OnPropertyChanged(nameof(MostrarPanelCobroManualTarjeta));
            OnPropertyChanged(nameof(TextoBotonConfirmar));
            OnPropertyChanged(nameof(IconoBotonConfirmar));
        }

        // Evaluar si se debe cobrar con terminal
        public bool DebeCobrarConTerminal(FormaPagoPersonalizada? fp)
        {
            // 1. No aplica si la terminal no está vinculada o habilitada
            if (_configTerminal == null || !_configTerminal.Habilitado || string.IsNullOrWhiteSpace(_configTerminal.DeviceId))
                return false;

            // 2. La licencia debe permitir el módulo de terminal bancaria
            if (_servicioLicencia != null && !_servicioLicencia.PuedeOperarModulo("terminal_bancaria"))
                return false;

            // 3. Evaluar si la forma de pago es candidata a terminal
            if (fp == null)
                return false;

            // 4. Excluir pagos a crédito o que entregan cambio (Efectivo es el único que da cambio)
            if (fp.EsCredito || fp.PermiteCambio)
                return false;

            // 5. Excluir explícitamente transferencias bancarias SPEI
            if (string.Equals(fp.ClaveSat, "03", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(fp.Clave, "transferencia", StringComparison.OrdinalIgnoreCase) ||
                fp.Clave?.Contains("transferencia", StringComparison.OrdinalIgnoreCase) == true ||
                fp.Clave?.Contains("spei", StringComparison.OrdinalIgnoreCase) == true)
            {
                // This check runs before RequiereTerminal, so a transfer method flagged as needing
                // a terminal still returns false. With no license service the license step is
                // skipped. Cash stops at step 4 because it allows change.
                return false;
            }

            // 6. Si la BD indica que requiere terminal, es candidato directamente
            if (fp.RequiereTerminal)
                return true;

            // 7. Fallback de seguridad: Identificar tarjetas por clave o por clave SAT (04 = Tarjeta de Crédito, 28 = Tarjeta de Débito)
            var claveNormalizada = fp.Clave?.ToLowerInvariant();
            // Reached only when the method is not flagged RequiereTerminal. For example, a key
            // "Tarjeta_Regalo" lowercases to one containing "tarjeta" and returns true. The
            // built-in debit entry never gets here, because it returns true at step 6.
            if (claveNormalizada == "tarjeta_debito" || 
                claveNormalizada == "tarjeta_credito" || 
                claveNormalizada == "tarjeta" ||
                claveNormalizada?.Contains("tarjeta") == true ||
                claveNormalizada?.Contains("terminal") == true ||
                fp.ClaveSat == "04" ||
                fp.ClaveSat == "28")
            {
                return true;
            }

            // Methods that are neither flagged for a terminal nor recognized as cards by key or
            // SAT code are charged without the terminal.
            return false;
        }
    }
}
