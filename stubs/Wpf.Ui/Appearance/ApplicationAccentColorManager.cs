// Stand-in for the WPF-UI library (Wpf.Ui): puts an accent colour and its lighter/darker shades into the
// application's resources (lighter on the dark theme, darker on the light one).
using System.Windows;
using System.Windows.Media;

namespace Wpf.Ui.Appearance;

public static class ApplicationAccentColorManager
{
    public static void Apply(Color systemAccent, ApplicationTheme applicationTheme = ApplicationTheme.Light, bool isSystemAccent = false, bool skipChecks = false)
    {
        if (Application.Current == null)
            return;

        var recursos = Application.Current.Resources;
        Color hacia = applicationTheme == ApplicationTheme.Dark ? Colors.White : Colors.Black;
        // Shades are plain RGB mixes toward white or black at 15, 30 and 45 percent (accent
        // 0,120,215 on dark gives 38,140,221), whereas WPF-UI itself shifts brightness and
        // saturation.
        Color primario = Mezclar(systemAccent, hacia, 0.15);
        Color secundario = Mezclar(systemAccent, hacia, 0.30);
        Color terciario = Mezclar(systemAccent, hacia, 0.45);

        recursos["SystemAccentColor"] = systemAccent;
        ApplicationThemeManager.Poner(recursos, "SystemAccentColorPrimaryBrush", primario);
        ApplicationThemeManager.Poner(recursos, "SystemAccentColorSecondaryBrush", secundario);
        ApplicationThemeManager.Poner(recursos, "SystemAccentColorTertiaryBrush", terciario);
        ApplicationThemeManager.Poner(recursos, "AccentFillColorDefaultBrush", primario);
        ApplicationThemeManager.Poner(recursos, "AccentFillColorSecondaryBrush", secundario);
        ApplicationThemeManager.Poner(recursos, "AccentFillColorTertiaryBrush", terciario);
    }

    private static Color Mezclar(Color color, Color hacia, double parte) => Color.FromRgb(
        (byte)(color.R + (hacia.R - color.R) * parte),
        (byte)(color.G + (hacia.G - color.G) * parte),
        (byte)(color.B + (hacia.B - color.B) * parte));
}
