/*
 * WPF control code-behind whose three click handlers set SubPestanaAsistencia on a
 * ModeloVistaPerifericos data context to 0, 1 or 2. The first two handlers also start loading that
 * tab's data. Each handler does nothing when the data context is null or of another type.
 */
using GalneRen.Interfaz.ModelosVista.Configuracion;
using Serilog;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.ComponentesPerifericos
{
    public partial class PanelChecadorAnviz : UserControl
    {
        public PanelChecadorAnviz()
        {
            InitializeComponent();
        }

        private void SubTabConsolidado_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ModeloVistaPerifericos vm)
            {
                // The index is set before the query starts, so the tab switches without waiting
                // for the query.
                vm.SubPestanaAsistencia = 0;
                vm.ConsultarReporteAsistenciaAsync();
            }
        }
        private void SubTabCrudos_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ModeloVistaPerifericos vm)
            {
                vm.SubPestanaAsistencia = 1;
                vm.ConsultarHistorialMarcajesAsync();
            }
        }
        private void SubTabConfig_Click(object sender, RoutedEventArgs e) { if (DataContext is ModeloVistaPerifericos vm) vm.SubPestanaAsistencia = 2; }
    }
}
