/*
 * User control code-behind whose only logic is loading its XAML component tree.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Catalogo.Componentes
{
    public partial class ModalExportacionCatalogo : UserControl
    {
        public ModalExportacionCatalogo()
        {
            InitializeComponent();
        }
    }
}
