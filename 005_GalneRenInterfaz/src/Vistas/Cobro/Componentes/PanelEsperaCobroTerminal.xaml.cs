/*
 * Code-behind that only loads this panel's XAML layout.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Cobro.Componentes;

public partial class PanelEsperaCobroTerminal : UserControl
{
    public PanelEsperaCobroTerminal()
    {
        InitializeComponent();
    }
}
