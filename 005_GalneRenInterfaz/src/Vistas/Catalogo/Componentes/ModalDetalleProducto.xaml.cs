/*
 * Code-behind for a catalog user control that handles two data-grid interactions. Double-clicking
 * a purchase-history row runs the view model's purchase-detail command, unless the click started
 * inside a button. Mouse-wheel input over a grid goes to the enclosing scroll viewer whenever the
 * grid cannot scroll further that way. Two recursive visual-tree helpers find the grid's inner
 * scroll viewer and the nearest ancestor of a given type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalneRen.Interfaz.ModelosVista.Catalogo;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.Vistas.Catalogo.Componentes
{
    public partial class ModalDetalleProducto : UserControl
    {
        public ModalDetalleProducto()
        {
            InitializeComponent();
        }

        private void FilaCompra_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Walks up from the element actually clicked, so a double-click on any Button inside
            // the row stops here and does not also open the purchase detail.
            if (e.OriginalSource is DependencyObject fuente && FindVisualParent<Button>(fuente) is not null)
            {
                return;
            }

            // The command runs only when the row's item is a purchase-history DTO and the
            // control's DataContext is the catalog view model; otherwise the double-click does
            // nothing.
            if (sender is DataGridRow { Item: DtoHistorialCompraProducto compra } &&
                DataContext is ModeloVistaCatalogo modeloVista)
            {
                modeloVista.VerDetalleCompraCommand.ExecuteAsync(compra);
            }
        }

        private void DataGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not UIElement elementoActual)
            {
                return;
            }

            // Buscar el ScrollViewer interno del DataGrid
            var scrollViewer = FindVisualChild<ScrollViewer>(elementoActual);
            // A grid with no inner scroll viewer or with nothing to scroll passes every wheel
            // movement to the parent.
            if (scrollViewer is null || scrollViewer.ScrollableHeight <= 0)
            {
                // No hay scroll propio — redirigir el desplazamiento al ScrollViewer padre
                // para que el modal haga scroll normalmente
                e.Handled = true;
                RedirigirMouseWheelAlPadre(elementoActual, e);
                return;
            }

            // At offset 0 the grid cannot go up, and at ScrollableHeight it cannot go down; in
            // either case the wheel is passed on below.
            bool puedeScrollearArriba = scrollViewer.VerticalOffset > 0;
            bool puedeScrollearAbajo = scrollViewer.VerticalOffset < scrollViewer.ScrollableHeight;

            // Si el DataGrid puede scrollear en esa dirección, interceptar
            // Si no, redirigir al ScrollViewer padre
            if (e.Delta > 0 && !puedeScrollearArriba) // scroll hacia arriba
            {
                e.Handled = true;
                RedirigirMouseWheelAlPadre(elementoActual, e);
                return;
            }

            if (e.Delta < 0 && !puedeScrollearAbajo) // scroll hacia abajo
            {
                e.Handled = true;
                RedirigirMouseWheelAlPadre(elementoActual, e);
                return;
            }

            // Si puede scrollear en esa dirección, dejar que el DataGrid lo maneje
        }

        private static void RedirigirMouseWheelAlPadre(UIElement element, MouseWheelEventArgs e)
        {
            var scrollViewer = FindVisualParent<ScrollViewer>(element);
            // A positive Delta (wheel up) lowers the offset; one standard notch of 120 moves the
            // parent by 40 units.
            scrollViewer?.ScrollToVerticalOffset(scrollViewer.VerticalOffset - e.Delta / 3.0);
        }

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // The search is depth-first: it returns the first match down the first branch, which
            // is not necessarily the shallowest one.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    return typedChild;
                }

                T? descendant = FindVisualChild<T>(child);
                if (descendant is not null)
                {
                    return descendant;
                }
            }

            return null;
        }

        private static T? FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Checks the starting element itself before its parents, and returns null once the
            // tree root is passed.
            while (child is not null)
            {
                if (child is T parent)
                {
                    return parent;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }
    }
}
