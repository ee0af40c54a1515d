using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Reportes.Componentes;

/// <summary>
/// Panel del reporte de detalle de productos.
/// </summary>
public partial class PanelReporteProductosDetalle : UserControl
{
    public PanelReporteProductosDetalle()
    {
        // Only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
