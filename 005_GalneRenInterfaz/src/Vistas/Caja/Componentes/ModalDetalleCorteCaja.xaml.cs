/*
 * Code-behind that only loads the XAML for the cash-cut detail modal.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Caja.Componentes
{
    public partial class ModalDetalleCorteCaja : UserControl
    {
        public ModalDetalleCorteCaja()
        {
            InitializeComponent();
        }
    }
}
