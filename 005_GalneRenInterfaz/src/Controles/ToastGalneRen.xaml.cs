using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Toast para notificaciones visuales flotantes.
/// </summary>
public partial class ToastGalneRen : UserControl
{
    /// <summary>
    /// One timer is reused for each showing; every path that shows or hides the toast stops it
    /// first, so an earlier countdown never closes a later toast.
    /// </summary>
    private readonly DispatcherTimer _temporizadorCierre;

    public static readonly DependencyProperty MensajeProperty =
        DependencyProperty.Register(nameof(Mensaje), typeof(string), typeof(ToastGalneRen),
            new PropertyMetadata(string.Empty, OnMensajeChanged));

    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(ToastGalneRen),
            new PropertyMetadata(string.Empty, OnTituloChanged));

    /// <summary>
    /// Values that are not listed, including null, get the success style in
    /// ActualizarEstiloVariante.
    /// </summary>
    public static readonly DependencyProperty VarianteProperty =
        DependencyProperty.Register(nameof(Variante), typeof(string), typeof(ToastGalneRen),
            new PropertyMetadata("exito", OnVarianteChanged));

    /// <summary>
    /// Indica si el toast está visible o en proceso de animación.
    /// Se enlaza correctamente para controlar la visibilidad.
    /// </summary>
    public static readonly DependencyProperty EstaAbiertoProperty =
        DependencyProperty.Register(
            nameof(EstaAbierto),
            typeof(bool),
            typeof(ToastGalneRen),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnEstaAbiertoChanged));

    /// <summary>
    /// Tiempo en segundos antes de cerrar automáticamente el toast.
    /// </summary>
    public static readonly DependencyProperty DuracionSegundosProperty =
        DependencyProperty.Register(nameof(DuracionSegundos), typeof(double), typeof(ToastGalneRen),
            new PropertyMetadata(2.5));

    /// <summary>
    /// Constructor del control.
    /// </summary>
    public ToastGalneRen()
    {
        InitializeComponent();
        _temporizadorCierre = new DispatcherTimer();
        // Stopped before hiding so the timer fires only once for each showing.
        _temporizadorCierre.Tick += (_, _) =>
        {
            _temporizadorCierre.Stop();
            Ocultar();
        };
    }

    #region Propiedades Públicas

    /// <summary>
    /// Mensaje a mostrar dentro del toast.
    /// </summary>
    public string Mensaje
    {
        get => (string)GetValue(MensajeProperty);
        set => SetValue(MensajeProperty, value);
    }

    /// <summary>
    /// Título del toast (opcional).
    /// </summary>
    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    /// <summary>
    /// Variante de color y estilo: exito, error, info, advertencia, primario.
    /// </summary>
    public string Variante
    {
        get => (string)GetValue(VarianteProperty);
        set => SetValue(VarianteProperty, value);
    }

    /// <summary>
    /// Controla la visibilidad/apertura del toast.
    /// </summary>
    public bool EstaAbierto
    {
        get => (bool)GetValue(EstaAbiertoProperty);
        set => SetValue(EstaAbiertoProperty, value);
    }

    /// <summary>
    /// Duración en segundos antes de ocultarse automáticamente.
    /// </summary>
    public double DuracionSegundos
    {
        get => (double)GetValue(DuracionSegundosProperty);
        set => SetValue(DuracionSegundosProperty, value);
    }

    #endregion

    #region Métodos Públicos

    /// <summary>
    /// Muestra el toast con efecto deslizante y animación fade-in.
    /// </summary>
    /// <param name="mensaje">Texto visible.</param>
    /// <param name="variante">Variante visual.</param>
    /// <param name="segundos">Duración antes de auto-ocultar.</param>
    public void Mostrar(string mensaje, string variante = "exito", double segundos = 2.5)
    {
        // Set before EstaAbierto, so the callbacks for the message and the variant run while the
        // toast is still closed; only the change of EstaAbierto starts the animation.
        Mensaje = mensaje;
        Variante = variante;
        // Zero or a negative value turns off the automatic close.
        DuracionSegundos = segundos;
        
        // Al asignar EstaAbierto = true, se disparará OnEstaAbiertoChanged,
        // el cual invoca EjecutarAparicion(). If it is already open or fading out, the value does
        // not change, so the entrance is replayed directly.
        if (EstaAbierto)
            EjecutarAparicion();
        else
            EstaAbierto = true;
    }

    /// <summary>
    /// Oculta el toast animado y oculta el control tras el fade-out.
    /// </summary>
    public void Ocultar()
    {
        // Stopped first so a manual close cannot be followed by a late tick for a toast that has
        // already gone.
        _temporizadorCierre.Stop();
        
        // A second close during the fade, or a close on a toast that was never shown, does
        // nothing, because Visibility changes only when the fade ends.
        if (Visibility != Visibility.Visible)
            return;
        
        // Animar salida (deslizar hacia arriba o abajo y fade-out)
        double destinoY = VerticalAlignment == VerticalAlignment.Top ? -12d : 12d;

        // Both animations last 200 ms so the fade and the slide end together.
        var animInvisible = new DoubleAnimation(1d, 0d, TimeSpan.FromMilliseconds(200));
        
        var animUp = new DoubleAnimation(0d, destinoY, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
        };
        
        // EstaAbierto goes back to false only after the fade; that calls Ocultar again, which
        // returns at once because the control is already Hidden.
        animInvisible.Completed += (_, _) =>
        {
            // Al completar la animación, ocultamos el control y actualizamos EstaAbierto
            Visibility = Visibility.Hidden;
            // Actualizar el estado para reflejar que ya no está en pantalla
            EstaAbierto = false;
        };
        
        // Opacity is animated on the inner border, not on the control, so the control's own
        // Visibility alone says whether it is on screen.
        ContenedorToast.BeginAnimation(OpacityProperty, animInvisible);
        TransTranslacion.BeginAnimation(TranslateTransform.YProperty, animUp);
    }

    #endregion

    #region Métodos Privados

    /// <summary>
    /// Ejecuta la animación de aparición.
    /// </summary>
    private void EjecutarAparicion()
    {
        // Showing the toast again while it is open restarts the countdown from the full duration.
        _temporizadorCierre.Stop();
        
        Visibility = Visibility.Visible;

        // Aplicar estilos según variante
        ActualizarEstiloVariante();

        // Configurar estado inicial antes de animar
        ContenedorToast.Opacity = 0;
        
        // Enviar hacia arriba si está pegado arriba, o hacia abajo si está pegado abajo
        double origenY = VerticalAlignment == VerticalAlignment.Top ? -16d : 16d;
        // The offset is set before the animation, so the first frame is drawn at the start
        // position and not at zero. For example, a toast aligned to the top starts 16 px above and
        // slides down to 0.
        TransTranslacion.Y = origenY;

        // Animación de entrada con efecto deslizante desde arriba o abajo
        var animVisible = new DoubleAnimation(0d, 1d, TimeSpan.FromMilliseconds(250));
        var animDown = new DoubleAnimation(origenY, 0d, TimeSpan.FromMilliseconds(250))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        ContenedorToast.BeginAnimation(OpacityProperty, animVisible);
        TransTranslacion.BeginAnimation(TranslateTransform.YProperty, animDown);

        // Programar cierre automático
        if (DuracionSegundos > 0)
        {
            // Read when the toast appears, so a new DuracionSegundos takes effect on the next
            // showing. For example, 2.5 s makes a 2500 ms interval.
            _temporizadorCierre.Interval = TimeSpan.FromSeconds(DuracionSegundos);
            _temporizadorCierre.Start();
        }
    }

    /// <summary>
    /// Aplica colores e iconos según la variante.
    /// </summary>
    private void ActualizarEstiloVariante()
    {
        Color color;
        SymbolRegular icono;

        // Matching ignores case, and each pair of names gives the same style; any unknown value
        // gives the success style.
        switch (Variante?.ToLowerInvariant())
        {
            case "error":
            case "peligro":
                color = Color.FromRgb(239, 68, 68);      // Rojo
                icono = SymbolRegular.ErrorCircle24;
                break;
            case "advertencia":
            case "alerta":
                color = Color.FromRgb(245, 158, 11);     // Amarillo/Naranja
                icono = SymbolRegular.Warning24;
                break;
            case "info":
                color = Color.FromRgb(2, 132, 199);      // Azul info
                icono = SymbolRegular.Info24;
                break;
            case "primario":
                color = Color.FromRgb(255, 107, 0);      // Naranja
                icono = SymbolRegular.Alert24;
                break;
            default:
                color = Color.FromRgb(16, 185, 129);     // Verde Éxito
                icono = SymbolRegular.CheckmarkCircle24;
                break;
        }

        // Asignar ícono
        if (IconoElemento != null)
        {
            IconoElemento.Symbol = icono;
            IconoElemento.Foreground = new SolidColorBrush(color);
        }

        // Asignar fondo transparente para la caja del icono
        if (CajaIcono != null)
        {
            // Alpha 40 of 255 is about 16%, a faint tint of the variant colour behind the icon.
            CajaIcono.Background = new SolidColorBrush(Color.FromArgb(40, color.R, color.G, color.B));
        }

        // Actualizar color del título solo con la variante
        if (TxtTitulo != null)
        {
            TxtTitulo.Foreground = new SolidColorBrush(color);
        }

        // Actualizar borde del toast en la variante
        if (ContenedorToast != null)
        {
            ContenedorToast.BorderBrush = new SolidColorBrush(color);
        }
    }

    #endregion

    #region Callbacks de cambios

    private static void OnMensajeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Only a non-blank message shown while the toast is open replays the entrance and restarts
        // the timer; a blank message just updates the text.
        if (d is ToastGalneRen toast && e.NewValue is string texto && !string.IsNullOrWhiteSpace(texto))
        {
            if (toast.EstaAbierto)
            {
                toast.EjecutarAparicion();
            }
        }
    }

    private static void OnTituloChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ToastGalneRen toast)
        {
            // The title row collapses when the title is blank, so a toast with only a message has
            // no empty line.
            toast.TxtTitulo.Visibility = string.IsNullOrWhiteSpace(e.NewValue as string)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    private static void OnVarianteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ToastGalneRen toast)
        {
            toast.ActualizarEstiloVariante();
        }
    }

    /// <summary>
    /// Controla sólo la visibilidad y animación del toast.
    /// </summary>
    private static void OnEstaAbiertoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ToastGalneRen toast)
        {
            // Each change of EstaAbierto shows or hides the toast; because the property binds
            // two-way, a bound source can open or close it.
            if ((bool)e.NewValue)
            {
                toast.EjecutarAparicion();
            }
            else
            {
                toast.Ocultar();
            }
        }
    }

    private void BtnCerrar_Click(object sender, RoutedEventArgs e)
    {
        Ocultar();
    }
    #endregion
}
