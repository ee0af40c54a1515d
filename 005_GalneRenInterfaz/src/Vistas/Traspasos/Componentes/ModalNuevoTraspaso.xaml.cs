using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Traspasos.Componentes;

/// <summary>
/// Captura de un nuevo traspaso.
/// </summary>
public partial class ModalNuevoTraspaso : UserControl
{
    /// <summary>
    /// Inicializa el componente del modal de registro del traspaso.
    /// </summary>
    public ModalNuevoTraspaso()
    {
        // Only loads the XAML; this code-behind holds no logic of its own.
        InitializeComponent();
    }
}
