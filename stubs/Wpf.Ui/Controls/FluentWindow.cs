// Stand-in for the WPF-UI library (Wpf.Ui): a plain WPF Window. ExtendsContentIntoTitleBar hides the system title
// bar (the window's own TitleBar then moves and closes it); the theme's background and text brushes are used when
// the application has them.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, _) => ((FluentWindow)d).AplicarBarraTitulo()));

    public static readonly DependencyProperty WindowBackdropTypeProperty = DependencyProperty.Register(
        nameof(WindowBackdropType), typeof(WindowBackdropType), typeof(FluentWindow),
        new PropertyMetadata(WindowBackdropType.None));

    public FluentWindow()
    {
        if (Application.Current?.TryFindResource("ApplicationBackgroundBrush") != null)
            SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        if (Application.Current?.TryFindResource("TextFillColorPrimaryBrush") != null)
            SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    public WindowBackdropType WindowBackdropType
    {
        get => (WindowBackdropType)GetValue(WindowBackdropTypeProperty);
        set => SetValue(WindowBackdropTypeProperty, value);
    }

    private void AplicarBarraTitulo()
    {
        if (ExtendsContentIntoTitleBar)
        {
            WindowChrome.SetWindowChrome(this, new WindowChrome
            {
                CaptionHeight = 0,
                GlassFrameThickness = new Thickness(0),
                UseAeroCaptionButtons = false,
            });
        }
        else
        {
            ClearValue(WindowChrome.WindowChromeProperty);
        }
    }
}
