using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion.Componentes
{
    public partial class PanelConfiguracionApariencia : UserControl
    {
        /// <summary>
        /// Code-behind only loads the markup; its data comes from the inherited DataContext.
        /// </summary>
        public PanelConfiguracionApariencia()
        {
            InitializeComponent();
        }
    }
}
