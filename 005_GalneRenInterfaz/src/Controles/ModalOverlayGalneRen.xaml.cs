/*
 * Hosts dialog content in an overlay whose visibility, size and keyboard handling follow
 * dependency properties set by the hosting view. Opening the overlay through EstaAbierto
 * recalculates the effective width and heights from the control's measured space, with fallbacks
 * to the parent or window, and scrolls the content to the top. While it is open, it also hooks
 * PreviewKeyDown on the owning window so Escape can close it. Every close path goes through
 * Cerrar, which clears EstaAbierto, runs ComandoCerrar and raises the bubbling Cerrado event.
 * Visibility of optional parts is pushed onto named XAML elements whenever the related properties
 * change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

[ContentProperty(nameof(Contenido))]
public partial class ModalOverlayGalneRen : UserControl
{
    /// <summary>
    /// Window whose PreviewKeyDown currently holds VentanaPadre_PreviewKeyDown, or null when no
    /// handler is attached. Keeping it lets DesuscribirTecladoVentana detach from the same window
    /// it attached to, even after the control has left that window's tree.
    /// </summary>
    private Window? _ventanaSuscrita;

    /// <summary>
    /// Runs on every change of EstaAbierto. Opening sizes and scrolls the dialog and attaches the
    /// Escape handler. Closing, including through Cerrar or a two-way bound source, detaches the
    /// handler.
    /// </summary>
    private static void OnEstaAbiertoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ModalOverlayGalneRen modal)
            return;

        // The first recalculation uses whatever size is known now. The value may still be a
        // fallback because the content has not been measured yet.
        if (e.NewValue is bool abierto && abierto)
        {
            modal.RecalcularDimensionesEfectivas();
            // Loaded priority runs after the pending layout pass, so the second recalculation and
            // scroll reset see the measured overlay and the freshly shown content.
            modal.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                modal.RecalcularDimensionesEfectivas();
                modal.ScrollContenidoModal?.ScrollToTop();
            });
            // ContextIdle runs after Loaded-priority work, so this second ScrollToTop resets the
            // offset again once content added during that pass has been laid out.
            modal.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, () =>
            {
                modal.ScrollContenidoModal?.ScrollToTop();
            });
            // Resubscribing on every open is harmless because SuscribirTecladoVentana first
            // removes any existing handler.
            modal.SuscribirTecladoVentana();
        }
        else
        {
            // Any non-true value, including the false written by Cerrar, releases the window's
            // keyboard hook.
            modal.DesuscribirTecladoVentana();
        }
    }
    
    // =================================================================
    // EVENTOS
    // =================================================================
    public static readonly RoutedEvent CerradoEvent =
        EventManager.RegisterRoutedEvent(
            nameof(Cerrado),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(ModalOverlayGalneRen));

    /// <summary>
    /// Bubbles up from the overlay after Cerrar has already set EstaAbierto to false and run
    /// ComandoCerrar, so ancestors can react to any close path in one place.
    /// </summary>
    public event RoutedEventHandler Cerrado
    {
        add => AddHandler(CerradoEvent, value);
        remove => RemoveHandler(CerradoEvent, value);
    }

    // =================================================================
    // DEPENDENCY PROPERTIES
    // =================================================================
    
    public static readonly DependencyProperty EstaAbiertoProperty =
        DependencyProperty.Register(
            nameof(EstaAbierto),
            typeof(bool),
            typeof(ModalOverlayGalneRen),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnEstaAbiertoChanged));

    /// <summary>
    /// Registered with BindsTwoWayByDefault, so when Cerrar or Escape sets this to false, a bound
    /// view-model property is updated without the binding declaring Mode=TwoWay.
    /// </summary>
    public bool EstaAbierto
    {
        get => (bool)GetValue(EstaAbiertoProperty);
        set => SetValue(EstaAbiertoProperty, value);
    }

    /// <summary>
    /// Titulo has no change callback, unlike Subtitulo and Icono, because no visibility depends on
    /// it.
    /// </summary>
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(
            nameof(Titulo),
            typeof(string),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(string.Empty));

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public static readonly DependencyProperty SubtituloProperty =
        DependencyProperty.Register(
            nameof(Subtitulo),
            typeof(string),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(string.Empty,
                (d, _) => ((ModalOverlayGalneRen)d).NotificarPropiedadesVisuales()));

    public string Subtitulo
    {
        get => (string)GetValue(SubtituloProperty);
        set => SetValue(SubtituloProperty, value);
    }

    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(
            nameof(Icono),
            typeof(SymbolRegular),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(SymbolRegular.Empty,
                (d, _) => ((ModalOverlayGalneRen)d).NotificarPropiedadesVisuales()));

    public SymbolRegular Icono
    {
        get => (SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    /// <summary>
    /// AnchoModal and the other sizing inputs below only feed RecalcularDimensionesEfectivas.
    /// Values of zero or less make that method fall back to its own defaults (560 for width, 650
    /// for maximum height, 48 for margin).
    /// </summary>
    public static readonly DependencyProperty AnchoModalProperty =
        DependencyProperty.Register(
            nameof(AnchoModal),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(560.0, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public double AnchoModal
    {
        get => (double)GetValue(AnchoModalProperty);
        set => SetValue(AnchoModalProperty, value);
    }

    public static readonly DependencyProperty AltoMaximoProperty =
        DependencyProperty.Register(
            nameof(AltoMaximo),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(650.0, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public double AltoMaximo
    {
        get => (double)GetValue(AltoMaximoProperty);
        set => SetValue(AltoMaximoProperty, value);
    }

    public static readonly DependencyProperty AltoMinimoProperty =
        DependencyProperty.Register(
            nameof(AltoMinimo),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(0.0, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public double AltoMinimo
    {
        get => (double)GetValue(AltoMinimoProperty);
        set => SetValue(AltoMinimoProperty, value);
    }

    /// <summary>
    /// Output of RecalcularDimensionesEfectivas; the private setter keeps it read-only to bindings
    /// and callers, which only read it.
    /// </summary>
    public static readonly DependencyProperty AltoMinimoEfectivoProperty =
        DependencyProperty.Register(
            nameof(AltoMinimoEfectivo),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(0.0));

    public double AltoMinimoEfectivo
    {
        get => (double)GetValue(AltoMinimoEfectivoProperty);
        private set => SetValue(AltoMinimoEfectivoProperty, value);
    }

    public static readonly DependencyProperty AdaptativoGrandesPantallasProperty =
        DependencyProperty.Register(
            nameof(AdaptativoGrandesPantallas),
            typeof(bool),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(true, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public bool AdaptativoGrandesPantallas
    {
        get => (bool)GetValue(AdaptativoGrandesPantallasProperty);
        set => SetValue(AdaptativoGrandesPantallasProperty, value);
    }

    /// <summary>
    /// Switches between a content-sized row and a star-sized row through
    /// ActualizarModoAjusteContenido. It also makes RecalcularDimensionesEfectivas cap the scroll
    /// area's MaxHeight.
    /// </summary>
    public static readonly DependencyProperty AjustarAlContenidoProperty =
        DependencyProperty.Register(
            nameof(AjustarAlContenido),
            typeof(bool),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(false, (d, _) => ((ModalOverlayGalneRen)d).ActualizarModoAjusteContenido()));

    public bool AjustarAlContenido
    {
        get => (bool)GetValue(AjustarAlContenidoProperty);
        set => SetValue(AjustarAlContenidoProperty, value);
    }

    /// <summary>
    /// Upper bound applied after the large-screen growth. It does not affect the 1280 width
    /// threshold used inside RecalcularDimensionesEfectivas.
    /// </summary>
    public static readonly DependencyProperty AnchoMaximoPermitidoProperty =
        DependencyProperty.Register(
            nameof(AnchoMaximoPermitido),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(1280.0, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public double AnchoMaximoPermitido
    {
        get => (double)GetValue(AnchoMaximoPermitidoProperty);
        set => SetValue(AnchoMaximoPermitidoProperty, value);
    }

    public static readonly DependencyProperty AltoMaximoPermitidoProperty =
        DependencyProperty.Register(
            nameof(AltoMaximoPermitido),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(940.0, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public double AltoMaximoPermitido
    {
        get => (double)GetValue(AltoMaximoPermitidoProperty);
        set => SetValue(AltoMaximoPermitidoProperty, value);
    }

    public static readonly DependencyProperty MargenSeguridadProperty =
        DependencyProperty.Register(
            nameof(MargenSeguridad),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(48.0, (d, _) => ((ModalOverlayGalneRen)d).RecalcularDimensionesEfectivas()));

    public double MargenSeguridad
    {
        get => (double)GetValue(MargenSeguridadProperty);
        set => SetValue(MargenSeguridadProperty, value);
    }

    /// <summary>
    /// Defaults of 560 and 650 match the AnchoModal and AltoMaximo defaults, so bindings show
    /// sensible sizes before the first recalculation runs.
    /// </summary>
    public static readonly DependencyProperty AnchoModalEfectivoProperty =
        DependencyProperty.Register(
            nameof(AnchoModalEfectivo),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(560.0));

    public double AnchoModalEfectivo
    {
        get => (double)GetValue(AnchoModalEfectivoProperty);
        private set => SetValue(AnchoModalEfectivoProperty, value);
    }

    public static readonly DependencyProperty AltoMaximoEfectivoProperty =
        DependencyProperty.Register(
            nameof(AltoMaximoEfectivo),
            typeof(double),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(650.0));

    public double AltoMaximoEfectivo
    {
        get => (double)GetValue(AltoMaximoEfectivoProperty);
        private set => SetValue(AltoMaximoEfectivoProperty, value);
    }

    public static readonly DependencyProperty MostrarBotonCerrarProperty =
        DependencyProperty.Register(
            nameof(MostrarBotonCerrar),
            typeof(bool),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(true,
                (d, _) => ((ModalOverlayGalneRen)d).NotificarPropiedadesVisuales()));

    public bool MostrarBotonCerrar
    {
        get => (bool)GetValue(MostrarBotonCerrarProperty);
        set => SetValue(MostrarBotonCerrarProperty, value);
    }

    /// <summary>
    /// Read only when the backdrop is pressed; it has no change callback.
    /// </summary>
    public static readonly DependencyProperty CerrarAlClicAfueraProperty =
        DependencyProperty.Register(
            nameof(CerrarAlClicAfuera),
            typeof(bool),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(false));

    public bool CerrarAlClicAfuera
    {
        get => (bool)GetValue(CerrarAlClicAfueraProperty);
        set => SetValue(CerrarAlClicAfueraProperty, value);
    }

    /// <summary>
    /// Executed by Cerrar with a null parameter, and only when CanExecute(null) returns true.
    /// </summary>
    public static readonly DependencyProperty ComandoCerrarProperty =
        DependencyProperty.Register(
            nameof(ComandoCerrar),
            typeof(ICommand),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(null));

    public ICommand? ComandoCerrar
    {
        get => (ICommand?)GetValue(ComandoCerrarProperty);
        set => SetValue(ComandoCerrarProperty, value);
    }

    /// <summary>
    /// The ContentProperty attribute on the class routes child XAML placed inside the control into
    /// this property.
    /// </summary>
    public static readonly DependencyProperty ContenidoProperty =
        DependencyProperty.Register(
            nameof(Contenido),
            typeof(object),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(null));

    public object? Contenido
    {
        get => GetValue(ContenidoProperty);
        set => SetValue(ContenidoProperty, value);
    }

    public static readonly DependencyProperty AccionesProperty =
        DependencyProperty.Register(
            nameof(Acciones),
            typeof(object),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(null,
                (d, _) => ((ModalOverlayGalneRen)d).NotificarPropiedadesVisuales()));

    public object? Acciones
    {
        get => GetValue(AccionesProperty);
        set => SetValue(AccionesProperty, value);
    }

    public static readonly DependencyProperty MensajeErrorProperty =
        DependencyProperty.Register(
            nameof(MensajeError),
            typeof(string),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(string.Empty,
                (d, _) => ((ModalOverlayGalneRen)d).NotificarPropiedadesVisuales()));

    public string MensajeError
    {
        get => (string)GetValue(MensajeErrorProperty);
        set => SetValue(MensajeErrorProperty, value);
    }

    public static readonly DependencyProperty TieneErrorProperty =
        DependencyProperty.Register(
            nameof(TieneError),
            typeof(bool),
            typeof(ModalOverlayGalneRen),
            new PropertyMetadata(false,
                (d, _) => ((ModalOverlayGalneRen)d).NotificarPropiedadesVisuales()));

    public bool TieneError
    {
        get => (bool)GetValue(TieneErrorProperty);
        set => SetValue(TieneErrorProperty, value);
    }

    // =================================================================
    // PROPIEDADES CALCULADAS / VISIBILIDAD
    // =================================================================
    public Visibility VisibilidadIcono =>
        Icono == SymbolRegular.Empty ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// Whitespace-only text counts as empty, so a subtitle of spaces keeps the line collapsed.
    /// </summary>
    public Visibility VisibilidadSubtitulo =>
        string.IsNullOrWhiteSpace(Subtitulo) ? Visibility.Collapsed : Visibility.Visible;

    public Visibility VisibilidadBotonCerrar =>
        MostrarBotonCerrar ? Visibility.Visible : Visibility.Collapsed;

    public Visibility VisibilidadAcciones =>
        Acciones == null ? Visibility.Collapsed : Visibility.Visible;

    /// <summary>
    /// The error banner needs both the flag and non-blank text; TieneError alone with an empty
    /// MensajeError stays hidden.
    /// </summary>
    public Visibility VisibilidadError =>
        TieneError && !string.IsNullOrWhiteSpace(MensajeError)
            ? Visibility.Visible
            : Visibility.Collapsed;

    // =================================================================
    // CONSTRUCTOR
    // =================================================================
    public ModalOverlayGalneRen()
    {
        // InitializeComponent assigns the named XAML elements. Property callbacks that fire before
        // that point find them null and skip their work, which is why Loaded repeats it.
        InitializeComponent();
        // Reapplies everything that callbacks may have skipped while elements or sizes were
        // unavailable. It also hooks the keyboard for an overlay that was already open before it
        // joined a window.
        Loaded += (_, _) =>
        {
            NotificarPropiedadesVisuales();
            RecalcularDimensionesEfectivas();
            ActualizarModoAjusteContenido();
            if (EstaAbierto) SuscribirTecladoVentana();
        };
        // Detaching on unload keeps the window's PreviewKeyDown from holding a delegate to a
        // control that is no longer shown.
        Unloaded += (_, _) => DesuscribirTecladoVentana();

        // Preview lets the overlay take the wheel before inner controls. The handler still yields
        // to nested scrollers that can move.
        PreviewMouseWheel += ModalOverlayGalneRen_PreviewMouseWheel;
    }

    /// <summary>
    /// Maneja el scroll con rueda de mouse (más suave y lento).
    /// </summary>
    private void ModalOverlayGalneRen_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // Si la rueda ocurre sobre un control con scroll propio que puede desplazarse, lo dejamos actuar
        if (e.OriginalSource is DependencyObject origen
            && EncontrarAncestroVisual<ScrollViewer>(origen) is ScrollViewer scrollInterno
            && scrollInterno != ScrollContenidoModal
            && scrollInterno.ScrollableHeight > 0)
            return;

        // Lowering the offset scrolls up. A typical upward notch (Delta 120) moves the content up
        // by 48 pixels instead of the default step.
        if (ScrollContenidoModal != null && ScrollContenidoModal.ScrollableHeight > 0)
        {
            // Scroll más suave: dividimos por 2.5 para hacerlo progresivo (en vez de brusco)
            ScrollContenidoModal.ScrollToVerticalOffset(ScrollContenidoModal.VerticalOffset - e.Delta / 2.5);
            // Marking the event handled stops the default ScrollViewer step from also applying.
            // When the content cannot scroll, the event passes on untouched.
            e.Handled = true;
        }
    }

    /// <summary>
    /// The overlay's own ActualWidth and ActualHeight are the first size source for the
    /// recalculation, so every resize re-derives the effective dimensions.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        RecalcularDimensionesEfectivas();
    }

    /// <summary>
    /// Recalcula el tamaño final del modal en base a AnchoModal, AltoMaximo, AltoMinimo
    /// y al tamaño real del contenedor virtual/ventana. La idea es que el modal nunca use
    /// una pantalla física grande como referencia, sino el espacio real disponible de WPF.
    /// </summary>
    public void RecalcularDimensionesEfectivas()
    {
        // Writes AnchoModalEfectivo, AltoMaximoEfectivo and AltoMinimoEfectivo. For example, a
        // 1920×1080 area with defaults gives available 1872×1032 after the 48 margin. Width grows
        // by (1920−1280)×0.18=115.2, under the 560×0.30=168 cap, so the result rounds to 675.
        // Height grows to 650+(1080−720)×0.70=902, above the 84% floor of 866.88 and under 940, so
        // the result is 902. The minimum stays 0 because 0 is below 360.
        double anchoVentana = ActualWidth;
        double altoVentana = ActualHeight;

        // No siempre el modal measure con ActualWidth, así que buscamos de padres o ventanas
        if (anchoVentana <= 0 || altoVentana <= 0)
        {
            // Falls back to the direct logical parent, then to the owning window or the
            // application's main window. Only a source with both dimensions positive is accepted.
            if (Parent is FrameworkElement parentEl && parentEl.ActualWidth > 0 && parentEl.ActualHeight > 0)
            {
                anchoVentana = parentEl.ActualWidth;
                altoVentana = parentEl.ActualHeight;
            }
            else
            {
                // Window.GetWindow returns null before the control is in a window's tree, hence
                // the MainWindow fallback.
                var window = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (window != null && window.ActualWidth > 0 && window.ActualHeight > 0)
                {
                    anchoVentana = window.ActualWidth;
                    altoVentana = window.ActualHeight;
                }
            }
        }

        // A zero or negative input is treated as unset and replaced by the built-in default
        // instead of collapsing the dialog.
        double anchoBase = AnchoModal > 0 ? AnchoModal : 560;
        double altoMaximoProgramado = AltoMaximo > 0 ? AltoMaximo : 650;
        double altoMinimoProgramado = AltoMinimo > 0 ? AltoMinimo : 0;

        // Si aún no se mide el espacio real, usamos valores base
        if (anchoVentana <= 0 || altoVentana <= 0)
        {
            // With no measured size anywhere, the programmed values pass through unclamped and
            // unrounded. A later resize or the Loaded-priority pass replaces them.
            AnchoModalEfectivo = anchoBase;
            AltoMaximoEfectivo = altoMaximoProgramado;
            AltoMinimoEfectivo = altoMinimoProgramado;
            return;
        }

        // The margin is subtracted once from each dimension, not once per side.
        double margen = MargenSeguridad > 0 ? MargenSeguridad : 48;
        // The 320 and 260 floors hold even when the space is smaller. A 300-wide area still allows
        // a 320-wide dialog.
        double anchoDisponibleMax = Math.Max(320, anchoVentana - margen);
        double altoDisponibleMax = Math.Max(260, altoVentana - margen);

        // 1) Si no quieres lógica adaptativa, garantizamos que el modal no supere el espacio
        if (!AdaptativoGrandesPantallas)
        {
            // Non-adaptive mode only clamps to available space. For example, AnchoModal 900 in an
            // 800-wide area gives 752.
            AnchoModalEfectivo = Math.Round(Math.Min(anchoBase, anchoDisponibleMax), 0);
            AltoMaximoEfectivo = Math.Round(Math.Min(altoMaximoProgramado, altoDisponibleMax), 0);
            AltoMinimoEfectivo = Math.Round(Math.Min(altoMinimoProgramado, altoDisponibleMax), 0);
            return;
        }

        // 2) HORIZONTAL - Solo si hay exceso respecto al ancho base (1280)
        double anchoCalculado = anchoBase;
        // Growth applies only to base widths of at least 540, so narrow dialogs keep their
        // programmed width on wide screens.
        if (anchoVentana > 1280 && anchoBase >= 540)
        {
            double excesoAncho = anchoVentana - 1280;
            double incrementoAncho = excesoAncho * 0.18;
            // The increase is capped at 30% of the base width. With base 560 the width can grow by
            // at most 168.
            incrementoAncho = Math.Min(incrementoAncho, anchoBase * 0.30);
            anchoCalculado = anchoBase + incrementoAncho;
        }

        // The cap is applied before the available-space clamp, so the smaller of the two wins.
        double maxAnchoPermitido = AnchoMaximoPermitido > 0 ? AnchoMaximoPermitido : 1280;
        anchoCalculado = Math.Min(anchoCalculado, maxAnchoPermitido);

        // Rounding to whole units keeps the modal edges on whole-unit positions.
        AnchoModalEfectivo = Math.Round(Math.Min(anchoCalculado, anchoDisponibleMax), 0);

        // 3) VERTICAL INTELIGENTE - El alto máximo crece agresivamente cuando hay más altura
        double altoCalculado = altoMaximoProgramado;
        // Only maximum heights of at least 520 grow. Short dialogs keep their programmed maximum
        // however tall the window is.
        if (altoVentana > 720 && altoMaximoProgramado >= 520)
        {
            // Multiplicador de crecimiento vertical: mucho más agresivo que el horizontal
            double excesoAlto = altoVentana - 720;
            double incrementoAlto = excesoAlto * 0.70;
            altoCalculado = altoMaximoProgramado + incrementoAlto;

            // Piso dinámico: el alto máximo nunca queda por debajo del 84 % del alto disponible
            double pisoAltoMaximo = altoDisponibleMax * 0.84;
            // The floor is 84% of the available height. On a 1032 available height it lifts any
            // result below 866.88 up to that value.
            if (altoCalculado < pisoAltoMaximo)
            {
                altoCalculado = pisoAltoMaximo;
            }
        }

        // Like the width cap, AltoMaximoPermitido (default 940) bounds the grown height before the
        // available-space clamp.
        double maxAltoPermitido = AltoMaximoPermitido > 0 ? AltoMaximoPermitido : 940;
        altoCalculado = Math.Min(altoCalculado, maxAltoPermitido);

        // AltoMaximoEfectivo is already assigned here because the minimum and the scroll MaxHeight
        // below read it.
        AltoMaximoEfectivo = Math.Round(Math.Min(altoCalculado, altoDisponibleMax), 0);

        // 4) Ajuste al alto mínimo también
        double altoMinimoCalculado = altoMinimoProgramado;
        // The minimum grows more slowly (0.4) and only from a programmed minimum of 360 or more.
        // The default of 0 never grows.
        if (altoVentana > 720 && altoMinimoProgramado >= 360)
        {
            double exceso = altoVentana - 720;
            double incremento = exceso * 0.4;
            altoMinimoCalculado = altoMinimoProgramado + incremento;

            // Piso dinámico también para el alto mínimo
            double pisoAltoMinimo = altoDisponibleMax * 0.72;
            // Floor at 72% of the available height. For example, with 1032 available, a minimum of
            // 360+144=504 is lifted to 743.04.
            if (altoMinimoCalculado < pisoAltoMinimo)
            {
                altoMinimoCalculado = pisoAltoMinimo;
            }
        }

        // Keeps the minimum from exceeding the maximum just computed, so the dialog's MinHeight
        // and MaxHeight cannot conflict.
        if (AltoMaximoEfectivo > 0 && altoMinimoCalculado > AltoMaximoEfectivo)
        {
            altoMinimoCalculado = AltoMaximoEfectivo;
        }

        // The final clamp to available height mirrors the maximum's treatment.
        AltoMinimoEfectivo = Math.Round(Math.Min(altoMinimoCalculado, altoDisponibleMax), 0);

        // Si el modal ajusta altura al contenido (carga pocos registros), el scroll mantiene el un alto máximo limpio
        if (AjustarAlContenido && ScrollContenidoModal != null)
        {
            // Refreshes the scroll cap set by ActualizarModoAjusteContenido with the new maximum.
            // For example, 902 gives 762, and a maximum of 250 gives the 150 floor.
            ScrollContenidoModal.MaxHeight = Math.Max(150, AltoMaximoEfectivo - 140);
        }
    }

    /// <summary>
    /// Applies the sizing mode to the content row, its container grid and the scroll viewer. It
    /// runs from the AjustarAlContenido callback and again on Loaded.
    /// </summary>
    private void ActualizarModoAjusteContenido()
    {
        // Returns until all three named elements exist. The Loaded handler calls this again so the
        // mode is applied once they do.
        if (FilaContenidoModal == null || ScrollContenidoModal == null || GridContenedorContenido == null) return;

        if (AjustarAlContenido)
        {
            // Ajuste al contenido: la fila se adapta visualmente al alto de lo que tiene dentro
            FilaContenidoModal.Height = GridLength.Auto;
            // Removes the MinHeight binding set by star mode, so the container no longer follows
            // the scroll viewer's height and can shrink to its content.
            BindingOperations.ClearBinding(GridContenedorContenido, MinHeightProperty);
            GridContenedorContenido.MinHeight = 0;
            
            // Le damos un alto máximo absoluto finito al ScrollViewer para que active el scroll desde el principio
            ScrollContenidoModal.MaxHeight = Math.Max(150, AltoMaximoEfectivo - 140);
        }
        else
        {
            // Ajuste fijo: el contenido se expande verticalmente gracias al Star
            FilaContenidoModal.Height = new GridLength(1, GridUnitType.Star);
            // Clearing the local MaxHeight lets the star row decide the height again, undoing the
            // cap from the fit-to-content branch and from RecalcularDimensionesEfectivas.
            ScrollContenidoModal.ClearValue(MaxHeightProperty);
            
            // In star mode the container's MinHeight follows the scroll viewer's rendered height.
            // Each layout pass that changes ActualHeight updates the binding.
            var binding = new Binding
            {
                Source = ScrollContenidoModal,
                Path = new PropertyPath(FrameworkElement.ActualHeightProperty)
            };
            // Setting the binding replaces any local MinHeight of 0 left by fit-to-content mode.
            BindingOperations.SetBinding(GridContenedorContenido, MinHeightProperty, binding);
        }
    }

    // =================================================================
    // MÉTODOS AUXILIARES
    // =================================================================
    private void NotificarPropiedadesVisuales()
    {
        // Each visibility is copied onto its named element and null-checked, so this can run from
        // property callbacks before InitializeComponent has assigned the elements.
        if (BdIcono != null) BdIcono.Visibility = VisibilidadIcono;
        if (BtnCerrar != null) BtnCerrar.Visibility = VisibilidadBotonCerrar;
        if (TxtSubtitulo != null) TxtSubtitulo.Visibility = VisibilidadSubtitulo;
        // Equivalent to VisibilidadAcciones: any non-null Acciones, even an empty panel, shows the
        // actions area.
        if (PanelAcciones != null) PanelAcciones.Visibility = Acciones != null ? Visibility.Visible : Visibility.Collapsed;
        if (BdError != null) BdError.Visibility = VisibilidadError;
    }

    /// <summary>
    /// Shared close path for the close button, the backdrop and Escape.
    /// </summary>
    public void Cerrar()
    {
        // Clearing EstaAbierto first triggers OnEstaAbiertoChanged, which detaches the keyboard
        // handler, and pushes false to any two-way bound source before the command runs.
        EstaAbierto = false;

        // CanExecute and Execute both receive null; a command that needs a parameter will not run
        // from here.
        if (ComandoCerrar != null && ComandoCerrar.CanExecute(null))
            ComandoCerrar.Execute(null);

        // The event is raised even when no command ran, so Cerrado always follows a Cerrar call.
        RaiseEvent(new RoutedEventArgs(CerradoEvent, this));
    }

    // =================================================================
    // EVENTOS UI
    // =================================================================
    private void BtnCerrar_Click(object sender, RoutedEventArgs e) => Cerrar();

    /// <summary>
    /// Reacts to any mouse button and leaves the event unhandled, so the press still reaches other
    /// handlers.
    /// </summary>
    private void Backdrop_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // With CerrarAlClicAfuera false, backdrop presses are ignored and the dialog stays open.
        if (CerrarAlClicAfuera)
            Cerrar();
    }

    // =================================================================
    // SUSCRIPCIÓN A TECLADO
    // =================================================================
    private void SuscribirTecladoVentana()
    {
        // Detaching first guarantees at most one handler, even when opening is signalled several
        // times or the control has moved to another window.
        DesuscribirTecladoVentana();
        // Hooking the window, rather than the overlay, catches Escape wherever focus sits in the
        // window, including outside the overlay.
        _ventanaSuscrita = Window.GetWindow(this);
        if (_ventanaSuscrita != null)
            _ventanaSuscrita.PreviewKeyDown += VentanaPadre_PreviewKeyDown;
        else
        {
            // When the control is not yet in a window, the lookup is retried at Loaded priority,
            // after the pending layout work has run.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () =>
            {
                // The retry is skipped if the dialog was closed or another call already subscribed
                // in the meantime, which avoids a stale or duplicate handler.
                if (EstaAbierto && _ventanaSuscrita == null)
                {
                    _ventanaSuscrita = Window.GetWindow(this);
                    if (_ventanaSuscrita != null)
                        _ventanaSuscrita.PreviewKeyDown += VentanaPadre_PreviewKeyDown;
                }
            });
        }
    }

    /// <summary>
    /// Safe to call repeatedly; it does nothing when no window is recorded.
    /// </summary>
    private void DesuscribirTecladoVentana()
    {
        if (_ventanaSuscrita != null)
        {
            // Removing from the recorded window, not the current one, works even after the control
            // has left that window's tree.
            _ventanaSuscrita.PreviewKeyDown -= VentanaPadre_PreviewKeyDown;
            _ventanaSuscrita = null;
        }
    }

    private void VentanaPadre_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The handler ignores keys while the overlay is closed or its own Visibility is not
        // Visible, even though it remains attached to the window.
        if (!EstaAbierto || Visibility != Visibility.Visible) return;

        // Only Escape is intercepted; all other keys continue normally.
        if (e.Key == Key.Escape)
        {
            // Si el foco está en un ComboBox con dropdown abierto, no interceptamos
            if (e.OriginalSource is DependencyObject depSender)
            {
                // An open dropdown keeps Escape for itself, so the first press closes the list and
                // a second press closes the dialog.
                var comboBox = EncontrarAncestroVisual<ComboBox>(depSender);
                if (comboBox != null && comboBox.IsDropDownOpen)
                    return;
            }

            // Handled stops Escape from reaching the focused control or other window handlers once
            // the dialog closes.
            e.Handled = true;
            Cerrar();
        }
    }

    /// <summary>
    /// Returns the starting object itself when it is already a T, otherwise the nearest ancestor of
    /// type T, or null when none is found.
    /// </summary>
    private static T? EncontrarAncestroVisual<T>(DependencyObject objeto) where T : DependencyObject
    {
        var actual = objeto;
        while (actual != null)
        {
            if (actual is T encontrado) return encontrado;
            // Visual and 3D elements move to their visual parent. Elements that are neither, such
            // as text content inside a TextBlock, move up the logical tree because
            // VisualTreeHelper accepts only visuals.
            if (actual is Visual || actual is System.Windows.Media.Media3D.Visual3D)
                actual = VisualTreeHelper.GetParent(actual);
            else
            {
                actual = LogicalTreeHelper.GetParent(actual);
            }
        }
        // The walk ends when a parent lookup returns null, which covers the root of either tree.
        return default;
    }
}
