/*
 * Code-behind that only builds this control's XAML-defined content through InitializeComponent and
 * holds no logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Compras.Componentes
{
    public partial class ModalCorregirCostosCompra : UserControl
    {
        public ModalCorregirCostosCompra()
        {
            InitializeComponent();
        }
    }
}
