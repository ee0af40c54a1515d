// Stand-in for the WPF-UI library (Wpf.Ui): puts the light or dark theme brushes into the application's resources,
// where DynamicResource references pick them up. Plain WPF draws no backdrop, so the backdrop kind is not used.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

public static class ApplicationThemeManager
{
    public static void Apply(ApplicationTheme applicationTheme, WindowBackdropType backgroundEffect = WindowBackdropType.Mica, bool updateAccent = true)
    {
        if (Application.Current == null)
            return;

        EscribirPinceles(Application.Current.Resources, applicationTheme);
        if (updateAccent)
            ApplicationAccentColorManager.Apply(SystemParameters.WindowGlassColor, applicationTheme, true, false);
    }

    internal static void EscribirPinceles(ResourceDictionary recursos, ApplicationTheme tema)
    {
        bool oscuro = tema == ApplicationTheme.Dark;
        // Dark text on light backgrounds and light text on dark ones; the alpha gives the lighter shades.
        Color tinta = oscuro ? Colors.White : Colors.Black;

        Poner(recursos, "ApplicationBackgroundBrush", oscuro ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        Poner(recursos, "SolidBackgroundFillColorBaseBrush", oscuro ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xF3, 0xF3, 0xF3));
        Poner(recursos, "ControlFillColorDefaultBrush", oscuro ? Color.FromArgb(0x0F, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0xB3, 0xFF, 0xFF, 0xFF));
        Poner(recursos, "ControlFillColorSecondaryBrush", oscuro ? Color.FromArgb(0x15, 0xFF, 0xFF, 0xFF) : Color.FromArgb(0x80, 0xF9, 0xF9, 0xF9));
        Poner(recursos, "ControlStrokeColorDefaultBrush", ConAlfa(tinta, oscuro ? 0x12 : 0x0F));
        Poner(recursos, "ControlElevationBorderBrush", ConAlfa(tinta, oscuro ? 0x18 : 0x29));
        Poner(recursos, "SubtleFillColorSecondaryBrush", ConAlfa(tinta, oscuro ? 0x0F : 0x09));
        Poner(recursos, "TextFillColorPrimaryBrush", ConAlfa(tinta, oscuro ? 0xFF : 0xE4));
        Poner(recursos, "TextFillColorSecondaryBrush", ConAlfa(tinta, oscuro ? 0xC5 : 0x9E));
        Poner(recursos, "TextFillColorTertiaryBrush", ConAlfa(tinta, oscuro ? 0x87 : 0x72));
        Poner(recursos, "TextFillColorDisabledBrush", ConAlfa(tinta, 0x5D));
        Poner(recursos, "TextOnAccentFillColorPrimaryBrush", oscuro ? Colors.Black : Colors.White);
    }

    internal static void Poner(ResourceDictionary recursos, string clave, Color color) =>
        recursos[clave] = new SolidColorBrush(color);

    private static Color ConAlfa(Color color, int alfa) => Color.FromArgb((byte)alfa, color.R, color.G, color.B);
}
