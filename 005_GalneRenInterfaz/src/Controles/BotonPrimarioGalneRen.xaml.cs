/*
 * Primary button with an optional icon and a loading state in which a separate panel replaces the
 * content and clicks are not forwarded. OnIsLoadingChanged swaps the named content and loading
 * panels and sets PuedePresionar to the opposite of IsLoading. OnIconoChanged shows the icon only
 * for a non-default symbol, and BotonInterno_Click re-raises the inner click through Click unless
 * loading. On Loaded, an AutomationId given to this control is copied to the inner button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Botón principal reutilizable para GalneRen con icono integrado.
/// Soporta estado de carga (spinner durante operación) y evita clicks mientras carga.
/// </summary>
public partial class BotonPrimarioGalneRen : UserControl
{
    public static readonly DependencyProperty TextoProperty =
        DependencyProperty.Register(nameof(Texto), typeof(string), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata("Aceptar"));

    public static readonly DependencyProperty TextoCargandoProperty =
        DependencyProperty.Register(nameof(TextoCargando), typeof(string), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata("Cargando..."));

    /// <summary>
    /// Defaults to default(SymbolRegular) with VisibilidadIcono Collapsed, so a button given no
    /// Icono shows no icon. No callback runs for these defaults, so their agreement is what sets
    /// the initial state.
    /// </summary>
    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(nameof(Icono), typeof(Wpf.Ui.Controls.SymbolRegular), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata(default(Wpf.Ui.Controls.SymbolRegular),
                OnIconoChanged));

    public static readonly DependencyProperty VisibilidadIconoProperty =
        DependencyProperty.Register(nameof(VisibilidadIcono), typeof(Visibility), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata(null));

    public static readonly DependencyProperty IsLoadingProperty =
        DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata(false, OnIsLoadingChanged));

    /// <summary>
    /// Rewritten by OnIsLoadingChanged each time IsLoading changes.
    /// </summary>
    public static readonly DependencyProperty PuedePresionarProperty =
        DependencyProperty.Register(nameof(PuedePresionar), typeof(bool), typeof(BotonPrimarioGalneRen),
            new PropertyMetadata(true));

    /// <summary>
    /// Plain CLR event, raised with this control as the sender; handlers must be attached to this
    /// control itself.
    /// </summary>
    public event RoutedEventHandler? Click;

    public BotonPrimarioGalneRen()
    {
        InitializeComponent();

        // Copiar el AutomationId de este control (asignado desde el XAML del consumidor)
        // al botón interno de WPF-UI cuando ya está renderizado en el árbol visual.
        // Solo se aplica si la propiedad fue seteada.
        Loaded += (_, _) =>
        {
            var automationId = AutomationProperties.GetAutomationId(this);
            // When no AutomationId was set on this control, the inner button keeps its own id. A
            // repeated Loaded simply copies the same value again.
            if (!string.IsNullOrEmpty(automationId))
            {
                AutomationProperties.SetAutomationId(BotonInterno, automationId);
            }
        };
    }

    public string Texto
    {
        get => (string)GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }

    public string TextoCargando
    {
        get => (string)GetValue(TextoCargandoProperty);
        set => SetValue(TextoCargandoProperty, value);
    }

    public Wpf.Ui.Controls.SymbolRegular Icono
    {
        get => (Wpf.Ui.Controls.SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    public Visibility VisibilidadIcono
    {
        get => (Visibility)GetValue(VisibilidadIconoProperty);
        set => SetValue(VisibilidadIconoProperty, value);
    }

    public ICommand? Command
    {
        get => (ICommand?)GetValue(CommandProperty);
        set => SetValue(CommandProperty, value);
    }

    public object? CommandParameter
    {
        get => GetValue(CommandParameterProperty);
        set => SetValue(CommandParameterProperty, value);
    }

    public bool IsLoading
    {
        get => (bool)GetValue(IsLoadingProperty);
        set => SetValue(IsLoadingProperty, value);
    }

    public bool PuedePresionar
    {
        get => (bool)GetValue(PuedePresionarProperty);
        set => SetValue(PuedePresionarProperty, value);
    }

    private static void OnIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonPrimarioGalneRen control && e.NewValue is Wpf.Ui.Controls.SymbolRegular sr)
        {
            // Example: setting Icono to any real symbol makes VisibilidadIcono Visible, and
            // setting it back to default(SymbolRegular) collapses it. This local write replaces
            // any VisibilidadIcono the consumer assigned.
            control.VisibilidadIcono = sr != default ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BotonPrimarioGalneRen control)
        {
            var isLoading = (bool)e.NewValue;
            // While loading, only PanelCarga is visible and PuedePresionar is false. When loading
            // ends, the content returns and PuedePresionar is forced back to true, overriding an
            // earlier consumer value.
            control.PanelContenido.Visibility = isLoading ? Visibility.Collapsed : Visibility.Visible;
            control.PanelCarga.Visibility = isLoading ? Visibility.Visible : Visibility.Collapsed;
            control.PuedePresionar = !isLoading;
        }
    }

    private void BotonInterno_Click(object sender, RoutedEventArgs e)
    {
        // Clicks that arrive while IsLoading is true are dropped here, in addition to the
        // PuedePresionar flag set when loading starts.
        if (!IsLoading)
        {
            Click?.Invoke(this, e);
        }
    }
}
