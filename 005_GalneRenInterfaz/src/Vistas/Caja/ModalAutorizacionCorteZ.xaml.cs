/*
 * Shows a modal that asks a supervisor to authorize a Z cut for a register, accepting a PIN, a
 * username and password, or a fingerprint read in the background. PIN and password attempts go
 * through ProcesarAutorizacionAsync to IServicioAuth and then to ValidarPermisosYAprobar. A
 * fingerprint goes to IServicioBiometria from OnHuellaDetectadaEnCorte. Both success paths fill
 * UsuarioAutorizador and end in CerrarModal. The _esModoPin flag is the shared state that picks
 * which input panel is visible, which fields get focus or are cleared, and which service call is
 * made. Callers normally use SolicitarAutorizacion, which moves onto the UI thread, picks an owner
 * window, runs ShowDialog and returns Autorizado together with the authorizing user.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Interfaz.Controles;

namespace GalneRen.Interfaz.Vistas.Caja
{
    public partial class ModalAutorizacionCorteZ : FluentWindow
    {
        private readonly IServicioAuth _servicioAuth;
        /// <summary>
        /// Optional; when null the fingerprint panel stays hidden and no background capture is
        /// started or stopped.
        /// </summary>
        private readonly IServicioBiometria? _servicioBiometria;
        private readonly string _cajaId;
        private readonly string _usuarioTurnoId;
        private readonly string _usuarioSesionId;
        /// <summary>
        /// Starts true, so the dialog opens in PIN mode; only BtnAlternarModo_Click flips it.
        /// </summary>
        private bool _esModoPin = true;

        /// <summary>
        /// Read by SolicitarAutorizacion after ShowDialog returns; CerrarModal sets it, so it ends
        /// false on cancel, on Escape or on the title bar close.
        /// </summary>
        public bool Autorizado { get; private set; } = false;
        /// <summary>
        /// Stays null unless a PIN, password or fingerprint check succeeded.
        /// </summary>
        public DtoUsuarioSesion? UsuarioAutorizador { get; private set; }

        public ModalAutorizacionCorteZ(
            IServicioAuth servicioAuth,
            string cajaId,
            string usuarioTurnoId,
            string usuarioSesionId,
            string usuarioTurnoNombre,
            string cajaNombre,
            decimal efectivoContado,
            IServicioBiometria? servicioBiometria = null)
        {
            InitializeComponent();

            _servicioAuth = servicioAuth;
            _servicioBiometria = servicioBiometria;
            _cajaId = cajaId;
            _usuarioTurnoId = usuarioTurnoId;
            _usuarioSesionId = usuarioSesionId;

            // Display header info
            TxtCajero.Text = string.IsNullOrWhiteSpace(usuarioTurnoNombre) ? "Cajero en turno" : usuarioTurnoNombre;
            TxtCaja.Text = string.IsNullOrWhiteSpace(cajaNombre) ? "Caja Principal" : cajaNombre;
            // Formatted as currency with two decimals in the current culture, so 1234.5 shows as
            // that culture's form of 1,234.50.
            TxtEfectivoDeclarado.Text = efectivoContado.ToString("C2");

            // Position center relative to main window
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsVisible)
            {
                // The main window becomes owner only when it is visible; SolicitarAutorizacion may
                // replace this owner afterwards.
                Owner = Application.Current.MainWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            // Restrict maximum dimensions to working area for cross-device support
            var workArea = SystemParameters.WorkArea;
            // A zero work area would produce zero limits, so the caps apply only when both sides
            // are positive.
            if (workArea.Height > 0 && workArea.Width > 0)
            {
                // Example: a 768-pixel-high work area gives 768 * 0.94 = 721.92, which is capped
                // to 700, while a 600-pixel one gives 564; MinHeight still wins if it is larger,
                // so the maximum never drops below the minimum.
                MaxHeight = Math.Max(MinHeight, Math.Min(700, workArea.Height * 0.94));
                MaxWidth = Math.Max(MinWidth, Math.Min(480, workArea.Width * 0.94));
                // Height and Width are shrunk to the new caps so an oversized default size does
                // not spill off smaller screens.
                if (Height > MaxHeight) Height = MaxHeight;
                if (Width > MaxWidth) Width = MaxWidth;
            }

            // Iniciar escucha biométrica en segundo plano al mostrar la ventana
            this.Loaded += async (_, _) =>
            {
                if (_servicioBiometria != null)
                {
                    // Any failure while checking or starting the reader is swallowed, leaving PIN
                    // and password entry as the only ways in.
                    try
                    {
                        // Verificar si el lector está conectado físicamente
                        var estadoLector = await _servicioBiometria.ObtenerEstadoLectorAsync();
                        // The panel is shown and capture started only when the reader reports
                        // success and Conectado is true; a null Datos counts as disconnected.
                        if (estadoLector.EsExitoso && (estadoLector.Datos?.Conectado ?? false))
                        {
                            BordeBiometria.Visibility = Visibility.Visible;
                            // Detaching before attaching keeps a single handler even if Loaded
                            // runs more than once, so one fingerprint never triggers two
                            // validations.
                            _servicioBiometria.HuellaDetectadaEnSegundoPlano -= OnHuellaDetectadaEnCorte;
                            _servicioBiometria.HuellaDetectadaEnSegundoPlano += OnHuellaDetectadaEnCorte;
                            await _servicioBiometria.IniciarCapturaEnSegundoPlanoAsync();
                        }
                    }
                    catch
                    {
                        // Ignorar
                    }
                }
            };

            this.Closed += async (_, _) =>
            {
                if (_servicioBiometria != null)
                {
                    try
                    {
                        // The handler is detached before capture stops, so samples raised after
                        // closing no longer reach this window.
                        _servicioBiometria.HuellaDetectadaEnSegundoPlano -= OnHuellaDetectadaEnCorte;
                        await _servicioBiometria.DetenerCapturaEnSegundoPlanoAsync();
                    }
                    catch { }
                }
            };

            // Actualizar estado DialogResult al cerrar la ventana
            this.BarraTitulo.CloseClicked += (s, e) => { 
                // Marking the click handled and calling Close sends the title bar button through
                // Closing, where a missing DialogResult becomes false.
                e.Handled = true; 
                this.Close(); 
            };
            this.Closing += (s, e) =>
            {
                // Only an unset result is filled, so an approval already stored by CerrarModal is
                // not overwritten.
                if (!DialogResult.HasValue) DialogResult = false;
            };
        }

        /// <summary>
        /// Raised by the biometric service. The sample is validated against the 'caja.corte_z'
        /// permission, and success closes the modal without passing through
        /// ValidarPermisosYAprobar.
        /// </summary>
        private async void OnHuellaDetectadaEnCorte(object? sender, DtoCapturaHuella e)
        {
            // Ignorar eventos de captura vacíos emitidos en segundo plano sin datos
            if (e.BytesMuestra == null || e.BytesMuestra.Length == 0) return;

            // The handler may run off the UI thread, so showing errors, setting properties and
            // closing all happen inside the dispatcher.
            await Dispatcher.InvokeAsync(async () =>
            {
                OcultarError();
                try
                {
                    var resultado = await _servicioBiometria!.ValidarSupervisorHuellaAsync(e.BytesMuestra, "caja.corte_z", "autorizacion_corte_z");

                    if (resultado.EsExitoso && resultado.Datos != null)
                    {
                        UsuarioAutorizador = resultado.Datos;
                        // CerrarModal also sets Autorizado to true here, since this path does not
                        // call ValidarPermisosYAprobar.
                        CerrarModal(autorizado: true);
                    }
                    else
                    {
                        // Falls back to a fixed message when the service gives no Mensaje.
                        MostrarError(resultado.Mensaje ?? "Huella dactilar no autorizada para realizar el corte de caja.");
                    }
                }
                catch (Exception ex)
                {
                    MostrarError("Error al verificar huella: " + ex.Message);
                }
            });
        }

        private void CampoPin_Loaded(object sender, RoutedEventArgs e)
        {
            EnfocarControlActivo();
        }

        /// <summary>
        /// Fire-and-forget: the returned operation is not awaited, so callers continue while the
        /// focus change is pending.
        /// </summary>
        private void EnfocarControlActivo()
        {
            // Diferir el foco para esperar a que el diseño XAML se actualice en el StackPanel / propiedad Visibility.
            // DispatcherPriority.Input asegura que se ejecute después de que la UI se rearme visualmente.
            Dispatcher.InvokeAsync(async () =>
            {
                // The extra 60 ms lets visibility changes lay out before Focus is called on a
                // control that was just shown.
                await Task.Delay(60);

                if (_esModoPin)
                {
                    CampoPin?.Focus();
                    CampoPin?.SeleccionarTodo();
                }
                else
                {
                    // In password mode an empty username field gets focus first. Once a user is
                    // typed, focus goes to the password with its text selected, so a retry
                    // overwrites it.
                    if (string.IsNullOrWhiteSpace(CampoUsuario?.Texto))
                    {
                        CampoUsuario?.Focus();
                    }
                    else
                    {
                        CampoPassword?.Focus();
                        CampoPassword?.SeleccionarTodo();
                    }
                }
            }, DispatcherPriority.Input);
        }

        private void BtnAlternarModo_Click(object sender, RoutedEventArgs e)
        {
            OcultarError();
            // Each click flips the mode, and the branches below swap the panels, the toggle text
            // and the icon to match. The input of the other mode is left as typed.
            _esModoPin = !_esModoPin;

            if (_esModoPin)
            {
                PanelModoPin.Visibility = Visibility.Visible;
                PanelModoPassword.Visibility = Visibility.Collapsed;
                TxtAlternarModo.Text = "Ingresar con Usuario y Contraseña";
                IconoAlternar.Symbol = SymbolRegular.Keyboard24;
                TxtSubtitulo.Text = "Ingresa tu clave PIN para autorizar el cierre definitivo.";
            }
            else
            {
                PanelModoPin.Visibility = Visibility.Collapsed;
                PanelModoPassword.Visibility = Visibility.Visible;
                TxtAlternarModo.Text = "Ingresar con clave PIN";
                IconoAlternar.Symbol = SymbolRegular.Person24;
                TxtSubtitulo.Text = "Ingresa tu usuario y contraseña para autorizar el cierre definitivo.";
            }

            EnfocarControlActivo();
        }

        private void Digito_Click(object sender, RoutedEventArgs e)
        {
            // Each keypad button carries its digit in Tag as a string; senders without a string
            // Tag are ignored.
            if (sender is FrameworkElement fe && fe.Tag is string digito)
            {
                OcultarError();
                CampoPin.Texto = (CampoPin.Texto ?? string.Empty) + digito;
                CampoPin.Focus();
            }
        }

        private void Borrar_Click(object sender, RoutedEventArgs e)
        {
            OcultarError();
            var pin = CampoPin.Texto ?? string.Empty;
            if (pin.Length > 0)
            {
                // Drops the last character, so '1234' becomes '123'; on an empty PIN nothing
                // changes, but focus still returns.
                CampoPin.Texto = pin[..^1];
            }
            CampoPin.Focus();
        }

        private void Limpiar_Click(object sender, RoutedEventArgs e)
        {
            OcultarError();
            CampoPin.Texto = string.Empty;
            CampoPin.Focus();
        }

        private async void BtnAutorizar_Click(object sender, RoutedEventArgs e)
        {
            await ProcesarAutorizacionAsync();
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            CerrarModal(autorizado: false);
        }

        /// <summary>
        /// Escape cancels and Enter submits from anywhere in the window. Both are marked handled so
        /// the focused field does not also act on the key.
        /// </summary>
        private async void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                CerrarModal(autorizado: false);
            }
            else if (e.Key == Key.Enter)
            {
                e.Handled = true;
                await ProcesarAutorizacionAsync();
            }
        }

        /// <summary>
        /// Validates locally first, so an empty field never reaches the service. It then calls the
        /// matching IServicioAuth method with the 'autorizacion_corte_z' purpose and hands any user
        /// found to ValidarPermisosYAprobar.
        /// </summary>
        private async Task ProcesarAutorizacionAsync()
        {
            OcultarError();

            if (_esModoPin)
            {
                // Whitespace is trimmed, so a PIN of only spaces is treated as empty and rejected
                // below.
                var pin = CampoPin.Texto?.Trim() ?? string.Empty;
                if (string.IsNullOrWhiteSpace(pin))
                {
                    MostrarError("Por favor ingresa tu clave PIN para autorizar el cierre.");
                    CampoPin.Focus();
                    return;
                }

                // Disabling the button while the call is pending blocks a second click. The
                // finally block restores it on every exit path, including early returns and
                // exceptions.
                BtnAutorizar.IsEnabled = false;

                try
                {
                    var dto = await _servicioAuth.ValidarPinAsync(pin, "autorizacion_corte_z");
                    if (!dto.IsExito || dto.Datos == null)
                    {
                        MostrarError("PIN incorrecto o no reconocido. Intenta nuevamente.");
                        // A rejected PIN is wiped so the next attempt starts from an empty field.
                        CampoPin.Texto = string.Empty;
                        CampoPin.Focus();
                        return;
                    }

                    ValidarPermisosYAprobar(dto.Datos);
                }
                catch (Exception ex)
                {
                    MostrarError("Error al verificar PIN: " + ex.Message);
                }
                finally
                {
                    BtnAutorizar.IsEnabled = true;
                }
            }
            else
            {
                var usuario = CampoUsuario.Texto?.Trim() ?? string.Empty;
                // The password is trimmed too, so leading or trailing spaces are never sent to the
                // service.
                var password = CampoPassword.Texto?.Trim() ?? string.Empty;

                if (string.IsNullOrWhiteSpace(usuario) || string.IsNullOrWhiteSpace(password))
                {
                    MostrarError("Por favor ingresa tanto tu usuario como tu contraseña.");
                    // Focus lands on the first empty field, which is the username when both are
                    // blank.
                    if (string.IsNullOrWhiteSpace(usuario)) CampoUsuario.Focus();
                    else CampoPassword.Focus();
                    return;
                }

                BtnAutorizar.IsEnabled = false;

                try
                {
                    var dto = await _servicioAuth.ValidarCredencialesAsync(usuario, password, "autorizacion_corte_z");
                    if (!dto.IsExito || dto.Datos == null)
                    {
                        MostrarError("Usuario o contraseña incorrectos. Intenta nuevamente.");
                        // Only the password is cleared after a failed login, keeping the username
                        // for a retry.
                        CampoPassword.Texto = string.Empty;
                        CampoPassword.Focus();
                        return;
                    }

                    ValidarPermisosYAprobar(dto.Datos);
                }
                catch (Exception ex)
                {
                    MostrarError("Error al verificar credenciales: " + ex.Message);
                }
                finally
                {
                    BtnAutorizar.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Receives a user the service has already authenticated and decides whether that user may
        /// approve the Z cut. On rejection the dialog stays open for another person to try.
        /// </summary>
        private void ValidarPermisosYAprobar(DtoUsuarioSesion usuario)
        {
            // Verificar si el usuario es Admin o si posee el permiso 'caja.corte_z'; sin lista de permisos se acepta al Superadmin
            bool tienePermiso = usuario.Rol == RolUsuario.Admin ||
                                (usuario.Permisos != null
                                    ? usuario.Permisos.Contains("caja.corte_z", StringComparer.OrdinalIgnoreCase)
                                    : usuario.Rol == RolUsuario.Superadmin);

            // Examples of the rule above: Admin passes whatever its permissions are. Any role
            // whose Permisos contain 'CAJA.CORTE_Z' passes, since matching ignores case.
            // Superadmin passes only when Permisos is null and fails with a list that lacks the
            // permission.
            if (!tienePermiso)
            {
                MostrarError("Tu perfil no cuenta con el permiso 'Corte Z Definitivo'. Ingresa el PIN o contraseña de un supervisor o administrador autorizado.");

                // Limpiar los campos para facilitar el reingreso por parte de un supervisor
                if (_esModoPin)
                {
                    CampoPin.Texto = string.Empty;
                    CampoPin.Focus();
                }
                else
                {
                    CampoPassword.Texto = string.Empty;
                    CampoPassword.Focus();
                }
                return;
            }

            // Éxito: Usuario autorizado
            UsuarioAutorizador = usuario;
            // Autorizado is set before CerrarModal, which sets it to true again and fills
            // DialogResult.
            Autorizado = true;
            CerrarModal(autorizado: true);
        }

        private void MostrarError(string mensaje)
        {
            TxtError.Text = mensaje;
            BordeError.Visibility = Visibility.Visible;
        }

        private void OcultarError()
        {
            // Called at the start of every input action, so a stale message never stays next to a
            // new attempt.
            BordeError.Visibility = Visibility.Collapsed;
            TxtError.Text = string.Empty;
        }

        private void CerrarModal(bool autorizado)
        {
            // Autorizado is always overwritten with the argument, while DialogResult is assigned
            // only when still unset, so the first outcome decides what ShowDialog returns.
            Autorizado = autorizado;
            if (!DialogResult.HasValue)
                DialogResult = autorizado;
            Close();
        }

        /// <summary>
        /// Método estático auxiliar para mostrar el modal de autorización de corte Z.
        /// </summary>
        public static bool SolicitarAutorizacion(
            Window owner,
            IServicioAuth servicioAuth,
            string cajaId,
            string usuarioTurnoId,
            string usuarioSesionId,
            string usuarioTurnoNombre,
            string cajaNombre,
            decimal efectivoContado,
            out DtoUsuarioSesion? usuarioAutorizador,
            IServicioBiometria? servicioBiometria = null)
        {
            // When called from a worker thread, the call is re-run synchronously on the UI
            // dispatcher. The out value goes through a local because a lambda cannot capture an
            // out parameter.
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                DtoUsuarioSesion? usuarioOut = null;
                var resultadoEnHilo = Application.Current.Dispatcher.Invoke(() =>
                    SolicitarAutorizacion(owner, servicioAuth, cajaId, usuarioTurnoId, usuarioSesionId, usuarioTurnoNombre, cajaNombre, efectivoContado, out usuarioOut, servicioBiometria));
                usuarioAutorizador = usuarioOut;
                return resultadoEnHilo;
            }

            // Resolver el owner (ventana principal activa)
            Window? effectiveOwner = owner;
            // A null or hidden owner is replaced by the last window that is both active and
            // visible, excluding other instances of this modal. If none matches, effectiveOwner
            // stays null.
            if (effectiveOwner == null || !effectiveOwner.IsVisible)
            {
                // Búsqueda hacia atrás de la última ventana activa y visible,
                // ignorando modales descartados (IsVisible = false) o el propio modal.
                effectiveOwner = Application.Current?.Windows.OfType<Window>()
                                    .LastOrDefault(w => w.IsActive && w.IsVisible && !(w is ModalAutorizacionCorteZ));
            }

            var modal = new ModalAutorizacionCorteZ(
                servicioAuth, cajaId, usuarioTurnoId, usuarioSesionId, usuarioTurnoNombre, cajaNombre, efectivoContado, servicioBiometria);

            // When no usable owner is found, the constructor's own choice stays in place: the main
            // window as owner, or centring on screen.
            if (effectiveOwner != null && effectiveOwner.IsVisible)
            {
                modal.Owner = effectiveOwner;
                modal.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // Blocks until the modal closes; the result comes from Autorizado rather than from the
            // value ShowDialog returns.
            modal.ShowDialog();
            usuarioAutorizador = modal.UsuarioAutorizador;
            return modal.Autorizado;
        }
    }
}
