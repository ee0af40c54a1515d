/*
 * Panel code-behind: double-clicking a history row whose item is a DtoResumenCompra runs the view
 * model's VerDetalleCompraCommand with that summary. It does so only when the DataContext is a
 * ModeloVistaCompras; otherwise the double-click does nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalneRen.Interfaz.ModelosVista.Compras;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.Vistas.Compras.Componentes;

public partial class PanelHistorialCompras : UserControl
{
    public PanelHistorialCompras()
    {
        InitializeComponent();
    }

    private async void FilaHistorial_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is DataGridRow fila && fila.Item is DtoResumenCompra resumen)
        {
            if (DataContext is ModeloVistaCompras vm)
            {
                await vm.VerDetalleCompraCommand.ExecuteAsync(resumen);
            }
        }
    }
}
