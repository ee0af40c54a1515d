/*
 * Hosts the organization screen around an injected view model that also serves as the binding
 * source. Each tab button's click handler writes a fixed index from 0 to 5 into IndicePestana, and
 * a further handler asks the hosting main window to navigate to the "perifericos" tag.
 */
using System.Windows;
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Organizacion;

namespace GalneRen.Interfaz.Vistas.Organizacion;

public partial class VistaOrganizacion : UserControl
{
    private readonly ModeloVistaOrganizacion _viewModel;

    public VistaOrganizacion(ModeloVistaOrganizacion viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        // Bindings in the loaded markup resolve against this instance, the same one the tab
        // handlers update.
        DataContext = _viewModel;
    }

    private void TabNegocio_Click(object sender, RoutedEventArgs e) => _viewModel.IndicePestana = 0;
    private void TabSucursales_Click(object sender, RoutedEventArgs e) => _viewModel.IndicePestana = 1;
    private void TabCajas_Click(object sender, RoutedEventArgs e) => _viewModel.IndicePestana = 2;
    private void TabUsuarios_Click(object sender, RoutedEventArgs e) => _viewModel.IndicePestana = 3;
    private void TabRoles_Click(object sender, RoutedEventArgs e) => _viewModel.IndicePestana = 4;
    private void TabLicencia_Click(object sender, RoutedEventArgs e) => _viewModel.IndicePestana = 5;

    private void IrADispositivos_Click(object sender, RoutedEventArgs e)
    {
        // When the control is not inside a VentanaPrincipal, GetWindow yields null or another
        // window and the click does nothing.
        if (Window.GetWindow(this) is VentanaPrincipal ventana)
        {
            ventana.NavegarPorTag("perifericos", null);
        }
    }
}
