// Stand-in for the WPF-UI library (Wpf.Ui): the stand-in's controls use the WPF styles, so this dictionary, merged
// into App.xaml as in WPF-UI, holds nothing.
using System.Windows;

namespace Wpf.Ui.Markup;

public class ControlsDictionary : ResourceDictionary
{
}
