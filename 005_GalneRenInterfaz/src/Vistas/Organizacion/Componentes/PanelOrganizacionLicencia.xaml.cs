/*
 * Code-behind for a user control whose constructor does nothing but load its XAML content.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Organizacion.Componentes;

public partial class PanelOrganizacionLicencia : UserControl
{
    public PanelOrganizacionLicencia()
    {
        InitializeComponent();
    }
}
