/*
 * WPF user control code-behind with no logic of its own: the constructor only builds the layout
 * declared in the matching XAML.
 */
using GalneRen.Datos;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.Componentes
{
    public partial class PanelConfiguracionDisenoCobro : UserControl
    {
        public PanelConfiguracionDisenoCobro()
        {
            InitializeComponent();
        }
    }
}
