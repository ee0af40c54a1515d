/*
 * Shows a modal window that links the desktop app to a cloud account, either by logging in with
 * email and password, by creating a new account, or through a Google sign-in that runs in the
 * browser. The constructor fixes the initial mode, the business data sent on registration and the
 * API base URL; if business data is not passed in, it is read later from the app's services. Each
 * successful path ends the same way: it fills TokenGenerado, RefreshTokenGenerado, UrlServidor and
 * EmailIngresado, sets DialogResult to true and closes. Errors are shown inline through
 * MostrarError and leave the window open.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Appearance;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Contratos;
using GalneRen.Datos.Repositorios;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Interfaz.Controles
{
    /// <summary>
    /// Modal para conectar (login) o registrar (crear cuenta) la cuenta GalneRen Cloud.
    /// Solo pide correo y contraseña — la parte té técnica se configura de forma automática.
    /// </summary>
    public partial class ModalVinculacionNubeGalneRen : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Shared by every instance of the modal, so all login, registration and status requests
        /// reuse one client; any request taking over 15 seconds fails and lands in the caller's
        /// catch.
        /// </summary>
        private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Resolved once in the constructor and read by every request; BtnConectar_Click still
        /// substitutes a fixed fallback when it is blank.
        /// </summary>
        private readonly string _urlBase;
        private bool _modoRegistro;
        /// <summary>
        /// True once real business data is known, either passed to the constructor or loaded by
        /// CargarDatosNegocioLocalAsync; while false, switching to registration triggers a load.
        /// </summary>
        private bool _datosLocalesCargados;
        /// <summary>
        /// Sent as negocio_id_desktop only when it parses as a Guid; any other text is sent as
        /// null.
        /// </summary>
        private string? _negocioIdDesktop;
        private string _nombreNegocio;
        private string? _rfcNegocio;
        private string _telefonoNegocio;
        private string _nombreSucursal;
        private string _prefijoSucursal;
        private string _nombreResponsable;

        /// <summary>
        /// Output values the caller reads after the dialog returns true; they stay null on cancel
        /// or failure.
        /// </summary>
        public string? TokenGenerado { get; private set; }
        public string? RefreshTokenGenerado { get; private set; }
        public string? UrlServidor { get; private set; }
        public string? EmailIngresado { get; private set; }

        public ModalVinculacionNubeGalneRen(
            string? urlSugerida = null,
            bool modoRegistro = false,
            string? negocioIdDesktop = null,
            string? nombreNegocio = null,
            string? rfcNegocio = null,
            string? telefonoNegocio = null,
            string? nombreSucursal = null,
            string? prefijoSucursal = null,
            string? nombreResponsable = null)
        {
            InitializeComponent();

            _modoRegistro = modoRegistro;
            // Only the business name decides whether data counts as loaded, so passing a name but
            // no branch still skips the local load and keeps the branch defaults.
            _datosLocalesCargados = !string.IsNullOrWhiteSpace(nombreNegocio);
            _negocioIdDesktop = negocioIdDesktop;
            _nombreNegocio = string.IsNullOrWhiteSpace(nombreNegocio) ? "Mi Negocio" : nombreNegocio.Trim();
            _rfcNegocio = string.IsNullOrWhiteSpace(rfcNegocio) ? null : rfcNegocio.Trim();
            _telefonoNegocio = string.IsNullOrWhiteSpace(telefonoNegocio) ? "" : telefonoNegocio.Trim();
            _nombreSucursal = string.IsNullOrWhiteSpace(nombreSucursal) ? "Sucursal Principal" : nombreSucursal.Trim();
            // The branch prefix is normalized to upper case, so " s02 " becomes "S02"; a missing
            // prefix becomes "S01".
            _prefijoSucursal = string.IsNullOrWhiteSpace(prefijoSucursal) ? "S01" : prefijoSucursal.Trim().ToUpperInvariant();
            _nombreResponsable = string.IsNullOrWhiteSpace(nombreResponsable) ? "Administrador" : nombreResponsable.Trim();

            // Runs before the async load so the window shows the defaults at once; the load
            // repaints it when real data arrives.
            AplicarEstadoVisualModo();
            if (_modoRegistro && !_datosLocalesCargados)
            {
                // Fire-and-forget: the constructor does not wait, and failures are swallowed
                // inside the method.
                _ = CargarDatosNegocioLocalAsync();
            }

            // Centers over the main window only when one exists and is visible; otherwise, such as
            // at startup, the modal centers on screen.
            if (System.Windows.Application.Current?.MainWindow is { IsVisible: true } ownerWindow)
            {
                Owner = ownerWindow;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }

            _urlBase = ConfiguracionNubeGalneRen.ResolverUrlApi(urlSugerida);
            // Must run after _urlBase is assigned above, because the status check reads it to
            // build its URL.
            _ = ConsultarDisponibilidadGoogleAsync();

            var area = SystemParameters.WorkArea;
            if (area.Height > 0 && area.Width > 0)
            {
                // Caps the window at 92% of the work area but never below its minimum size; for a
                // 1920×1080 work area that gives MaxHeight 993.6 and MaxWidth min(540, 1766.4) =
                // 540.
                MaxHeight = Math.Max(MinHeight, area.Height * 0.92);
                MaxWidth = Math.Max(MinWidth, Math.Min(540, area.Width * 0.92));
            }

            BarraTitulo.CloseClicked += (_, e) => { e.Handled = true; Close(); };
            Closing += (_, _) =>
            {
                // Guarantees the caller sees false, not null, when the window is closed by the
                // title bar, Escape or Cancel.
                if (!DialogResult.HasValue)
                    DialogResult = false;
            };
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    e.Handled = true;
                    Close();
                }
            };
        }

        /// <summary>
        /// Validates the inputs, posts to the login or registration endpoint depending on the mode,
        /// and turns the response into either the output tokens or an inline error.
        /// </summary>
        private async void BtnConectar_Click(object sender, RoutedEventArgs e)
        {
            var email = TxtEmail.Texto?.Trim();
            var password = TxtPassword.Texto?.Trim();
            var url = _urlBase;

            // A loose check: only an '@' and a '.' anywhere are required, so "ana@negocio" is
            // rejected but "a.b@c" passes.
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@') || !email.Contains('.'))
            {
                MostrarError("Por favor ingresa un correo electrónico válido (ejemplo: tu@negocio.com).");
                return;
            }
            if (string.IsNullOrWhiteSpace(password))
            {
                MostrarError("Por favor ingresa tu contraseña.");
                return;
            }
            if (string.IsNullOrWhiteSpace(url))
            {
                url = "https://api.ventas-nube.example";
            }

            BordeError.Visibility = Visibility.Collapsed;
            // Disables the button for the whole request; the finally block re-enables it on every
            // exit, including the early returns inside the try.
            BtnConectar.IsLoading = true;
            BtnConectar.PuedePresionar = false;

            try
            {
                var baseUri = url.TrimEnd('/');
                HttpResponseMessage resp;
                if (_modoRegistro)
                {
                    // The six-character minimum applies only to new accounts; login sends whatever
                    // non-empty password was typed.
                    if (password.Length < 6)
                    {
                        MostrarError("La contraseña debe tener al menos 6 caracteres.");
                        return;
                    }
                    var registroEndpoint = baseUri + "/api/v1/auth/registro";
                    Guid? negocioExplicito = Guid.TryParse(_negocioIdDesktop, out var neg) ? neg : null;
                    var codigoDist = TxtCodigoDistribuidor.Texto?.Trim();
                    // The registration body carries the business data from the constructor or the
                    // local load, with country and business type fixed, and enlazar_desktop_actual
                    // set to true.
                    var nuevaCuenta = new
                    {
                        nombre = _nombreResponsable,
                        apellido = "",
                        email,
                        password,
                        nombre_negocio = _nombreNegocio,
                        nombre_sucursal_inicial = _nombreSucursal,
                        prefijo_sucursal = _prefijoSucursal,
                        pais = "MX",
                        giro = "general",
                        telefono = _telefonoNegocio,
                        rfc = _rfcNegocio,
                        codigo_distribuidor = string.IsNullOrWhiteSpace(codigoDist) ? null : codigoDist.ToUpperInvariant(),
                        negocio_id_desktop = negocioExplicito,
                        enlazar_desktop_actual = true
                    };
                    resp = await _http.PostAsJsonAsync(registroEndpoint, nuevaCuenta);
                }
                else
                {
                    var loginEndpoint = baseUri + "/api/v1/auth/login";
                    var loginSesion = new
                    {
                        email = email,
                        password = password
                    };
                    resp = await _http.PostAsJsonAsync(loginEndpoint, loginSesion);
                }

                if (!resp.IsSuccessStatusCode)
                {
                    // In login mode, 401 and 403 both mean bad credentials; in registration mode
                    // they fall through to the generic body parsing below.
                    if (!_modoRegistro)
                    {
                        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ||
                            resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
                        {
                            MostrarError("Correo o contraseña incorrectos.");
                            return;
                        }
                    }
                    var detalleError = await resp.Content.ReadAsStringAsync();
                    try
                    {
                        using var docError = JsonDocument.Parse(detalleError);
                        // A string "detail" is shown as the server wrote it; a non-empty array
                        // "detail" gets a generic format message instead; anything else, including
                        // a body that is not JSON, falls through to the generic error.
                        if (docError.RootElement.TryGetProperty("detail", out var detalleProp))
                        {
                            if (detalleProp.ValueKind == JsonValueKind.String)
                            {
                                MostrarError(detalleProp.GetString() ?? "No se pudo completar la operación.");
                                return;
                            }
                            if (detalleProp.ValueKind == JsonValueKind.Array && detalleProp.GetArrayLength() > 0)
                            {
                                MostrarError("Verifica que tu correo electrónico y contraseña tengan un formato válido.");
                                return;
                            }
                        }
                    }
                    catch { }

                    MostrarError("No se pudo completar la operación. Verifica tus datos e intenta nuevamente.");
                    return;
                }

                using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
                // Success needs an access_token in the body; a refresh token is optional and stays
                // null when absent.
                if (doc.RootElement.TryGetProperty("access_token", out var tokenEl))
                {
                    TokenGenerado = tokenEl.GetString();
                    if (doc.RootElement.TryGetProperty("refresh_token", out var refreshEl))
                    {
                        RefreshTokenGenerado = refreshEl.GetString();
                    }
                    UrlServidor = baseUri;
                    EmailIngresado = email;
                    DialogResult = true;
                    Close();
                }
                else
                {
                    MostrarError("El servidor no devolvió una clave de autorización válida.");
                }
            }
            catch (Exception)
            {
                MostrarError("No se pudo establecer conexión con GalneRen Cloud. Verifica tu conexión a internet e intenta de nuevo.");
            }
            finally
            {
                BtnConectar.IsLoading = false;
                BtnConectar.PuedePresionar = true;
            }
        }

        /// <summary>
        /// Repaints titles, texts, panels and tab colors for the current mode; it is called again
        /// after every mode switch and after local data loads.
        /// </summary>
        private void AplicarEstadoVisualModo()
        {
            BordeError.Visibility = Visibility.Collapsed;
            // Falls back to fixed brushes when the theme resources are not found, so the tabs
            // always get a color.
            var accentBrush = TryFindResource("PrimarioBrush") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.OrangeRed;
            var secondaryBrush = TryFindResource("TextoSecundarioBrush") as System.Windows.Media.Brush
                ?? System.Windows.Media.Brushes.Gray;

            if (_modoRegistro)
            {
                Title = "GalneRen — Crear Cuenta";
                BarraTitulo.Title = Title;
                TxtTituloModal.Text = "Crear Cuenta GalneRen";
                TxtSubtituloModal.Text = "Registra tu negocio en un paso para enlazar tus cajas, sucursales y celulares — sin abrir puertos.";
                BordeResumenNegocio.Visibility = Visibility.Visible;
                // Builds a one-line business summary such as "Mi Negocio · Sucursal Principal
                // (S01)", adding " · RFC: …" only when an RFC is known.
                TxtResumenNegocio.Text = $"{_nombreNegocio} · {_nombreSucursal} ({_prefijoSucursal})" +
                    (string.IsNullOrWhiteSpace(_rfcNegocio) ? "" : " · RFC: " + _rfcNegocio);
                PanelCodigoDistribuidor.Visibility = Visibility.Visible;
                // Each repaint in registration mode hides the distributor code field again and
                // shows the button that reveals it.
                CampoCodigoDistribuidorWrap.Visibility = Visibility.Collapsed;
                BtnMostrarCodigoDistribuidor.Visibility = Visibility.Visible;
                BtnConectar.Texto = "Crear Cuenta y Enlazar";

                BtnTabRegistro.Background = accentBrush;
                BtnTabRegistro.Foreground = System.Windows.Media.Brushes.White;
                BtnTabLogin.Background = System.Windows.Media.Brushes.Transparent;
                BtnTabLogin.Foreground = secondaryBrush;
            }
            else
            {
                Title = "GalneRen — Enlace de Sucursales";
                BarraTitulo.Title = Title;
                TxtTituloModal.Text = "Conectar Cuenta GalneRen";
                TxtSubtituloModal.Text = "Inicia sesión para activar el enlace privado entre tu computadora principal, cajas remotas y sucursales.";
                BordeResumenNegocio.Visibility = Visibility.Collapsed;
                PanelCodigoDistribuidor.Visibility = Visibility.Collapsed;
                BtnConectar.Texto = "Iniciar Sesión y Enlazar";

                BtnTabLogin.Background = accentBrush;
                BtnTabLogin.Foreground = System.Windows.Media.Brushes.White;
                BtnTabRegistro.Background = System.Windows.Media.Brushes.Transparent;
                BtnTabRegistro.Foreground = secondaryBrush;
            }
        }

        /// <summary>
        /// Fills the registration fields from the current session and the business repository, then
        /// repaints; any missing service or exception leaves the current values unchanged.
        /// </summary>
        private async Task CargarDatosNegocioLocalAsync()
        {
            try
            {
                var provider = App.Services;
                if (provider == null) return;

                var sesion = provider.GetService<IAppSesion>();
                var repoNeg = provider.GetService<IRepositorioNegocio>();
                // Without a session or a repository there is nothing to read, and
                // _datosLocalesCargados stays false so a later tab switch tries again.
                if (sesion == null || repoNeg == null) return;

                var negocioId = sesion.NegocioId;
                // With no business id in the session, both lookups are skipped and every field
                // below falls back to session names or defaults.
                var neg = string.IsNullOrWhiteSpace(negocioId) ? null : await repoNeg.ObtenerNegocioAsync(negocioId);
                var suc = string.IsNullOrWhiteSpace(negocioId) ? null : await repoNeg.ObtenerSucursalPrincipalAsync(negocioId);

                // Prefers the id stored in the database record, otherwise keeps the session id.
                _negocioIdDesktop = neg?.NegocioId ?? negocioId;

                // Si el negocio está en la DB, usarlo en vez del fallback de sesión
                _nombreNegocio = string.IsNullOrWhiteSpace(neg?.Nombre) ? (sesion.NegocioNombre ?? "Mi Negocio") : neg.Nombre.Trim();
                _rfcNegocio = string.IsNullOrWhiteSpace(neg?.Rfc) ? null : neg.Rfc.Trim();
                _telefonoNegocio = string.IsNullOrWhiteSpace(neg?.Telefono) ? "" : neg.Telefono.Trim();
                // Branch name comes from the main branch record, then the session's branch name,
                // then "Sucursal Principal".
                _nombreSucursal = string.IsNullOrWhiteSpace(suc?.Nombre) ? (sesion.SucursalNombre ?? "Sucursal Principal") : suc.Nombre.Trim();
                _prefijoSucursal = string.IsNullOrWhiteSpace(suc?.Prefijo) ? "S01" : suc.Prefijo.Trim().ToUpperInvariant();
                _nombreResponsable = string.IsNullOrWhiteSpace(sesion.UsuarioNombre) ? "Administrador" : sesion.UsuarioNombre.Trim();
                _datosLocalesCargados = true;

                // Marshals the repaint to the UI thread, since the awaits above may finish
                // elsewhere.
                Dispatcher.Invoke(() => AplicarEstadoVisualModo());
            }
            catch
            {
                // Fallback silencioso — si falla la carga, se usan los defaults del constructor.
            }
        }

        private void BtnTabLogin_Click(object sender, RoutedEventArgs e)
        {
            // Clicking the already active tab does nothing.
            if (!_modoRegistro) return;
            _modoRegistro = false;
            AplicarEstadoVisualModo();
        }

        private async void BtnTabRegistro_Click(object sender, RoutedEventArgs e)
        {
            if (_modoRegistro) return;
            _modoRegistro = true;
            AplicarEstadoVisualModo();
            if (!_datosLocalesCargados)
            {
                // Only the first switch to registration loads local data; later switches reuse it.
                await CargarDatosNegocioLocalAsync();
            }
        }

        /// <summary>
        /// Reveals the optional distributor code field; the field's value is read by both
        /// registration paths.
        /// </summary>
        private void BtnMostrarCodigoDistribuidor_Click(object sender, RoutedEventArgs e)
        {
            BtnMostrarCodigoDistribuidor.Visibility = Visibility.Collapsed;
            CampoCodigoDistribuidorWrap.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows the Google sign-in panel only when the server's status endpoint answers
        /// successfully with "enabled": true; any error, missing property or non-boolean value
        /// leaves the panel hidden.
        /// </summary>
        private async Task ConsultarDisponibilidadGoogleAsync()
        {
            try
            {
                var baseUri = (_urlBase ?? "https://api.ventas-nube.example").TrimEnd('/');
                using var resp = await _http.GetAsync(baseUri + "/api/v1/auth/google/status");
                if (!resp.IsSuccessStatusCode) return;
                using var doc = await JsonDocument.ParseAsync(await resp.Content.ReadAsStreamAsync());
                if (doc.RootElement.TryGetProperty("enabled", out var enabledEl) && enabledEl.GetBoolean())
                {
                    Dispatcher.Invoke(() => PanelGoogleOAuth.Visibility = Visibility.Visible);
                }
            }
            catch { /* Servidor sin soporte OAuth — ignorar silenciosamente. */ }
        }

        /// <summary>
        /// Binding to port 0 makes the OS choose an unused loopback port; the listener is stopped
        /// at once so the number can be handed to HttpListener.
        /// </summary>
        private static int ObtenerPuertoLibreLocal()
        {
            var t = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            t.Start();
            var port = ((System.Net.IPEndPoint)t.LocalEndpoint).Port;
            t.Stop();
            return port;
        }

        /// <summary>
        /// Runs the browser sign-in: listens on a local callback URL, opens the server's Google
        /// login page with that port, waits for the redirect and reads the tokens from its query
        /// string.
        /// </summary>
        private async void BtnGoogleOAuth_Click(object sender, RoutedEventArgs e)
        {
            BordeError.Visibility = Visibility.Collapsed;
            BtnGoogleOAuth.IsLoading = true;
            BtnGoogleOAuth.PuedePresionar = false;
            // Both buttons are disabled so a password login cannot run while the browser flow is
            // pending.
            BtnConectar.PuedePresionar = false;

            System.Net.HttpListener? httpListener = null;

            try
            {
                var baseUri = (_urlBase ?? "https://api.ventas-nube.example").TrimEnd('/');
                var localPort = ObtenerPuertoLibreLocal();
                var localCallback = $"http://127.0.0.1:{localPort}/callback/";

                httpListener = new System.Net.HttpListener();
                httpListener.Prefixes.Add(localCallback);
                httpListener.Start();

                var googleLoginUrl = $"{baseUri}/api/v1/auth/google/login?desktop_port={localPort}";
                // Opens the URL with the system's default browser via shell execute.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(googleLoginUrl) { UseShellExecute = true });

                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(2));
                // After two minutes the listener is stopped, which ends the pending wait below
                // with an exception instead of hanging.
                using var reg = cts.Token.Register(() => { try { httpListener?.Stop(); } catch { } });

                // Accepts only the first request that reaches the callback prefix; its query
                // string holds everything the server sent back.
                var context = await httpListener.GetContextAsync();
                var query = context.Request.QueryString;
                string? accessToken = query["access_token"];
                string? refreshToken = query["refresh_token"];
                string? googleToken = query["google_token"];
                string? emailGoogle = query["email"];
                string? nombreGoogle = query["nombre"];
                string? apellidoGoogle = query["apellido"];

                // The browser always gets this confirmation page, even when no usable token
                // arrived.
                var htmlResponse = "<html><head><meta charset='utf-8'><title>GalneRen</title></head><body style='font-family:sans-serif;text-align:center;padding:48px;color:#05284b;'>"
                    + "<h2 style='color:#fe6200;'>Cuenta verificada con Google</h2>"
                    + "<p>Ya puedes cerrar esta pestaña y regresar a <b>GalneRen Desktop</b>.</p>"
                    + "</body></html>";
                var responseBytes = System.Text.Encoding.UTF8.GetBytes(htmlResponse);
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.ContentLength64 = responseBytes.Length;
                await context.Response.OutputStream.WriteAsync(responseBytes);
                context.Response.OutputStream.Close();

                // An access token in the callback means an existing account; it is used directly,
                // with no further request.
                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    TokenGenerado = accessToken;
                    RefreshTokenGenerado = refreshToken;
                    UrlServidor = baseUri;
                    EmailIngresado = emailGoogle;
                    DialogResult = true;
                    Close();
                    return;
                }

                // Usuario nuevo: ambos campos llegan. Registrar con datos pre-llenados desde Google.
                if (!string.IsNullOrWhiteSpace(googleToken) && !string.IsNullOrWhiteSpace(emailGoogle))
                {
                    // Registration needs business data, so it is loaded here if the registration
                    // tab was never opened.
                    if (!_datosLocalesCargados) await CargarDatosNegocioLocalAsync();
                    Guid? negocioExplicito = Guid.TryParse(_negocioIdDesktop, out var neg) ? neg : null;
                    var codigoDist = TxtCodigoDistribuidor.Texto?.Trim();
                    // Same body as the password registration, but with the Google token in place
                    // of a password and the name taken from Google when provided.
                    var nuevaCuenta = new
                    {
                        nombre = string.IsNullOrWhiteSpace(nombreGoogle) ? _nombreResponsable : nombreGoogle.Trim(),
                        apellido = (apellidoGoogle ?? "").Trim(),
                        email = emailGoogle.Trim(),
                        nombre_negocio = _nombreNegocio,
                        nombre_sucursal_inicial = _nombreSucursal,
                        prefijo_sucursal = _prefijoSucursal,
                        pais = "MX",
                        giro = "general",
                        telefono = _telefonoNegocio,
                        rfc = _rfcNegocio,
                        codigo_distribuidor = string.IsNullOrWhiteSpace(codigoDist) ? null : codigoDist.ToUpperInvariant(),
                        negocio_id_desktop = negocioExplicito,
                        google_token = googleToken,
                        enlazar_desktop_actual = true
                    };
                    var respReg = await _http.PostAsJsonAsync(baseUri + "/api/v1/auth/registro", nuevaCuenta);
                    // Any non-success status ends with one generic message; the response body is
                    // not examined here.
                    if (!respReg.IsSuccessStatusCode)
                    {
                        MostrarError("No se pudo completar el registro con Google. Intenta de nuevo.");
                        return;
                    }
                    using var docReg = await JsonDocument.ParseAsync(await respReg.Content.ReadAsStreamAsync());
                    if (docReg.RootElement.TryGetProperty("access_token", out var tokenRegEl))
                    {
                        TokenGenerado = tokenRegEl.GetString();
                        if (docReg.RootElement.TryGetProperty("refresh_token", out var refreshRegEl))
                        {
                            RefreshTokenGenerado = refreshRegEl.GetString();
                        }
                        UrlServidor = baseUri;
                        EmailIngresado = emailGoogle;
                        DialogResult = true;
                        Close();
                    }
                    else
                    {
                        MostrarError("No se recibió autorización de Google. Intenta nuevamente.");
                    }
                    return;
                }

                // Reached when the callback carried neither an access token nor both a Google
                // token and an email.
                MostrarError("No se recibió autorización de Google. Intenta nuevamente.");
            }
            catch (System.Net.HttpListenerException)
            {
                MostrarError("Se agotó el tiempo de espera para iniciar sesión con Google.");
            }
            catch (Exception)
            {
                MostrarError("No se pudo iniciar sesión con Google. Verifica tu conexión a internet.");
            }
            finally
            {
                // Closes the listener on every exit, whether success, error or timeout.
                try { httpListener?.Close(); } catch { }
                BtnGoogleOAuth.IsLoading = false;
                BtnGoogleOAuth.PuedePresionar = true;
                BtnConectar.PuedePresionar = true;
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            // Leaves DialogResult unset, so the Closing handler records false.
            Close();
        }

        /// <summary>
        /// The only way errors are shown: it sets the text and makes the error border visible; the
        /// border is hidden again at the start of each attempt and on every mode repaint.
        /// </summary>
        private void MostrarError(string mensaje)
        {
            TxtError.Text = mensaje;
            BordeError.Visibility = Visibility.Visible;
        }
    }
}
