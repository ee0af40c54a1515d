/*
 * Login window that fades in, initializes its view model, and waits for the view model's
 * LoginExitoso event. On that event it records the session in SesionIniciada and awaits the
 * optional AlIniciarSesionExitosoAsync callback, logging any failure instead of rethrowing it. It
 * then fades out and closes with a positive dialog result. Key presses are routed to PIN or
 * password commands depending on ModoPin. The password box is copied into the view model on each
 * change, and a button toggles and reflects the theme service's dark or light state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Serilog;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Interfaz.ModelosVista.Auth;

namespace GalneRen.Interfaz.Vistas.Auth;

public partial class VistaLogin : Wpf.Ui.Controls.FluentWindow
{
    #region ANIMACION_INGRESO
    private readonly ModeloVistaLogin _viewModel;
    private readonly IServicioTema _servicioTema;
    /// <summary>
    /// Makes LoginExitoso act only once, so the callback and the fade-out run a single time even if
    /// the event is raised again.
    /// </summary>
    private bool _loginProcesado;

    /// <summary>
    /// Set before the callback runs, so a caller can read it once the dialog has returned.
    /// </summary>
    public DtoUsuarioSesion? SesionIniciada { get; private set; }
    
    /// <summary>
    /// Awaited while the window is still visible. Exceptions from it are logged and closing
    /// continues anyway.
    /// </summary>
    public Func<DtoUsuarioSesion, Task>? AlIniciarSesionExitosoAsync { get; set; }

    public VistaLogin(ModeloVistaLogin viewModel, IServicioTema servicioTema)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _servicioTema = servicioTema;
        DataContext = _viewModel;

        // The fade-in and theme label start before the awaited view model initialization, and
        // focus is taken only after it finishes.
        Loaded += async (_, _) =>
        {
            IniciarAnimacionEntrada();
            ActualizarBotonTema();
            await _viewModel.InicializarAsync();
            Focus();

            // Captura de manuales: autocompletar y entrar sin interacción manual.
            if (Environment.GetEnvironmentVariable("GALNEREN_CAPTURAR_MANUALES")?.Trim() == "1")
            {
                // The first caja is chosen only when none is selected and the list is not empty.
                // The command goes through the same LoginExitoso path as a manual login.
                if (_viewModel.CajaSeleccionada == null && _viewModel.Cajas.Count > 0)
                {
                    _viewModel.CajaSeleccionada = _viewModel.Cajas[0];
                }
                _viewModel.Username = "admin";
                _viewModel.Password = "<PASSWORD>";
                await _viewModel.IniciarSesionConPasswordCommand.ExecuteAsync(null);
            }

        };

        // Stops biometric listening once the window has closed. The close does not wait for this
        // to finish.
        Closed += async (_, _) =>
        {
            await _viewModel.DetenerEscuchaBiometriaAsync();
        };

        // Escuchar cambios de tema en tiempo real para actualizar iconos/etiquetas del botón si aplica
        _servicioTema.TemaCambiado += _ => 
        {
            ActualizarBotonTema();
        };

        _viewModel.LoginExitoso += async sesion =>
        {
            if (_loginProcesado)
            {
                return;
            }
            _loginProcesado = true;
            SesionIniciada = sesion;
            // Hands control back to the code that raised LoginExitoso before the callback and
            // fade-out run.
            await Task.Yield();
            if (AlIniciarSesionExitosoAsync is not null)
            {
                try
                {
                    await AlIniciarSesionExitosoAsync(sesion);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error en inicialización posterior al inicio de sesión.");
                }
            }
            // Runs even when the callback failed, so a successful login always closes the window.
            await DesvanecerYCerrarAsync();
        };
    }

    private void IniciarAnimacionEntrada()
    {
        // Fades from fully transparent to opaque over 240 ms, slowing toward the end.
        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(240),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        BeginAnimation(OpacityProperty, fadeIn);
    }

    public async Task DesvanecerYCerrarAsync()
    {
        // Completed only from the animation's Completed handler, so callers resume after the close
        // has been requested.
        var tcs = new TaskCompletionSource<bool>();
        
        // Starts from the current opacity, so a fade-out that begins during the fade-in does not
        // jump.
        var fadeOut = new DoubleAnimation
        {
            From = Opacity,
            To = 0,
            Duration = TimeSpan.FromMilliseconds(200),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        
        fadeOut.Completed += (_, _) => 
        {
            CerrarConExito();
            tcs.TrySetResult(true);
        };
        
        BeginAnimation(OpacityProperty, fadeOut);
        await tcs.Task;
    }

    private void CerrarConExito()
    {
        try
        {
            // Runs the close directly on the UI thread and marshals it there otherwise.
            if (Dispatcher.CheckAccess())
            {
                EjecutarCierre();
            }
            else
            {
                Dispatcher.Invoke(EjecutarCierre);
            }
        }
        catch (Exception ex)
        {
            // Swallowing the error here lets the Completed handler still reach TrySetResult, so
            // DesvanecerYCerrarAsync does not hang.
            Log.Warning(ex, "Aviso no crítico al cerrar ventana de inicio de sesión.");
        }
    }

    /// <summary>
    /// Setting DialogResult closes a window shown with ShowDialog. WPF throws
    /// InvalidOperationException when the window was not shown modally, which falls through to a
    /// plain Close.
    /// </summary>
    private void EjecutarCierre()
    {
        try
        {
            // DialogResult=true when ShowDialog was used by caller.
            DialogResult = true;
        }
        catch (InvalidOperationException)
        {
            // Fallback for tests/non-modal context: close window directly.
            try
            {
                Close();
            }
            catch
            {
            }
        }
    }

    private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Soporte de teclado numérico para el modo PIN.
        if (_viewModel.ModoPin)
        {
            // The digit keys are consecutive in the Key enum, so subtracting D0 gives the digit.
            // For example, D7 minus D0 is 7, which is sent as "7".
            if (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9)
            {
                var digito = (e.Key - System.Windows.Input.Key.D0).ToString();
                _viewModel.AgregarDigitoPinCommand.Execute(digito);
                e.Handled = true;
            }
            else if (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)
            {
                // The numeric keypad keys are consecutive in the same way and map to the same
                // digit strings.
                var digito = (e.Key - System.Windows.Input.Key.NumPad0).ToString();
                _viewModel.AgregarDigitoPinCommand.Execute(digito);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Back)
            {
                _viewModel.BorrarDigitoPinCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Escape || e.Key == System.Windows.Input.Key.Delete)
            {
                // Escape and Delete both clear the whole PIN, while Back removes one digit.
                _viewModel.LimpiarPinCommand.Execute(null);
                e.Handled = true;
            }
            else if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Enter)
            {
                _viewModel.IniciarSesionConPinCommand.Execute(null);
                e.Handled = true;
            }
        }
        else
        {
            // Outside PIN mode only Enter is intercepted. All other keys reach the focused control
            // as usual.
            if (e.Key == System.Windows.Input.Key.Return || e.Key == System.Windows.Input.Key.Enter)
            {
                _viewModel.IniciarSesionConPasswordCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
    #endregion ANIMACION_INGRESO

    #region THEME_TOGGLE
    private async void BtnCambiarTema_Click(object sender, RoutedEventArgs e)
    {
        // Saves the opposite of the current theme, passing null for the other two arguments, then
        // refreshes the button without waiting for the TemaCambiado event.
        string nuevoTema = _servicioTema.EsTemaOscuro ? "claro" : "oscuro";
        await _servicioTema.GuardarPreferenciaTemaAsync(null, nuevoTema, null);
        ActualizarBotonTema();
    }

    private void ActualizarBotonTema()
    {
        // Returns quietly if the named elements are not set yet.
        if (IconoTema == null || TxtTemaActual == null) return;
        
        // The label names the theme a click would switch to: in dark mode it reads "Modo Claro".
        if (_servicioTema.EsTemaOscuro)
        {
            IconoTema.Symbol = Wpf.Ui.Controls.SymbolRegular.WeatherMoon24;
            TxtTemaActual.Text = "Modo Claro";
            BtnCambiarTema.ToolTip = "Cambiar a Modo Claro (fondo blanco/zinc suave)";
        }
        else
        {
            IconoTema.Symbol = Wpf.Ui.Controls.SymbolRegular.WeatherSunny24;
            TxtTemaActual.Text = "Modo Oscuro";
            BtnCambiarTema.ToolTip = "Cambiar a Modo Oscuro (Dark Zinc WispRemote)";
        }
    }
    #endregion THEME_TOGGLE

    #region PASSWORDBOX
    private void LoginPassBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (sender is Wpf.Ui.Controls.PasswordBox passwordBox)
        {
            // The view model receives the password only through this handler, on every change to
            // the box.
            _viewModel.Password = passwordBox.Password;
        }
    }
    #endregion PASSWORDBOX
}
