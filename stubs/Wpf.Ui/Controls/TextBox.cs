// Stand-in for the WPF-UI library (Wpf.Ui): a plain WPF TextBox.
namespace Wpf.Ui.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
}
