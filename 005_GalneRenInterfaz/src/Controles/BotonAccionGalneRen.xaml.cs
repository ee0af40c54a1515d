/*
 * Compact action button that shows an icon and, when enabled, a text label, and tints the icon by
 * a named variant or an explicit brush. The Texto and MostrarTexto callbacks recompute label
 * visibility and the inner button's sizing. The Variante and ColorIcono callbacks recompute the
 * icon colour, which also re-runs the sizing step. The Loaded handler runs the full refresh once
 * the named inner parts exist, which covers default values, since no callback fires for them.
 * Clicks on the inner button are re-raised through the plain Click event with this control as
 * sender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Boton de accion compacto y reutilizable con variantes visuales del sistema.
/// Los iconos se colorean automaticamente segun la variante (primario, secundario, info, peligro).
/// </summary>
public partial class BotonAccionGalneRen : UserControl
{
    public static readonly DependencyProperty TextoProperty =
        DependencyProperty.Register(nameof(Texto), typeof(string), typeof(BotonAccionGalneRen),
            new PropertyMetadata(string.Empty, OnTextoChanged));

    /// <summary>
    /// Defaults to false, but while it has no local value the effective value comes from
    /// AjustadorTablasGalneRen instead (see ActualizarVisibilidadTexto).
    /// </summary>
    public static readonly DependencyProperty MostrarTextoProperty =
        DependencyProperty.Register(nameof(MostrarTexto), typeof(bool), typeof(BotonAccionGalneRen),
            new PropertyMetadata(false, OnMostrarTextoChanged));

    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(nameof(Icono), typeof(Wpf.Ui.Controls.SymbolRegular), typeof(BotonAccionGalneRen),
            new PropertyMetadata(Wpf.Ui.Controls.SymbolRegular.MoreHorizontal24));

    /// <summary>
    /// Defaults to "secundario". It is matched after trimming and lower-casing, and any
    /// unrecognised name falls back to the secondary colour.
    /// </summary>
    public static readonly DependencyProperty VarianteProperty =
        DependencyProperty.Register(nameof(Variante), typeof(string), typeof(BotonAccionGalneRen),
            new PropertyMetadata("secundario", OnVarianteChanged));

    /// <summary>
    /// When non-null, this brush takes precedence over any variant colour.
    /// </summary>
    public static readonly DependencyProperty ColorIconoProperty =
        DependencyProperty.Register(nameof(ColorIcono), typeof(Brush), typeof(BotonAccionGalneRen),
            new PropertyMetadata(null, OnColorIconoChanged));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(System.Windows.Input.ICommand),
            typeof(BotonAccionGalneRen), new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object),
            typeof(BotonAccionGalneRen), new PropertyMetadata(null));

    public static readonly DependencyProperty PuedePresionarProperty =
        DependencyProperty.Register(nameof(PuedePresionar), typeof(bool), typeof(BotonAccionGalneRen),
            new PropertyMetadata(true));

    /// <summary>
    /// In icon-only mode this is the inner button's fixed width; with a label it is the minimum
    /// width. Defaults to 28.
    /// </summary>
    public static readonly DependencyProperty TamanoProperty =
        DependencyProperty.Register(nameof(Tamano), typeof(double), typeof(BotonAccionGalneRen),
            new PropertyMetadata(28.0));

    /// <summary>
    /// Id de automatización del botón interno.
    /// </summary>
    public static readonly DependencyProperty AutomationIdInternoProperty =
        DependencyProperty.Register(nameof(AutomationIdInterno), typeof(string), typeof(BotonAccionGalneRen),
            new PropertyMetadata(string.Empty));

    /// <summary>
    /// Plain CLR event, not a routed one, so handlers must be attached directly to this control.
    /// </summary>
    public event RoutedEventHandler? Click;

    public BotonAccionGalneRen()
    {
        InitializeComponent();
        Loaded += BotonAccionGalneRen_Loaded;
    }

    private void BotonAccionGalneRen_Loaded(object sender, RoutedEventArgs e)
    {
        ActualizarVisuales();
    }

    public string Texto
    {
        get => (string)GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }

    public bool MostrarTexto
    {
        get => (bool)GetValue(MostrarTextoProperty);
        set => SetValue(MostrarTextoProperty, value);
    }

    public Wpf.Ui.Controls.SymbolRegular Icono
    {
        get => (Wpf.Ui.Controls.SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    public string Variante
    {
        get => (string)GetValue(VarianteProperty);
        set => SetValue(VarianteProperty, value);
    }

    public Brush? ColorIcono
    {
        get => (Brush?)GetValue(ColorIconoProperty);
        set => SetValue(ColorIconoProperty, value);
    }

    public System.Windows.Input.ICommand? Command
    {
        get => (System.Windows.Input.ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public bool PuedePresionar
    {
        get => (bool)GetValue(PuedePresionarProperty);
        set => SetValue(PuedePresionarProperty, value);
    }

    public double Tamano
    {
        get => (double)GetValue(TamanoProperty);
        set => SetValue(TamanoProperty, value);
    }

    public string AutomationIdInterno
    {
        get => (string)GetValue(AutomationIdInternoProperty);
        set => SetValue(AutomationIdInternoProperty, value);
    }

    private static void OnTextoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonAccionGalneRen control)
            control.ActualizarVisibilidadTexto();
    }

    private static void OnMostrarTextoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonAccionGalneRen control)
            control.ActualizarVisibilidadTexto();
    }

    private static void OnVarianteChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonAccionGalneRen control)
            control.ActualizarVisuales();
    }

    private static void OnColorIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonAccionGalneRen control)
            control.ActualizarVisuales();
    }

    /// <summary>
    /// Lets other code in the assembly re-apply label visibility, for example after the
    /// AjustadorTablasGalneRen value this control falls back to has changed.
    /// </summary>
    internal void ActualizarDesdeInheritedMostrarTexto()
    {
        ActualizarVisibilidadTexto();
    }

    private void ActualizarVisibilidadTexto()
    {
        // Does nothing until the named inner elements exist; the Loaded refresh covers any call
        // skipped here.
        if (TextoInterno == null || BotonInterno == null)
            return;

        var mostrarTextoEfectivo = MostrarTexto;
        // ReadLocalValue returns UnsetValue when MostrarTexto has no local value on this control,
        // so the table-level setting decides; an explicit true or false set here always wins.
        if (ReadLocalValue(MostrarTextoProperty) == DependencyProperty.UnsetValue)
            mostrarTextoEfectivo = AjustadorTablasGalneRen.GetMostrarTextoAcciones(this);

        // Whitespace-only Texto counts as no text, so the button stays icon-only even when showing
        // text is requested.
        bool tieneTexto = mostrarTextoEfectivo && !string.IsNullOrWhiteSpace(Texto);

        TextoInterno.Visibility = tieneTexto ? Visibility.Visible : Visibility.Collapsed;

        // Example with the default Tamano of 28 and the text "Editar" shown: width NaN (auto),
        // MinWidth 28, padding 8 left and 9 right. Clearing this control's own Width lets the
        // outer control follow the label's width.
        if (tieneTexto)
        {
            BotonInterno.Width = double.NaN;
            BotonInterno.MinWidth = Tamano;
            BotonInterno.Padding = new Thickness(8, 0, 9, 0);
            ClearValue(FrameworkElement.WidthProperty);
        }
        else
        {
            // Icon-only: the inner button is fixed at Tamano with no padding, for example 28 wide
            // with the default.
            BotonInterno.Width = Tamano;
            BotonInterno.MinWidth = Tamano;
            BotonInterno.Padding = new Thickness(0);
        }
    }

    private void ActualizarVisuales()
    {
        // Without IconoInterno the whole refresh is skipped, including sizing, until Loaded runs
        // it.
        if (IconoInterno == null) return;

        ActualizarVisibilidadTexto();

        // Si hay color personalizado, usarlo directamente
        if (ColorIcono != null)
        {
            // Returning here skips the variant switch, so Variante has no effect while ColorIcono
            // is set. Setting ColorIcono back to null restores the variant colour through
            // OnColorIconoChanged.
            IconoInterno.Foreground = ColorIcono;
            return;
        }

        // Colores por variante
        var variante = (Variante ?? "secundario").Trim().ToLowerInvariant();
        // Example: Variante " Peligro " becomes "peligro" and picks the same brush as "danger",
        // and null becomes "secundario". English and Spanish names are both accepted for danger
        // and success.
        switch (variante)
        {
            case "primario":
                // The theme resource is preferred; the fixed RGB brush is used only when the
                // lookup finds nothing or finds something that is not a Brush.
                var naranjaPrimario = TryFindResource("AcentoPrimarioBrush") as Brush;
                if (naranjaPrimario != null)
                    IconoInterno.Foreground = naranjaPrimario;
                else
                    IconoInterno.Foreground = new SolidColorBrush(Color.FromRgb(255, 107, 0));
                break;
            case "info":
                IconoInterno.Foreground = new SolidColorBrush(Color.FromRgb(59, 130, 246));
                break;
            case "peligro":
            case "danger":
                IconoInterno.Foreground = new SolidColorBrush(Color.FromRgb(239, 68, 68));
                break;
            case "success":
            case "exito":
                IconoInterno.Foreground = new SolidColorBrush(Color.FromRgb(16, 185, 129));
                break;
            case "purpura":
                IconoInterno.Foreground = new SolidColorBrush(Color.FromRgb(139, 92, 246));
                break;
            default: // secundario
                // The default case covers "secundario" and any unrecognised name, and uses the
                // theme brush when it is found.
                var grisTexto = TryFindResource("TextoSecundarioBrush") as Brush;
                if (grisTexto != null)
                    IconoInterno.Foreground = grisTexto;
                else
                    IconoInterno.Foreground = new SolidColorBrush(Color.FromRgb(161, 161, 170));
                break;
        }
    }

    private void BotonInterno_Click(object sender, RoutedEventArgs e)
    {
        // Passes the inner button's event args on unchanged, but with this control as the sender.
        Click?.Invoke(this, e);
    }
}
