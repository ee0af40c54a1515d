/*
 * WPF user control code-behind; its constructor only loads the XAML layout, so the control's
 * behaviour is defined entirely in markup.
 */
using GalneRen.Datos;
using Serilog;
using System.Media;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.ComponentesPerifericos
{
    public partial class PanelDisenadorTickets : UserControl
    {
        public PanelDisenadorTickets()
        {
            InitializeComponent();
        }
    }
}
