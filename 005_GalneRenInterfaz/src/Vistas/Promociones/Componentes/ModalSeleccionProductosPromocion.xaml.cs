/*
 * Code-behind for a user control with no logic beyond loading its XAML content.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Promociones.Componentes;

public partial class ModalSeleccionProductosPromocion : UserControl
{
    public ModalSeleccionProductosPromocion()
    {
        InitializeComponent();
    }
}
