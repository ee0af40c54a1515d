/*
 * Runs the register's main shell. ActualizarUsuario is the entry point after each login: it
 * rebuilds the menu through AplicarPermisosSesion, refreshes the licence badge, connection text,
 * shift line and full-screen preference, and then navigates. Navigation goes from NavegarPorTag to
 * NavegarAsync, which checks PuedeAbrir again, resolves the view by its type name from the service
 * provider, swaps it into the frame and activates its view model. _tagActual and _botonesMenu are
 * the shared state that links the menu highlight, the choice of screen after each login and
 * navigation. Locking hides the shell, signs out and runs the login dialog again before calling
 * ActualizarUsuario once more.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Ayuda;
using GalneRen.Interfaz.Vistas.Actualizacion;
using GalneRen.Interfaz.Vistas.Auth;
using GalneRen.Interfaz.Vistas.Sincronizacion;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace GalneRen.Interfaz;

/// <summary>
/// Ventana principal: menú lateral con las pantallas que permite la sesión, la pantalla activa en
/// FrameContenido y una barra de estado con el turno de caja y la conexión. Es un singleton que se
/// crea antes del inicio de sesión, por eso nada de la sesión se lee en el constructor.
/// </summary>
public partial class VentanaPrincipal : FluentWindow
{
    /// <summary>
    /// One menu entry. The view is found by its type name in this assembly and resolved from the
    /// service provider, so a screen whose view is not built or not registered yet simply does not
    /// appear; registering the view in ConfiguracionDI is all a screen needs. An empty permission
    /// list means every session may open it.
    /// </summary>
    private sealed record ModuloMenu(
        string Tag,
        string Titulo,
        SymbolRegular Icono,
        string TipoVista,
        string[] Permisos,
        bool SoloAdministrador = false);

    /// <summary>
    /// The order here is the menu order, and it is also the fallback order: after a login the first
    /// visible entry in this list opens.
    /// </summary>
    private static readonly ModuloMenu[] Modulos =
    {
        new("cobro", "Cobro", SymbolRegular.Cart24, "GalneRen.Interfaz.Vistas.Cobro.VistaCobro",
            new[] { ConstantesPermisos.VentasCobrar }),
        new("caja", "Caja y cortes", SymbolRegular.Money24, "GalneRen.Interfaz.Vistas.Caja.VistaCorteCaja",
            new[] { ConstantesPermisos.CajaAbrirTurno, ConstantesPermisos.CajaCerrarTurno, ConstantesPermisos.CajaCorteX,
                    ConstantesPermisos.CajaCorteZ, ConstantesPermisos.CajaVerHistorialCortes }),
        new("catalogo", "Catálogo", SymbolRegular.Box24, "GalneRen.Interfaz.Vistas.Catalogo.VistaCatalogo",
            new[] { ConstantesPermisos.CatalogoCrearProducto, ConstantesPermisos.CatalogoEditarProducto,
                    ConstantesPermisos.CatalogoModificarPrecios, ConstantesPermisos.CatalogoEliminarProducto }),
        new("clientes", "Clientes", SymbolRegular.PeopleCommunity24, "GalneRen.Interfaz.Vistas.Clientes.VistaClientes",
            new[] { ConstantesPermisos.ClientesAdministrar, ConstantesPermisos.ClientesOtorgarCredito, ConstantesPermisos.ClientesCobrarAbono }),
        new("promociones", "Promociones", SymbolRegular.Gift24, "GalneRen.Interfaz.Vistas.Promociones.VistaPromociones",
            new[] { ConstantesPermisos.PromocionesAdministrar }),
        new("compras", "Compras", SymbolRegular.ReceiptMoney24, "GalneRen.Interfaz.Vistas.Compras.VistaCompras",
            new[] { ConstantesPermisos.ComprasRegistrar, ConstantesPermisos.ComprasCancelar, ConstantesPermisos.ComprasCorregirCostos }),
        new("inventario", "Inventario", SymbolRegular.Cube24, "GalneRen.Interfaz.Vistas.Inventario.VistaInventario",
            new[] { ConstantesPermisos.InventarioAjustes, ConstantesPermisos.InventarioVerCostos,
                    ConstantesPermisos.InventarioRecepcionCompras, ConstantesPermisos.InventarioMermas }),
        new("traspasos", "Traspasos", SymbolRegular.ArrowSync24, "GalneRen.Interfaz.Vistas.Traspasos.VistaTraspasos",
            new[] { ConstantesPermisos.TraspasosCrear, ConstantesPermisos.TraspasosRecibir, ConstantesPermisos.TraspasosCancelar }),
        new("reportes", "Reportes", SymbolRegular.DocumentTable24, "GalneRen.Interfaz.Vistas.Reportes.VistaReportes",
            new[] { ConstantesPermisos.OrganizacionReportesFinancieros, ConstantesPermisos.ReportesCambiarSucursal }),
        new("auditoria", "Auditoría", SymbolRegular.Shield24, "GalneRen.Interfaz.Vistas.Auditoria.VistaAuditoria",
            new[] { ConstantesPermisos.AuditoriaVer, ConstantesPermisos.AuditoriaSeguridad }),
        new("servicios", "Servicios electrónicos", SymbolRegular.Phone24, "GalneRen.Interfaz.Vistas.Servicios.VistaServiciosElectronicos",
            Array.Empty<string>(), SoloAdministrador: true),
        new("configuracion", "Configuración", SymbolRegular.Settings24, "GalneRen.Interfaz.Vistas.Configuracion.VistaConfiguracion",
            new[] { ConstantesPermisos.ConfiguracionRedTerminal, ConstantesPermisos.ConfiguracionDisenoCobro,
                    ConstantesPermisos.ConfiguracionRespaldos, ConstantesPermisos.OrganizacionConfiguracionFiscal }),
        new("perifericos", "Periféricos", SymbolRegular.Print24, "GalneRen.Interfaz.Vistas.Configuracion.VistaPerifericos",
            new[] { ConstantesPermisos.ConfiguracionImpresoras, ConstantesPermisos.ConfiguracionDisenoTickets }),
        new("organizacion", "Organización", SymbolRegular.Building24, "GalneRen.Interfaz.Vistas.Organizacion.VistaOrganizacion",
            new[] { ConstantesPermisos.OrganizacionUsuarios, ConstantesPermisos.OrganizacionRoles,
                    ConstantesPermisos.OrganizacionSucursalesCajas, ConstantesPermisos.OrganizacionLicencia }),
        new("ayuda", "Ayuda", SymbolRegular.QuestionCircle24, "GalneRen.Interfaz.Vistas.Ayuda.VistaAyuda",
            Array.Empty<string>()),
    };

    private readonly IServiceProvider _servicios;
    private readonly IAppSesion _sesion;
    private readonly IServicioLicencia _servicioLicencia;
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    private readonly IServicioEstadoConexion? _servicioEstadoConexion;
    /// <summary>
    /// Holds one button per Tag, including hidden ones, and matches tags case-insensitively. It is
    /// replaced each time AplicarPermisosSesion runs.
    /// </summary>
    private readonly Dictionary<string, Button> _botonesMenu = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Stays set across logins, so the same screen can be reopened for the next session. It is null
    /// before the first navigation and when no screen is allowed.
    /// </summary>
    private string? _tagActual;
    /// <summary>
    /// Lets AplicarModoPantallaCompleta skip a call that would not change the mode.
    /// </summary>
    private bool _pantallaCompleta;

    public VentanaPrincipal(
        IServiceProvider servicios,
        IAppSesion sesion,
        IServicioLicencia servicioLicencia,
        IRepositorioPreferencias repositorioPreferencias,
        IServicioNotificacionCambios notificador,
        IServicioEstadoConexion? servicioEstadoConexion = null)
    {
        InitializeComponent();
        _servicios = servicios;
        _sesion = sesion;
        _servicioLicencia = servicioLicencia;
        _repositorioPreferencias = repositorioPreferencias;
        _servicioEstadoConexion = servicioEstadoConexion;

        // Changes made elsewhere (roles, shift open/close) reach the menu and the status bar here.
        notificador.SesionUsuarioCambiada += () => Dispatcher.BeginInvoke(new Action(AplicarPermisosSesion));
        // The task is discarded here, but ActualizarEstadoTurnoAsync catches and logs its own
        // failures. BeginInvoke runs each handler on the window's dispatcher thread, whatever
        // thread raises the event.
        notificador.TurnoCajaModificado += () => Dispatcher.BeginInvoke(new Action(() => _ = ActualizarEstadoTurnoAsync()));
        if (_servicioEstadoConexion != null)
        {
            // The connection service is optional. When it is absent, the connection text stays
            // empty and the pending-transactions button stays hidden.
            _servicioEstadoConexion.EstadoCambiado += (_, _) => Dispatcher.BeginInvoke(new Action(ActualizarEstadoConexion));
        }
    }

    /// <summary>
    /// Called after each login (App start and unlock): shows who is working on which register and
    /// sets the menu, badges and status bar for that session, then opens the first screen allowed.
    /// </summary>
    public void ActualizarUsuario(string nombreUsuario, string nombreCaja)
    {
        TxtUsuario.Text = nombreUsuario;
        TxtCaja.Text = string.IsNullOrWhiteSpace(nombreCaja) ? string.Empty : $"Caja: {nombreCaja}";
        BarraTitulo.Title = string.IsNullOrWhiteSpace(_sesion.NegocioNombre) ? "GalneRen" : $"GalneRen — {_sesion.NegocioNombre}";

        // This must come before the choice of destination below, because that choice reads the
        // visibility of the buttons rebuilt here.
        AplicarPermisosSesion();
        ActualizarBadgeLicencia();
        ActualizarEstadoConexion();
        // Both tasks are discarded, and both catch their own exceptions, so a failed query does
        // not interrupt the login flow.
        _ = ActualizarEstadoTurnoAsync();
        _ = AplicarPreferenciaPantallaCompletaAsync();

        // The screen in use stays (and is activated again for this session) when it is still
        // allowed; otherwise the first allowed one opens.
        var destino = _tagActual != null && _botonesMenu.TryGetValue(_tagActual, out var boton) && boton.Visibility == Visibility.Visible
            ? _tagActual
            : Modulos.FirstOrDefault(m => _botonesMenu.TryGetValue(m.Tag, out var b) && b.Visibility == Visibility.Visible)?.Tag;
        if (destino != null)
        {
            // Even when the tag has not changed, this goes through NavegarAsync again, so the view
            // is resolved and activated for the new session.
            NavegarPorTag(destino);
        }
        else
        {
            // With no screen allowed, the frame is emptied and the tag is cleared, so the next
            // login will not try to restore it.
            FrameContenido.Content = null;
            _tagActual = null;
        }
    }

    /// <summary>
    /// Rebuilds the menu from the session's permissions: one entry per screen the session may open
    /// and whose view is registered.
    /// </summary>
    public void AplicarPermisosSesion()
    {
        // Both are cleared together, so the dictionary never points at buttons that are no longer
        // in the panel.
        PanelMenu.Children.Clear();
        _botonesMenu.Clear();

        foreach (var modulo in Modulos)
        {
            // Every module gets a button. Modules the session may not open are only Collapsed,
            // which is why ActualizarUsuario can look up any Tag and read its visibility.
            var boton = new Button
            {
                Tag = modulo.Tag,
                Margin = new Thickness(0, 0, 0, 4),
                Padding = new Thickness(10, 8, 10, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Background = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Children =
                    {
                        new SymbolIcon(modulo.Icono) { Margin = new Thickness(0, 0, 10, 0), FontSize = 18 },
                        new TextBlock { Text = modulo.Titulo, VerticalAlignment = VerticalAlignment.Center }
                    }
                },
                Visibility = PuedeAbrir(modulo) ? Visibility.Visible : Visibility.Collapsed
            };
            // The foreach variable is a new one on each iteration, so each button opens its own
            // module's tag.
            boton.Click += (_, _) => NavegarPorTag(modulo.Tag);
            _botonesMenu[modulo.Tag] = boton;
            PanelMenu.Children.Add(boton);
        }

        // Only a LAN client terminal shows this button; a missing connection service counts as not
        // being one.
        BtnTransaccionesPendientes.Visibility = _servicioEstadoConexion?.EsClienteLan == true
            ? Visibility.Visible
            : Visibility.Collapsed;
        // _tagActual survives the rebuild, so the highlight is applied again to the new buttons.
        MarcarBotonActivo();
    }

    /// <summary>
    /// Opens the screen with this tag. sub names a section inside it (e.g. "inventario" in
    /// auditoria), passed to the view model's CambiarPestana command when it has one.
    /// </summary>
    public void NavegarPorTag(string tag, string? sub = null)
    {
        // Fire-and-forget: NavegarAsync logs what fails during activation, and the caller gets no
        // result.
        _ = NavegarAsync(tag, sub);
    }

    public void NavegarATraspasos()
    {
        NavegarPorTag("traspasos");
    }

    private async Task NavegarAsync(string tag, string? sub)
    {
        // Tags match case-insensitively, so "Traspasos" finds "traspasos".
        var modulo = Modulos.FirstOrDefault(m => string.Equals(m.Tag, tag, StringComparison.OrdinalIgnoreCase));
        if (modulo == null)
        {
            Log.Warning("[NAVEGACION] Etiqueta de pantalla desconocida: {Tag}", tag);
            return;
        }

        // Checked again here because this method is reachable from public callers such as
        // NavegarATraspasos, not only from visible buttons.
        if (!PuedeAbrir(modulo))
        {
            Log.Information("[NAVEGACION] La sesión no puede abrir la pantalla {Tag}.", tag);
            return;
        }

        // Null when the type is not found, not registered, or failed to build (ResolverVista has
        // already warned the user then). The current screen then stays as it is.
        var vista = ResolverVista(modulo);
        if (vista == null) return;

        // Captured before _tagActual changes, so the help screen can still learn which screen was
        // left.
        var tagAnterior = _tagActual;
        // The frame and the highlight change before the awaits below, so the new screen is shown
        // while its view model loads.
        FrameContenido.Content = vista;
        _tagActual = modulo.Tag;
        MarcarBotonActivo();

        try
        {
            // Only view models that implement IActivableVista are activated. Any exception in this
            // block is logged, and the new screen stays shown.
            if (vista is FrameworkElement elemento && elemento.DataContext is IActivableVista activable)
            {
                await activable.OnActivarAsync();
            }

            // Help opens on the guide of the screen the user comes from.
            if (vista is FrameworkElement ayuda && ayuda.DataContext is ModeloVistaAyuda modeloAyuda)
            {
                // An explicit sub wins over the previous screen: NavegarPorTag("ayuda", "caja")
                // loads the caja guide whatever screen was open.
                await modeloAyuda.CargarContextoAsync(sub ?? tagAnterior);
            }

            if (!string.IsNullOrWhiteSpace(sub) && vista is FrameworkElement conContexto && conContexto.DataContext != null)
            {
                // The command is found by property name, so any view model with a
                // CambiarPestanaCommand property works without a shared interface; without that
                // property nothing happens.
                var comando = conContexto.DataContext.GetType().GetProperty("CambiarPestanaCommand")?.GetValue(conContexto.DataContext);
                // An async command is awaited, so its failures reach the catch below. A plain
                // command runs only if CanExecute allows it.
                if (comando is IAsyncRelayCommand comandoAsincrono)
                {
                    await comandoAsincrono.ExecuteAsync(sub);
                }
                else if (comando is System.Windows.Input.ICommand comandoSimple && comandoSimple.CanExecute(sub))
                {
                    comandoSimple.Execute(sub);
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[NAVEGACION] Error al activar la pantalla {Tag}.", tag);
        }
    }

    /// <summary>
    /// Refreshes the shift line of the status bar from the register's active shift.
    /// </summary>
    public async Task ActualizarEstadoTurnoAsync()
    {
        // The window exists before any login, so without a session the shift line is simply left
        // blank.
        if (!_sesion.EstaAutenticado)
        {
            TxtEstadoTurno.Text = string.Empty;
            return;
        }

        try
        {
            // Resolved inside the try, so a failed resolution ends in the same "sin información"
            // text as a failed query.
            var servicioCaja = _servicios.GetRequiredService<IServicioCaja>();
            var resultado = await servicioCaja.ObtenerTurnoActivoAsync(_sesion.CajaId);
            // There are three outcomes. Success with a shift shows its local opening time, success
            // without data means no shift is open, and a failed result means the state is unknown.
            if (resultado.IsExito && resultado.Datos != null)
            {
                TxtEstadoTurno.Text = $"Turno abierto desde {resultado.Datos.AbiertoEn.ToLocalTime():dd/MM/yyyy HH:mm}";
            }
            else if (resultado.IsExito)
            {
                TxtEstadoTurno.Text = "Sin turno abierto";
            }
            else
            {
                TxtEstadoTurno.Text = "Turno: sin información";
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo consultar el turno activo de la caja.");
            TxtEstadoTurno.Text = "Turno: sin información";
        }
    }

    /// <summary>
    /// Locks the register: the current session is closed and the login window asks again. Closing
    /// the login window instead of signing in ends the program.
    /// </summary>
    public void BloquearSesion()
    {
        _ = BloquearSesionAsync();
    }

    private async Task BloquearSesionAsync()
    {
        // Hidden rather than Collapsed keeps the layout while nothing of the previous session
        // shows behind the login dialog.
        FrameContenido.Visibility = Visibility.Hidden;
        PanelMenu.Visibility = Visibility.Hidden;

        try
        {
            // A failed sign-out is only logged, and the lock continues to the login dialog.
            await _servicios.GetRequiredService<IServicioAuth>().CerrarSesionAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo registrar el cierre de sesión al bloquear.");
        }

        var login = _servicios.GetRequiredService<VistaLogin>();
        // WPF refuses a window that has never been shown as an Owner, so the dialog is centred on
        // this window only when it is visible.
        if (IsVisible)
        {
            login.Owner = this;
            login.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // Cancelling the dialog, or closing it without a session, shuts the application down with
        // the shell still hidden.
        if (login.ShowDialog() != true || login.SesionIniciada == null)
        {
            Log.Information("Sesión bloqueada sin nuevo inicio de sesión. Cerrando GalneRen.");
            Application.Current.Shutdown(0);
            return;
        }

        var sesion = login.SesionIniciada;
        FrameContenido.Visibility = Visibility.Visible;
        PanelMenu.Visibility = Visibility.Visible;
        // The shell is shown again before ActualizarUsuario rebuilds the menu and reopens a screen
        // for the new session.
        ActualizarUsuario(sesion.Nombre, sesion.CajaNombre);
        // Sent after this window is updated, and only if a notifier is registered, so other
        // listeners learn of the new session.
        _servicios.GetService<IServicioNotificacionCambios>()?.NotificarSesionUsuarioCambiada();
    }

    /// <summary>
    /// The states are checked in priority order: licensed (showing the plan name, or a generic text
    /// when it is blank), then trial, then unlicensed, each with its own badge variant.
    /// </summary>
    public void ActualizarBadgeLicencia()
    {
        if (_servicioLicencia.EstaLicenciado)
        {
            BadgeLicencia.Texto = string.IsNullOrWhiteSpace(_servicioLicencia.PlanActual)
                ? "Licencia activa"
                : _servicioLicencia.PlanActual;
            BadgeLicencia.Variante = "exito";
        }
        else if (_servicioLicencia.EsModoPrueba)
        {
            BadgeLicencia.Texto = "Periodo de prueba";
            BadgeLicencia.Variante = "advertencia";
        }
        else
        {
            BadgeLicencia.Texto = "Sin licencia";
            BadgeLicencia.Variante = "peligro";
        }
    }

    /// <summary>
    /// Full screen hides the title bar and covers the whole monitor; leaving it restores the
    /// normal maximized window.
    /// </summary>
    public void AplicarModoPantallaCompleta(bool activa)
    {
        // Because _pantallaCompleta starts false, a first call with false changes nothing.
        if (_pantallaCompleta == activa) return;
        _pantallaCompleta = activa;

        if (activa)
        {
            BarraTitulo.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Going through Normal makes Windows recompute the maximized bounds without the frame.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            BarraTitulo.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            // Leaving full screen also passes through Normal, so the framed window is maximized
            // with its bounds worked out again.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
    }

    private async Task AplicarPreferenciaPantallaCompletaAsync()
    {
        // Without a business in the session, the preference is not read and the window keeps its
        // current mode.
        if (string.IsNullOrEmpty(_sesion.NegocioId)) return;
        try
        {
            var valor = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "app_pantalla_completa");
            // Only "true" in any case, or "1", turns full screen on. Any other value, including
            // none stored, turns it off, so a full-screen window returns to normal for a business
            // without this preference.
            AplicarModoPantallaCompleta(string.Equals(valor, "true", StringComparison.OrdinalIgnoreCase) || valor == "1");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo leer la preferencia de pantalla completa.");
        }
    }

    private void ActualizarEstadoConexion()
    {
        if (_servicioEstadoConexion == null)
        {
            TxtEstadoConexion.Text = string.Empty;
            return;
        }

        // On a LAN client the text is prefixed with "Caja Principal:".
        TxtEstadoConexion.Text = _servicioEstadoConexion.EsClienteLan
            ? $"Caja Principal: {_servicioEstadoConexion.EstadoActual.ObtenerDescripcion()}"
            : _servicioEstadoConexion.EstadoActual.ObtenerDescripcion();
    }

    private bool PuedeAbrir(ModuloMenu modulo)
    {
        // Checks go in order: the session is authenticated, admin-only modules need the Admin
        // role, at least one listed permission is held, and the view is registered. A session
        // holding only CajaCorteX therefore sees "caja".
        if (!_sesion.EstaAutenticado) return false;
        if (modulo.SoloAdministrador && !_sesion.TieneRol(RolUsuario.Admin)) return false;
        if (modulo.Permisos.Length > 0 && !modulo.Permisos.Any(_sesion.TienePermiso)) return false;
        return EsVistaRegistrada(modulo);
    }

    private bool EsVistaRegistrada(ModuloMenu modulo)
    {
        // The type is looked up by full name in this assembly, so a name that matches no type
        // hides the entry.
        var tipo = typeof(VentanaPrincipal).Assembly.GetType(modulo.TipoVista);
        if (tipo == null) return false;
        var consulta = _servicios.GetService<IServiceProviderIsService>();
        // When the provider cannot answer IsService, the view counts as registered, and
        // ResolverVista decides at navigation time.
        return consulta?.IsService(tipo) ?? true;
    }

    private object? ResolverVista(ModuloMenu modulo)
    {
        var tipo = typeof(VentanaPrincipal).Assembly.GetType(modulo.TipoVista);
        if (tipo == null) return null;
        try
        {
            // Returns null for an unregistered type, which makes NavegarAsync stop quietly. A
            // failure while the view is being built is caught below.
            return _servicios.GetService(tipo);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "[NAVEGACION] No se pudo crear la pantalla {Tag}.", modulo.Tag);
            ModalConfirmacionGalneRen.MostrarAviso("No se pudo abrir la pantalla",
                $"Ocurrió un problema al abrir {modulo.Titulo}. El detalle quedó en el registro del sistema.",
                esDestructivo: true, owner: this);
            return null;
        }
    }

    private void MarcarBotonActivo()
    {
        // A null _tagActual matches no tag, so then every button gets the plain style.
        foreach (var (tag, boton) in _botonesMenu)
        {
            if (string.Equals(tag, _tagActual, StringComparison.OrdinalIgnoreCase))
            {
                // A resource reference keeps the accent in step with the theme. The else branch
                // sets a local value, which replaces that reference.
                boton.SetResourceReference(BackgroundProperty, "AcentoSoftBrush");
                boton.FontWeight = FontWeights.SemiBold;
            }
            else
            {
                boton.Background = System.Windows.Media.Brushes.Transparent;
                boton.FontWeight = FontWeights.Normal;
            }
        }
    }

    private void BtnBloquear_Click(object sender, RoutedEventArgs e)
    {
        BloquearSesion();
    }

    private void BtnTransaccionesPendientes_Click(object sender, RoutedEventArgs e)
    {
        // A new modal is built on each click. It needs IServicioEstadoConexion to be registered,
        // which holds whenever this button is visible.
        var modal = new ModalTransaccionesPendientes(
            _servicios.GetRequiredService<IServicioSincronizacionLan>(),
            _servicios.GetRequiredService<IServicioEstadoConexion>())
        {
            Owner = this
        };
        modal.ShowDialog();
    }

    private async void BtnActualizaciones_Click(object sender, RoutedEventArgs e)
    {
        var servicioActualizacion = _servicios.GetRequiredService<IServicioActualizacion>();
        // Disabled for the whole check so clicks cannot start overlapping checks. The finally
        // block turns it back on whatever the outcome.
        BtnActualizaciones.IsEnabled = false;
        try
        {
            var resultado = await servicioActualizacion.VerificarActualizacionAsync();
            if (resultado.IsExito && resultado.Datos is { HayNuevaVersion: true } info)
            {
                // Stored in EstadoActualizacionLocal before the modal opens.
                EstadoActualizacionLocal.InfoActualizacion = info;
                var modal = new ModalActualizacionGalneRen(servicioActualizacion, info) { Owner = this };
                modal.ShowDialog();
            }
            else if (resultado.IsExito)
            {
                ModalConfirmacionGalneRen.MostrarAviso("Actualizaciones", "GalneRen ya está en la versión más reciente.", owner: this);
            }
            else
            {
                ModalConfirmacionGalneRen.MostrarAviso("Actualizaciones",
                    string.IsNullOrWhiteSpace(resultado.Mensaje) ? "No se pudo consultar si hay una versión nueva." : resultado.Mensaje,
                    esDestructivo: true, owner: this);
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudo verificar si hay actualizaciones.");
            ModalConfirmacionGalneRen.MostrarAviso("Actualizaciones", "No se pudo consultar si hay una versión nueva.", esDestructivo: true, owner: this);
        }
        finally
        {
            BtnActualizaciones.IsEnabled = true;
        }
    }

    /// <summary>
    /// An installer left ready with "Instalar al cerrar GalneRen" runs once the main window closes.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        // ActualizacionLanzada is set before the launch, so a second OnClosed never starts the
        // installer again, even if this launch throws.
        if (EstadoActualizacionLocal.HayInstaladorListo && !EstadoActualizacionLocal.ActualizacionLanzada)
        {
            try
            {
                EstadoActualizacionLocal.ActualizacionLanzada = true;
                // Nothing is launched when no IServicioActualizacion is registered.
                _servicios.GetService<IServicioActualizacion>()?.EjecutarInstalador(EstadoActualizacionLocal.RutaInstaladorDescargado!);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudo iniciar el instalador de la actualización al cerrar.");
            }
        }
    }
}
