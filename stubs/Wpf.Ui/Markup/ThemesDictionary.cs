// Stand-in for the WPF-UI library (Wpf.Ui): a resource dictionary holding the brushes of the theme it is given,
// for merging into App.xaml (<ui:ThemesDictionary Theme="Light" />).
using System.Windows;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme = ApplicationTheme.Light;

    public ThemesDictionary()
    {
        ApplicationThemeManager.EscribirPinceles(this, _theme);
    }

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            ApplicationThemeManager.EscribirPinceles(this, value);
        }
    }
}
