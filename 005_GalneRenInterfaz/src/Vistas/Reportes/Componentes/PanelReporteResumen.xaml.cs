using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Reportes.Componentes;

/// <summary>
/// Panel del resumen del reporte.
/// </summary>
public partial class PanelReporteResumen : UserControl
{
    public PanelReporteResumen()
    {
        // Only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
