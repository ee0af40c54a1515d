/*
 * Code-behind for a user control that only loads its XAML layout; all data comes through bindings.
 */
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Configuracion;

namespace GalneRen.Interfaz.Vistas.Configuracion.Componentes
{
    public partial class PanelActivacionServidor : UserControl
    {
        public PanelActivacionServidor()
        {
            InitializeComponent();
        }
    }
}
