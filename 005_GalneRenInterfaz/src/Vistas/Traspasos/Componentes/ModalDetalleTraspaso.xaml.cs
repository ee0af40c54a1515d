using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Traspasos.Componentes;

/// <summary>
/// Presenta el detalle de un traspaso.
/// </summary>
public partial class ModalDetalleTraspaso : UserControl
{
    /// <summary>
    /// Inicializa el componente del modal de detalle.
    /// </summary>
    public ModalDetalleTraspaso()
    {
        // Only loads the XAML; this code-behind holds no logic of its own.
        InitializeComponent();
    }
}
