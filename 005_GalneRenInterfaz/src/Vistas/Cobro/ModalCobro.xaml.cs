/*
 * Code-behind for the payment dialog. It binds the injected view model, caps the window height to
 * the screen, and turns keys into view-model commands based on which panel is showing: the print
 * prompt, the bank-terminal wait, or normal payment. The view model ends the dialog through
 * VentaFinalizada or CancelarCobro, which set a flag so the Closing handler lets the window go.
 * Any other close is blocked while the view model is processing. Otherwise the close picks up a
 * pending charged ticket, or ends with DialogResult false. Callers read TicketCobrado after the
 * dialog returns.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Cobro;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Cobro;

/// <summary>
/// Ventana modal de cobro. Recibe el <see cref="ModeloVistaModalCobro"/> inyectado
/// y le asigna su DataContext.
/// </summary>
public partial class ModalCobro : FluentWindow
{
    /// <summary>
    /// Set only by the VentaFinalizada and CancelarCobro handlers, so Closing skips its own checks
    /// and keeps the result they chose.
    /// </summary>
    private bool _cierrePermitidoPorVentaFinalizada = false;
    private readonly ModeloVistaModalCobro _viewModel;

    public DtoTicketCobrado? TicketCobrado { get; private set; }

    public ModalCobro(ModeloVistaModalCobro viewModel)
    {
        // Times InitializeComponent for the performance log.
        var perfStopwatch = System.Diagnostics.Stopwatch.StartNew();
        InitializeComponent();
        Serilog.Log.Information("[PERF] ModalCobro InitializeComponent: {Ms} ms", perfStopwatch.ElapsedMilliseconds);
        _viewModel = viewModel;
        DataContext = _viewModel;

        // Ajustar altura máxima según la altura de la pantalla
        var workArea = SystemParameters.WorkArea;
        if (workArea.Height > 0)
        {
            // The height is 92% of the work area, capped at 620 and never below MinHeight. An
            // 800-pixel work area gives min(620, 736) = 620; a 600-pixel one gives 552.
            MaxHeight = Math.Max(MinHeight, Math.Min(620, workArea.Height * 0.92));
            if (Height > MaxHeight)
            {
                Height = MaxHeight;
            }
        }

        // Focusing and selecting the received amount lets the cashier type over it at once.
        Loaded += (_, _) =>
        {
            Serilog.Log.Information("[PERF] ModalCobro Loaded disparado");
            TxtMontoRecibido.Focus();
            TxtMontoRecibido.SelectAll();
        };

        // The title-bar close button is routed through Close so the Closing checks below still
        // apply.
        BarraTitulo.CloseClicked += (s, e) =>
        {
            e.Handled = true;
            Close();
        };

        Closing += (s, e) =>
        {
            if (_cierrePermitidoPorVentaFinalizada)
            {
                return;
            }

            // A close while a charge is in progress is refused outright.
            if (_viewModel.EstaProcesando)
            {
                e.Cancel = true;
                return;
            }

            // Si el cobro fue confirmado pero está esperando (ej: aviso físico o terminal bancaria pendiente),
            // mapeamos el ticket a la propiedad local pública y dejamos cerrar la ventana de forma segura.
            if (_viewModel.TicketCobradoPendiente != null)
            {
                TicketCobrado = _viewModel.TicketCobradoPendiente;
                // DialogResult is set only if nothing set it before, so an existing result is
                // kept.
                if (!DialogResult.HasValue)
                {
                    DialogResult = true;
                }
                return;
            }

            // Si la ventana no se cerró formalmente de forma programada,
            // evitamos el error "System.InvalidOperationException" al asignar DialogResult.
            try
            {
                if (!DialogResult.HasValue)
                {
                    DialogResult = false;
                }
            }
            catch (InvalidOperationException)
            {
                // Ventana ya cerrada de forma segura por el usuario u operador
            }
        };

        // The flag is set before DialogResult. Assigning DialogResult closes the window, and
        // Closing must then return early without touching the result.
        _viewModel.VentaFinalizada += ticket =>
        {
            _cierrePermitidoPorVentaFinalizada = true;
            TicketCobrado = ticket;
            DialogResult = true;
        };

        // Cancelling also sets the flag so Closing does not re-run its checks.
        _viewModel.CancelarCobro += () =>
        {
            _cierrePermitidoPorVentaFinalizada = true;
            DialogResult = false;
        };

        // PreviewKeyDown sees keys before the focused text boxes do. The checks run in priority
        // order: print prompt, terminal panel, then normal payment. Each branch returns, so keys
        // never reach the later sections.
        PreviewKeyDown += (s, e) =>
        {
            // 1. ATE para pregunta de impresión de ticket
            if (_viewModel.MostrarPreguntaImpresion)
            {
                if (e.Key == Key.Enter)
                {
                    _viewModel.ConfirmarImpresionTicketCommand.Execute(null);
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    _viewModel.OmitirImpresionTicketCommand.Execute(null);
                    e.Handled = true;
                }
                return;
            }

            // 2. ATE para terminal bancaria
            if (_viewModel.MostrarEsperaTerminal)
            {
                // After a terminal failure, Enter retries and Escape closes the panel. While the
                // terminal is still waiting, Escape cancels the terminal charge and F2 switches to
                // manual.
                if (_viewModel.TieneFalloTerminal)
                {
                    if (e.Key == Key.Enter)
                    {
                        // The async command is started without awaiting; the handler marks the key
                        // handled right away.
                        _ = _viewModel.ReintentarCobroTerminalCommand.ExecuteAsync(null);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Escape)
                    {
                        _viewModel.CerrarPanelTerminalCommand.Execute(null);
                        e.Handled = true;
                    }
                }
                else
                {
                    if (e.Key == Key.Escape)
                    {
                        _ = _viewModel.CancelarCobroTerminalCommand.ExecuteAsync(null);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.F2)
                    {
                        _viewModel.OmitirTerminalCobroManual();
                        e.Handled = true;
                    }
                }
                return;
            }

            // 3. Lógica de cobro normal: Atajo configurable o Enter
            if (CoincideTecla(e, _viewModel.AtajoConfirmar))
            {
                if (_viewModel.EsModoCombinado)
                {
                    // In combined mode, confirming charges only when payment is possible and
                    // nothing remains. Otherwise it adds the current part as a payment and moves
                    // to the next amount.
                    if (_viewModel.PuedeCobrar && !_viewModel.TieneMontoRestante)
                    {
                        _viewModel.ConfirmarCobroCommand.ExecuteAsync(null);
                    }
                    else
                    {
                        _viewModel.AgregarPagoCombinadoCommand.Execute(null);
                        // Focus is queued on the dispatcher so it runs after the current key
                        // handling has finished.
                        _ = Dispatcher.InvokeAsync(() =>
                        {
                            TxtMontoParte.Focus();
                            TxtMontoParte.SelectAll();
                        });
                    }
                }
                else
                {
                    _viewModel.ConfirmarCobroCommand.ExecuteAsync(null);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                _viewModel.CancelarCommand.Execute(null);
                e.Handled = true;
            }
            // Combinado: toggle con F9 o Ctrl+M
            else if (e.Key == Key.F9 ||
                     (e.Key == Key.M && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
            {
                _viewModel.AlternarModoCombinadoCommand.Execute(null);
                // After the toggle, focus goes to the part-amount box in combined mode or to the
                // received-amount box for cash. Other payment forms leave focus where it is.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (_viewModel.EsModoCombinado)
                    {
                        TxtMontoParte.Focus();
                        TxtMontoParte.SelectAll();
                    }
                    else if (_viewModel.EsEfectivo)
                    {
                        TxtMontoRecibido.Focus();
                        TxtMontoRecibido.SelectAll();
                    }
                });
                e.Handled = true;
            }
            // Hotkeys configurables por el usuario (ej: F2, Alt+R, etc.)
            else
            {
                // Only the key name is compared, for example F5 gives "F5". The match against each
                // form's AtajoTeclado ignores case, and the first matching form wins.
                Key teclaReal = ObtenerTeclaReal(e);
                string atajo = teclaReal.ToString();
                var forma = _viewModel.FormasPagoDisponibles
                    .FirstOrDefault(f => string.Equals(f.AtajoTeclado, atajo, StringComparison.OrdinalIgnoreCase));

                if (forma is not null)
                {
                    _viewModel.SeleccionarFormaPagoCommand.Execute(forma);
                    _ = Dispatcher.InvokeAsync(() =>
                    {
                        if (_viewModel.EsModoCombinado)
                        {
                            TxtMontoParte.Focus();
                            TxtMontoParte.SelectAll();
                        }
                        else if (_viewModel.EsEfectivo)
                        {
                            TxtMontoRecibido.Focus();
                            TxtMontoRecibido.SelectAll();
                        }
                    });
                    e.Handled = true;
                }
            }
        };
    }

    /// <summary>
    /// When Alt is held, WPF reports Key.System and puts the real key in SystemKey. This returns
    /// that real key.
    /// </summary>
    private static Key ObtenerTeclaReal(KeyEventArgs e)
    {
        return e.Key == Key.System ? e.SystemKey : e.Key;
    }

    /// <summary>
    /// Parses a shortcut like "Ctrl+Shift+F5" into modifiers plus a key name. The pressed modifiers
    /// must match exactly, so Ctrl+Enter does not match "Enter". If several non-modifier parts
    /// appear, the last one is used. Blank or empty shortcuts never match.
    /// </summary>
    private static bool CoincideTecla(KeyEventArgs e, string atajoConfigurado)
    {
        if (string.IsNullOrWhiteSpace(atajoConfigurado))
            return false;

        Key teclaReal = ObtenerTeclaReal(e);
        ModifierKeys modificadoresPresionados = Keyboard.Modifiers;

        var partes = atajoConfigurado.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (partes.Length == 0)
            return false;

        bool altEsperado = false;
        bool ctrlEsperado = false;
        bool shiftEsperado = false;
        string teclaEsperada = string.Empty;

        foreach (var p in partes)
        {
            string upper = p.ToUpperInvariant();
            if (upper == "ALT")
                altEsperado = true;
            else if (upper == "CTRL" || upper == "CONTROL")
                ctrlEsperado = true;
            else if (upper == "SHIFT")
                shiftEsperado = true;
            else
                teclaEsperada = p;
        }

        bool altPresionado = (modificadoresPresionados & ModifierKeys.Alt) == ModifierKeys.Alt;
        bool ctrlPresionado = (modificadoresPresionados & ModifierKeys.Control) == ModifierKeys.Control;
        bool shiftPresionado = (modificadoresPresionados & ModifierKeys.Shift) == ModifierKeys.Shift;

        // Verificar que los modificadores coincidan exactamente
        if (altEsperado != altPresionado) return false;
        if (ctrlEsperado != ctrlPresionado) return false;
        if (shiftEsperado != shiftPresionado) return false;

        // Verificar tecla principal
        if (string.Equals(teclaReal.ToString(), teclaEsperada, StringComparison.OrdinalIgnoreCase))
            return true;

        // Mapeos alternativos comunes
        if (teclaReal == Key.Space && (teclaEsperada.Equals("Espacio", StringComparison.OrdinalIgnoreCase) || teclaEsperada.Equals("Space", StringComparison.OrdinalIgnoreCase)))
            return true;

        // "Intro" is accepted as an alias for Enter, and "Espacio" as an alias for Space.
        if (teclaReal == Key.Enter && (teclaEsperada.Equals("Enter", StringComparison.OrdinalIgnoreCase) || teclaEsperada.Equals("Intro", StringComparison.OrdinalIgnoreCase)))
            return true;

        // Digit keys match their bare digit: Key.D5 gives 5 - 0 = 5, so "5" matches. The
        // numeric-keypad check below does the same for NumPad0 to NumPad9.
        if (teclaReal >= Key.D0 && teclaReal <= Key.D9 && teclaEsperada.Equals(((int)teclaReal - (int)Key.D0).ToString(), StringComparison.OrdinalIgnoreCase))
            return true;

        if (teclaReal >= Key.NumPad0 && teclaReal <= Key.NumPad9 && teclaEsperada.Equals(((int)teclaReal - (int)Key.NumPad0).ToString(), StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }
}
