/*
 * WPF user control code-behind whose constructor only loads the layout declared in its XAML
 * through InitializeComponent.
 */
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Comun.Componentes
{
    public partial class ModalAltaRapidaCliente : UserControl
    {
        public ModalAltaRapidaCliente()
        {
            InitializeComponent();
        }
    }
}
