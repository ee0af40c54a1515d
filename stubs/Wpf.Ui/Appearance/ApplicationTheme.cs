// Stand-in for the WPF-UI library (Wpf.Ui): the application's colour theme.
namespace Wpf.Ui.Appearance;

public enum ApplicationTheme
{
    Light,
    Dark,
}
