// Stand-in for the WPF-UI library (Wpf.Ui): its message box is a window; GalneRen only names the type.
namespace Wpf.Ui.Controls;

public class MessageBox : System.Windows.Window
{
}
