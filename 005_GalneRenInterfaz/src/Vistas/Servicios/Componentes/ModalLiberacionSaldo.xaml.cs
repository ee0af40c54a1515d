using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Servicios.Componentes;

/// <summary>
/// Modal de liberación de saldo.
/// </summary>
public partial class ModalLiberacionSaldo : UserControl
{
    public ModalLiberacionSaldo()
    {
        // Only loads the XAML; no logic lives here.
        InitializeComponent();
    }
}
