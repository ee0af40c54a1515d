/*
 * User control code-behind; the constructor just initializes the markup-defined component tree.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Catalogo.Componentes
{
    public partial class ModalGestionGruposOpciones : UserControl
    {
        public ModalGestionGruposOpciones()
        {
            InitializeComponent();
        }
    }
}
