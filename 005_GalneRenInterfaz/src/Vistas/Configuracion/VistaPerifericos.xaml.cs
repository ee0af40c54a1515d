/*
 * Binds the peripherals view model as DataContext and, when the refresh button is clicked, calls
 * its RefrescarDispositivosDelSistema.
 */
using System.Windows;
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Configuracion;

namespace GalneRen.Interfaz.Vistas.Configuracion
{
    public partial class VistaPerifericos : UserControl
    {
        private readonly ModeloVistaPerifericos _modeloVista;

        public VistaPerifericos(ModeloVistaPerifericos modeloVista)
        {
            InitializeComponent();
            _modeloVista = modeloVista;
            this.DataContext = _modeloVista;
        }

        private void BtnRefrescar_Click(object sender, RoutedEventArgs e)
        {
            _modeloVista.RefrescarDispositivosDelSistema();
        }
    }
}
