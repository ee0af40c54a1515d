/*
 * User control whose content and behavior come entirely from its XAML.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Auditoria.Componentes;

public partial class PanelAuditoriaSeguridad : UserControl
{
    public PanelAuditoriaSeguridad()
    {
        InitializeComponent();
    }
}
