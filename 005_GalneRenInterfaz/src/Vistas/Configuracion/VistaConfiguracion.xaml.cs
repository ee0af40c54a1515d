/*
 * Binds the configuration view model as DataContext, and each tab click handler sets its
 * IndicePestana to a fixed index. The indices run from 0 for Red through 5 for Apariencia, in the
 * order the handlers appear here.
 */
using System.Windows;
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Configuracion;

namespace GalneRen.Interfaz.Vistas.Configuracion
{
    public partial class VistaConfiguracion : UserControl
    {
        private readonly ModeloVistaConfiguracion _viewModel;

        public VistaConfiguracion(ModeloVistaConfiguracion viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;

            // Bind the ViewModel directly to this View
            this.DataContext = _viewModel;
        }

        /// <summary>
        /// These numbers are hard-coded, so reordering or adding tabs means updating every handler
        /// to match the view model's indexing.
        /// </summary>
        private void TabRed_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IndicePestana = 0;
        }

        private void TabPOS_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IndicePestana = 1;
        }

        private void TabDisenoCobro_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IndicePestana = 2;
        }

        private void TabImpuestos_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IndicePestana = 3;
        }

        private void TabRespaldos_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IndicePestana = 4;
        }

        private void TabApariencia_Click(object sender, RoutedEventArgs e)
        {
            _viewModel.IndicePestana = 5;
        }
    }
}
