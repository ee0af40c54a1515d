/*
 * Rotates advertising images found in a per-user local app data folder and shows an institutional
 * fallback panel when none can be displayed. The file list is rebuilt and the index reset on
 * Loaded, whenever the control becomes visible, and on preference changes while visible. A
 * UI-thread timer advances the banner every SegundosRotacion seconds, started only with two or
 * more files. Previous and next buttons wrap around and restart the timer, and each banner is read
 * into memory, decoded and faded in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enums;
using AjusteImagenCobro = GalneRen.Nucleo.Dominio.Enums.AjusteImagenCobro;

namespace GalneRen.Interfaz.Vistas.Cobro.Componentes;

public partial class PanelPublicidadCobro : UserControl
{
    /// <summary>
    /// The default of 10 matches the interval the constructor gives the timer.
    /// </summary>
    public static readonly DependencyProperty SegundosRotacionProperty =
        DependencyProperty.Register(
            nameof(SegundosRotacion),
            typeof(int),
            typeof(PanelPublicidadCobro),
            new PropertyMetadata(10, OnSegundosRotacionChanged));

    public static readonly DependencyProperty AjusteImagenProperty =
        DependencyProperty.Register(
            nameof(AjusteImagen),
            typeof(AjusteImagenCobro),
            typeof(PanelPublicidadCobro),
            new PropertyMetadata(AjusteImagenCobro.ContenerCompleta, OnAjusteImagenChanged));

    public int SegundosRotacion
    {
        get => (int)GetValue(SegundosRotacionProperty);
        set => SetValue(SegundosRotacionProperty, value);
    }

    private static void OnSegundosRotacionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only positive values are applied; for example, 0 leaves the current interval unchanged.
        if (d is PanelPublicidadCobro panel && e.NewValue is int seg && seg > 0)
        {
            panel._temporizadorRotacion.Interval = TimeSpan.FromSeconds(seg);
        }
    }

    public AjusteImagenCobro AjusteImagen
    {
        get => (AjusteImagenCobro)GetValue(AjusteImagenProperty);
        set => SetValue(AjusteImagenProperty, value);
    }

    private static void OnAjusteImagenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PanelPublicidadCobro panel)
        {
            panel.ActualizarModoAjuste();
        }
    }

    /// <summary>
    /// A DispatcherTimer ticks on the UI thread, so RotarSiguienteBanner can touch controls
    /// directly.
    /// </summary>
    private readonly DispatcherTimer _temporizadorRotacion;
    private readonly List<string> _archivosPublicidad = new();
    /// <summary>
    /// Index into _archivosPublicidad, reset to 0 on every reload.
    /// </summary>
    private int _indiceActual = 0;

    public PanelPublicidadCobro()
    {
        InitializeComponent();

        _temporizadorRotacion = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        _temporizadorRotacion.Tick += (s, e) => RotarSiguienteBanner();

        Loaded += PanelPublicidadCobro_Loaded;
        Unloaded += PanelPublicidadCobro_Unloaded;

        // Becoming visible reloads the folder and so restarts rotation, while hiding stops the
        // timer.
        IsVisibleChanged += (s, e) =>
        {
            if (IsVisible)
            {
                CargarArchivosPublicidad();
            }
            else
            {
                _temporizadorRotacion.Stop();
            }
        };

        // Without a container or notifier, preference changes do not reload. Dispatcher.Invoke
        // blocks the raising thread until the reload has run on the UI thread, and the reload
        // happens only while the panel is visible.
        var notificador = App.Services?.GetService<IServicioNotificacionCambios>();
        if (notificador != null)
        {
            notificador.PreferenciasModificadas += () =>
            {
                Dispatcher.Invoke(() =>
                {
                    if (IsVisible)
                    {
                        CargarArchivosPublicidad();
                    }
                });
            };
        }
    }

    private void PanelPublicidadCobro_Loaded(object sender, RoutedEventArgs e)
    {
        // Loaded and IsVisibleChanged can both fire for the same appearance; each reload clears
        // the list first, so files are not added twice.
        CargarArchivosPublicidad();
    }

    private void PanelPublicidadCobro_Unloaded(object sender, RoutedEventArgs e)
    {
        _temporizadorRotacion.Stop();
    }

    private void CargarArchivosPublicidad()
    {
        // Clearing before reading means a failed or missing folder leaves the list empty, which
        // leads to the fallback.
        _archivosPublicidad.Clear();
        _indiceActual = 0;

        try
        {
            var basePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen",
                "publicidad");

            if (Directory.Exists(basePath))
            {
                // Extensions are lowercased before matching, so ".JPG" also counts. Sorting by
                // full path keeps the banner order stable between reloads.
                var extensiones = new[] { ".png", ".jpg", ".jpeg", ".bmp", ".webp" };
                var archivos = Directory.GetFiles(basePath)
                    .Where(f => extensiones.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f)
                    .ToList();

                _archivosPublicidad.AddRange(archivos);
            }
        }
        catch
        {
            // Silencioso
        }

        if (_archivosPublicidad.Count > 0)
        {
            MostrarBannerActual();
            ActualizarVisibilidadControles();

            // A single banner stays fixed, because the timer starts only when there is something
            // to rotate.
            if (_archivosPublicidad.Count > 1)
            {
                _temporizadorRotacion.Start();
            }
        }
        else
        {
            MostrarFallback();
        }
    }

    private void ActualizarVisibilidadControles()
    {
        // Both pairs of navigation buttons appear only when there is more than one banner.
        var visibilidad = _archivosPublicidad.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
        
        BtnAnteriorBanner.Visibility = visibilidad;
        BtnSiguienteBanner.Visibility = visibilidad;
        BtnFlotanteAnterior.Visibility = visibilidad;
        BtnFlotanteSiguiente.Visibility = visibilidad;
    }

    private void RotarSiguienteBanner()
    {
        if (_archivosPublicidad.Count <= 1) return;

        // Wraps at the end: with 3 files, index 2 moves to 0.
        _indiceActual = (_indiceActual + 1) % _archivosPublicidad.Count;
        MostrarBannerActual();
    }

    private void BtnAnterior_Click(object sender, RoutedEventArgs e)
    {
        if (_archivosPublicidad.Count <= 1) return;

        // Adding Count before the modulo keeps the result non-negative: with 3 files, index 0
        // gives (0 - 1 + 3) % 3 = 2.
        _indiceActual = (_indiceActual - 1 + _archivosPublicidad.Count) % _archivosPublicidad.Count;
        MostrarBannerActual();
        ReiniciarTemporizador();
    }

    private void BtnSiguiente_Click(object sender, RoutedEventArgs e)
    {
        if (_archivosPublicidad.Count <= 1) return;

        _indiceActual = (_indiceActual + 1) % _archivosPublicidad.Count;
        MostrarBannerActual();
        ReiniciarTemporizador();
    }

    /// <summary>
    /// Gives a full interval after manual navigation. It does nothing while the timer is stopped,
    /// for example with one banner or after the fallback.
    /// </summary>
    private void ReiniciarTemporizador()
    {
        if (_temporizadorRotacion.IsEnabled)
        {
            _temporizadorRotacion.Stop();
            _temporizadorRotacion.Start();
        }
    }

    private void ActualizarModoAjuste()
    {
        ImgBanner.Stretch = AjusteImagen == AjusteImagenCobro.LlenarRecuadro 
            ? Stretch.UniformToFill 
            : Stretch.Uniform;
    }

    private void MostrarBannerActual()
    {
        // Guards against an index past the end of the list.
        if (_indiceActual >= _archivosPublicidad.Count) return;

        var rutaArchivo = _archivosPublicidad[_indiceActual];

        try
        {
            if (!File.Exists(rutaArchivo))
            {
                MostrarFallback();
                return;
            }

            // The file is read into memory so it is not held open. OnLoad decodes during EndInit,
            // before the stream is disposed.
            var bytes = File.ReadAllBytes(rutaArchivo);
            var bitmap = new BitmapImage();
            using (var stream = new MemoryStream(bytes))
            {
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
            }
            bitmap.Freeze();

            ImgBanner.Source = bitmap;
            TxtContadorBanners.Text = $"{_indiceActual + 1} de {_archivosPublicidad.Count}";
            CardBannerPublicitario.Visibility = Visibility.Visible;
            PanelFallbackInstitucional.Visibility = Visibility.Collapsed;
            ActualizarVisibilidadControles();
            ActualizarModoAjuste();

            // Fades from 40% to full opacity over 200 ms on each banner change.
            var animacion = new DoubleAnimation(0.4, 1.0, TimeSpan.FromMilliseconds(200));
            ImgBanner.BeginAnimation(OpacityProperty, animacion);
        }
        catch
        {
            MostrarFallback();
        }
    }

    private void MostrarFallback()
    {
        // Stopping the timer ends rotation until a later reload starts it again.
        _temporizadorRotacion.Stop();

        ImgBanner.Source = null;
        CardBannerPublicitario.Visibility = Visibility.Collapsed;
        PanelFallbackInstitucional.Visibility = Visibility.Visible;
        ActualizarVisibilidadControles();
    }
}
