/*
 * Shows a product thumbnail for a path and falls back to a placeholder border while no bitmap is
 * available. Bitmaps are decoded on the thread pool into static caches that every instance shares,
 * so controls showing the same path reuse one load. A path is resolved in three places in turn: as
 * given, then by file name in a per-user local app data folder, then under the application base
 * directory. Paths that cannot be resolved or decoded are recorded, and a download through the
 * catalog service is attempted. A finished load raises the private CargaImagenTerminada event, and
 * a finished download raises ImagenDescargada; loaded instances listen to both and reload matching
 * paths.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Enums;
using AjusteImagenCobro = GalneRen.Nucleo.Dominio.Enums.AjusteImagenCobro;

namespace GalneRen.Interfaz.Vistas.Cobro.Componentes;

public partial class ImagenProductoCobro : UserControl
{
    /// <summary>
    /// Each change calls ActualizarImagen with the new value, and null or whitespace shows the
    /// fallback.
    /// </summary>
    public static readonly DependencyProperty RutaImagenProperty =
        DependencyProperty.Register(
            nameof(RutaImagen),
            typeof(string),
            typeof(ImagenProductoCobro),
            new PropertyMetadata(null, OnRutaImagenChanged));

    /// <summary>
    /// The default ContenerCompleta maps to Uniform stretch with a 4-unit margin in
    /// AplicarModoAjuste.
    /// </summary>
    public static readonly DependencyProperty AjusteImagenProperty =
        DependencyProperty.Register(
            nameof(AjusteImagen),
            typeof(AjusteImagenCobro),
            typeof(ImagenProductoCobro),
            new PropertyMetadata(AjusteImagenCobro.ContenerCompleta, OnAjusteImagenChanged));

    public string RutaImagen
    {
        get => (string)GetValue(RutaImagenProperty);
        set => SetValue(RutaImagenProperty, value);
    }

    public AjusteImagenCobro AjusteImagen
    {
        get => (AjusteImagenCobro)GetValue(AjusteImagenProperty);
        set => SetValue(AjusteImagenProperty, value);
    }

    /// <summary>
    /// Keyed by trimmed path and kept for the whole process. The bitmaps are frozen, so each
    /// instance can use them without owning them.
    /// </summary>
    private static readonly ConcurrentDictionary<string, BitmapImage> _cacheBitmaps = new();
    /// <summary>
    /// Maps a trimmed input path to the file path ResolverRutaImagen found for it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> _cacheRutasResueltas = new();
    /// <summary>
    /// Keyed by file name rather than full path, so two paths ending in the same name share one
    /// download.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _descargasEnCurso = new();
    /// <summary>
    /// Keyed by trimmed path so that only one decode per path is in progress at a time.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _cargasEnCurso = new();
    /// <summary>
    /// Holds paths that failed to resolve or decode. Later calls for these paths go straight to a
    /// download instead of touching the disk again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> _rutasNoEncontradas = new();
    /// <summary>
    /// Caps concurrent catalog downloads at three, across all instances.
    /// </summary>
    private static readonly SemaphoreSlim _semaforoDescargas = new(3, 3);

    /// <summary>
    /// Raised with the file name after a download has written the file, and also by
    /// NotificarImagenDescargada.
    /// </summary>
    public static event Action<string>? ImagenDescargada;
    /// <summary>
    /// Raised on the worker thread after a bitmap is cached. It lets instances that skipped the
    /// load because of _cargasEnCurso pick the bitmap up.
    /// </summary>
    private static event Action<string>? CargaImagenTerminada;

    /// <summary>
    /// Drops every not-found path whose file name matches case-insensitively, along with its
    /// resolved path and bitmap, so the next load resolves from disk again. The event is raised
    /// even when the name is blank.
    /// </summary>
    public static void NotificarImagenDescargada(string nombreArchivo)
    {
        if (!string.IsNullOrWhiteSpace(nombreArchivo))
        {
            var nombreLimpio = nombreArchivo.Trim();
            foreach (var key in _rutasNoEncontradas.Keys)
            {
                if (string.Equals(Path.GetFileName(key), nombreLimpio, StringComparison.OrdinalIgnoreCase))
                {
                    _rutasNoEncontradas.TryRemove(key, out _);
                    _cacheRutasResueltas.TryRemove(key, out _);
                    _cacheBitmaps.TryRemove(key, out _);
                }
            }
        }

        ImagenDescargada?.Invoke(nombreArchivo);
    }

    public ImagenProductoCobro()
    {
        InitializeComponent();
        Loaded += ImagenProductoCobro_Loaded;
        Unloaded += ImagenProductoCobro_Unloaded;
    }

    private void ImagenProductoCobro_Loaded(object sender, RoutedEventArgs e)
    {
        // The events are static and would keep references to the instance. Subscribing on Loaded
        // and removing the handlers on Unloaded limits updates to controls that are on screen.
        ImagenDescargada += OnImagenDescargadaGlobal;
        CargaImagenTerminada += OnCargaImagenTerminadaGlobal;
        
        // Retries when the control shows nothing, for example when a load or download finished
        // while the control was unloaded and unsubscribed.
        if (ImgProducto.Source == null && !string.IsNullOrWhiteSpace(RutaImagen))
        {
            ActualizarImagen(RutaImagen);
        }
    }

    private void ImagenProductoCobro_Unloaded(object sender, RoutedEventArgs e)
    {
        ImagenDescargada -= OnImagenDescargadaGlobal;
        CargaImagenTerminada -= OnCargaImagenTerminadaGlobal;
    }

    private void OnCargaImagenTerminadaGlobal(string rutaCargada)
    {
        // The event arrives on a worker thread, so the check runs on this control's dispatcher. A
        // reload happens only if the control is still blank and its trimmed path matches
        // ordinally; the reload then hits the cache.
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (ImgProducto.Source == null && _cacheBitmaps.ContainsKey(rutaCargada)
                && string.Equals(RutaImagen?.Trim(), rutaCargada, StringComparison.Ordinal))
            {
                ActualizarImagen(RutaImagen);
            }
        });
    }

    private void OnImagenDescargadaGlobal(string nombreArchivo)
    {
        // Download completion comes from a thread-pool thread, so the handler re-enters itself on
        // the UI thread before reading RutaImagen.
        if (!Dispatcher.CheckAccess())
        {
            _ = Dispatcher.InvokeAsync(() => OnImagenDescargadaGlobal(nombreArchivo));
            return;
        }

        if (string.IsNullOrWhiteSpace(RutaImagen)) return;

        // Only file names are compared, case-insensitively, so a download of x.png refreshes any
        // control whose path ends in x.png. Clearing the three caches makes ActualizarImagen
        // resolve the path again, this time to the new local copy.
        if (string.Equals(Path.GetFileName(RutaImagen.Trim()), nombreArchivo, StringComparison.OrdinalIgnoreCase))
        {
            var rutaLimpia = RutaImagen.Trim();
            _rutasNoEncontradas.TryRemove(rutaLimpia, out _);
            _cacheRutasResueltas.TryRemove(rutaLimpia, out _);
            _cacheBitmaps.TryRemove(rutaLimpia, out _);

            _ = Dispatcher.InvokeAsync(() => ActualizarImagen(RutaImagen));
        }
    }

    private static void OnRutaImagenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = d as ImagenProductoCobro;
        control?.ActualizarImagen(e.NewValue as string);
    }

    private static void OnAjusteImagenChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var control = d as ImagenProductoCobro;
        control?.AplicarModoAjuste();
    }

    private void AplicarModoAjuste()
    {
        // LlenarRecuadro crops the image to fill the box with no margin. Any other value fits the
        // whole image inside a 4-unit margin.
        if (AjusteImagen == AjusteImagenCobro.LlenarRecuadro)
        {
            ImgProducto.Stretch = Stretch.UniformToFill;
            ImgProducto.Margin = new Thickness(0);
            return;
        }

        ImgProducto.Stretch = Stretch.Uniform;
        ImgProducto.Margin = new Thickness(4);
    }

    /// <summary>
    /// Blank paths show the fallback and cache hits display at once. Known-missing paths start a
    /// download. A path that is already loading waits for CargaImagenTerminada, and any other path
    /// is decoded on the thread pool.
    /// </summary>
    private void ActualizarImagen(string? ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
        {
            MostrarFallback();
            return;
        }

        var rutaLimpia = ruta.Trim();

        if (_cacheBitmaps.TryGetValue(rutaLimpia, out var bitmapEnCache))
        {
            ImgProducto.Source = bitmapEnCache;
            ImgProducto.Visibility = Visibility.Visible;
            FallbackBorder.Visibility = Visibility.Collapsed;
            AplicarModoAjuste();
            return;
        }

        // Clears any image left from a previous path while asynchronous work is pending.
        MostrarFallback();

        if (_rutasNoEncontradas.ContainsKey(rutaLimpia))
        {
            IntentarDescargarImagenEnSegundoPlano(rutaLimpia);
            return;
        }

        // Only one load per path runs at a time; other controls wanting the same path get the
        // bitmap from the cache when that load finishes.
        if (!_cargasEnCurso.TryAdd(rutaLimpia, 0))
        {
            return;
        }

        // File access and decoding run off the UI thread. OnLoad reads the whole file during
        // EndInit. DecodePixelWidth 240 decodes at 240 px wide, with the height scaled to keep the
        // aspect ratio. Freeze lets the UI thread use the bitmap.
        _ = Task.Run(() =>
        {
            try
            {
                var rutaRecursos = ResolverRutaImagen(rutaLimpia);
                // A null resolution or a vanished file records the path as missing and tries a
                // download.
                if (string.IsNullOrWhiteSpace(rutaRecursos) || !File.Exists(rutaRecursos))
                {
                    _rutasNoEncontradas.TryAdd(rutaLimpia, 0);
                    IntentarDescargarImagenEnSegundoPlano(rutaLimpia);
                    return;
                }

                var nuevoBitmap = new BitmapImage();
                nuevoBitmap.BeginInit();
                nuevoBitmap.UriSource = new Uri(rutaRecursos, UriKind.Absolute);
                nuevoBitmap.CacheOption = BitmapCacheOption.OnLoad;
                nuevoBitmap.DecodePixelWidth = 240;
                nuevoBitmap.EndInit();
                nuevoBitmap.Freeze();

                // The cache is filled before the event is raised, so handlers checking ContainsKey
                // find the bitmap.
                _cacheBitmaps[rutaLimpia] = nuevoBitmap;
                CargaImagenTerminada?.Invoke(rutaLimpia);

                // RutaImagen may have changed during decoding, so the bitmap is applied only if
                // the trimmed path still matches case-insensitively.
                _ = Dispatcher.InvokeAsync(() =>
                {
                    if (string.Equals(RutaImagen?.Trim(), rutaLimpia, StringComparison.OrdinalIgnoreCase))
                    {
                        ImgProducto.Source = nuevoBitmap;
                        ImgProducto.Visibility = Visibility.Visible;
                        FallbackBorder.Visibility = Visibility.Collapsed;
                        AplicarModoAjuste();
                    }
                }, System.Windows.Threading.DispatcherPriority.Background);
            }
            catch
            {
                // Any failure, such as an undecodable file, marks the path as missing, so the next
                // call tries a download instead of decoding again.
                _rutasNoEncontradas.TryAdd(rutaLimpia, 0);
            }
            finally
            {
                // Releasing the per-path guard in finally lets later calls load the path again
                // after both success and failure.
                _cargasEnCurso.TryRemove(rutaLimpia, out _);
            }
        });
    }

    /// <summary>
    /// Example: "img/x.png", missing relative to the current directory, is tried as
    /// LocalApplicationData\GalneRen\Imagenes\Productos\x.png and then as BaseDirectory\img\x.png.
    /// Hits are cached, and null results are not.
    /// </summary>
    private static string? ResolverRutaImagen(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta))
        {
            return null;
        }

        var rutaLimpia = ruta.Trim();
        // Only non-blank cached values are used; anything else falls through to the file checks.
        if (_cacheRutasResueltas.TryGetValue(rutaLimpia, out var cacheada) && !string.IsNullOrWhiteSpace(cacheada))
        {
            return cacheada;
        }

        if (File.Exists(rutaLimpia))
        {
            // A relative path is resolved against the current directory, because the loader builds
            // an absolute Uri from the result.
            var rutaAbsoluta = Path.GetFullPath(rutaLimpia);
            _cacheRutasResueltas[rutaLimpia] = rutaAbsoluta;
            return rutaAbsoluta;
        }

        var rutaPortable = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "GalneRen",
            "Imagenes",
            "Productos",
            Path.GetFileName(rutaLimpia));

        if (File.Exists(rutaPortable))
        {
            _cacheRutasResueltas[rutaLimpia] = rutaPortable;
            return rutaPortable;
        }

        // Leading separators are stripped, because Path.Combine would otherwise return the rooted
        // second argument on its own.
        var rutaCompatible = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rutaLimpia.TrimStart('\\', '/'));
        if (File.Exists(rutaCompatible))
        {
            _cacheRutasResueltas[rutaLimpia] = rutaCompatible;
            return rutaCompatible;
        }

        return null;
    }

    /// <summary>
    /// A failure at display time only shows the placeholder and does not mark the path as missing.
    /// </summary>
    private void ImgProducto_ImageFailed(object sender, ExceptionRoutedEventArgs e)
    {
        MostrarFallback();
    }

    private void MostrarFallback()
    {
        ImgProducto.Source = null;
        ImgProducto.Visibility = Visibility.Collapsed;
        FallbackBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The download uses only the file name of the path. Blank names and names already downloading
    /// return at once.
    /// </summary>
    private void IntentarDescargarImagenEnSegundoPlano(string ruta)
    {
        var nombreArchivo = Path.GetFileName(ruta);
        if (string.IsNullOrWhiteSpace(nombreArchivo))
        {
            return;
        }

        if (!_descargasEnCurso.TryAdd(nombreArchivo, 0))
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            // Waiting inside the task keeps the caller from blocking, and the finally block
            // returns the slot whatever the outcome.
            await _semaforoDescargas.WaitAsync();
            try
            {
                // If the service container or the catalog service is unavailable, nothing happens.
                // The finally block still frees the name so that a later call can retry.
                var servicioCatalogo = App.Services?.GetService<IServicioCatalogo>();
                if (servicioCatalogo == null)
                {
                    return;
                }

                var resultado = await servicioCatalogo.ObtenerImagenProductoPorNombreAsync(nombreArchivo);
                // Only a successful, non-empty payload is written. Otherwise the path stays in
                // _rutasNoEncontradas and nothing is cached.
                if (resultado.IsExito && resultado.Datos != null && resultado.Datos.Length > 0)
                {
                    var carpetaImagenesPortable = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GalneRen",
                        "Imagenes",
                        "Productos");

                    if (!Directory.Exists(carpetaImagenesPortable))
                    {
                        Directory.CreateDirectory(carpetaImagenesPortable);
                    }

                    var rutaLocal = Path.Combine(carpetaImagenesPortable, nombreArchivo);
                    // Writes into the same folder that ResolverRutaImagen checks second, replacing
                    // any existing file of that name.
                    await File.WriteAllBytesAsync(rutaLocal, resultado.Datos);

                    // The ImagenDescargada handlers clear this entry for matching paths, after
                    // which ResolverRutaImagen finds the file in the same folder again.
                    _cacheRutasResueltas[ruta.Trim()] = rutaLocal;
                    ImagenDescargada?.Invoke(nombreArchivo);
                }
            }
            catch
            {
                // Silencioso
            }
            finally
            {
                _semaforoDescargas.Release();
                // Removing the name after releasing the semaphore allows later download attempts
                // for the same file.
                _descargasEnCurso.TryRemove(nombreArchivo, out _);
            }
        });
    }
}
