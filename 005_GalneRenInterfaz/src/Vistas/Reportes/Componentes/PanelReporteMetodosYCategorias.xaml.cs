using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Reportes.Componentes;

/// <summary>
/// Panel del reporte por método de pago y por categoría.
/// </summary>
public partial class PanelReporteMetodosYCategorias : UserControl
{
    public PanelReporteMetodosYCategorias()
    {
        // Only loads the XAML; this panel has no code-behind logic.
        InitializeComponent();
    }
}
