/*
 * Shows an application update dialog that downloads an installer through IServicioActualizacion
 * and either runs it at once or closes and leaves it for later. A static class keeps the update
 * state after the dialog closes, so a reopened dialog can show a download that is still running or
 * an installer already on disk. The constructor reads that state to pick the starting look. Both
 * action buttons either use the ready installer or call IniciarDescargaAsync, which shows progress
 * and, on success, stores the installer path in the shared state.
 */
using System.Windows;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using System.IO;

namespace GalneRen.Interfaz.Vistas.Actualizacion;

/// <summary>
/// Estado en memoria para descarga en segundo plano (singleton).
/// </summary>
public static class EstadoActualizacionLocal
{
    public static DtoInfoActualizacion? InfoActualizacion { get; set; }
    public static string? RutaInstaladorDescargado { get; set; }
    
    /// <summary>
    /// True only when a path is stored and that file still exists, so a deleted installer puts the
    /// dialog back into download mode.
    /// </summary>
    public static bool HayInstaladorListo =>
        !string.IsNullOrWhiteSpace(RutaInstaladorDescargado) && File.Exists(RutaInstaladorDescargado);
        
    /// <summary>
    /// IniciarDescargaAsync sets this before downloading and clears it afterwards. A dialog opened
    /// while it is true shows a waiting state instead of starting a second download.
    /// </summary>
    public static bool DescargaEnCurso { get; set; }
    public static bool ModalOfrecidoEnCierreTurno { get; set; }
    public static bool ModalObligatorioMostrado { get; set; }
    /// <summary>
    /// Set just before this dialog launches the installer, whether from a ready file or right after
    /// a download.
    /// </summary>
    public static bool ActualizacionLanzada { get; set; }
}

public partial class ModalActualizacionGalneRen : Wpf.Ui.Controls.FluentWindow
{
    private readonly IServicioActualizacion _servicioActualizacion;
    private readonly DtoInfoActualizacion _info;
    /// <summary>
    /// Per-window guard: both click handlers return early while it is true, so one window never
    /// starts two downloads.
    /// </summary>
    private bool _descargando;
    
    public ModalActualizacionGalneRen(IServicioActualizacion servicioActualizacion, DtoInfoActualizacion info)
    {
        _servicioActualizacion = servicioActualizacion;
        _info = info;
        
        InitializeComponent();
        
        TxtVersionActual.Text = $"Versión actual: v{info.VersionActual}";
        TxtVersionNueva.Text = $"Disponible: v{info.VersionNueva}";
        if (!string.IsNullOrWhiteSpace(info.NotasVersion))
        {
            TxtNotasVersion.Text = info.NotasVersion;
        }

        // A ready installer wins over a running download. If neither applies, the XAML defaults
        // stay and both buttons are enabled.
        if (EstadoActualizacionLocal.HayInstaladorListo)
        {
            MostrarEstadoListo();
        }
        else if (EstadoActualizacionLocal.DescargaEnCurso)
        {
            // This window does not run that download and gets no progress or result from it. Its
            // buttons stay disabled, and only the close button still works.
            _descargando = true;
            PanelProgresoDescarga.Visibility = Visibility.Visible;
            BarraProgreso.IsIndeterminate = true;
            TxtPorcentajeDescarga.Text = "En segundo plano";
            BtnActualizarAlCerrarTurno.Content = "Descargando...";
            BtnActualizarAlCerrarTurno.IsEnabled = false;
            BtnActualizarAhora.IsEnabled = false;
        }
    }
    
    private async void BtnActualizarAlCerrarTurno_Click(object sender, RoutedEventArgs e)
    {
        // With an installer ready, this button only closes the dialog. The path stays in
        // EstadoActualizacionLocal for later use.
        if (EstadoActualizacionLocal.HayInstaladorListo)
        {
            Close();
            return;
        }
        
        if (_descargando) return;
        await IniciarDescargaAsync(alTerminarCerrar: true);
    }
    
    private async void BtnActualizarAhora_Click(object sender, RoutedEventArgs e)
    {
        // Launches the stored installer with true as the second argument and leaves the dialog
        // open.
        if (EstadoActualizacionLocal.HayInstaladorListo && !string.IsNullOrWhiteSpace(EstadoActualizacionLocal.RutaInstaladorDescargado))
        {
            EstadoActualizacionLocal.ActualizacionLanzada = true;
            _servicioActualizacion.EjecutarInstalador(EstadoActualizacionLocal.RutaInstaladorDescargado, true);
            return;
        }
        
        if (_descargando) return;
        await IniciarDescargaAsync(false, instalarInmediatamente: true);
    }
    
    private async Task IniciarDescargaAsync(bool alTerminarCerrar = false, bool instalarInmediatamente = false)
    {
        // Both flags are set before the first await, so a repeated click during the download hits
        // the early return.
        _descargando = true;
        EstadoActualizacionLocal.DescargaEnCurso = true;
        BarraProgreso.IsIndeterminate = false;
        BtnActualizarAlCerrarTurno.IsEnabled = false;
        BtnActualizarAhora.IsEnabled = false;
        PanelProgresoDescarga.Visibility = Visibility.Visible;
        
        // The service reports a fraction from 0 to 1, and the bar works in percent. For example,
        // 0.426 becomes a value of 42.6 and the text "43%".
        var progreso = new Progress<double>(porcentaje =>
        {
            Dispatcher.Invoke(() =>
            {
                double porcentajeReal = porcentaje * 100;
                BarraProgreso.Value = porcentajeReal;
                TxtPorcentajeDescarga.Text = $"{porcentajeReal:N0}%";
            });
        });

        // No cancellation token is passed, so the download cannot be stopped from here. Datos
        // holds the installer path on success and Mensaje holds the error text otherwise.
        var resultado = await _servicioActualizacion.DescargarActualizacionAsync(
            _info.UrlDescarga, progreso, default, _info.Sha256);
        
        // Cleared before the result is checked, so a failed download can be retried.
        _descargando = false;
        EstadoActualizacionLocal.DescargaEnCurso = false;
        PanelProgresoDescarga.Visibility = Visibility.Collapsed;

        // Success also needs a non-empty path. An empty Datos is treated as a failure.
        if (resultado.EsExitoso && !string.IsNullOrWhiteSpace(resultado.Datos))
        {
            EstadoActualizacionLocal.RutaInstaladorDescargado = resultado.Datos;
            MostrarEstadoListo();
            
            // Immediate install takes precedence. After launching the installer the window stays
            // open, while the close-turn path closes it.
            if (instalarInmediatamente)
            {
                EstadoActualizacionLocal.ActualizacionLanzada = true;
                _servicioActualizacion.EjecutarInstalador(resultado.Datos, true);
            }
            else if (alTerminarCerrar)
            {
                Close();
            }
        }
        else
        {
            // Re-enables both buttons for a retry. The progress panel was already collapsed above.
            BtnActualizarAlCerrarTurno.IsEnabled = true;
            BtnActualizarAhora.IsEnabled = true;
            VentanaError.Mostrar("Error en Descarga", resultado.Mensaje, "Verifique su conexión a internet.");
        }
    }
    
    private void MostrarEstadoListo()
    {
        // Called from the constructor and after a successful download. From now on, the close-turn
        // button only closes the dialog.
        BordeDescargaLista.Visibility = Visibility.Visible;
        BtnActualizarAlCerrarTurno.Content = "Instalar al cerrar GalneRen";
        BtnActualizarAlCerrarTurno.IsEnabled = true;
        BtnActualizarAhora.IsEnabled = true;
    }
    
    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Close();
}
