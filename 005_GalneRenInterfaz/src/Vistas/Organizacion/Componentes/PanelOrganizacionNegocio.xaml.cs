using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Organizacion.Componentes;

public partial class PanelOrganizacionNegocio : UserControl
{
    public PanelOrganizacionNegocio()
    {
        InitializeComponent();
    }

    //Botón de acción rápida de la pestaña NEGOCIO: salta a dispositivos navegando por la ventana principal.
    private void IrADispositivos_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the panel sits inside a VentanaPrincipal; the tag must match the one
        // VistaOrganizacion uses.
        if (Window.GetWindow(this) is VentanaPrincipal ventana)
        {
            ventana.NavegarPorTag("perifericos", null);
        }
    }
}
