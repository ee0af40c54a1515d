/*
 * WPF user control code-behind whose constructor only calls InitializeComponent, so any behaviour
 * comes from the XAML markup and its bindings.
 */
using GalneRen.Datos;
using GalneRen.Interfaz.ModelosVista.Configuracion;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.Componentes
{
    public partial class PanelConfiguracionPuntoVenta : UserControl
    {
        public PanelConfiguracionPuntoVenta()
        {
            InitializeComponent();
        }
    }
}
