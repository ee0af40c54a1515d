/*
 * Runs a card charge on a linked bank terminal and lets the cashier cancel, skip, retry or close
 * that charge. IniciarCobroTerminalAsync checks the license, services, linked device, minimum
 * amount, credentials and adapter, then creates a charge order and polls its status once per
 * second until approval, rejection, cancellation, timeout or a token cancel. The methods share
 * _ctsTerminal, which stops the polling loop, and _intentIdActual, which holds the order to cancel
 * remotely. Approval stores _transaccionAprobadaTerminal and hands off to ConfirmarCobroAsync.
 * Every outcome is shown to the UI only through the bound terminal properties.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    public partial class ModeloVistaModalCobro
    {
        // =====================================================================
        // CONTROLES / CANCELACIÓN (EMV Async)
        // =====================================================================

        private async Task IniciarCobroTerminalAsync(decimal monto)
        {
            // The license check is skipped when no license service is injected. It blocks only
            // when a service exists and reports the "terminal_bancaria" module as not allowed.
            if (_servicioLicencia != null && !_servicioLicencia.PuedeOperarModulo("terminal_bancaria"))
            {
                MostrarError("La integración con terminal bancaria no está habilitada en la licencia de esta terminal.");
                return;
            }

            // All three dependencies are dereferenced below without further null checks, so the
            // method has to stop here if any of them is missing.
            if (_fabricaTerminal == null || _servicioPasarelas == null || _configTerminal == null)
            {
                MostrarError("El servicio de terminales de pago no se encuentra disponible.");
                return;
            }

            // The device id is sent with the order and with every status query and cancel call, so
            // a blank id stops the charge before any network call.
            if (string.IsNullOrWhiteSpace(_configTerminal.DeviceId))
            {
                MostrarError("No hay una terminal Point vinculada a esta caja. Ve a Configuración > Impresora y Báscula > Terminal Bancaria.");
                return;
            }

            // Validación de monto mínimo para Mercado Pago
            if (_configTerminal.Proveedor == ProveedorTerminalPago.MercadoPago && monto < 5.00m)
            {
                // The minimum applies only to the Mercado Pago provider. For example, an amount of
                // 4.99 is refused before any order is created, while 5.00 passes.
                MostrarError("Mercado Pago Point requiere un monto mínimo de $5.00 MXN para procesar pagos con tarjeta. Para importes menores, cobra en Efectivo.");
                return;
            }

            // Obtener credencial desencriptada
            var configPasarelaRes = await _servicioPasarelas.ObtenerConfiguracionActivaAsync(_sesion.NegocioId, _sesion.SucursalId, _configTerminal.Proveedor);
            // The active gateway configuration gives both the PasarelaId used to fetch the
            // credential and the ModoPruebas flag passed to every adapter call.
            if (!configPasarelaRes.IsExito || configPasarelaRes.Datos == null)
            {
                MostrarError("No se encontraron credenciales de pasarela activas. Configúralas en Terminal Bancaria.");
                return;
            }

            // The decrypted credential in credencialRes.Datos is reused for order creation and for
            // every poll, so it is fetched only once per charge.
            var credencialRes = await _servicioPasarelas.ObtenerCredencialDesencriptadaAsync(configPasarelaRes.Datos.PasarelaId);
            if (!credencialRes.IsExito || string.IsNullOrWhiteSpace(credencialRes.Datos))
            {
                MostrarError("No se pudo obtener la credencial encriptada de la pasarela.");
                return;
            }

            // Obtener el adaptador de hardware
            var adaptador = _fabricaTerminal.ObtenerAdaptador(_configTerminal.Proveedor);
            // The factory picks the hardware adapter by provider. A null result means that
            // provider has no implementation, and the charge stops with the provider named in the
            // error.
            if (adaptador == null)
            {
                MostrarError($"No hay adaptador implementado para el proveedor '{_configTerminal.Proveedor}'.");
                return;
            }

            // Configurar cancelación manual
            _ctsTerminal?.Cancel();
            // The previous token source is cancelled just before being replaced, so a polling loop
            // still running from an earlier charge stops instead of racing this one. The local ct
            // keeps pointing at this charge's token even if a later call replaces the field.
            _ctsTerminal = new CancellationTokenSource();
            var ct = _ctsTerminal.Token;

            // Actualizar propiedades de UI
            MontoTerminalFormato = monto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
            // The display name falls back to "Terminal Point" when the configured name is blank,
            // and the parsing below works from that value.
            TerminalActivaNombre = !string.IsNullOrWhiteSpace(_configTerminal.NombreTerminal) ? _configTerminal.NombreTerminal : "Terminal Point";

            // Extraer de forma limpia la marca y la serie.
            // Si el nombre tiene el formato "MODELO (SERIE)", extrae SERIE.
            var nombreLimpio = TerminalActivaNombre.Trim();
            // A name such as "Point Smart (ABC123)" gives model "Point Smart" and serial "ABC123".
            // A name without both parentheses becomes the model as a whole, and the serial falls
            // back to the device id.
            if (nombreLimpio.Contains('(') && nombreLimpio.Contains(')'))
            {
                var parenAbre = nombreLimpio.IndexOf('(');
                var parenCierra = nombreLimpio.LastIndexOf(')');
                // IndexOf finds the first '(' and LastIndexOf finds the last ')', so text after a
                // later ')' is dropped from the serial. If ')' comes before '(', only the model is
                // cut and the serial falls back to the device id.
                TerminalModeloLimpio = nombreLimpio.Substring(0, parenAbre).Trim();
                if (parenCierra > parenAbre)
                {
                    // A raw value that starts with "NEWLAND_" and contains "__" keeps only what
                    // follows the last "__". For example, "NEWLAND_X__123" becomes "123". Any
                    // other value is used as it is.
                    var bruto = nombreLimpio.Substring(parenAbre + 1, parenCierra - parenAbre - 1).Trim();
                    // Clean raw MP serial format if extracted from alias
                    TerminalSerieLimpia = (bruto.StartsWith("NEWLAND_", StringComparison.OrdinalIgnoreCase) && bruto.Contains("__")) ? bruto[(bruto.LastIndexOf("__") + 2)..] : bruto;
                }
                else
                {
                    TerminalSerieLimpia = _configTerminal.DeviceId ?? string.Empty;
                }
            }
            else
            {
                TerminalModeloLimpio = nombreLimpio;
                TerminalSerieLimpia = _configTerminal.DeviceId ?? string.Empty;
            }

            // A timeout of zero or less falls back to 90 seconds. This value is the denominator of
            // the progress bar, and the order below repeats the same fallback, so both must stay
            // in step.
            var timeoutSegundos = _configTerminal.TimeoutSegundos > 0 ? _configTerminal.TimeoutSegundos : 90;
            TiempoEsperaTotalTerminal = timeoutSegundos;
            SegundosRestantesTerminal = timeoutSegundos;
            ProgresoTiempoTerminal = 100;
            PasoActualTerminal = 1;
            EsTerminalRechazada = false;
            EsTerminalCancelada = false;
            TituloFalloTerminal = string.Empty;
            MensajeFalloTerminal = string.Empty;
            DetalleFalloTerminal = string.Empty;
            MensajeEstadoTerminal = "Enviando monto a la terminal... Por favor espere.";
            // Every failure flag and text is reset before the wait panel opens, so a retry never
            // shows the previous attempt's rejection.
            MostrarEsperaTerminal = true;
            EstaCancelandoTerminal = false;

            // The try covers order creation and polling. Cancelling the token makes Task.Delay
            // throw OperationCanceledException, and any other exception becomes a
            // communication-error panel.
            try
            {
                // 1. Crear orden de cobro en Mercado Pago Point
                var solicitud = new DtoSolicitudCobroTerminal
                {
                    MontoCentavos = ManejadorMonedaGalneRen.APrecioCentavosLong(monto),
                    Descripcion = "Venta GalneRen - " + (_sesion.CajaNombre ?? "Caja 1"),
                    ReferenciaExterna = $"POS-{DateTime.UtcNow:yyyyMMddHHmmss}-{Guid.NewGuid().ToString("N")[..6]}",
                    CajaId = _sesion.CajaId ?? string.Empty,
                    SucursalId = _sesion.SucursalId ?? string.Empty,
                    UsuarioId = _sesion.UsuarioId ?? string.Empty,
                    DeviceId = _configTerminal.DeviceId,
                    TiempoEsperaSegundos = _configTerminal.TimeoutSegundos > 0 ? _configTerminal.TimeoutSegundos : 90,
                    ImprimirVoucherEnTerminal = _configTerminal.ImprimirVoucherEnTerminal
                };

                // The reference is "POS-" plus a UTC timestamp to the second plus six hex
                // characters of a new GUID, which keeps two charges in the same second apart. If
                // creation fails or returns a blank id, the rejected-state texts are set and the
                // method ends with nothing left to cancel.
                var resIniciar = await adaptador.CrearOrdenCobroAsync(credencialRes.Datos, solicitud, configPasarelaRes.Datos.ModoPruebas, ct);
                if (!resIniciar.IsExito || string.IsNullOrWhiteSpace(resIniciar.Datos))
                {
                    EsTerminalRechazada = true;
                    EsTerminalCancelada = false;
                    TituloFalloTerminal = "No se pudo conectar con la terminal";
                    MensajeFalloTerminal = resIniciar.Mensaje ?? "No se pudo enviar la orden de cobro a la terminal Point.";
                    DetalleFalloTerminal = "Verifica que la terminal esté encendida y conectada a internet, o reintenta.";
                    return;
                }

                // The order id is kept in _intentIdActual so that the cancel, skip and close
                // commands can ask the terminal to cancel it.
                _intentIdActual = resIniciar.Datos;
                PasoActualTerminal = 2;
                MensajeEstadoTerminal = "Acerque, deslice o inserte su tarjeta en la terminal...";

                // 2. Polling de estado de la orden en la terminal
                var timeoutLimite = DateTime.UtcNow.AddSeconds(solicitud.TiempoEsperaSegundos);

                // The loop ends on token cancellation or at the deadline taken from the order's
                // wait time. A failed status query or empty data changes nothing, and the loop
                // simply polls again.
                while (!ct.IsCancellationRequested && DateTime.UtcNow < timeoutLimite)
                {
                    // The countdown is refreshed before and after the one-second pause. For
                    // example, with 45 of 90 seconds left the bar reads 50, and Math.Clamp keeps
                    // it between 0 and 100.
                    var segundosRestan = (int)Math.Max(0, (timeoutLimite - DateTime.UtcNow).TotalSeconds);
                    SegundosRestantesTerminal = segundosRestan;
                    ProgresoTiempoTerminal = Math.Clamp((double)segundosRestan / timeoutSegundos * 100.0, 0.0, 100.0);

                    // Pausa asíncrona de 1 segundo entre consultas
                    await Task.Delay(1000, ct);
                    // This check ends the loop before another query when cancellation arrives just
                    // as the delay completes.
                    if (ct.IsCancellationRequested) break;

                    // Actualizar barra tras el delay
                    segundosRestan = (int)Math.Max(0, (timeoutLimite - DateTime.UtcNow).TotalSeconds);
                    SegundosRestantesTerminal = segundosRestan;
                    ProgresoTiempoTerminal = Math.Clamp((double)segundosRestan / timeoutSegundos * 100.0, 0.0, 100.0);

                    // Consultar orden en Mercado Pago
                    var resEstado = await adaptador.ConsultarEstadoOrdenAsync(credencialRes.Datos, _intentIdActual, _configTerminal.DeviceId, configPasarelaRes.Datos.ModoPruebas, ct);
                    // Approved, Rejected and Cancelled each end the method. Processing only moves
                    // the step indicator to 3. Any other state lets polling go on.
                    if (resEstado.IsExito && resEstado.Datos != null)
                    {
                        var respuestaCobro = resEstado.Datos;

                        // On approval the transaction record is stored in
                        // _transaccionAprobadaTerminal. EnviarCobroTerminalAsync checks that
                        // field, so it will not start a second charge for this sale.
                        if (respuestaCobro.Estado == EstadoTransaccionTerminal.Aprobado)
                        {
                            // The net amount falls back to gross minus commission when the
                            // response gives no positive net. For example, 10000 minus 350 gives
                            // 9650, and Math.Max keeps the result at zero or more. The device id
                            // and model fall back to the configured device, the parsed model, and
                            // then "Point Smart".
                            _transaccionAprobadaTerminal = new TransaccionTerminal
                            {
                                TransaccionId = Guid.NewGuid().ToString("N"),
                                PagoId = respuestaCobro.IdTransaccionExterna,
                                TicketId = string.Empty,
                                SucursalId = _sesion.SucursalId ?? string.Empty,
                                CajaId = _sesion.CajaId ?? string.Empty,
                                UsuarioId = _sesion.UsuarioId ?? string.Empty,
                                Proveedor = _configTerminal.Proveedor,
                                IdTransaccionExterna = respuestaCobro.IdTransaccionExterna,
                                IdOrdenExterna = respuestaCobro.IdOrdenExterna,
                                CodigoAutorizacion = respuestaCobro.CodigoAutorizacion,
                                Estado = EstadoTransaccionTerminal.Aprobado,
                                DetalleEstado = respuestaCobro.Mensaje,
                                MarcaTarjeta = respuestaCobro.MarcaTarjeta,
                                TipoTarjeta = respuestaCobro.TipoTarjeta,
                                BinTarjeta = respuestaCobro.BinTarjeta,
                                UltimosDigitos = respuestaCobro.UltimosDigitos,
                                TitularTarjeta = respuestaCobro.TitularTarjeta,
                                Cuotas = respuestaCobro.Cuotas,
                                MontoCentavos = respuestaCobro.MontoCentavos,
                                MontoNetoCentavos = respuestaCobro.MontoNetoCentavos > 0 ? respuestaCobro.MontoNetoCentavos : Math.Max(0L, respuestaCobro.MontoCentavos - respuestaCobro.ComisionCentavos),
                                DeviceId = string.IsNullOrWhiteSpace(respuestaCobro.DeviceId) ? _configTerminal?.DeviceId ?? string.Empty : respuestaCobro.DeviceId,
                                ModeloTerminal = !string.IsNullOrWhiteSpace(respuestaCobro.ModeloTerminal)
                                    ? respuestaCobro.ModeloTerminal
                                    : (!string.IsNullOrWhiteSpace(TerminalModeloLimpio) ? TerminalModeloLimpio : "Point Smart"),
                                UrlReciboDigital = respuestaCobro.UrlReciboDigital,
                                PayloadRespuesta = respuestaCobro.PayloadRespuesta,
                                CreadoEn = DateTime.UtcNow
                            };

                            // The payment reference reads, for example, "AUT: 123456 [MP] - visa
                            // **** 1234", built from the authorization code, card brand and last
                            // digits.
                            ReferenciaPago = $"AUT: {respuestaCobro.CodigoAutorizacion} [MP] - {respuestaCobro.MarcaTarjeta} **** {respuestaCobro.UltimosDigitos}".Trim();

                            // Sincronizar formas de pago locales según tipo real de plástico
                            if (string.Equals(respuestaCobro.TipoTarjeta, "credit", StringComparison.OrdinalIgnoreCase))
                            {
                                // The active payment form follows the card type the terminal
                                // reports. "credit" selects the tarjeta_credito entry and "debit"
                                // selects tarjeta_debito. Any other type, or a missing entry,
                                // keeps the current form.
                                var fpCred = FormasPagoDisponibles.FirstOrDefault(f => f.Clave == "tarjeta_credito");
                                if (fpCred != null) FormaPagoActiva = fpCred;
                            }
                            else if (string.Equals(respuestaCobro.TipoTarjeta, "debit", StringComparison.OrdinalIgnoreCase))
                            {
                                var fpDeb = FormasPagoDisponibles.FirstOrDefault(f => f.Clave == "tarjeta_debito");
                                if (fpDeb != null) FormaPagoActiva = fpDeb;
                            }

                            // The wait panel is hidden before ConfirmarCobroAsync runs, so the
                            // sale is confirmed with the approved transaction already stored.
                            MostrarEsperaTerminal = false;
                            await ConfirmarCobroAsync();
                            return;
                        }
                        else if (respuestaCobro.Estado == EstadoTransaccionTerminal.Rechazado)
                        {
                            // A rejection sets the rejected flag and clears the cancelled flag, so
                            // the UI shows the rejected version of the failure panel.
                            EsTerminalRechazada = true;
                            EsTerminalCancelada = false;

                            // The terminal's own message, trimmed, wins over each reason's default
                            // text whenever it is not blank.
                            var msgOriginal = respuestaCobro.Mensaje?.Trim() ?? string.Empty;

                            // Each known rejection reason gets its own title and cashier advice.
                            // Any other reason falls to the generic bank-rejection text. The
                            // method then returns, leaving the failure panel up for retry or
                            // close.
                            switch (respuestaCobro.MotivoRechazo)
                            {
                                case MotivoRechazoTerminal.FondosInsuficientes:
                                    TituloFalloTerminal = "Fondos Insuficientes";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "La tarjeta no cuenta con fondos suficientes para cubrir este cobro.";
                                    DetalleFalloTerminal = "Pídele al cliente otra tarjeta de débito/crédito, efectivo o un método de pago alternativo en caja.";
                                    break;

                                case MotivoRechazoTerminal.CodigoSeguridadInvalido:
                                    TituloFalloTerminal = "Código de Seguridad Inválido";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "El código de seguridad (CVV) es incorrecto.";
                                    DetalleFalloTerminal = "Verifica el código de seguridad de 3 o 4 dígitos al reverso o solicita otra tarjeta.";
                                    break;

                                case MotivoRechazoTerminal.TarjetaVencida:
                                    TituloFalloTerminal = "Tarjeta Vencida o Inválida";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "La fecha de vencimiento es incorrecta o expiró.";
                                    DetalleFalloTerminal = "Verifica la vigencia del plástico o solicita al cliente otra tarjeta.";
                                    break;

                                case MotivoRechazoTerminal.TarjetaBloqueadaOInactiva:
                                    TituloFalloTerminal = "Tarjeta Inactiva o Bloqueada";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "La tarjeta no se encuentra activa o está bloqueada por el banco.";
                                    DetalleFalloTerminal = "El banco emisor no autorizó el plástico. Solicita al cliente otra forma de pago.";
                                    break;

                                case MotivoRechazoTerminal.RequiereAutorizacion:
                                    TituloFalloTerminal = "Requiere Autorización Bancaria";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "El banco emisor requiere autorización previa del cliente.";
                                    DetalleFalloTerminal = "Pídele al cliente que autorice la compra desde su app bancaria o utilice otra tarjeta.";
                                    break;

                                case MotivoRechazoTerminal.LimiteIntentosSuperado:
                                    TituloFalloTerminal = "Límite de Intentos Superado";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "Se superó el límite de intentos permitidos con esta tarjeta.";
                                    DetalleFalloTerminal = "Solicita al cliente otra tarjeta o un método de pago alternativo.";
                                    break;

                                case MotivoRechazoTerminal.CobroDuplicado:
                                    TituloFalloTerminal = "Cobro Duplicado";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "Ya se registró un cobro por el mismo monto.";
                                    DetalleFalloTerminal = "Verifica en tu terminal o solicita otro método de pago.";
                                    break;

                                case MotivoRechazoTerminal.CuotasNoPermitidas:
                                    TituloFalloTerminal = "Cuotas No Permitidas";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "La tarjeta no procesa pagos en las cuotas solicitadas.";
                                    DetalleFalloTerminal = "Intenta el cobro en una sola exhibición o solicita otra tarjeta.";
                                    break;

                                case MotivoRechazoTerminal.ErrorLecturaTarjeta:
                                    TituloFalloTerminal = "Error de Lectura";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "Error al leer el chip de la tarjeta.";
                                    DetalleFalloTerminal = "Limpia el chip con cuidado, desliza la tarjeta o intenta nuevamente.";
                                    break;

                                default:
                                    TituloFalloTerminal = "Cobro Rechazado por el Banco";
                                    MensajeFalloTerminal = !string.IsNullOrWhiteSpace(msgOriginal) ? msgOriginal : "La transacción fue rechazada por el banco emisor.";
                                    DetalleFalloTerminal = "Pídele al cliente otra tarjeta o selecciona un método de pago alternativo en caja.";
                                    break;
                            }

                            return;
                        }
                        else if (respuestaCobro.Estado == EstadoTransaccionTerminal.Cancelado)
                        {
                            // A cancel made on the terminal itself is shown as cancelled rather
                            // than rejected, so it gets its own title.
                            EsTerminalRechazada = false;
                            EsTerminalCancelada = true;
                            TituloFalloTerminal = "Cobro Cancelado en Terminal";
                            MensajeFalloTerminal = !string.IsNullOrWhiteSpace(respuestaCobro.Mensaje) ? respuestaCobro.Mensaje : "El cobro fue cancelado en la terminal Point.";
                            DetalleFalloTerminal = "Puedes reintentar el cobro o seleccionar otro método de pago en caja.";
                            return;
                        }
                        else if (respuestaCobro.Estado == EstadoTransaccionTerminal.Procesando)
                        {
                            // Step 3 means the card was read and the bank is still deciding, so
                            // the loop keeps polling without changing the deadline.
                            PasoActualTerminal = 3;
                            MensajeEstadoTerminal = "Procesando pago con el banco emisor...";
                        }
                    }
                }

                // This is reached after a normal loop exit. Only an expired deadline sets the
                // timeout panel. A loop ended by cancellation, which the cancel commands cause,
                // leaves the failure texts empty.
                if (DateTime.UtcNow >= timeoutLimite)
                {
                    EsTerminalRechazada = false;
                    EsTerminalCancelada = true;
                    TituloFalloTerminal = "Tiempo de Espera Agotado";
                    MensajeFalloTerminal = "La terminal no recibió tarjeta en el tiempo límite.";
                    DetalleFalloTerminal = "Verifica que la terminal esté encendida y conectada a internet, o reintenta el cobro.";
                }
            }
            catch (OperationCanceledException)
            {
                // The wait panel is hidden on cancellation only when TieneFalloTerminal is false,
                // so a failure already on screen stays visible.
                if (!TieneFalloTerminal)
                {
                    MostrarEsperaTerminal = false;
                }
            }
            catch (Exception ex)
            {
                // Any other exception, including one from the adapter or from ConfirmarCobroAsync,
                // is shown as a communication failure with the exception message.
                EsTerminalRechazada = true;
                EsTerminalCancelada = false;
                TituloFalloTerminal = "Error de Comunicación con Terminal";
                MensajeFalloTerminal = ex.Message;
                DetalleFalloTerminal = "Verifica la conexión a internet de la terminal Point o intenta el cobro manual.";
            }
        }

        /// <summary>
        /// This command is the user's cancel during the wait. It stops local polling, then asks the
        /// terminal to cancel the pending order by awaiting a fresh lookup of the configuration,
        /// credential and adapter. Afterwards the sale stays open for another payment form.
        /// </summary>
        [RelayCommand]
        public async Task CancelarCobroTerminalAsync()
        {
            // EstaCancelandoTerminal stays true for the whole remote cancel and is cleared in
            // finally, even when the cancel fails.
            EstaCancelandoTerminal = true;
            try
            {
                // Polling is stopped first, so the loop cannot approve or change state while the
                // remote cancel is running.
                _ctsTerminal?.Cancel();

                // The id is copied and the field cleared before the awaits, so another cancel,
                // skip or close triggered meanwhile finds no id and sends no second cancel.
                var intentParaCancelar = _intentIdActual;
                _intentIdActual = null;

                // The remote cancel is skipped when there is no pending order, for example when
                // creation failed, or when a service is missing. Each lookup below also stops
                // quietly on failure.
                if (!string.IsNullOrWhiteSpace(intentParaCancelar) && _configTerminal != null && _servicioPasarelas != null && _fabricaTerminal != null)
                {
                    var configPasarelaRes = await _servicioPasarelas.ObtenerConfiguracionActivaAsync(_sesion.NegocioId, _sesion.SucursalId, _configTerminal.Proveedor);
                    if (configPasarelaRes.IsExito && configPasarelaRes.Datos != null)
                    {
                        var credencialRes = await _servicioPasarelas.ObtenerCredencialDesencriptadaAsync(configPasarelaRes.Datos.PasarelaId);
                        if (credencialRes.IsExito && !string.IsNullOrWhiteSpace(credencialRes.Datos))
                        {
                            var adaptador = _fabricaTerminal.ObtenerAdaptador(_configTerminal.Proveedor);
                            if (adaptador != null)
                            {
                                // No cancellation token is passed, because ct was just cancelled
                                // and would abort this call too.
                                await adaptador.CancelarOrdenCobroAsync(credencialRes.Datos, intentParaCancelar, _configTerminal.DeviceId, configPasarelaRes.Datos.ModoPruebas);
                            }
                        }
                    }
                }
            }
            catch (Exception exCancel)
            {
                // A failed remote cancel is only logged. The finally block still closes the wait
                // panel.
                Log.Warning(exCancel, "Error al cancelar orden en terminal");
            }
            finally
            {
                // Only the flags are reset here. The title and message texts stay until the next
                // charge or until the panel is closed.
                EstaCancelandoTerminal = false;
                MostrarEsperaTerminal = false;
                EsTerminalRechazada = false;
                EsTerminalCancelada = false;
                // El usuario canceló su espera, la venta permanece en curso para cobro en Efectivo
            }
        }

        /// <summary>
        /// This command starts a terminal charge for the full Total only when the active payment
        /// form needs the terminal and no approved transaction is stored yet, which prevents
        /// charging the same sale twice.
        /// </summary>
        [RelayCommand]
        public async Task EnviarCobroTerminalAsync()
        {
            if (DebeCobrarConTerminal(FormaPagoActiva) && _transaccionAprobadaTerminal == null)
            {
                await IniciarCobroTerminalAsync(Total);
            }
        }

        /// <summary>
        /// This command skips the terminal for a manual charge. It stops polling, cancels any
        /// pending order in the background, closes the panel and clears the payment reference so
        /// that no terminal reference stays on the sale.
        /// </summary>
        [RelayCommand]
        public void OmitirTerminalCobroManual()
        {
            _ctsTerminal?.Cancel();
            if (!string.IsNullOrWhiteSpace(_intentIdActual))
            {
                // The background cancel is not awaited, so the UI closes at once. The helper logs
                // its own exceptions, which is why the discarded task has nothing left to surface.
                // The field is cleared right after, so a later command will not cancel the same
                // order again.
                _ = CancelarOrdenTerminalSilenciosaAsync(_intentIdActual, _configTerminal);
                _intentIdActual = null;
            }
            MostrarEsperaTerminal = false;
            EsTerminalRechazada = false;
            EsTerminalCancelada = false;
            ReferenciaPago = string.Empty;
        }

        /// <summary>
        /// This command retries after a failure. It clears the failure and general error state,
        /// works out the amount and starts a new charge, which replaces the token source and gets a
        /// new external reference.
        /// </summary>
        [RelayCommand]
        public async Task ReintentarCobroTerminalAsync()
        {
            EsTerminalRechazada = false;
            EsTerminalCancelada = false;
            TituloFalloTerminal = string.Empty;
            MensajeFalloTerminal = string.Empty;
            DetalleFalloTerminal = string.Empty;
            TieneError = false;
            MensajeError = string.Empty;

            // In combined mode the retry charges the combined part. Otherwise it charges the
            // received amount.
            decimal montoParaTerminal = EsModoCombinado ? MontoParteCombinadaEfectiva : MontoRecibidoEfectivo;
            // A zero or negative amount falls back to the full Total. For example, with nothing
            // received yet, a Total of 250 charges 250.
            if (montoParaTerminal <= 0)
            {
                montoParaTerminal = Total;
            }

            await IniciarCobroTerminalAsync(montoParaTerminal);
        }

        /// <summary>
        /// This command closes the panel. It does the same stop and background cancel as the skip
        /// command, but it also clears the failure texts and the general error. It keeps
        /// ReferenciaPago.
        /// </summary>
        [RelayCommand]
        public void CerrarPanelTerminal()
        {
            _ctsTerminal?.Cancel();
            if (!string.IsNullOrWhiteSpace(_intentIdActual))
            {
                // The configuration passed in is read when the command runs, so the background
                // cancel uses the provider and device active at close time.
                _ = CancelarOrdenTerminalSilenciosaAsync(_intentIdActual, _configTerminal);
                _intentIdActual = null;
            }
            MostrarEsperaTerminal = false;
            EsTerminalRechazada = false;
            EsTerminalCancelada = false;
            TituloFalloTerminal = string.Empty;
            MensajeFalloTerminal = string.Empty;
            DetalleFalloTerminal = string.Empty;
            TieneError = false;
            MensajeError = string.Empty;
        }

        /// <summary>
        /// This helper cancels an order without awaiting from the UI. It repeats the lookup chain
        /// of configuration, credential and adapter, and it stops quietly at any failed step.
        /// </summary>
        private async Task CancelarOrdenTerminalSilenciosaAsync(string intentId, ConfiguracionTerminalPago config)
        {
            // A blank id, a null configuration or a missing service makes the call a no-op, so
            // callers can pass whatever state they hold.
            if (string.IsNullOrWhiteSpace(intentId) || config == null || _servicioPasarelas == null || _fabricaTerminal == null) return;
            try
            {
                var configPasarelaRes = await _servicioPasarelas.ObtenerConfiguracionActivaAsync(_sesion.NegocioId, _sesion.SucursalId, config.Proveedor);
                if (configPasarelaRes.IsExito && configPasarelaRes.Datos != null)
                {
                    var credencialRes = await _servicioPasarelas.ObtenerCredencialDesencriptadaAsync(configPasarelaRes.Datos.PasarelaId);
                    if (credencialRes.IsExito && !string.IsNullOrWhiteSpace(credencialRes.Datos))
                    {
                        var adaptador = _fabricaTerminal.ObtenerAdaptador(config.Proveedor);
                        if (adaptador != null)
                        {
                            await adaptador.CancelarOrdenCobroAsync(credencialRes.Datos, intentId, config.DeviceId, configPasarelaRes.Datos.ModoPruebas);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every exception is caught and logged with the order id, because callers discard
                // the returned task and nobody else would ever see the failure.
                Log.Warning(ex, "[CobroTerminal] Error al cancelar orden en segundo plano {IntentId}", intentId);
            }
        }
    }
}
