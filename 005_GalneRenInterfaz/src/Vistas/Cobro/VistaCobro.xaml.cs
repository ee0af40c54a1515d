/*
 * Hosts the checkout screen: it binds a ModeloVistaCobro as DataContext and answers that view
 * model's request delegates and events by opening modal dialogs and returning their results to it.
 * Those dialogs cover shift opening, variant and composite selection, the generic item, cash
 * movements, the price checker, ticket history, recharges, returns, scale weighing and payment.
 * Keyboard shortcuts arrive by three routes: a window-level PreviewKeyDown attached on Loaded and
 * detached on Unloaded, the scan box's own PreviewKeyDown, and the control's bubbling KeyDown.
 * Each route compares the key with the configured strings in _viewModel.Atajos, runs the first
 * matching command and marks the event handled. Almost every action ends by queuing focus back to
 * the scan box through EnfocarBuscador. The product catalogue grid gets arrow-key navigation, a
 * column count derived from its width, and incremental loading near the bottom of its scroll
 * range.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.Vistas.Caja;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using Serilog;

namespace GalneRen.Interfaz.Vistas.Cobro;

/// <summary>
/// Representa la lógica de interacción para VistaCobro.xaml.
/// </summary>
public partial class VistaCobro : UserControl
{
    /// <summary>
    /// The view model is also the DataContext; the constructor fills its Solicitar* delegates, so
    /// the view model depends on this view to show every dialog.
    /// </summary>
    private readonly ModeloVistaCobro _viewModel;
    /// <summary>
    /// Resolves modals and services on demand inside the delegates; what each call returns depends
    /// on how that type was registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Inicializa una nueva instancia de la clase VistaCobro.
    /// </summary>
    public VistaCobro(ModeloVistaCobro viewModel, IServiceProvider serviceProvider)
    {
        // Must run before anything touches the named elements (TxtCodigoOTexto, ListSugerencias,
        // ItemsControlCatalogo), because they exist only after the XAML is loaded.
        InitializeComponent();
        _viewModel = viewModel;
        _serviceProvider = serviceProvider;
        // Bindings in the XAML resolve against the view model from this point on.
        this.DataContext = _viewModel;

        // Registrar manejador global de teclas a nivel de ventana (evita que el ScrollViewer o el TextBox se coman el F5)
        this.Loaded += (_, _) =>
        {
            // Focusing on load lets a scanner type into the search box as soon as the view
            // appears.
            EnfocarBuscador();
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Removing before adding keeps a single subscription when Loaded fires again, for
                // example after navigating back into the frame; removing a handler that is not
                // attached does nothing.
                window.PreviewKeyDown -= Ventana_PreviewKeyDown;
                window.PreviewKeyDown += Ventana_PreviewKeyDown;
            }
        };
        this.Unloaded += (_, _) =>
        {
            // The window is looked up again here, not captured from Loaded, because the view can
            // be loaded and unloaded several times over its life.
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Detaching stops the window from routing shortcuts to a view that is no longer on
                // screen, on top of the IsVisible guard inside the handler.
                window.PreviewKeyDown -= Ventana_PreviewKeyDown;
            }
        };

        // The view model raises these with a payment method to open the payment dialog, or with no
        // arguments to ask for focus on the scan box.
        _viewModel.SolicitarAperturaModalCobro += AbrirModalCobro;
        // Lets the view model put focus back in the search box after its own operations without
        // holding a reference to the TextBox.
        _viewModel.SolicitarEnfoqueBuscador += EnfocarBuscador;

        // Opens the shift-opening dialog only when this checkout view is what the user is actually
        // looking at.
        _viewModel.SolicitarAperturaTurno += () =>
        {
            // Ventana principal buscando VentanaPrincipal
            var mainWindow = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            var mainWin = mainWindow as VentanaPrincipal;
            // Returns early when the view is hidden or when the main window's frame shows other
            // content. If the window is not a VentanaPrincipal, mainWin is null and only IsVisible
            // decides.
            if (!IsVisible || (mainWin != null && mainWin.FrameContenido?.Content != this)) return;

            // The dialog instance comes from the container, so whatever the registration supplies
            // is reused for this modal.
            var modalTurno = _serviceProvider.GetRequiredService<ModalAperturaTurno>();
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            // WPF rejects an Owner that has never been shown, so the owner is set only when it is
            // visible; otherwise the dialog opens without one.
            if (owner != null && owner.IsVisible)
            {
                modalTurno.Owner = owner;
            }

            // ShowDialog blocks until the dialog closes; true means a shift was opened. The state
            // check is started without being awaited, and the main window's shift indicator is
            // refreshed as well.
            if (modalTurno.ShowDialog() == true)
            {
                _viewModel.VerificarEstadoTurnoCommand.ExecuteAsync(null);
                if (Application.Current?.MainWindow is VentanaPrincipal vp)
                {
                    // Refreshes the shift status shown by the main window too, so it matches the
                    // state this view has just checked again.
                    vp.ActualizarEstadoTurnoAsync();
                }
            }
        };

        // Returns the chosen variant or null. When called off the UI thread, Dispatcher.Invoke
        // runs the same dialog code on the UI thread and blocks the caller until it closes. The
        // async lambda only wraps the synchronous result in a Task.
        _viewModel.SolicitarSeleccionVariante = async (variantes) =>
        {
            // CheckAccess is false on a worker thread; creating or showing a Window there would
            // fail, so the work is marshalled instead.
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() =>
                {
                    try
                    {
                        // The dialog receives the candidate variants directly and is built here
                        // rather than resolved from the container.
                        var modal = new ModalSeleccionVariante(variantes);
                        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                        if (owner != null && owner.IsVisible)
                        {
                            modal.Owner = owner;
                        }

                        // Cancelling or confirming without a selection both give null to the view
                        // model.
                        if (modal.ShowDialog() == true && modal.ProductoSeleccionado != null)
                        {
                            return modal.ProductoSeleccionado;
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are logged and swallowed, so the caller gets null exactly as
                        // if the user had cancelled.
                        Log.Error(ex, "Error al mostrar modal de seleccion de variante.");
                    }
                    return null;
                });
            }

            try
            {
                // Same flow as the marshalled branch, run directly because the call is already on
                // the UI thread.
                var modal = new ModalSeleccionVariante(variantes);
                var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (owner != null && owner.IsVisible)
                {
                    modal.Owner = owner;
                }

                if (modal.ShowDialog() == true && modal.ProductoSeleccionado != null)
                {
                    return modal.ProductoSeleccionado;
                }
            }
            catch (Exception ex)
            {
                // Same logging as the marshalled branch, so a failure here also reaches the caller
                // as null.
                Log.Error(ex, "Error al mostrar modal de seleccion de variante.");
            }
            return null;
        };

        // Returns the components chosen for a composite product, or null. The store-wide setting
        // for selling without stock is passed to the dialog. There is no try/catch here, so an
        // exception ends up in the returned Task instead of becoming null.
        _viewModel.SolicitarSeleccionCompuesto = async (estructura) =>
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() =>
                {
                    // The same stock setting is read at the moment of the call, so a change to the
                    // setting applies to the next dialog.
                    var modal = new ModalSeleccionCompuesto(estructura, _viewModel.PermitirVentaSinStockGeneral);
                    var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                    if (owner != null && owner.IsVisible)
                    {
                        modal.Owner = owner;
                    }

                    // A null component list after confirming is treated like a cancel.
                    if (modal.ShowDialog() == true && modal.ComponentesSeleccionados != null)
                    {
                        return modal.ComponentesSeleccionados;
                    }
                    return null;
                });
            }

            // Direct UI-thread path with the same construction and owner rules as the marshalled
            // branch.
            var modal = new ModalSeleccionCompuesto(estructura, _viewModel.PermitirVentaSinStockGeneral);
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                modal.Owner = owner;
            }

            if (modal.ShowDialog() == true && modal.ComponentesSeleccionados != null)
            {
                return modal.ComponentesSeleccionados;
            }
            return null;
        };

        // Both branches share MostrarModalArticuloComun; only the thread it runs on differs.
        _viewModel.SolicitarArticuloComun = async () =>
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() => MostrarModalArticuloComun());
            }

            return MostrarModalArticuloComun();
        };

        // The movement type from the view model presets the dialog. The result is a tuple
        // (registered, amount, concept, isExit), or null when the dialog is cancelled or reports
        // no success.
        _viewModel.SolicitarMovimientoCajaRapido = async (tipo) =>
        {
            if (!Dispatcher.CheckAccess())
            {
                return Dispatcher.Invoke(() =>
            {
                // Resolved from the container because the dialog needs injected services to
                // register the movement.
                var modalMov = _serviceProvider.GetRequiredService<ModalMovimientoCaja>();
                var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (owner != null && owner.IsVisible)
                {
                    modalMov.Owner = owner;
                }

                // Must be called before ShowDialog so the dialog opens already set to the
                // requested entry or exit type.
                modalMov.IniciarParaTipo(tipo);

                if (modalMov.ShowDialog() == true && modalMov.Exitoso)
                {
                    var mov = modalMov.UltimoMovimientoRegistrado;
                    var monto = mov?.Monto ?? 0m;
                    var concepto = mov?.Concepto ?? string.Empty;
                    // isExit is true when the movement's Tipo equals the description of
                    // TipoMovimientoCaja.Salida or the literal "salida", ignoring case. If no
                    // movement was recorded, the amount is 0, the concept is empty and isExit is
                    // false.
                    var esSalida = string.Equals(mov?.Tipo, TipoMovimientoCaja.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ||
                                   string.Equals(mov?.Tipo, "salida", StringComparison.OrdinalIgnoreCase);

                    return (true, monto, concepto, esSalida);
                }
                // The explicit nullable-tuple cast gives both return statements one type, so the
                // Invoke result is (bool, decimal, string, bool)?.
                return ((bool, decimal, string, bool)?)null;
            });
            }

            // UI-thread copy of the marshalled block; any change to the tuple has to be made in
            // both places.
            var modalMovRapido = _serviceProvider.GetRequiredService<ModalMovimientoCaja>();
            var ownerRapido = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (ownerRapido != null && ownerRapido.IsVisible)
            {
                modalMovRapido.Owner = ownerRapido;
            }

            modalMovRapido.IniciarParaTipo(tipo);

            if (modalMovRapido.ShowDialog() == true && modalMovRapido.Exitoso)
            {
                var mov = modalMovRapido.UltimoMovimientoRegistrado;
                var monto = mov?.Monto ?? 0m;
                var concepto = mov?.Concepto ?? string.Empty;
                // Same exit test as the marshalled branch: a case-insensitive match on the enum
                // description or on "salida".
                var esSalida = string.Equals(mov?.Tipo, TipoMovimientoCaja.Salida.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ||
                               string.Equals(mov?.Tipo, "salida", StringComparison.OrdinalIgnoreCase);

                return (true, monto, concepto, esSalida);
            }
            return ((bool, decimal, string, bool)?)null;
        };

        // Runs synchronously on the calling thread and returns an already completed task. A
        // product picked in the price checker is added to the ticket with quantity 1.
        _viewModel.SolicitarVerificadorPrecios = () =>
        {
            // The catalogue service is resolved and passed in by hand because this dialog is
            // created with new rather than from the container.
            var modal = new ModalVerificadorPrecios(_serviceProvider.GetRequiredService<IServicioCatalogo>());
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                modal.Owner = owner;
            }

            if (modal.ShowDialog() == true && modal.ProductoSeleccionado != null)
            {
                _viewModel.AgregarProductoAlTicket(modal.ProductoSeleccionado, 1m);
            }

            // Focus goes back to the scan box whether or not a product was added.
            EnfocarBuscador();
            return Task.CompletedTask;
        };

        // Shows ticket history and reloads the view model through OnActivarAsync only when the
        // dialog reports changes; the reload is awaited before focus returns.
        _viewModel.SolicitarHistorialTickets = async () =>
        {
            var modal = _serviceProvider.GetRequiredService<ModalHistorialTickets>();
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                modal.Owner = owner;
            }

            // The dialog result is ignored; only HuboCambios decides whether to reload.
            modal.ShowDialog();

            if (modal.HuboCambios)
            {
                await _viewModel.OnActivarAsync();
            }

            EnfocarBuscador();
        };

        // Three gates come before the dialog: a hidden recharge button does nothing, and a license
        // that excludes the module shows an error alert. If no license service is registered,
        // GetService returns null and the license check is skipped.
        _viewModel.SolicitarRecargasServicios = () =>
        {
            if (!_viewModel.MostrarBotonRecargas) return Task.CompletedTask;

            // Verificar que la licencia incluya el módulo
            var licSvcRec = _serviceProvider.GetService<IServicioLicencia>();
            if (licSvcRec != null && !licSvcRec.PuedeOperarModulo("recargas_servicios"))
            {
                _viewModel.MostrarAlerta("El módulo de Recargas y Servicios no está incluido en la licencia oficial de esta terminal.", "error");
                return Task.CompletedTask;
            }

            // Resolved only after both gates pass, so a blocked request never creates the dialog.
            var modal = _serviceProvider.GetRequiredService<ModalRecargasServicios>();
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                modal.Owner = owner;
            }

            // The item built by the dialog goes to the top of the ticket and is selected; totals
            // are recalculated explicitly because the collection was changed directly.
            if (modal.ShowDialog() == true && modal.ItemParaTicket != null)
            {
                // Insertar arriba en la lista de compra
                _viewModel.Partidas.Insert(0, modal.ItemParaTicket);
                // Selecting the new line makes it the target of line-level shortcuts such as
                // quantity changes or Delete.
                _viewModel.PartidaSeleccionada = modal.ItemParaTicket;
                _viewModel.RefrescarTotales();

                // Guardar la transacción activa dentro del ViewModel para enlazarla durante la venta
                _viewModel.SolicitudServicioActiva = modal.SolicitudParaCobro;
            }

            EnfocarBuscador();
            return Task.CompletedTask;
        };

        // Reloads the view model only when the bottle return actually succeeded; closing the
        // dialog without a return leaves the ticket as it is.
        _viewModel.SolicitarDevolucionEnvases = async () =>
        {
            var modal = _serviceProvider.GetRequiredService<ModalDevolucionEnvase>();
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                modal.Owner = owner;
            }

            // The dialog result is ignored; only DevolucionExitosa decides whether to reload.
            modal.ShowDialog();

            if (modal.DevolucionExitosa)
            {
                await _viewModel.OnActivarAsync();
            }

            EnfocarBuscador();
        };

        // Same pattern as the bottle return: reload on success, then refocus the scan box.
        _viewModel.SolicitarDevolucionVenta = async () =>
        {
            var modal = _serviceProvider.GetRequiredService<ModalDevolucionVenta>();
            var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            if (owner != null && owner.IsVisible)
            {
                modal.Owner = owner;
            }

            modal.ShowDialog();

            if (modal.DevolucionExitosa)
            {
                await _viewModel.OnActivarAsync();
            }

            EnfocarBuscador();
        };

        // Weighs a product before it is added, starting from pesoInicial. The dialog also gets the
        // configured scale shortcut. Only a confirmed weight above zero is returned; zero,
        // negative, cancel or an exception all give null. The try covers both the marshalled and
        // the direct branch.
        _viewModel.SolicitarPesajeBascula = async (producto, pesoInicial) =>
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    return Dispatcher.Invoke(() =>
                    {
                        var bascula = _serviceProvider.GetRequiredService<IServicioBascula>();
                        // The scale service and the shortcut string are handed to the dialog,
                        // which is built here rather than resolved from the container.
                        var modal = new ModalPesajeBascula(producto, bascula, pesoInicial, _viewModel.Atajos.Bascula);
                        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                        if (owner != null && owner.IsVisible)
                        {
                            modal.Owner = owner;
                        }

                        // A confirmed reading of 0 is treated like a cancel, so the caller never
                        // receives a zero weight.
                        if (modal.ShowDialog() == true && modal.PesoFinal > 0)
                        {
                            return modal.PesoFinal;
                        }
                        return (decimal?)null;
                    });
                }

                var bascula = _serviceProvider.GetRequiredService<IServicioBascula>();
                // Direct UI-thread copy of the marshalled branch, with the same weight rule.
                var modalEscondido = new ModalPesajeBascula(producto, bascula, pesoInicial, _viewModel.Atajos.Bascula);
                var ownerEscondido = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (ownerEscondido != null && ownerEscondido.IsVisible)
                {
                    modalEscondido.Owner = ownerEscondido;
                }

                if (modalEscondido.ShowDialog() == true && modalEscondido.PesoFinal > 0)
                {
                    return modalEscondido.PesoFinal;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one inside Dispatcher.Invoke, is logged and becomes null
                // for the caller.
                Log.Error(ex, "Error al mostrar modal de pesaje en báscula.");
            }
            return null;
        };

        // Same as SolicitarPesajeBascula but for a line already on the ticket; this dialog
        // constructor takes the line and no initial weight.
        _viewModel.SolicitarPesajePartida = async (partida) =>
        {
            try
            {
                if (!Dispatcher.CheckAccess())
                {
                    return Dispatcher.Invoke(() =>
                    {
                        var bascula = _serviceProvider.GetRequiredService<IServicioBascula>();
                        // The line itself is passed, so the dialog can show what is being weighed
                        // again.
                        var modal = new ModalPesajeBascula(partida, bascula, _viewModel.Atajos.Bascula);
                        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                        if (owner != null && owner.IsVisible)
                        {
                            modal.Owner = owner;
                        }

                        // As with product weighing, only a positive confirmed weight is returned.
                        if (modal.ShowDialog() == true && modal.PesoFinal > 0)
                        {
                            return modal.PesoFinal;
                        }
                        return (decimal?)null;
                    });
                }

                var bascula = _serviceProvider.GetRequiredService<IServicioBascula>();
                // Direct UI-thread branch; the result rules match the marshalled one.
                var modalTicket = new ModalPesajeBascula(partida, bascula, _viewModel.Atajos.Bascula);
                var ownerTicket = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (ownerTicket != null && ownerTicket.IsVisible)
                {
                    modalTicket.Owner = ownerTicket;
                }

                if (modalTicket.ShowDialog() == true && modalTicket.PesoFinal > 0)
                {
                    return modalTicket.PesoFinal;
                }
            }
            catch (Exception ex)
            {
                // Logged and swallowed, so the view model sees null and keeps the line's current
                // quantity handling.
                Log.Error(ex, "Error al mostrar modal de pesaje para partida de ticket.");
            }
            return null;
        };

        // Global KeyDown handler for the VistaCobro root UserControl.
        this.KeyDown += VistaCobro_KeyDown;
    }

    // ─── Atajos de teclado ──────────────────────────────────────────

    /// <summary>Normaliza la tecla real evitando la captura de operadores del sistema (ALT).</summary>
    private static Key ObtenerTeclaReal(KeyEventArgs e)
    {
        // WPF reports Alt combinations, and a bare F10, as Key.System and puts the real key in
        // SystemKey. For example, Alt+F arrives as Key.System with SystemKey F, and this returns
        // F.
        return e.Key == Key.System ? e.SystemKey : e.Key;
    }

    /// <summary>Determina si la combinación de teclas coincide con el atajo configurado (soporta soltar la tecla de modificador primero).</summary>
    private static bool CoincideTecla(KeyEventArgs e, string? atajoConfigurado)
    {
        // Parses a configured string such as "Ctrl+Shift+P" and compares it with the key and the
        // live modifier state. A null or blank string never matches.
        if (string.IsNullOrWhiteSpace(atajoConfigurado)) return false;

        var teclaReal = ObtenerTeclaReal(e);
        // Modifiers are read from Keyboard at this moment, not from the event, so they reflect the
        // keys held down while the event is processed.
        var modifiers = Keyboard.Modifiers;

        // Tokens are split on '+', trimmed, and empty ones dropped. A shortcut whose key is '+'
        // therefore leaves no key name and never matches.
        var partes = atajoConfigurado.Split(['+'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Reached by strings made only of separators, such as "+".
        if (partes.Length == 0) return false;

        bool requiereAlt = false;
        bool requiereCtrl = false;
        bool requiereShift = false;
        string teclaNombre = string.Empty;

        foreach (var parte in partes)
        {
            // Modifier names are matched upper-case; any other token becomes the key name as
            // written, and the last such token wins.
            var p = parte.ToUpperInvariant();
            if (p == "ALT") requiereAlt = true;
            else if (p == "CTRL" || p == "CONTROL") requiereCtrl = true;
            else if (p == "SHIFT") requiereShift = true;
            else teclaNombre = parte;
        }

        // Verificar si los modificadores coinciden
        bool tieneAlt = modifiers.HasFlag(ModifierKeys.Alt);
        // Modifiers must match exactly in both directions. "F5" does not fire while Ctrl is held,
        // and "Ctrl+B" does not fire for Ctrl+Shift+B.
        bool tieneCtrl = modifiers.HasFlag(ModifierKeys.Control);
        bool tieneShift = modifiers.HasFlag(ModifierKeys.Shift);

        // Alt is compared with the modifier state only; the key itself is taken from SystemKey by
        // ObtenerTeclaReal.
        if (requiereAlt != tieneAlt) return false;
        if (requiereCtrl != tieneCtrl) return false;
        if (requiereShift != tieneShift) return false;

        // Verificar el nombre de la tecla (sea coincidencia exacta o excepciones como Supr y Espacio)
        if (string.Equals(teclaReal.ToString(), teclaNombre, StringComparison.OrdinalIgnoreCase))
            return true;

        // The direct name test covers enum names such as "F5" or "Delete"; these aliases also
        // accept the Spanish names "Supr" and "Espacio".
        if (teclaReal == Key.Delete && (teclaNombre.Equals("Supr", StringComparison.OrdinalIgnoreCase) || teclaNombre.Equals("Delete", StringComparison.OrdinalIgnoreCase)))
            return true;

        // "Espacio" is the Spanish alias; "Space" is also accepted explicitly.
        if (teclaReal == Key.Space && (teclaNombre.Equals("Espacio", StringComparison.OrdinalIgnoreCase) || teclaNombre.Equals("Space", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Key.Return and Key.Enter share one value, so both spellings are accepted no matter which
        // name ToString picks; "Intro" is the Spanish alias.
        if (teclaReal == Key.Return && (teclaNombre.Equals("Enter", StringComparison.OrdinalIgnoreCase) || teclaNombre.Equals("Intro", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Números fila superior
        if (teclaReal >= Key.D0 && teclaReal <= Key.D9 && teclaNombre.Equals(((int)teclaReal - (int)Key.D0).ToString(), StringComparison.OrdinalIgnoreCase))
            return true;

        // Números teclado numérico
        if (teclaReal >= Key.NumPad0 && teclaReal <= Key.NumPad9 && teclaNombre.Equals(((int)teclaReal - (int)Key.NumPad0).ToString(), StringComparison.OrdinalIgnoreCase))
            return true;

        // A digit shortcut like "3" has already matched above through the offset from D0 or
        // NumPad0 (D3 − D0 = 3), so it fires from either the top row or the numeric keypad.
        return false;
    }

    /// <summary>Sobrecarga legacy por compatibilidad con código existente que use una tecla y texto configurado.</summary>
    private static bool CoincideTecla(Key teclaPresionada, string? teclaConfigurada)
    {
        // Key-only comparison used by VistaCobro_KeyDown: modifiers are ignored, so "F5" also
        // fires with Ctrl+F5. A string that contains a modifier, such as "Ctrl+X", is compared
        // whole against the key name and never matches.
        if (string.IsNullOrWhiteSpace(teclaConfigurada)) return false;

        // Only surrounding spaces are removed; case is ignored by the comparisons that follow.
        var nombreNormalizado = teclaConfigurada.Trim();

        // Coincidencia directa por nombre de la tecla
        if (string.Equals(teclaPresionada.ToString(), nombreNormalizado, StringComparison.OrdinalIgnoreCase))
            return true;

        // Alias de teclas para compatibilidad con teclados españoles
        // Key.Delete = Supr en teclados EU/ES, Key.Space = Espacio en español
        if (teclaPresionada == Key.Delete && (nombreNormalizado.Equals("Supr", StringComparison.OrdinalIgnoreCase) || nombreNormalizado.Equals("Delete", StringComparison.OrdinalIgnoreCase)))
            return true;
        // Key.Space already matches "Space" through the direct name test, so only the Spanish
        // alias needs its own check here.
        if (teclaPresionada == Key.Space && nombreNormalizado.Equals("Espacio", StringComparison.OrdinalIgnoreCase))
            return true;

        // No modifier handling exists in this overload, so anything not matched by name or alias
        // ends here.
        return false;
    }

    /// <summary>
    /// Captura de atajos a nivel de ventana (da prioridad absoluta e inmune al ScrollViewer y TextBox)
    /// </summary>
    private void Ventana_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The window raises this for every key, even while another page or a dialog owned by the
        // window is active; the visibility check limits it to when this view is shown. Because it
        // tunnels from the window, it runs before the TextBox or ScrollViewer can consume the key.
        // The first matching shortcut wins, so the order below decides between clashing
        // configurations.
        if (!IsVisible) return;
        // Read on every key press, so changes to the shortcut configuration apply immediately
        // without attaching handlers again.
        var atajos = _viewModel.Atajos;

        // F2 Artículo Común
        if (CoincideTecla(e, atajos.ArticuloComun))
        {
            // Async commands are started without awaiting; the handler returns at once and the
            // command continues on its own.
            _viewModel.AbrirModalArticuloComunCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }
        
        // F3 Buscar Artículo
        if (CoincideTecla(e, atajos.BuscarArticulo))
        {
            // Finding an item only means moving focus to the scan box; no command is involved.
            EnfocarBuscador();
            e.Handled = true;
            return;
        }

        // F5 / F6 Cobrar y Efectivo Rápido
        if (CoincideTecla(e, atajos.Cobrar) || CoincideTecla(e, atajos.CobrarEfectivo))
        {
            // Both configured shortcuts start the same command.
            _viewModel.IniciarCobroCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // F8 En Espera
        if (CoincideTecla(e, atajos.EnEspera))
        {
            // Starts the hold command without awaiting, then marks the key handled.
            _viewModel.AccionVentaEnEsperaCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }
        
        // F7 Entrada de efectivo
        if (CoincideTecla(e, atajos.EntradaEfectivo))
        {
            // The literal argument tells the shared cash-movement command which type to register.
            _viewModel.RegistrarMovimientoCajaRapidoCommand.ExecuteAsync("entrada");
            e.Handled = true;
            return;
        }

        // F9 Salida / Gasto
        if (CoincideTecla(e, atajos.SalidaGasto))
        {
            _viewModel.RegistrarMovimientoCajaRapidoCommand.ExecuteAsync("salida");
            e.Handled = true;
            return;
        }

        // Ctrl+P Báscula del producto
        if (CoincideTecla(e, atajos.Bascula))
        {
            // After the weighing command the scan box gets focus again, ready for the next scan.
            _viewModel.PesarPartidaSeleccionadaCommand.Execute(null);
            EnfocarBuscador();
            e.Handled = true;
            return;
        }

        // F10 Verificador de precios
        if (CoincideTecla(e, atajos.VerificadorPrecios))
        {
            // The price-checker delegate refocuses the search box itself, so no refocus is needed
            // here.
            _viewModel.AbrirVerificadorPreciosCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // F11 Historial de tickets
        if (CoincideTecla(e, atajos.HistorialTickets))
        {
            // The history delegate also handles refocusing after its dialog closes.
            _viewModel.AbrirHistorialTicketsCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // F4 Devolución de Envases
        if (CoincideTecla(e, atajos.DevolucionEnvases))
        {
            // Bottle returns are checked before sale returns; if both used the same key, only this
            // one would run.
            _viewModel.AbrirDevolucionEnvasesCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Devolución de Venta
        if (CoincideTecla(e, atajos.DevolucionVenta))
        {
            // Sale return is handled here and in VistaCobro_KeyDown, but not in the scan box's
            // preview handler.
            _viewModel.AbrirDevolucionVentaCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Ctrl + E Alternar Envase (conserva soporte clásico)
        if (CoincideTecla(e, atajos.AlternarEnvase) || ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && ObtenerTeclaReal(e) == Key.E))
        {
            // Ctrl+E is accepted besides the configured shortcut; the mask test lets it fire even
            // with Shift or Alt also held.
            _viewModel.AlternarEnvaseGarantiaCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Cancelar Ticket
        if (CoincideTecla(e, atajos.CancelarTicket))
        {
            // Cancelling the ticket here does not refocus; the VistaCobro_KeyDown version does.
            _viewModel.CancelarTicketCommand.Execute(null);
            e.Handled = true;
            return;
        }

        // Ctrl+B Bloquear sesión
        if (CoincideTecla(e, atajos.Bloquear))
        {
            // Locking is done by the main window; the key is marked handled even when the main
            // window is not a VentanaPrincipal.
            if (Application.Current?.MainWindow is VentanaPrincipal vp)
            {
                vp.BloquearSesion();
            }
            e.Handled = true;
            return;
        }

        // Supr / Delete eliminar partida
        if (ObtenerTeclaReal(e) == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
        {
            // Delete is left to a focused TextBox that has text or a selection, so it still edits
            // text. With an empty ticket the key is not handled and carries on to other handlers.
            if (Keyboard.FocusedElement is TextBox tb && (!string.IsNullOrEmpty(tb.Text) || tb.SelectionLength > 0))
                return;
            if (_viewModel.Partidas.Count > 0)
            {
                _viewModel.EliminarPartidaCommand.Execute(null);
                EnfocarBuscador();
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Devuelve el foco a la barra superior de captura de códigos de barras o a la lista de sugerencias.
    /// Se ejecuta con prioridad Input para que el foco llegue en cuanto la vista se renderice,
    /// garantizando foco inmediato sin retrasos artificiales en la cajera.
    /// </summary>
    public void EnfocarBuscador()
    {
        // Queued at Input priority so it runs after the current event and any pending layout,
        // which lets it work from Loaded or from inside a key handler. SelectAll makes the next
        // scan replace any leftover text instead of appending to it.
        Dispatcher.InvokeAsync(() =>
        {
            TxtCodigoOTexto.Focus();
            TxtCodigoOTexto.SelectAll();
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Gestiona las teclas rápidas y flechas del teclado sobre la barra de escaneo.
    /// </summary>
    private void TxtCodigoOTexto_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Repeats most window-level shortcuts (not BuscarArticulo, Bascula or DevolucionVenta) for
        // when the window handler did not see or match the key. After those it drives keyboard
        // navigation of the suggestion list and the move down into the catalogue.
        var atajos = _viewModel.Atajos;

        // ⌨️ Radar de Atajos Globales configurados por el usuario e inmunizados al ScrollViewer
        if (CoincideTecla(e, atajos.ArticuloComun))
        {
            // Starts the generic-item command without awaiting, mirroring the window-level
            // handler.
            _viewModel.AbrirModalArticuloComunCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.Cobrar) || CoincideTecla(e, atajos.CobrarEfectivo))
        {
            // Same command for both payment shortcuts, as at window level.
            _viewModel.IniciarCobroCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.EnEspera))
        {
            _viewModel.AccionVentaEnEsperaCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.EntradaEfectivo))
        {
            // "entrada" and "salida" are the only type arguments this file passes to the quick
            // cash-movement command.
            _viewModel.RegistrarMovimientoCajaRapidoCommand.ExecuteAsync("entrada");
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.SalidaGasto))
        {
            _viewModel.RegistrarMovimientoCajaRapidoCommand.ExecuteAsync("salida");
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.VerificadorPrecios))
        {
            _viewModel.AbrirVerificadorPreciosCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.HistorialTickets))
        {
            _viewModel.AbrirHistorialTicketsCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.DevolucionEnvases))
        {
            _viewModel.AbrirDevolucionEnvasesCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Keeps the classic Ctrl+E alongside the configured bottle-toggle shortcut, as at window
        // level.
        if (CoincideTecla(e, atajos.AlternarEnvase) || ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && ObtenerTeclaReal(e) == Key.E))
        {
            _viewModel.AlternarEnvaseGarantiaCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.CancelarTicket))
        {
            _viewModel.CancelarTicketCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(e, atajos.Bloquear))
        {
            if (Application.Current?.MainWindow is VentanaPrincipal vp)
            {
                vp.BloquearSesion();
            }
            e.Handled = true;
            return;
        }

        // Unlike the window-level check, this looks only at the scan box's text: Delete removes
        // the selected line only when the box is empty and the ticket has lines.
        if (ObtenerTeclaReal(e) == Key.Delete && Keyboard.Modifiers == ModifierKeys.None)
        {
            if (string.IsNullOrEmpty(TxtCodigoOTexto.Text))
            {
                if (_viewModel.Partidas.Count > 0)
                {
                    _viewModel.EliminarPartidaCommand.Execute(null);
                    EnfocarBuscador();
                    e.Handled = true;
                    return;
                }
            }
        }

        // With suggestions closed and at least 2 characters after trimming, Down reopens them and
        // selects the first. For example "ab" reopens, while "a" falls through to the catalogue
        // branch below.
        if (!_viewModel.MostrarSugerencias && !string.IsNullOrWhiteSpace(_viewModel.CodigoOTexto) && _viewModel.CodigoOTexto.Trim().Length >= 2)
        {
            if (e.Key == Key.Down)
            {
                _viewModel.ReabrirSugerenciasCommand.Execute(null);
                if (_viewModel.SugerenciasBusqueda.Count > 0)
                {
                    // Selection starts at the top; ScrollIntoView keeps the selected row visible
                    // in the popup list.
                    ListSugerencias.SelectedIndex = 0;
                    if (ListSugerencias.SelectedItem != null)
                    {
                        ListSugerencias.ScrollIntoView(ListSugerencias.SelectedItem);
                    }
                }
                e.Handled = true;
                return;
            }
        }

        // With the list open, Down and Up wrap around. Down at the last index (Count−1) goes to 0,
        // Up at 0 goes to the last entry. From no selection (−1), Down goes to 0 and Up goes to
        // the last entry.
        if (_viewModel.MostrarSugerencias && _viewModel.SugerenciasBusqueda.Count > 0)
        {
            if (e.Key == Key.Down)
            {
                if (ListSugerencias.SelectedIndex < _viewModel.SugerenciasBusqueda.Count - 1)
                {
                    ListSugerencias.SelectedIndex++;
                }
                else
                {
                    ListSugerencias.SelectedIndex = 0;
                }

                if (ListSugerencias.SelectedItem != null)
                {
                    ListSugerencias.ScrollIntoView(ListSugerencias.SelectedItem);
                }
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Up)
            {
                if (ListSugerencias.SelectedIndex > 0)
                {
                    ListSugerencias.SelectedIndex--;
                }
                else
                {
                    ListSugerencias.SelectedIndex = _viewModel.SugerenciasBusqueda.Count - 1;
                }

                if (ListSugerencias.SelectedItem != null)
                {
                    ListSugerencias.ScrollIntoView(ListSugerencias.SelectedItem);
                }
                e.Handled = true;
                return;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter takes the highlighted suggestion. If nothing is highlighted, the key is
                // not handled, and TxtCodigoOTexto_KeyDown then processes the typed text as input.
                if (ListSugerencias.SelectedIndex >= 0)
                {
                    var producto = ListSugerencias.SelectedItem as DtoProductoCatalogo;
                    if (producto != null)
                    {
                        // The popup is closed before the selection command runs, so its Closed
                        // handler also clears MostrarSugerencias.
                        PopupSugerencias.IsOpen = false;
                        _viewModel.SeleccionarSugerenciaCommand.ExecuteAsync(producto);
                        e.Handled = true;
                        return;
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape is handled here only while suggestions are open; otherwise it reaches
                // TxtCodigoOTexto_KeyDown.
                _viewModel.CerrarSugerenciasCommand.Execute(null);
                e.Handled = true;
                return;
            }
        }
        else if (e.Key == Key.Down)
        {
            // With no suggestions shown, Down moves focus into the first catalogue button, but
            // only when the catalogue panel is visible and has products.
            if (_viewModel.MostrarPanelCatalogo && _viewModel.ProductosRapidos.Count > 0)
            {
                EnfocarBotonProductoCatalogo(0);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Maneja la navegación con flechas entre botones del catálogo (Directional Focus Navigation).
    /// </summary>
    private void BotonProductoCatalogo_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Treats the catalogue as a row-major grid with cols items per row. With 4 columns and 10
        // items: Down from 6 cannot reach 10, so it goes to the last item, 9. Up from 2 goes back
        // to the search box, and so does Left from 0. Right on the last item stays put but is
        // still handled.
        if ((sender as Button)?.DataContext is not DtoProductoCatalogo producto)
            return;

        int totalItems = _viewModel.ProductosRapidos.Count;
        if (totalItems == 0) return;

        // A button whose product is no longer in ProductosRapidos, such as after the list is
        // reloaded, is ignored.
        int currentIndex = _viewModel.ProductosRapidos.IndexOf(producto);
        if (currentIndex < 0) return;

        // The floor of 1 stops Up and Down from stepping by 0 and staying on the same button.
        int cols = Math.Max(1, _viewModel.ColumnasCatalogoEfectivas);

        switch (e.Key)
        {
            case Key.Right:
                if (currentIndex + 1 < totalItems)
                    EnfocarBotonProductoCatalogo(currentIndex + 1);
                e.Handled = true;
                break;

            case Key.Left:
                if (currentIndex - 1 >= 0)
                    EnfocarBotonProductoCatalogo(currentIndex - 1);
                else
                    EnfocarBuscador();
                e.Handled = true;
                break;

            case Key.Down:
                // A full row below exists, so focus moves straight down into the same column.
                if (currentIndex + cols < totalItems)
                {
                    EnfocarBotonProductoCatalogo(currentIndex + cols);
                }
                else if (currentIndex < totalItems - 1)
                {
                    // Descendemos a la última fila disponible en la misma columna o al último producto
                    EnfocarBotonProductoCatalogo(totalItems - 1);
                }
                e.Handled = true;
                break;

            case Key.Up:
                if (currentIndex - cols >= 0)
                    EnfocarBotonProductoCatalogo(currentIndex - cols);
                else
                    EnfocarBuscador();
                e.Handled = true;
                break;

            case Key.Escape:
                EnfocarBuscador();
                e.Handled = true;
                break;

            case Key.Enter:
            case Key.Space:
                // Execute is called directly, so CanExecute is checked first to respect the
                // command's own rules.
                if (_viewModel.AgregarProductoRapidoCommand.CanExecute(producto))
                    _viewModel.AgregarProductoRapidoCommand.Execute(producto);
                // In FiltrarCatalogo search mode, the filter text is cleared after a product is
                // added from the grid.
                if (_viewModel.Diseno.ModoBusqueda == Nucleo.Dominio.Enums.ModoBusquedaCobro.FiltrarCatalogo && !string.IsNullOrWhiteSpace(_viewModel.CodigoOTexto))
                    _viewModel.CodigoOTexto = string.Empty;
                EnfocarBuscador();
                e.Handled = true;
                break;

            default:
                // Interceptar números y letras para devolver el foco a la caja de búsqueda si no es combinación de teclas
                if (!System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control) &&
                    !System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Alt))
                {
                    // Letters and digits typed without Ctrl or Alt send focus back to the search
                    // box; the key itself is not marked handled.
                    if ((e.Key >= Key.A && e.Key <= Key.Z) ||
                        (e.Key >= Key.D0 && e.Key <= Key.D9) ||
                        (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
                    {
                        EnfocarBuscador();
                    }
                }
                break;
        }
    }

    /// <summary>
    /// Adds the product on mouse press rather than on the Button's usual click, then returns focus
    /// to the scan box.
    /// </summary>
    private void BotonProductoCatalogo_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is Button btn && btn.DataContext is DtoProductoCatalogo producto)
        {
            // CanExecute is checked first because the command is invoked directly rather than
            // through a binding.
            if (_viewModel.AgregarProductoRapidoCommand.CanExecute(producto))
            {
                _viewModel.AgregarProductoRapidoCommand.Execute(producto);
            }
            
            e.Handled = true; // Prevenir que el ListBox capture el clic y enfoque el centro del item
            EnfocarBuscador();
        }
    }

    /// <summary>
    /// Enfoca y desplaza un botón de producto dentro de la cuadrícula del catálogo.
    /// </summary>
    private void EnfocarBotonProductoCatalogo(int index)
    {
        // Out-of-range indexes do nothing, which lets callers pass neighbour indexes without
        // checking bounds.
        if (_viewModel == null || index < 0 || index >= _viewModel.ProductosRapidos.Count) return;

        // ContainerFromIndex returns null for an item whose container has not been generated, as
        // with a virtualized panel.
        var container = ItemsControlCatalogo.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
        if (container != null)
        {
            // The container may be the Button itself or hold one deeper in its template.
            var btn = container as Button ?? FindVisualChild<Button>(container);
            if (btn != null)
            {
                btn.Focus();
                btn.BringIntoView();
                return;
            }
        }

        // Si no está activo (virtualización inicial), forzamos el layout y lo enfocamos con prioridad de entrada
        Dispatcher.InvokeAsync(() =>
        {
            // The retry runs after pending work; if the container is still missing, UpdateLayout
            // forces generation. If it is still null after that, focus stays where it was.
            var contenedor = ItemsControlCatalogo.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            if (contenedor == null)
            {
                ItemsControlCatalogo.UpdateLayout();
                contenedor = ItemsControlCatalogo.ItemContainerGenerator.ContainerFromIndex(index) as FrameworkElement;
            }

            if (contenedor != null)
            {
                // Same lookup as the immediate path, now on the container generated after layout.
                var boton = contenedor as Button ?? FindVisualChild<Button>(contenedor);
                if (boton != null)
                {
                    boton.Focus();
                    boton.BringIntoView();
                }
            }
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Busca un DependencyObject hijo de forma recursiva dentro de un árbol visual.
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject? parent) where T : DependencyObject
    {
        // Depth-first, in child order; it returns the first descendant of type T and never tests
        // parent itself.
        if (parent == null) return null;

        for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
            if (child is T t)
            {
                return t;
            }
            // Recursing before trying the next sibling means a deep match in an earlier child wins
            // over a shallow match in a later one.
            var result = FindVisualChild<T>(child);
            if (result != null)
            {
                return result;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs only for keys the preview handlers did not handle. Enter processes the typed or scanned
    /// input, and Escape closes the suggestions. Because it marks Escape handled, the Escape case
    /// in VistaCobro_KeyDown only applies when focus is elsewhere.
    /// </summary>
    private void TxtCodigoOTexto_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && !e.Handled)
        {
            // The processing command is started without awaiting, and the key is marked handled at
            // once.
            _viewModel.ProcesarEntradaCommand.ExecuteAsync(null);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape && !e.Handled)
        {
            _viewModel.CerrarSugerenciasCommand.Execute(null);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Any mouse press inside the view but outside the scan box closes the suggestion list; the
    /// preview event sees it before child controls handle the click.
    /// </summary>
    private void RootVistaCobro_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Cerrar las sugerencias al hacer clic fuera del campo de texto
        if (_viewModel.MostrarSugerencias && !TxtCodigoOTexto.IsMouseOver)
        {
            _viewModel.MostrarSugerencias = false;
        }
    }

    /// <summary>
    /// Keeps the view model's flag in step when the popup closes, including when this file sets
    /// IsOpen to false.
    /// </summary>
    private void PopupSugerencias_Closed(object sender, EventArgs e)
    {
        if (_viewModel.MostrarSugerencias)
        {
            _viewModel.MostrarSugerencias = false;
        }
    }

    /// <summary>
    /// Clicking into the box can bring back suggestions for text that is already typed.
    /// </summary>
    private void TxtCodigoOTexto_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        ReabrirSugerenciasSiAplica();
    }

    /// <summary>
    /// Only the Independiente search mode reopens, and only with at least 2 non-blank characters;
    /// for example " x " trims to "x" and is skipped.
    /// </summary>
    private void ReabrirSugerenciasSiAplica()
    {
        if (_viewModel.Diseno.ModoBusqueda != Nucleo.Dominio.Enums.ModoBusquedaCobro.Independiente)
            return;

        var texto = _viewModel.CodigoOTexto?.Trim();
        if (string.IsNullOrWhiteSpace(texto) || texto.Length < 2)
            return;

        _viewModel.ReabrirSugerenciasCommand.Execute(null);
    }

    /// <summary>
    /// Handles keys while focus is inside the suggestion list. Enter picks the selected item, and
    /// Escape closes the list and refocuses the search box. Up on the first row returns to the
    /// search box; on other rows it is left to the ListBox's normal movement.
    /// </summary>
    private void ListSugerencias_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // With nothing selected, Enter is not handled and no suggestion is chosen.
            var prod = ListSugerencias.SelectedItem as DtoProductoCatalogo;
            if (prod != null)
            {
                PopupSugerencias.IsOpen = false;
                _viewModel.SeleccionarSugerenciaCommand.ExecuteAsync(prod);
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Up)
        {
            if (ListSugerencias.SelectedIndex == 0)
            {
                EnfocarBuscador();
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Escape)
        {
            _viewModel.CerrarSugerenciasCommand.Execute(null);
            EnfocarBuscador();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Walks up from the clicked element to its ListBoxItem, so a click on any part of a row
    /// template selects that row on press.
    /// </summary>
    private void ListSugerencias_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var depObj = e.OriginalSource as DependencyObject;
        while (depObj != null && depObj is not ListBoxItem && depObj != ListSugerencias)
        {
            // Visual elements are walked with VisualTreeHelper; content elements such as a Run
            // inside a TextBlock are not Visuals, so their logical Parent is used instead. Any
            // other kind of element stops the walk.
            if (depObj is System.Windows.Media.Visual || depObj is System.Windows.Media.Media3D.Visual3D)
            {
                depObj = System.Windows.Media.VisualTreeHelper.GetParent(depObj);
            }
            else if (depObj is FrameworkContentElement fce)
            {
                depObj = fce.Parent;
            }
            else
            {
                break;
            }
        }

        // A click that ends at the ListBox itself or outside any item selects nothing and stays
        // unhandled.
        if (depObj is ListBoxItem item && item.DataContext is DtoProductoCatalogo producto)
        {
            e.Handled = true;
            PopupSugerencias.IsOpen = false;
            _viewModel.SeleccionarSugerenciaCommand.ExecuteAsync(producto);
        }
    }

    /// <summary>
    /// Bubbling handler for keys that no preview handler consumed. Some checks use the key-only
    /// overload, which ignores modifiers; others use the full-combination overload. Only this
    /// handler covers CancelarPartida, AbrirCajon, RecargasServicios, and the quantity keys.
    /// </summary>
    private void VistaCobro_KeyDown(object sender, KeyEventArgs e)
    {
        // Atajos globales dinámicos guardados por el usuario
        var teclaReal = ObtenerTeclaReal(e);
        var atajos = _viewModel.Atajos;

        // Key-only match: a modifier held with the configured key still triggers the action.
        if (CoincideTecla(teclaReal, atajos.BuscarArticulo))
        {
            EnfocarBuscador();
            e.Handled = true;
            return;
        }

        // The generic-item command runs without awaiting; the key-only match ignores modifiers
        // here too.
        if (CoincideTecla(teclaReal, atajos.ArticuloComun))
        {
            _viewModel.AbrirModalArticuloComunCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(teclaReal, atajos.Cobrar) || CoincideTecla(teclaReal, atajos.CobrarEfectivo))
        {
            // Logs the payment key press before the command runs.
            Log.Information("[PERF] F5 presionado en VistaCobro");
            _viewModel.IniciarCobroCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(teclaReal, atajos.EnEspera))
        {
            _viewModel.AccionVentaEnEsperaCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        if (CoincideTecla(teclaReal, atajos.EntradaEfectivo))
        {
            _viewModel.RegistrarMovimientoCajaRapidoCommand.ExecuteAsync("entrada");
            e.Handled = true;
            return;
        }

        if (CoincideTecla(teclaReal, atajos.SalidaGasto))
        {
            _viewModel.RegistrarMovimientoCajaRapidoCommand.ExecuteAsync("salida");
            e.Handled = true;
            return;
        }

        if (CoincideTecla(teclaReal, atajos.VerificadorPrecios))
        {
            _viewModel.AbrirVerificadorPreciosCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Removes the selected line and refocuses the scan box; only this handler covers this
        // shortcut.
        if (CoincideTecla(teclaReal, atajos.CancelarPartida))
        {
            _viewModel.EliminarPartidaCommand.Execute(null);
            EnfocarBuscador();
            e.Handled = true;
            return;
        }

        // Cancelar Ticket
        if (CoincideTecla(e, atajos.CancelarTicket))
        {
            // Unlike the preview handlers, cancelling here also moves focus back to the scan box.
            _viewModel.CancelarTicketCommand.Execute(null);
            EnfocarBuscador();
            e.Handled = true;
            return;
        }

        // Abrir Cajón
        if (CoincideTecla(e, atajos.AbrirCajon))
        {
            // Opening the cash drawer is offered only here, using the full-combination match.
            _viewModel.AbrirCajonCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Recargas de Celular y Servicios
        if (CoincideTecla(e, atajos.RecargasServicios))
        {
            // With the recharge button hidden the key is left unhandled, and the return stops any
            // later check from running for it.
            if (_viewModel.MostrarBotonRecargas)
            {
                _viewModel.AbrirModalRecargasCommand.ExecuteAsync(null);
                e.Handled = true;
            }
            return;
        }

        // Devolución de Envases
        if (CoincideTecla(e, atajos.DevolucionEnvases))
        {
            // Bottle returns are checked before the unmodified F4 fallback below, so an F4
            // configured here takes priority over history.
            _viewModel.AbrirDevolucionEnvasesCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Devolución de Venta
        if (CoincideTecla(e, atajos.DevolucionVenta))
        {
            _viewModel.AbrirDevolucionVentaCommand.ExecuteAsync(null);
            e.Handled = true;
            return;
        }

        // Without modifiers, F4 opens ticket history as well as the configured shortcut, unless an
        // earlier check already claimed F4.
        if (Keyboard.Modifiers == ModifierKeys.None)
        {
            if (CoincideTecla(teclaReal, atajos.HistorialTickets) || teclaReal == Key.F4)
            {
                _viewModel.AbrirHistorialTicketsCommand.ExecuteAsync(null);
                e.Handled = true;
                return;
            }
        }

        if (CoincideTecla(teclaReal, atajos.Bascula))
        {
            // Same scale action as the window-level handler, through the key-only match.
            _viewModel.PesarPartidaSeleccionadaCommand.Execute(null);
            EnfocarBuscador();
            e.Handled = true;
            return;
        }

        // Fixed keys that are not configurable; each applies only when none of the shortcuts above
        // matched.
        switch (teclaReal)
        {
            case Key.Add:
            case Key.OemPlus:
                // Plus and minus change the selected line's quantity only while the scan box is
                // empty, so they can still be typed as part of an entry.
                if (string.IsNullOrEmpty(TxtCodigoOTexto.Text))
                {
                    _viewModel.IncrementarCantidadCommand.Execute(null);
                    EnfocarBuscador();
                    e.Handled = true;
                }
                break;

            case Key.Subtract:
            case Key.OemMinus:
                if (string.IsNullOrEmpty(TxtCodigoOTexto.Text))
                {
                    _viewModel.DecrementarCantidadCommand.Execute(null);
                    EnfocarBuscador();
                    e.Handled = true;
                }
                break;

            case Key.Delete:
                // Delete is left to the scan box while it has focus and holds text; in every other
                // case it removes the selected line.
                if (!string.IsNullOrEmpty(TxtCodigoOTexto.Text) && TxtCodigoOTexto.IsFocused)
                    break;

                _viewModel.EliminarPartidaCommand.Execute(null);
                EnfocarBuscador();
                e.Handled = true;
                break;

            case Key.Escape:
                // Clears whatever was typed and refocuses the box.
                TxtCodigoOTexto.Clear();
                EnfocarBuscador();
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// Opens the payment dialog for the given method. It works on clones of the ticket lines, and a
    /// client change inside the dialog reprices the live ticket and pushes the new totals back in.
    /// On success the view model is told about the sale; on cancel the lines are repriced for no
    /// client. The callback is always detached in finally.
    /// </summary>
    private async void AbrirModalCobro(FormaPago formaPago)
    {
        var modalVm = _serviceProvider.GetRequiredService<ModeloVistaModalCobro>();
        var modal = new ModalCobro(modalVm);

        // The dialog's confirm shortcut is replaced only when one is configured; otherwise the
        // dialog keeps its own default.
        if (!string.IsNullOrWhiteSpace(_viewModel.Atajos?.ModalConfirmar))
        {
            modalVm.AtajoConfirmar = _viewModel.Atajos.ModalConfirmar;
        }

        modalVm.ModoImpresion = _viewModel.ModoImpresionVentaConfigurado;

        // Repricing updates the live Partidas and totals in this view model. The dialog then gets
        // the new lines, subtotal, combined promotion and global discount, total, and the VAT
        // percentage and amount returned by the repricing.
        Func<DtoClienteResumen?, System.Threading.Tasks.Task> onClienteCambiado = async (clienteSeleccionado) =>
        {
            var viewModel = _viewModel;
            var (ivaPct, ivaTotal) = await viewModel.ReprecificarPartidasPorClienteAsync(clienteSeleccionado);

            modalVm.ActualizarTotales(
                viewModel.Partidas,
                viewModel.Subtotal,
                viewModel.DescuentoPromociones + viewModel.DescuentoGlobal,
                viewModel.Total,
                ivaPct,
                ivaTotal);
        };

        modalVm.ClienteCambiadoAsync += onClienteCambiado;
        // The dialog receives clones, not the live Partidas items.
        var partidasCobro = _viewModel.Partidas.Select(p => p.Clonar()).ToList();
        // A line counts as a service when its ProductoId starts with "SRV-", ignoring case, so
        // "srv-12" matches and a null id does not.
        var contieneServicio = partidasCobro.Any(p => p.ProductoId?.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase) == true);
        var solicitudParaCobro = contieneServicio
            ? _viewModel.SolicitudServicioActiva
            : null;
        // A pending service request is kept only while a service line remains; without one it is
        // cleared so it cannot be attached to this sale.
        if (!contieneServicio)
        {
            _viewModel.SolicitudServicioActiva = null;
        }

        // The discount argument is the sum of promotion and global discounts; the global discount
        // is also passed on its own.
        modalVm.ConfigurarCobro(
            partidasCobro, 
            _viewModel.Subtotal, 
            _viewModel.DescuentoPromociones + _viewModel.DescuentoGlobal,
            _viewModel.Total, 
            formaPago, 
            _viewModel.DescuentoGlobal,
            _viewModel.TarifaSeleccionada?.ListaId,
            _viewModel.TarifaSeleccionada?.Nombre,
            null,
            solicitudParaCobro);

        // Same owner rule as the other dialogs: only a visible window becomes the owner.
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        if (owner != null && owner.IsVisible)
        {
            modal.Owner = owner;
        }

        try
        {
            // Blocks until the payment dialog closes; TicketCobrado is non-null only when the sale
            // was completed.
            modal.ShowDialog();

            if (modal.TicketCobrado != null)
            {
                // Clearing the service request after a completed sale keeps it from being attached
                // to the next ticket.
                _viewModel.NotificarVentaCompletada(modal.TicketCobrado);
                _viewModel.SolicitudServicioActiva = null;
            }
            else
            {
                // On cancel, lines are repriced with no client, undoing any client pricing chosen
                // inside the dialog.
                await _viewModel.ReprecificarPartidasPorClienteAsync(null);
            }
        }
        finally
        {
            // Detaching in finally means an exception thrown while the dialog is open does not
            // leave this view's callback on the dialog's view model.
            modalVm.ClienteCambiadoAsync -= onClienteCambiado;
        }

        EnfocarBuscador();
    }

    /// <summary>
    /// The default of 2 columns matches the narrowest width band used by Catalogo_SizeChanged.
    /// </summary>
    public static readonly DependencyProperty ColumnasCatalogoProperty =
        DependencyProperty.Register(
            nameof(ColumnasCatalogo),
            typeof(int),
            typeof(VistaCobro),
            new PropertyMetadata(2));

    /// <summary>
    /// Número de columnas visuales del catálogo, modificado en el XAML.
    /// </summary>
    public int ColumnasCatalogo
    {
        // Set by Catalogo_SizeChanged whenever the width moves to a different band.
        get => (int)GetValue(ColumnasCatalogoProperty);
        set => SetValue(ColumnasCatalogoProperty, value);
    }

    /// <summary>
    /// Runs on whatever thread calls it; SolicitarArticuloComun makes sure that is the UI thread.
    /// Returns the item built by the dialog, or null on cancel.
    /// </summary>
    private DtoItemTicket? MostrarModalArticuloComun()
    {
        var modal = new ModalArticuloComun();
        var owner = Window.GetWindow(this) ?? Application.Current?.MainWindow;
        if (owner != null && owner.IsVisible)
        {
            modal.Owner = owner;
        }

        if (modal.ShowDialog() == true && modal.ItemCreado != null)
        {
            return modal.ItemCreado;
        }

        return null;
    }

    /// <summary>
    /// Manejador de cambio de tamaño del catálogo. Calcula el ancho ideal para llenar la fila y hace resalto visual.
    /// </summary>
    private void Catalogo_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Maps width to columns: at least 1150 gives 6, 920 gives 5, 680 gives 4, 460 gives 3, and
        // anything narrower gives 2. For example, 700 gives 4. Height-only changes are ignored.
        if (!e.WidthChanged) return;

        double width = e.NewSize.Width;
        int columnas;
        if (width >= 1150)
            columnas = 6;
        else if (width >= 920)
            columnas = 5;
        else if (width >= 680)
            columnas = 4;
        else if (width >= 460)
            columnas = 3;
        else
            columnas = 2;

        // Only a change of band triggers the update. The panel is hidden while the column count
        // changes and shown again at Render priority, so the relayout happens while it is
        // invisible.
        if (ColumnasCatalogo != columnas)
        {
            var sv = sender as FrameworkElement;
            if (sv != null)
                sv.Opacity = 0.0;

            ColumnasCatalogo = columnas;
            // The view model gets the same count, and that value feeds ColumnasCatalogoEfectivas
            // used by the arrow-key navigation.
            _viewModel.ActualizarColumnasAuto(columnas);

            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
            {
                if (sv != null)
                    sv.Opacity = 1.0;
            }));
        }
    }

    /// <summary>
    /// Manejador de desplazamiento del catálogo para ejecutar scroll infinito (Lazy Loading).
    /// </summary>
    private void Catalogo_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Loads more only on downward scrolls that end within 80 px of the bottom, and only when
        // the content is more than 80 px taller than the viewport. For example, with
        // ScrollableHeight 1000, an offset of 920 loads more and 900 does not.
        if (e.VerticalChange > 0)
        {
            var scrollViewer = sender as ScrollViewer;
            if (scrollViewer != null && scrollViewer.ScrollableHeight > 80)
            {
                if (scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight - 80)
                {
                    // The view model's flag is the only thing stopping repeated loads while the
                    // user keeps scrolling near the bottom.
                    if (_viewModel.HayMasProductosPorMostrar)
                    {
                        _viewModel.CargarMasProductosCommand.Execute(null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Previene scrollBringIntoView en el catálogo virtualizado.
    /// </summary>
    private void Catalogo_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
    {
        // Every bring-into-view request that reaches this handler is marked handled, so scroll
        // viewers above it do not scroll in response.
        e.Handled = true;
    }

    /// <summary>
    /// Manejador para el botón de flecha izquierda de las categorías.
    /// </summary>
    private void BtnScrollCategoriasIzquierda_Click(object sender, RoutedEventArgs e)
    {
        if (ScrollCategoriasCobro != null)
        {
            // Scrolls the category bar left by 200 px, clamped at 0.
            double offset = Math.Max(0, ScrollCategoriasCobro.HorizontalOffset - 200);
            ScrollCategoriasCobro.ScrollToHorizontalOffset(offset);
        }
    }

    /// <summary>
    /// Manejador para el botón de flecha derecha de las categorías.
    /// </summary>
    private void BtnScrollCategoriasDerecha_Click(object sender, RoutedEventArgs e)
    {
        if (ScrollCategoriasCobro != null)
        {
            // Scrolls right by 200 px with no upper clamp applied here.
            double offset = ScrollCategoriasCobro.HorizontalOffset + 200;
            ScrollCategoriasCobro.ScrollToHorizontalOffset(offset);
        }
    }

    /// <summary>
    /// Manejador del evento de rueda del ratón sobre la barra de categorías para forzar desplazamiento horizontal.
    /// </summary>
    private void BarraCategorias_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            // Turns vertical wheel motion into horizontal scrolling at 0.8 px per delta unit; one
            // notch of 120 moves 96 px, and wheel-up (positive delta) moves left.
            sv.ScrollToHorizontalOffset(sv.HorizontalOffset - (e.Delta * 0.8));
            e.Handled = true;
        }
    }
}
