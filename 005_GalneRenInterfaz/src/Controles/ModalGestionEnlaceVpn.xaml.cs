/*
 * A modal window shows the live state of a private network link and lets the user connect,
 * disconnect or re-poll it. The constructor stores caller-supplied delegates and positions and
 * sizes the window. It then starts a poll when the window loads, followed by a two-second timer
 * that stops when the window closes. Each poll asks the service for a detailed state, and
 * AplicarEstadoVisual maps that state onto texts, colours and the start/stop buttons. The shared
 * _ocupado flag keeps the three button actions from overlapping, and the timer skips its ticks
 * while one runs.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Modal para monitorear y controlar el servicio del enlace privado.
/// </summary>
public partial class ModalGestionEnlaceVpn : FluentWindow
{
    private readonly IServicioEnlaceVpn _servicioVpn;
    /// <summary>
    /// Start and stop are supplied by the caller; the modal only awaits them and then re-polls so
    /// the view reflects the outcome.
    /// </summary>
    private readonly Func<Task> _accionIniciarAsync;
    private readonly Func<Task> _accionDetenerAsync;
    /// <summary>
    /// These getters are invoked on every poll, so a change in the caller's configuration appears
    /// on the next tick without reopening the modal.
    /// </summary>
    private readonly Func<string> _obtenerIpEsperada;
    private readonly Func<string> _obtenerSubred;
    private readonly Func<string> _obtenerCuenta;
    private readonly DispatcherTimer _timerRefresco;
    /// <summary>
    /// Set by the button handlers for the whole of their work and cleared in their finally blocks;
    /// the timer tick only reads it, and the Loaded poll does not set it.
    /// </summary>
    private bool _ocupado;

    public ModalGestionEnlaceVpn(
        IServicioEnlaceVpn servicioVpn,
        Func<Task> accionIniciarAsync,
        Func<Task> accionDetenerAsync,
        Func<string> obtenerIpEsperada,
        Func<string> obtenerSubred,
        Func<string> obtenerCuenta)
    {
        InitializeComponent();

        _servicioVpn = servicioVpn;
        _accionIniciarAsync = accionIniciarAsync;
        _accionDetenerAsync = accionDetenerAsync;
        _obtenerIpEsperada = obtenerIpEsperada;
        _obtenerSubred = obtenerSubred;
        _obtenerCuenta = obtenerCuenta;

        // El modal se centra sobre la ventana principal cuando está visible;
        // en caso contrario se centra en la pantalla.
        if (Application.Current?.MainWindow is { IsVisible: true } ventanaPadre)
        {
            Owner = ventanaPadre;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // Altura/ancho máximos calculados en runtime según el área de trabajo
        // disponible, de modo que el modal no se desborde fuera de la pantalla.
        var areaTrabajo = SystemParameters.WorkArea;
        if (areaTrabajo.Height > 0 && areaTrabajo.Width > 0)
        {
            // Both caps are 92% of the work area but never below the minimum size; for example, a
            // 1920x1040 area gives MaxHeight 956.8 and MaxWidth min(580, 1766.4) = 580.
            MaxHeight = Math.Max(MinHeight, areaTrabajo.Height * 0.92);
            MaxWidth = Math.Max(MinWidth, Math.Min(580, areaTrabajo.Width * 0.92));
        }

        BarraTitulo.CloseClicked += (_, e) =>
        {
            e.Handled = true;
            Close();
        };

        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                Close();
            }
        };

        // The timer is not started here; Loaded runs one poll first and then starts it.
        _timerRefresco = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _timerRefresco.Tick += async (_, _) =>
        {
            if (_ocupado)
            {
                return;
            }

            await ActualizarTelemetriaAsync();
        };

        Loaded += async (_, _) =>
        {
            await ActualizarTelemetriaAsync();
            _timerRefresco.Start();
        };

        // Stopping on Closed ends the ticks, so no further polls are issued once the window is
        // gone.
        Closed += (_, _) => _timerRefresco.Stop();
    }

    /// <summary>
    /// Consulta al servicio el estado del enlace según la IP, subred y cuenta
    /// configuradas y el nombre del adaptador.
    /// </summary>
    private async Task ActualizarTelemetriaAsync()
    {
        try
        {
            // The adapter name is passed as a fixed value, and the default token means a poll in
            // progress cannot be cancelled.
            var estado = await _servicioVpn.ObtenerEstadoDetalladoLocalAsync(
                _obtenerIpEsperada(),
                _obtenerSubred(),
                _obtenerCuenta(),
                "GalneRen-VPN",
                default);

            // Any exception from the query or from applying it is swallowed, so the controls keep
            // whatever the last successful poll wrote.
            AplicarEstadoVisual(estado);
        }
        catch
        {
            // Un fallo puntual del sondeo nunca debe botar el modal abierto.
        }
    }

    private void AplicarEstadoVisual(EstadoEnlaceVpnLocalDto estado)
    {
        // --- Identidad y enrutamiento (lo más relevante para operar) ---
        TxtCuentaActiva.Text = string.IsNullOrWhiteSpace(estado.CuentaActiva) ? "No vinculada" : estado.CuentaActiva;
        TxtIpAsignada.Text = string.IsNullOrWhiteSpace(estado.IpAsignada) ? "Sin asignar" : estado.IpAsignada;
        TxtSubred.Text = string.IsNullOrWhiteSpace(estado.Subred) ? "—" : estado.Subred;
        TxtMotorIntegrado.Text = estado.MotorIntegradoDisponible ? "Integrado y listo en GalneRen" : "No encontrado";

        // --- Telemetría operativa del adaptador ---
        TxtRecibido.Text = FormatearBytes(estado.BytesRecibidos);
        TxtEnviado.Text = FormatearBytes(estado.BytesEnviados);
        // There are three cases: a measured value shows as "N ms", an active link with no
        // measurement shows "Sin respuesta", and an inactive link shows a dash.
        TxtLatencia.Text = estado.LatenciaGatewayMs.HasValue ? $"{estado.LatenciaGatewayMs.Value} ms" : estado.Activo ? "Sin respuesta" : "—";

        // --- Semáforo de estado: badge, icono, indicador y botones ---
        if (estado.Activo)
        {
            // Brushes missing from the resources fall back to gray through BuscarBrush, so a theme
            // without these keys still renders.
            BordeIconoEstado.Background = BuscarBrush("BadgeExitoFondoBrush");
            IconoEstado.Symbol = SymbolRegular.CheckmarkCircle24;
            IconoEstado.Foreground = BuscarBrush("ExitoBrush");

            BadgeEstado.Variante = "exito";
            BadgeEstado.Texto = "EN LÍNEA";
            TxtSubtituloEstado.Text = $"Adaptador activo ({estado.NombreAdaptador}). Tráfico privado cifrado operando en Windows.";

            // Exactly one of Conectar and Detener is visible at a time, chosen by estado.Activo.
            BtnIniciar.Visibility = Visibility.Collapsed;
            BtnDetener.Visibility = Visibility.Visible;
        }
        else
        {
            BordeIconoEstado.Background = BuscarBrush("BadgeAdvertenciaFondoBrush");
            IconoEstado.Symbol = SymbolRegular.CloudOff24;
            IconoEstado.Foreground = BuscarBrush("AlertaBrush");

            BadgeEstado.Variante = "advertencia";
            BadgeEstado.Texto = "DETENIDO";
            // When the link is stopped, the subtitle changes according to whether the service is
            // already installed.
            TxtSubtituloEstado.Text = estado.ServicioInstalado
                ? "El enlace está pausado. Presiona Conectar ahora para reactivarlo al instante."
                : "Presiona Conectar ahora para activar el servicio automático de enlace en Windows.";

            BtnIniciar.Visibility = Visibility.Visible;
            BtnDetener.Visibility = Visibility.Collapsed;
        }
    }

    private async void BtnIniciar_Click(object sender, RoutedEventArgs e)
    {
        if (_ocupado)
        {
            return;
        }

        _ocupado = true;
        BtnIniciar.IsLoading = true;
        // Any earlier warning is hidden before the new attempt, so only this attempt's error can
        // appear.
        BordeAviso.Visibility = Visibility.Collapsed;

        try
        {
            await _accionIniciarAsync();
            await ActualizarTelemetriaAsync();
        }
        catch (Exception ex)
        {
            // Only failures from the start action land here; a failing follow-up poll is swallowed
            // inside ActualizarTelemetriaAsync.
            MostrarAviso($"No se pudo conectar el enlace: {ex.Message}");
        }
        finally
        {
            BtnIniciar.IsLoading = false;
            // The flag is reset in finally so that a failed action does not leave every button and
            // the timer blocked.
            _ocupado = false;
        }
    }

    private async void BtnDetener_Click(object sender, RoutedEventArgs e)
    {
        if (_ocupado)
        {
            return;
        }

        _ocupado = true;
        BtnDetener.IsLoading = true;
        BordeAviso.Visibility = Visibility.Collapsed;

        try
        {
            await _accionDetenerAsync();
            await ActualizarTelemetriaAsync();
        }
        catch (Exception ex)
        {
            MostrarAviso($"No se pudo detener el enlace: {ex.Message}");
        }
        finally
        {
            BtnDetener.IsLoading = false;
            _ocupado = false;
        }
    }

    private async void BtnRefrescar_Click(object sender, RoutedEventArgs e)
    {
        if (_ocupado)
        {
            return;
        }

        _ocupado = true;
        BtnRefrescar.IsLoading = true;
        try
        {
            // No catch is needed because ActualizarTelemetriaAsync already swallows its errors;
            // unlike start and stop, this leaves any visible warning in place.
            await ActualizarTelemetriaAsync();
        }
        finally
        {
            BtnRefrescar.IsLoading = false;
            _ocupado = false;
        }
    }

    private void BtnAbrirRedWindows_Click(object sender, RoutedEventArgs e)
    {
        // The service reports success as a bool, and only a false result produces a warning.
        if (!_servicioVpn.AbrirConexionesDeRedWindows())
        {
            MostrarAviso("No se pudo abrir el panel de Conexiones de Red de Windows.");
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();

    private void MostrarAviso(string mensaje)
    {
        TxtAviso.Text = mensaje;
        BordeAviso.Visibility = Visibility.Visible;
    }

    private Brush BuscarBrush(string key) =>
        TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Values are scaled by 1024 per unit up to GB, for example 1023 gives "1023 B", 1536 gives
    /// "1.5 KB" and 5242880 gives "5.00 MB". Negative values fall into the bytes branch, and the
    /// decimal separator follows the current culture.
    /// </summary>
    private static string FormatearBytes(long bytes)
    {
        if (bytes < 1024)
        {
            return $"{bytes} B";
        }

        var kb = bytes / 1024.0;
        if (kb < 1024)
        {
            return $"{kb:0.0} KB";
        }

        var mb = kb / 1024.0;
        if (mb < 1024)
        {
            return $"{mb:0.00} MB";
        }

        var gb = mb / 1024.0;
        return $"{gb:0.00} GB";
    }
}
