/*
 * Shows the promotions screen, bound to the injected view model. Double-clicking a grid row runs
 * the view model's detail command with that row's Promocion, unless the click hit a button inside
 * the row; buttons are found by walking up the visual tree from the clicked element.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalneRen.Interfaz.ModelosVista.Promociones;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Interfaz.Vistas.Promociones;

public partial class VistaPromociones : UserControl
{
    private readonly ModeloVistaPromociones _viewModel;

    public VistaPromociones(ModeloVistaPromociones viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    private void FilaPromocion_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click on a button inside the row is marked handled and returns, so it does not
        // also open the detail.
        if (FindVisualParent<Button>(e.OriginalSource as DependencyObject) != null)
        {
            e.Handled = true;
            return;
        }

        // Rows whose DataContext is not a Promocion are ignored.
        if (sender is DataGridRow fila && fila.DataContext is Promocion promocion)
        {
            _viewModel.AbrirDetallePromocionCommand.Execute(promocion);
        }
    }

    /// <summary>
    /// Returns the first element of type T, checking child itself and then its ancestors in turn;
    /// returns null when child is null or no such ancestor exists.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject? child) where T : DependencyObject
    {
        while (child != null)
        {
            if (child is T correcto)
            {
                return correcto;
            }

            child = VisualTreeHelper.GetParent(child);
        }

        return null;
    }
}
