/*
 * WPF user control code-behind whose constructor only calls InitializeComponent, so any behaviour
 * comes from the XAML markup and its bindings.
 */
using GalneRen.Interfaz.ModelosVista.Configuracion;
using GalneRen.Nucleo;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.ComponentesPerifericos
{
    public partial class PanelHardwarePerifericos : UserControl
    {
        public PanelHardwarePerifericos()
        {
            InitializeComponent();
        }
    }
}
