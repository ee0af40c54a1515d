/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Compras.Componentes;

public partial class ModalGenerarPedido : UserControl
{
    public ModalGenerarPedido()
    {
        InitializeComponent();
    }
}
