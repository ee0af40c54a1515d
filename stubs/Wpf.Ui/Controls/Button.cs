// Stand-in for the WPF-UI library (Wpf.Ui): a WPF Button with an Appearance (accent, red or see-through colours)
// and an Icon shown before its content.
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Orientation = System.Windows.Controls.Orientation;
using StackPanel = System.Windows.Controls.StackPanel;
using ContentPresenter = System.Windows.Controls.ContentPresenter;

namespace Wpf.Ui.Controls;

/// <summary>
/// Keeps the plain WPF Button template and sets colours from code, whereas WPF-UI's Button takes
/// its whole look, hover and pressed states included, from the library's own style and template.
/// </summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty AppearanceProperty = DependencyProperty.Register(
        nameof(Appearance), typeof(ControlAppearance), typeof(Button),
        new PropertyMetadata(ControlAppearance.Secondary, (d, _) => ((Button)d).AplicarApariencia()));

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon), typeof(object), typeof(Button),
        new PropertyMetadata(null, (d, _) => ((Button)d).AplicarIcono()));

    private static readonly DataTemplate PlantillaConIcono = CrearPlantillaConIcono();

    // True while the colours come from Appearance, so they may be replaced or cleared on the next change.
    private bool _coloresDeApariencia;

    public ControlAppearance Appearance
    {
        get => (ControlAppearance)GetValue(AppearanceProperty);
        set => SetValue(AppearanceProperty, value);
    }

    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private void AplicarApariencia()
    {
        // Colours set by the caller stay; only colours this button set itself are replaced.
        if (!_coloresDeApariencia && (ReadLocalValue(BackgroundProperty) != DependencyProperty.UnsetValue
                                      || ReadLocalValue(ForegroundProperty) != DependencyProperty.UnsetValue))
            return;

        ClearValue(BackgroundProperty);
        ClearValue(ForegroundProperty);
        ClearValue(BorderBrushProperty);
        _coloresDeApariencia = Appearance != ControlAppearance.Secondary;

        switch (Appearance)
        {
            case ControlAppearance.Primary:
                SetResourceReference(BackgroundProperty, "AccentFillColorDefaultBrush");
                SetResourceReference(BorderBrushProperty, "AccentFillColorDefaultBrush");
                SetResourceReference(ForegroundProperty, "TextOnAccentFillColorPrimaryBrush");
                break;
            case ControlAppearance.Danger:
                Background = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));
                BorderBrush = Background;
                Foreground = Brushes.White;
                break;
            case ControlAppearance.Transparent:
                Background = Brushes.Transparent;
                BorderBrush = Brushes.Transparent;
                break;
        }
    }

    private void AplicarIcono()
    {
        // The icon appears only if no ContentTemplate is set when Icon changes, and a template set
        // afterwards hides it; WPF-UI's Button instead places the icon in its control template.
        if (Icon != null && ContentTemplate == null)
            ContentTemplate = PlantillaConIcono;
    }

    // Icon, then the button's Content when it has one.
    private static DataTemplate CrearPlantillaConIcono()
    {
        var boton = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1);

        var icono = new FrameworkElementFactory(typeof(ContentPresenter));
        icono.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon)) { RelativeSource = boton });
        icono.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        var contenido = new FrameworkElementFactory(typeof(ContentPresenter), "Contenido");
        contenido.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Content)) { RelativeSource = boton });
        contenido.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        contenido.SetValue(MarginProperty, new Thickness(6, 0, 0, 0));

        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(icono);
        panel.AppendChild(contenido);

        var sinContenido = new DataTrigger { Binding = new Binding(nameof(Content)) { RelativeSource = boton }, Value = null };
        sinContenido.Setters.Add(new Setter(VisibilityProperty, Visibility.Collapsed, "Contenido"));

        var plantilla = new DataTemplate { VisualTree = panel };
        plantilla.Triggers.Add(sinContenido);
        plantilla.Seal();
        return plantilla;
    }
}
