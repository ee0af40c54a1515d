/*
 * WPF user control code-behind; its constructor only loads the XAML-declared layout, so all
 * behaviour lives in that markup.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Comun.Componentes
{
    public partial class ModalAltaRapidaProveedor : UserControl
    {
        public ModalAltaRapidaProveedor()
        {
            InitializeComponent();
        }
    }
}
