/*
 * Loads its XAML layout and handles the installation-guide button. The click resolves the help
 * service from the application's service provider and opens a modal guide window on the
 * "instalacion" topic, owned by the window that hosts this panel.
 */
using System.Windows;
using System.Windows.Controls;
using GalneRen.Nucleo.Contratos;
using GalneRen.Interfaz.Vistas.Ayuda;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Interfaz.Vistas.Configuracion.Componentes
{
    public partial class PanelActivacionTerminal : UserControl
    {
        public PanelActivacionTerminal()
        {
            InitializeComponent();
        }

        private void BtnGuiaInstalacion_Click(object sender, RoutedEventArgs e)
        {
            // If App.Services is null or the service is not registered, the click does nothing.
            var servicioAyuda = App.Services?.GetService<IServicioAyuda>();
            if (servicioAyuda != null)
            {
                var ventanaPadre = Window.GetWindow(this);
                var ventanaGuia = new VentanaVisorGuia(servicioAyuda, "instalacion", ventanaPadre);
                ventanaGuia.ShowDialog();
            }
        }
    }
}
