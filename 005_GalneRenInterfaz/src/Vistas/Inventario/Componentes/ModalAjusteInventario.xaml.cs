/*
 * Code-behind for a user control that only loads its XAML-defined layout.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Inventario.Componentes
{
    public partial class ModalAjusteInventario : UserControl
    {
        public ModalAjusteInventario()
        {
            InitializeComponent();
        }
    }
}
