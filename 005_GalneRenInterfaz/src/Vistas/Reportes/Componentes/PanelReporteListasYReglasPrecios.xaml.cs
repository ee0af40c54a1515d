using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Reportes.Componentes;

/// <summary>
/// Panel del reporte de listas de precios y reglas de precio.
/// </summary>
public partial class PanelReporteListasYReglasPrecios : UserControl
{
    public PanelReporteListasYReglasPrecios()
    {
        // Only loads the XAML; this panel has no code-behind logic.
        InitializeComponent();
    }
}
