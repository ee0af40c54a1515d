/*
 * Code-behind that only loads the XAML for the shift kardex panel.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Caja.Componentes
{
    public partial class PanelKardexTurnoCaja : UserControl
    {
        public PanelKardexTurnoCaja()
        {
            InitializeComponent();
        }
    }
}
