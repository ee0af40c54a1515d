/*
 * Code-behind for a user control that only loads its XAML markup when constructed.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Organizacion.Componentes;

public partial class ModalesOrganizacion : UserControl
{
    public ModalesOrganizacion()
    {
        InitializeComponent();
    }
}
