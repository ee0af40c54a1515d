using GalneRen.Interfaz.ModelosVista.Traspasos;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalneRen.Interfaz.Vistas.Traspasos;

/// <summary>
/// Presenta la lista de traspasos y permite abrir el detalle de uno de ellos con un doble clic sobre su fila.
/// </summary>
public partial class VistaTraspasos : UserControl
{
    private readonly ModeloVistaTraspasos _viewModel;

    public VistaTraspasos(ModeloVistaTraspasos viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }

    private void FilaTraspaso_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double click that starts on a button in the row, or inside one, is ignored so the
        // button's own action does not also open the detail.
        if (e.OriginalSource is DependencyObject origen && FindVisualParent<Button>(origen) is not null)
        {
            return; // El doble clic partió de un botón de la fila: no debe abrir el detalle.
        }

        if (sender is DataGridRow fila && fila.Item is DtoTraspaso traspaso && _viewModel is not null)
        {
            _viewModel.VerDetalleTraspasoCommand.Execute(traspaso);
        }
    }

    /// <summary>
    /// Walks up the visual tree from the given element, itself included, and returns the first one
    /// of type T, or null once the root is passed.
    /// </summary>
    private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
    {
        while (child is not null)
        {
            if (child is T match)
            {
                return match;
            }
            child = VisualTreeHelper.GetParent(child);
        }
        return null;
    }
}
