// Stand-in for the WPF-UI library (Wpf.Ui): a coloured strip with a title and a message, shown while IsOpen.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's InfoBar also has IsClosable and a close button that sets IsOpen to false. This stub has
/// neither, so the strip disappears only when code sets IsOpen to false.
/// </summary>
public class InfoBar : UserControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title), typeof(string), typeof(InfoBar), new PropertyMetadata(string.Empty, AlCambiar));

    public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
        nameof(Message), typeof(string), typeof(InfoBar), new PropertyMetadata(string.Empty, AlCambiar));

    public static readonly DependencyProperty SeverityProperty = DependencyProperty.Register(
        nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar),
        new PropertyMetadata(InfoBarSeverity.Informational, AlCambiar));

    public static readonly DependencyProperty IsOpenProperty = DependencyProperty.Register(
        nameof(IsOpen), typeof(bool), typeof(InfoBar), new PropertyMetadata(false, AlCambiar));

    private readonly Border _borde = new() { CornerRadius = new CornerRadius(4), Padding = new Thickness(12, 8, 12, 8) };
    private readonly TextBlock _icono = new() { FontFamily = new FontFamily("Segoe UI Symbol"), Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _titulo = new() { FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 8, 0) };
    private readonly TextBlock _mensaje = new() { TextWrapping = TextWrapping.Wrap };

    public InfoBar()
    {
        var fila = new DockPanel();
        DockPanel.SetDock(_icono, Dock.Left);
        DockPanel.SetDock(_titulo, Dock.Left);
        fila.Children.Add(_icono);
        fila.Children.Add(_titulo);
        fila.Children.Add(_mensaje);
        _borde.Child = fila;
        Content = _borde;
        Actualizar();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Message
    {
        get => (string)GetValue(MessageProperty);
        set => SetValue(MessageProperty, value);
    }

    public InfoBarSeverity Severity
    {
        get => (InfoBarSeverity)GetValue(SeverityProperty);
        set => SetValue(SeverityProperty, value);
    }

    public bool IsOpen
    {
        get => (bool)GetValue(IsOpenProperty);
        set => SetValue(IsOpenProperty, value);
    }

    private static void AlCambiar(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((InfoBar)d).Actualizar();

    private void Actualizar()
    {
        Visibility = IsOpen ? Visibility.Visible : Visibility.Collapsed;
        _titulo.Text = Title;
        _titulo.Visibility = string.IsNullOrEmpty(Title) ? Visibility.Collapsed : Visibility.Visible;
        _mensaje.Text = Message;

        (string icono, Color fondo, Color texto) = Severity switch
        {
            InfoBarSeverity.Success => ("✓", Color.FromRgb(0xDF, 0xF6, 0xDD), Color.FromRgb(0x0F, 0x5A, 0x0F)),
            InfoBarSeverity.Warning => ("⚠", Color.FromRgb(0xFF, 0xF4, 0xCE), Color.FromRgb(0x7A, 0x4D, 0x00)),
            InfoBarSeverity.Error => ("⊗", Color.FromRgb(0xFD, 0xE7, 0xE9), Color.FromRgb(0xA4, 0x26, 0x2C)),
            _ => ("ⓘ", Color.FromRgb(0xE5, 0xEF, 0xFA), Color.FromRgb(0x00, 0x4E, 0x8C)),
        };
        _icono.Text = icono;
        _borde.Background = new SolidColorBrush(fondo);
        TextElement.SetForeground(_borde, new SolidColorBrush(texto));
    }
}
