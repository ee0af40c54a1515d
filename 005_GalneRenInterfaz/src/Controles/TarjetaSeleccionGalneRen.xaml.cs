/*
 * A selectable WPF card whose selected state, accent variant, title, description and icon are
 * dependency properties. Changes to the selection or the variant, and the Loaded event, all go
 * through ActualizarEstadoVisual, which repaints the named border, selection ring, dot and icon
 * from the current state. A left click either runs the bound command or marks the card selected.
 * Every change of EstaSeleccionado bubbles a SeleccionadoChanged routed event that carries the old
 * and new values. Hover only tints the border of an unselected card, so it cannot override the
 * selected look.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Tarjeta seleccionable.
/// Útil para seleccionar métodos de pago, tipo de documento, etc.
/// </summary>
public partial class TarjetaSeleccionGalneRen : UserControl
{
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(nameof(Titulo), typeof(string), typeof(TarjetaSeleccionGalneRen),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty DescripcionProperty =
        DependencyProperty.Register(nameof(Descripcion), typeof(string), typeof(TarjetaSeleccionGalneRen),
            new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(nameof(Icono), typeof(SymbolRegular), typeof(TarjetaSeleccionGalneRen),
            new PropertyMetadata(SymbolRegular.Empty));

    /// <summary>
    /// Two-way by default, so a binding to a view model receives the true set by a click without
    /// Mode=TwoWay; the callback repaints the card and raises SeleccionadoChanged.
    /// </summary>
    public static readonly DependencyProperty EstaSeleccionadoProperty =
        DependencyProperty.Register(
            nameof(EstaSeleccionado),
            typeof(bool),
            typeof(TarjetaSeleccionGalneRen),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsRender,
                OnEstaSeleccionadoChanged));

    /// <summary>
    /// The default "primario" matches no explicit case in the brush selectors, so it falls into
    /// their default branch, as do null and any unknown text.
    /// </summary>
    public static readonly DependencyProperty VarianteProperty =
        DependencyProperty.Register(
            nameof(Variante),
            typeof(string),
            typeof(TarjetaSeleccionGalneRen),
            new PropertyMetadata("primario", OnVarianteChanged));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(System.Windows.Input.ICommand), typeof(TarjetaSeleccionGalneRen));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(TarjetaSeleccionGalneRen));

    /// <summary>
    /// The event bubbles, so a parent panel can handle the changes of several cards with one
    /// handler; its args carry OldValue and NewValue.
    /// </summary>
    public static readonly RoutedEvent SeleccionadoChangedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(SeleccionadoChanged),
            RoutingStrategy.Bubble,
            typeof(RoutedPropertyChangedEventHandler<bool>),
            typeof(TarjetaSeleccionGalneRen));

    /// <summary>
    /// Constructor del control.
    /// </summary>
    public TarjetaSeleccionGalneRen()
    {
        InitializeComponent();
        // Default values do not invoke the property callbacks, so an untouched card would
        // otherwise keep the raw XAML look until its first change; Loaded applies the state once
        // the named elements exist.
        Loaded += (_, _) => ActualizarEstadoVisual();
    }

    #region Propiedades

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public string Descripcion
    {
        get => (string)GetValue(DescripcionProperty);
        set => SetValue(DescripcionProperty, value);
    }

    public SymbolRegular Icono
    {
        get => (SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    /// <summary>
    /// Indica si la tarjeta está seleccionada.
    /// </summary>
    public bool EstaSeleccionado
    {
        get => (bool)GetValue(EstaSeleccionadoProperty);
        set => SetValue(EstaSeleccionadoProperty, value);
    }

    /// <summary>
    /// Variante visual de la tarjeta: primario, info, exito
    /// </summary>
    public string Variante
    {
        get => (string)GetValue(VarianteProperty);
        set => SetValue(VarianteProperty, value);
    }

    /// <summary>
    /// Comando opcional cuando la tarjeta es clickeada.
    /// </summary>
    public System.Windows.Input.ICommand Command
    {
        get => (System.Windows.Input.ICommand)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    /// <summary>
    /// Parámetro del comando.
    /// </summary>
    public object CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    /// <summary>
    /// Evento que se dispara cuando cambia la selección.
    /// </summary>
    public event RoutedPropertyChangedEventHandler<bool> SeleccionadoChanged
    {
        add => AddHandler(SeleccionadoChangedEvent, value);
        remove => RemoveHandler(SeleccionadoChangedEvent, value);
    }

    #endregion

    #region Handlers de propiedades

    /// <summary>
    /// Maneja el cambio de la propiedad EstaSeleccionado.
    /// </summary>
    private static void OnEstaSeleccionadoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TarjetaSeleccionGalneRen tarjeta)
        {
            tarjeta.ActualizarEstadoVisual();

            // The callback runs only when the value actually changes, so assigning true to an
            // already selected card raises no event.
            var args = new RoutedPropertyChangedEventArgs<bool>(
                (bool)e.OldValue,
                (bool)e.NewValue,
                SeleccionadoChangedEvent);

            tarjeta.RaiseEvent(args);
        }
    }

    /// <summary>
    /// Maneja el cambio de la propiedad Variante.
    /// </summary>
    private static void OnVarianteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is TarjetaSeleccionGalneRen tarjeta)
        {
            tarjeta.ActualizarEstadoVisual();
        }
    }

    #endregion

    #region Eventos UI

    /// <summary>
    /// Maneja el evento PreviewMouseDown del contenedor.
    /// </summary>
    private void Contenedor_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // A press passes only while the left button is held; any other press returns early and
        // leaves the event unhandled.
        if (e.LeftButton != MouseButtonState.Pressed)
            return;

        // With a command bound, the card leaves its own state unchanged; selection then depends on
        // the command, for example a view model that sets the bound EstaSeleccionado.
        if (Command != null)
        {
            if (Command.CanExecute(CommandParameter))
            {
                Command.Execute(CommandParameter);
            }
        }
        else
        {
            // The click path only ever sets true, so clicking a selected card does not deselect
            // it; deselection must come from code or a binding, as in radio-style groups.
            EstaSeleccionado = true;
        }

        Focus();
        // Marking the event Handled keeps the tunnelling preview and the following bubbling
        // MouseDown from reaching inner controls or parents.
        e.Handled = true;
    }

    /// <summary>
    /// Maneja el evento MouseEnter del contenedor.
    /// </summary>
    private void Contenedor_MouseEnter(object sender, MouseEventArgs e)
    {
        if (!EstaSeleccionado)
        {
            ContenedorBorde.BorderBrush = ObtenerBrushAcento();
        }
    }

    /// <summary>
    /// Maneja el evento MouseLeave del contenedor.
    /// </summary>
    private void Contenedor_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!EstaSeleccionado)
        {
            // Uses the same fallback as the unselected branch of ActualizarEstadoVisual, so
            // leaving restores exactly the resting border.
            ContenedorBorde.BorderBrush = TryFindResource("BordeBrush") as Brush
                                          ?? Brushes.LightGray;
        }
    }

    #endregion

    #region Apariencia

    /// <summary>
    /// Actualiza las propiedades visuales según el estado de selección y la variante asignada, usando los recursos del tema GalneRen.
    /// </summary>
    private void ActualizarEstadoVisual()
    {
        // Property callbacks can fire while the XAML is still being parsed, before the named parts
        // are assigned, so the method returns silently then; the Loaded handler repaints later.
        if (ContenedorBorde == null || PuntoSeleccion == null || IndicadorSeleccion == null)
            return;

        var acento = ObtenerBrushAcento();
        var fondoActivo = ObtenerBrushFondoActivo();

        if (EstaSeleccionado)
        {
            ContenedorBorde.Background = fondoActivo;
            ContenedorBorde.BorderBrush = acento;
            // The thicker 1.5 border marks selection; the unselected branch resets it to 1, so
            // toggling restores the resting thickness.
            ContenedorBorde.BorderThickness = new Thickness(1.5);

            IndicadorSeleccion.BorderBrush = acento;
            PuntoSeleccion.Fill = acento;
            PuntoSeleccion.Visibility = Visibility.Visible;

            if (IconoElemento != null)
                IconoElemento.Foreground = acento;
        }
        else
        {
            ContenedorBorde.Background = TryFindResource("FondoElevadoBrush") as Brush
                                         ?? Brushes.White;
            ContenedorBorde.BorderBrush = TryFindResource("BordeBrush") as Brush
                                          ?? Brushes.LightGray;
            ContenedorBorde.BorderThickness = new Thickness(1);

            IndicadorSeleccion.BorderBrush = TryFindResource("BordeFuerteBrush") as Brush
                                             ?? Brushes.DarkGray;

            // Hidden rather than Collapsed keeps the dot's layout slot, so the indicator keeps its
            // size when selection toggles.
            PuntoSeleccion.Visibility = Visibility.Hidden;

            if (IconoElemento != null)
                IconoElemento.Foreground = TryFindResource("TextoSecundarioBrush") as Brush
                                           ?? Brushes.Gray;
        }
    }

    /// <summary>
    /// Obtiene el brush de acento según la variante actual.
    /// </summary>
    private Brush ObtenerBrushAcento()
    {
        // ToLowerInvariant makes the match case-insensitive, so "Info" and "INFO" both pick the
        // info brush. A null variant skips the call and lands in the default branch, which prefers
        // the theme's PrimarioBrush resource. A new brush is built on each call.
        return Variante?.ToLowerInvariant() switch
        {
            "info" => new SolidColorBrush(Color.FromRgb(2, 132, 199)),       // Azul info
            "exito" => new SolidColorBrush(Color.FromRgb(16, 185, 129)),     // Verde éxito
            _ => TryFindResource("PrimarioBrush") as Brush
                 ?? new SolidColorBrush(Color.FromRgb(255, 107, 0))          // Naranja
        };
    }

    /// <summary>
    /// Obtiene el brush de fondo activo según la variante actual (con alpha bajo).
    /// </summary>
    private Brush ObtenerBrushFondoActivo()
    {
        // Alpha 24 of 255 gives roughly a 9% tint of the same RGB as the accent; for example, info
        // uses 2, 132, 199 in both methods. The default branch does not consult PrimarioBrush, so
        // a themed primary accent still gets the fixed default background.
        return Variante?.ToLowerInvariant() switch
        {
            "info" => new SolidColorBrush(Color.FromArgb(24, 2, 132, 199)),
            "exito" => new SolidColorBrush(Color.FromArgb(24, 16, 185, 129)),
            _ => new SolidColorBrush(Color.FromArgb(24, 255, 107, 0))
        };
    }

    #endregion
}
