/*
 * Code-behind with no logic beyond initializing this user control's XAML-defined content.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Catalogo.Componentes
{
    public partial class ModalImpresionEtiquetas : UserControl
    {
        public ModalImpresionEtiquetas()
        {
            InitializeComponent();
        }
    }
}
