// Stand-in for the WPF-UI library (Wpf.Ui): window backdrop kinds. Plain WPF draws no backdrop, so the value is
// only kept.
namespace Wpf.Ui.Controls;

public enum WindowBackdropType
{
    None,
    Mica,
}
