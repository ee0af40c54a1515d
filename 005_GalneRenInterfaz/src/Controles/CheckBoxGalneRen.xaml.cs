/*
 * Draws a two-state check box from a Border, a check icon and an optional label, all driven by the
 * IsChecked dependency property. A mouse press on the container, or Space or Enter, toggles the
 * value through AlternarEstado, which then runs the bound command. The property-change callback
 * repaints the box and raises the bubbling Checked or Unchecked event. Hovering gives an unchecked
 * box an accent border, and leaving repaints it from its current state. Colors come from theme
 * resources, with fixed brushes used when a resource is missing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Control premium de CheckBox basado en Border.
/// </summary>
public partial class CheckBoxGalneRen : UserControl
{
    /// <summary>
    /// The type is nullable, but only true counts as checked anywhere in this class, so null is
    /// drawn, toggled and reported like false. The binding is two-way by default, so a plain
    /// binding writes clicks back to its source.
    /// </summary>
    public static readonly DependencyProperty IsCheckedProperty =
        DependencyProperty.Register(
            nameof(IsChecked),
            typeof(bool?),
            typeof(CheckBoxGalneRen),
            new FrameworkPropertyMetadata(
                false,
                FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnIsCheckedChanged));

    /// <summary>
    /// An empty or whitespace value collapses the label, so no gap is left beside the box.
    /// </summary>
    public static readonly DependencyProperty TextoProperty =
        DependencyProperty.Register(
            nameof(Texto),
            typeof(string),
            typeof(CheckBoxGalneRen),
            new PropertyMetadata(string.Empty, OnTextoChanged));

    public static readonly DependencyProperty CommandProperty =
        DependencyProperty.Register(
            nameof(Command),
            typeof(ICommand),
            typeof(CheckBoxGalneRen),
            new PropertyMetadata(null));

    public static readonly DependencyProperty CommandParameterProperty =
        DependencyProperty.Register(
            nameof(CommandParameter),
            typeof(object),
            typeof(CheckBoxGalneRen),
            new PropertyMetadata(null));

    /// <summary>
    /// Raised from the IsChecked change callback, so it fires on programmatic changes as well as on
    /// clicks, and only when the effective value actually changes.
    /// </summary>
    public static readonly RoutedEvent CheckedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(Checked),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(CheckBoxGalneRen));

    public static readonly RoutedEvent UncheckedEvent =
        EventManager.RegisterRoutedEvent(
            nameof(Unchecked),
            RoutingStrategy.Bubble,
            typeof(RoutedEventHandler),
            typeof(CheckBoxGalneRen));

    public bool? IsChecked
    {
        get => (bool?)GetValue(IsCheckedProperty);
        set => SetValue(IsCheckedProperty, value);
    }

    public string Texto
    {
        get => (string)GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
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

    public event RoutedEventHandler Checked
    {
        add => AddHandler(CheckedEvent, value);
        remove => RemoveHandler(CheckedEvent, value);
    }

    public event RoutedEventHandler Unchecked
    {
        add => AddHandler(UncheckedEvent, value);
        remove => RemoveHandler(UncheckedEvent, value);
    }

    public CheckBoxGalneRen()
    {
        InitializeComponent();

        // Repaints once the control is in the loaded tree, where TryFindResource can reach theme
        // brushes defined on its ancestors.
        this.Loaded += (_, _) => ActualizarEstadoVisual();
        this.MouseEnter += CheckBoxGalneRen_MouseEnter;
        this.MouseLeave += CheckBoxGalneRen_MouseLeave;
        this.KeyDown += CheckBoxGalneRen_KeyDown;
    }

    private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CheckBoxGalneRen checkbox)
        {
            checkbox.ActualizarEstadoVisual();

            // Only a new value of true raises Checked. Both false and null raise Unchecked.
            if (e.NewValue is bool isChecked && isChecked)
            {
                checkbox.RaiseEvent(new RoutedEventArgs(CheckedEvent));
            }
            else
            {
                checkbox.RaiseEvent(new RoutedEventArgs(UncheckedEvent));
            }
        }
    }

    private static void OnTextoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CheckBoxGalneRen checkbox)
        {
            var texto = e.NewValue as string;
            checkbox.TxtEtiqueta.Visibility = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void Contenedor_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed && this.IsEnabled)
        {
            AlternarEstado();
            // Marking the press handled stops it from being processed again further along the
            // route.
            e.Handled = true;
        }
    }

    private void CheckBoxGalneRen_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsEnabled)
        {
            return;
        }

        if (e.Key is Key.Space or Key.Enter)
        {
            AlternarEstado();
            e.Handled = true;
        }
    }

    private void AlternarEstado()
    {
        // Anything other than true becomes true: null → true, false → true, true → false. Setting
        // the property runs OnIsCheckedChanged at once, so the repaint and the Checked or
        // Unchecked event happen before the command executes, and a command reading IsChecked sees
        // the new value.
        IsChecked = !(IsChecked == true);

        // If the command refuses to run, the toggle still stays in place.
        if (Command != null && Command.CanExecute(CommandParameter))
        {
            Command.Execute(CommandParameter);
        }
    }

    private void CheckBoxGalneRen_MouseEnter(object sender, MouseEventArgs e)
    {
        // A checked box already has the accent border, so hover only recolors unchecked boxes.
        // MouseLeave restores the normal border with a full repaint.
        if (!IsEnabled || IsChecked == true)
        {
            return;
        }

        if (TryFindResource("AcentoPrincipalBrush") is Brush acentoBrush)
        {
            Casilla.BorderBrush = acentoBrush;
        }
    }

    private void CheckBoxGalneRen_MouseLeave(object sender, MouseEventArgs e)
    {
        if (!IsEnabled)
        {
            return;
        }

        ActualizarEstadoVisual();
    }

    private void ActualizarEstadoVisual()
    {
        // Does nothing while the named parts are not assigned.
        if (Casilla == null || IconoCheck == null)
        {
            return;
        }

        if (IsChecked == true)
        {
            // When a theme resource is missing, a fixed brush keeps the box visible.
            var brushAcento = (TryFindResource("AcentoPrincipalBrush") as Brush) ?? Brushes.DarkOrange;
            Casilla.Background = brushAcento;
            Casilla.BorderBrush = brushAcento;
            IconoCheck.Visibility = Visibility.Visible;
        }
        else
        {
            var brushFondo = (TryFindResource("FondoInputBrush") as Brush) ?? Brushes.Transparent;
            var brushBorde = (TryFindResource("BordeFuerteBrush") as Brush) ?? Brushes.Gray;
            Casilla.Background = brushFondo;
            Casilla.BorderBrush = brushBorde;
            IconoCheck.Visibility = Visibility.Collapsed;
        }

        // Label visibility is derived again here because OnTextoChanged never runs when Texto
        // keeps its empty default.
        TxtEtiqueta.Visibility = string.IsNullOrWhiteSpace(Texto) ? Visibility.Collapsed : Visibility.Visible;
    }
}
