// Stand-in for the WPF-UI library (Wpf.Ui): the button looks GalneRen picks.
namespace Wpf.Ui.Controls;

public enum ControlAppearance
{
    Primary,
    Secondary,
    Danger,
    Transparent,
}
