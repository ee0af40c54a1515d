using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Reportes.Componentes;

/// <summary>
/// Panel del reporte de cajeros.
/// </summary>
public partial class PanelReporteCajeros : UserControl
{
    public PanelReporteCajeros()
    {
        // Only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
