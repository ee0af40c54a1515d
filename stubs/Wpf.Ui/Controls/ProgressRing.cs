// Stand-in for the WPF-UI library (Wpf.Ui): a WPF ProgressBar (IsIndeterminate animates it).
namespace Wpf.Ui.Controls;

public class ProgressRing : System.Windows.Controls.ProgressBar
{
}
