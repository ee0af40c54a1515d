/*
 * Code-behind for a user control; its constructor only builds the XAML-defined content.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Catalogo.Componentes
{
    public partial class ModalEditorProducto : UserControl
    {
        public ModalEditorProducto()
        {
            InitializeComponent();
        }
    }
}
