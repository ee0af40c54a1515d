/*
 * Reacts to edits of the peripheral settings bound to the view: attendance filters, the payment
 * terminal, the ticket printer and templates, the cash drawer and the scale. Nearly every
 * generated property-change hook ends in ProgramarAutoGuardadoOpciones with a confirmation
 * message, so settings persist without an explicit save. Terminal hooks return early while
 * _cargandoConfiguracion is set, so loading stored values does not re-save them or raise warnings.
 * Template edits go through GuardarPlantillaActiva and CargarPlantillaActiva, keyed by
 * TipoComprobanteSeleccionado and _tipoAnterior. Print-mode changes also clear cached preferences
 * in other view models and notify them through _notificador.
 */
using System.Drawing.Printing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Servicios;
using System.Windows.Threading;
using Controls = Wpf.Ui.Controls;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using Wpf.Ui.Appearance;
using Wpf.Ui;

namespace GalneRen.Interfaz.ModelosVista.Configuracion
{
    /// <summary>
    /// Modelo de vista del módulo de periféricos / impresión de tickets.
    /// </summary>
    public partial class ModeloVistaPerifericos : ModeloVistaBase, IActivableVista
    {

        /// <summary>
        /// Resolves the reader from the application service provider on each call; the result is
        /// null when App.Services is null or no ILectorHuellaDigital is registered, so callers must
        /// handle null.
        /// </summary>
        private ILectorHuellaDigital? ObtenerServicioLectorHuellas()
        {
            return App.Services?.GetService(typeof(ILectorHuellaDigital)) as ILectorHuellaDigital;
        }

        partial void OnFechaInicioAsistenciaChanged(DateTime value)
        {
            // The four attendance-filter hooks re-filter the already loaded marks in memory rather
            // than reloading them; while the cache is empty a filter change does nothing.
            if (_cacheMarcajesChecador.Count > 0)
            {
                AplicarFiltrosEnMemoria();
            }
        }

        partial void OnFechaFinAsistenciaChanged(DateTime value)
        {
            if (_cacheMarcajesChecador.Count > 0)
            {
                AplicarFiltrosEnMemoria();
            }
        }

        partial void OnHoraEntradaFiltroChanged(string value)
        {
            if (_cacheMarcajesChecador.Count > 0)
            {
                AplicarFiltrosEnMemoria();
            }
        }

        partial void OnToleranciaMinutosFiltroChanged(int value)
        {
            if (_cacheMarcajesChecador.Count > 0)
            {
                AplicarFiltrosEnMemoria();
            }
        }

        partial void OnTerminalHabilitadaChanged(bool value)
        {
            // Skips both the warning and the autosave while stored configuration is being applied.
            if (_cargandoConfiguracion)
                return;

            // Enabling the terminal with no linked device only warns: with no token the user is
            // told to enter one and detect terminals, otherwise to pick a detected terminal; the
            // enabled state is saved either way.
            if (value && string.IsNullOrWhiteSpace(TerminalDeviceId))
            {
                if (string.IsNullOrWhiteSpace(TokenMercadoPago))
                {
                    MostrarNotificacion("[AVISO] Para cobrar con la terminal, ingresa tu Access Token y pulsa 'Detectar Terminales'.", true);
                }
                else
                {
                    MostrarNotificacion("[AVISO] Selecciona una terminal Point en la lista para vincularla a esta caja.", true);
                }
            }

            ProgramarAutoGuardadoOpciones("Estado de terminal bancaria guardado.");
        }

        partial void OnTerminalTimeoutChanged(int value)
        {
            if (_cargandoConfiguracion)
                return;

            ProgramarAutoGuardadoOpciones("Tiempo de espera de terminal guardado.");
        }

        partial void OnTerminalCobroAutomaticoChanged(bool value)
        {
            if (_cargandoConfiguracion)
                return;

            ProgramarAutoGuardadoOpciones("Preferencia de cobro automático guardada.");
        }

        partial void OnTerminalImprimirVoucherChanged(bool value)
        {
            if (_cargandoConfiguracion)
                return;

            ProgramarAutoGuardadoOpciones("Preferencia de impresión en terminal guardada.");
        }

        partial void OnTokenMercadoPagoChanged(string? value)
        {
            // Clearing the token unlinks the terminal and empties the detected list, because the
            // linked device can no longer be reached without credentials; there is no loading
            // guard here, so this also runs during configuration load.
            if (string.IsNullOrWhiteSpace(value) && !string.IsNullOrWhiteSpace(TerminalDeviceId))
            {
                TerminalDeviceId = string.Empty;
                TerminalNombre = string.Empty;
                TerminalSeleccionada = null;
                TerminalesDetectadas.Clear();
                NotificarCambiosVinculacion();
            }
        }

        partial void OnModoSandboxChanged(bool value)
        {
            // _interrumpiendoCambioModo stops the revert below from re-entering this hook and
            // showing the dialog a second time.
            if (_cargandoConfiguracion || _interrumpiendoCambioModo)
                return;

            // Leaving sandbox (value false) needs explicit confirmation; returning to sandbox only
            // shows an informational notice.
            if (!value)
            {
                bool activar = ConfirmarAccion(
                    "Activar Modo Producción",
                    "¿Deseas activar el Modo Producción para esta terminal?\n\n" +
                    "Al activar Producción:\n" +
                    "• Los cobros enviados a la terminal procesarán cargos bancarios reales a las tarjetas de tus clientes.\n" +
                    "• Los fondos se acreditarán en tu cuenta de Mercado Pago conforme a las comisiones comerciales pactadas.\n" +
                    "• Asegúrate de haber configurado el Access Token obtenido del apartado 'Credenciales de producción' en Mercado Pago Developers.",
                    false,
                    "Activar Producción",
                    "Mantener en Pruebas",
                    (Wpf.Ui.Controls.SymbolRegular)60105);

                if (!activar)
                {
                    // Declining puts ModoSandbox back to true; the generated setter calls this
                    // hook again synchronously, which the flag turns into an immediate return, and
                    // nothing is saved.
                    _interrumpiendoCambioModo = true;
                    ModoSandbox = true;
                    _interrumpiendoCambioModo = false;
                    return;
                }
            }
            else
            {
                MostrarAvisoAccion(
                    "Modo de Pruebas Activado",
                    "Has activado el Modo de Pruebas.\n\n" +
                    "• Los cobros enviados a la terminal serán simulados, sin realizar cargos a tarjetas bancarias ni generar comisiones.\n" +
                    "• Para procesar cobros de prueba, asegúrate de utilizar el Access Token del apartado 'Credenciales de prueba' en Mercado Pago Developers.");
            }

            // Actualizar en Pasarelas de Pago de forma asíncrona para no bloquear hilo UI
            if (!string.IsNullOrWhiteSpace(TokenMercadoPago))
            {
                // Runs only when a token is present; the gateway save is fire-and-forget, and the
                // options autosave after it is also scheduled only when a token exists.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Creates the gateway id on first use so later saves reuse the same
                        // record.
                        if (_pasarelaId == null) _pasarelaId = Guid.NewGuid().ToString("N");

                        // Falls back to the business id from the local connection settings when
                        // the session has none, and to an empty string when that is also missing.
                        string negocioId = string.IsNullOrWhiteSpace(_sesion.NegocioId) ? ConfiguracionConexionLocal.Cargar().NegocioId ?? string.Empty : _sesion.NegocioId;
                        var configDto = new DtoConfiguracionPasarela
                        {
                            PasarelaId = _pasarelaId,
                            NegocioId = negocioId,
                            SucursalId = _sesion.SucursalId,
                            Proveedor = TerminalProveedor,
                            AccessToken = TokenMercadoPago.Trim(),
                            ModoPruebas = value,
                            NombreCuenta = "Mercado Pago (" + (_sesion.SucursalNombre ?? "General") + ")",
                            Activo = true
                        };

                        if (_servicioPasarelas != null)
                        {
                            var respGuardar = await _servicioPasarelas.GuardarConfiguracionAsync(configDto);
                            if (respGuardar.IsExito)
                            {
                                // After a successful save the trimmed token becomes the new
                                // baseline, so TieneCambiosTokenPendientes is re-evaluated against
                                // it.
                                _tokenMercadoPagoOriginal = TokenMercadoPago.Trim();
                                OnPropertyChanged(nameof(TieneCambiosTokenPendientes));
                            }
                        }
                    }
                    catch { }
                });
                ProgramarAutoGuardadoOpciones(value ? "Modo de Pruebas activado." : "Modo Producción activado.");
            }
        }

        partial void OnTerminalSeleccionadaChanged(DtoDispositivoTerminal? value)
        {
            NotificarCambiosVinculacion();
        }

        partial void OnTipoConexionImpresoraChanged(TipoConexionImpresora value)
        {
            ProgramarAutoGuardadoOpciones("Conexión de impresora guardada.");
        }

        partial void OnImpresoraSeleccionadaChanged(string? value)
        {
            // A null or blank selection is not saved, so clearing the list does not overwrite the
            // stored printer.
            if (!string.IsNullOrWhiteSpace(value))
            {
                ProgramarAutoGuardadoOpciones("Impresora seleccionada guardada.");
            }
        }

        partial void OnAnchoPapelChanged(AnchoPapelImpresora value)
        {
            // The preview is rebuilt before saving so it reflects the new paper width.
            ActualizarPreview();
            ProgramarAutoGuardadoOpciones("Ancho de papel de impresión guardado.");
        }

        partial void OnCortarPapelChanged(bool value)
        {
            ProgramarAutoGuardadoOpciones("Preferencia de corte de papel guardada.");
        }

        partial void OnEncabezadoTicketChanged(string value)
        {
            // While a template is being loaded into the editor, the header and footer changes it
            // causes are not written back, previewed or saved.
            if (_cargandoPlantilla) return;
            GuardarPlantillaActiva(TipoComprobanteSeleccionado);
            ActualizarPreview();
            ProgramarAutoGuardadoOpciones("Diseño del ticket guardado.");
        }

        partial void OnPieTicketChanged(string value)
        {
            if (_cargandoPlantilla) return;
            GuardarPlantillaActiva(TipoComprobanteSeleccionado);
            ActualizarPreview();
            ProgramarAutoGuardadoOpciones("Diseño del ticket guardado.");
        }

        /// <summary>
        /// Selects which receipt type's template is being edited and previewed.
        /// </summary>
        [ObservableProperty]
        private TipoComprobanteTicket _tipoComprobanteSeleccionado = TipoComprobanteTicket.Venta;

        partial void OnTipoComprobanteSeleccionadoChanged(TipoComprobanteTicket value)
        {
            // The template being left is saved under the previous type before the new one is
            // loaded; reversing this order would drop unsaved edits or store them under the wrong
            // type.
            GuardarPlantillaActiva(_tipoAnterior);
            _tipoAnterior = value;

            // Actualizar flags de visualización explícitos
            EsPreviewVenta = value == TipoComprobanteTicket.Venta;
            EsPreviewCorte = value == TipoComprobanteTicket.CorteCaja;
            // MovimientoInventario and MovimientoCaja share one preview layout; for example
            // MovimientoCaja sets EsPreviewMovimiento to true and TipoTicketPreview to
            // "movimiento".
            EsPreviewMovimiento = value == TipoComprobanteTicket.MovimientoInventario || value == TipoComprobanteTicket.MovimientoCaja;
            EsPreviewValeEnvase = value == TipoComprobanteTicket.ValeEnvase;

            // Any type not listed, including Venta, falls back to "venta".
            TipoTicketPreview = value switch
            {
                TipoComprobanteTicket.CorteCaja => "corte",
                TipoComprobanteTicket.MovimientoInventario or TipoComprobanteTicket.MovimientoCaja => "movimiento",
                TipoComprobanteTicket.ValeEnvase => "vale_envase",
                _ => "venta"
            };

            CargarPlantillaActiva(value);
            CargarVariablesDisponibles();
            ActualizarPreview();
        }

        partial void OnModoImpresionVentaChanged(ModoImpresionTicketVenta value)
        {
            OnPropertyChanged(nameof(ExplicacionModoImpresionVenta));

            // 1. Invalidar de forma instantánea toda la caché estática de preferencias
            ServicioConfiguracionPerifericos.InvalidarCache();
            ModeloVistaModalCobro.InvalidarCacheModoImpresion();
            ModeloVistaCobro.InvalidarCacheModoImpresion();

            // 2. Emitir evento de notificación en tiempo real hacia los otros modelos
            _notificador?.NotificarPreferenciasModificadas();

            // 3. Guardado automático
            ProgramarAutoGuardadoOpciones("Modo de impresión al cobrar guardado.");
        }

        partial void OnModoImpresionInventarioChanged(ModoImpresionInventario value)
        {
            OnPropertyChanged(nameof(ExplicacionModoImpresionInventario));

            // The default for printing inventory movement receipts follows the mode: every mode
            // except Desactivado turns it on.
            ImprimirComprobanteMovimientoInventarioPorDefecto = value != ModoImpresionInventario.Desactivado;

            // Only the shared peripheral cache is cleared here, unlike the sale-print hook, which
            // also clears the payment view models' caches.
            ServicioConfiguracionPerifericos.InvalidarCache();
            _notificador?.NotificarPreferenciasModificadas();

            ProgramarAutoGuardadoOpciones("Modo de impresión de inventario guardado.");
        }

        partial void OnCajonHabilitadoChanged(bool value)
        {
            ProgramarAutoGuardadoOpciones("Estado de cajón de dinero guardado.");
        }

        partial void OnModoAperturaCajonChanged(ModoAperturaCajon value)
        {
            ProgramarAutoGuardadoOpciones("Modo de apertura de cajón guardado.");
        }

        partial void OnAbrirSoloEnEfectivoChanged(bool value)
        {
            ProgramarAutoGuardadoOpciones("Regla de apertura de cajón guardada.");
        }

        partial void OnTipoBasculaChanged(TipoBascula value)
        {
            ProgramarAutoGuardadoOpciones("Tipo de báscula guardado.");
        }

        partial void OnMarcaBasculaChanged(MarcaBascula value)
        {
            ProgramarAutoGuardadoOpciones("Marca de báscula guardada.");
        }
    }
}
