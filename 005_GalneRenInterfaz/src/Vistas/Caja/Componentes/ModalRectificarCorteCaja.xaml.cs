/*
 * Code-behind that only loads the XAML for the cash-cut rectification modal.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Caja.Componentes
{
    public partial class ModalRectificarCorteCaja : UserControl
    {
        public ModalRectificarCorteCaja()
        {
            InitializeComponent();
        }
    }
}
