// Stand-in for the WPF-UI library (Wpf.Ui): a window title bar showing Title, with minimize, maximize and close
// buttons. Dragging it moves the window. Close raises CloseClicked and closes the window unless a handler marks the
// event handled.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's TitleBar also has ShowClose, ShowHelp and an Icon. This stub lacks them, so its close
/// button cannot be hidden, there is no help button and no icon is drawn.
/// </summary>
public class TitleBar : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(TitleBar),
        new PropertyMetadata(string.Empty, (d, e) => ((TitleBar)d)._titulo.Text = e.NewValue as string ?? string.Empty));

    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(TitleBar),
        new PropertyMetadata(true, (d, e) => ((TitleBar)d)._minimizar.Visibility = Visible((bool)e.NewValue)));

    public static readonly DependencyProperty ShowMaximizeProperty = DependencyProperty.Register(
        nameof(ShowMaximize), typeof(bool), typeof(TitleBar),
        new PropertyMetadata(true, (d, e) => ((TitleBar)d)._maximizar.Visibility = Visible((bool)e.NewValue)));

    public static readonly RoutedEvent CloseClickedEvent = EventManager.RegisterRoutedEvent(
        nameof(CloseClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TitleBar));

    private readonly TextBlock _titulo = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 12, 0), TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly System.Windows.Controls.Button _minimizar = CrearBoton("—");
    private readonly System.Windows.Controls.Button _maximizar = CrearBoton("□");
    private readonly System.Windows.Controls.Button _cerrar = CrearBoton("✕");

    public TitleBar()
    {
        Height = 32;
        Background = Brushes.Transparent;

        var fila = new DockPanel { LastChildFill = true };
        foreach (var boton in new[] { _cerrar, _maximizar, _minimizar })
        {
            DockPanel.SetDock(boton, Dock.Right);
            boton.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
            fila.Children.Add(boton);
        }
        fila.Children.Add(_titulo);
        Content = fila;

        _minimizar.Click += (_, _) => { if (Ventana is { } v) v.WindowState = WindowState.Minimized; };
        _maximizar.Click += (_, _) => AlternarMaximizado();
        _cerrar.Click += (_, _) => Cerrar();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public bool ShowMaximize
    {
        get => (bool)GetValue(ShowMaximizeProperty);
        set => SetValue(ShowMaximizeProperty, value);
    }

    public event RoutedEventHandler CloseClicked
    {
        add => AddHandler(CloseClickedEvent, value);
        remove => RemoveHandler(CloseClickedEvent, value);
    }

    private Window? Ventana => Window.GetWindow(this);

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (e.ClickCount == 2 && ShowMaximize)
            AlternarMaximizado();
        else if (e.ButtonState == MouseButtonState.Pressed)
            Ventana?.DragMove();
    }

    private void AlternarMaximizado()
    {
        if (Ventana is { } v)
            v.WindowState = v.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    }

    private void Cerrar()
    {
        var args = new RoutedEventArgs(CloseClickedEvent, this);
        RaiseEvent(args);
        if (!args.Handled)
            Ventana?.Close();
    }

    private static Visibility Visible(bool mostrar) => mostrar ? Visibility.Visible : Visibility.Collapsed;

    private static System.Windows.Controls.Button CrearBoton(string texto) => new()
    {
        Content = texto,
        Width = 46,
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Focusable = false,
    };
}
