// Stand-in for the WPF-UI library (Wpf.Ui): how serious an InfoBar message is.
namespace Wpf.Ui.Controls;

public enum InfoBarSeverity
{
    Informational,
    Success,
    Warning,
    Error,
}
