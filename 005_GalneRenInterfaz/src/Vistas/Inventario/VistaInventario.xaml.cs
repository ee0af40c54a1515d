/*
 * Binds the inventory view model and re-spreads the product grid's star-sized columns after load
 * and each time EstaCargando becomes false. A double-click on a row or Enter on the grid runs the
 * view model's AbrirAjusteCommand with that product. The column refresh is deferred to the
 * dispatcher at Background priority. A flag guards it, so requests made while one is queued
 * collapse into that one.
 */
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Inventario;

namespace GalneRen.Interfaz.Vistas.Inventario
{
    public partial class VistaInventario : UserControl
    {
        private readonly ModeloVistaInventario _viewModel;
        /// <summary>
        /// True from the moment a refresh is queued until its callback finishes; calls made in
        /// between are dropped.
        /// </summary>
        private bool _refrescandoColumnas;

        public VistaInventario(ModeloVistaInventario viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;

            Loaded += (_, _) => RefrescarColumnas();
            _viewModel.PropertyChanged += (s, e) =>
            {
                // Reacts to any EstaCargando change notification whose new value is false, that
                // is, when loading ends.
                if (e.PropertyName == nameof(ModeloVistaInventario.EstaCargando) && !_viewModel.EstaCargando)
                    RefrescarColumnas();
            };

            DgProductos.PreviewKeyDown += DgProductos_PreviewKeyDown;
        }

        /// <summary>
        /// Workaround: strip and restore * widths to force WPF to redistribute column space.
        /// </summary>
        private void RefrescarColumnas()
        {
            if (_refrescandoColumnas || DgProductos == null) return;
            _refrescandoColumnas = true;

            // Background priority lets pending layout and binding work run first, so the widths
            // are recomputed against the rows just loaded.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                try
                {
                    if (DgProductos == null) return;

                    foreach (var col in DgProductos.Columns)
                    {
                        if (col.Width.IsStar)
                        {
                            var savedWidth = col.Width;
                            // Changing the width twice, for example from 2* to 0 and back to 2*,
                            // forces the grid to recompute every star share.
                            col.Width = new DataGridLength(0);
                            col.Width = savedWidth;
                        }
                    }

                    DgProductos.UpdateLayout();
                }
                finally
                {
                    // The finally block clears the flag even on an early return or an exception;
                    // otherwise no later refresh could ever run.
                    _refrescandoColumnas = false;
                }
            }), System.Windows.Threading.DispatcherPriority.Background);
        }

        // ── Doble-clic abre modal de ajuste ──

        private void FilaProducto_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Double-clicks that land inside a button in the row are marked handled and stop here,
            // so they don't also open the adjustment modal.
            if (FindVisualParent<System.Windows.Controls.Button>(e.OriginalSource as System.Windows.DependencyObject) != null)
            {
                e.Handled = true;
                return;
            }

            // Rows bound to anything other than DtoStockProducto do nothing.
            if (sender is System.Windows.Controls.DataGridRow fila &&
                fila.DataContext is GalneRen.Nucleo.Dominio.DTOs.DtoStockProducto producto)
            {
                _viewModel.AbrirAjusteCommand.Execute(producto);
            }
        }

        private void DgProductos_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // PreviewKeyDown catches Enter before the DataGrid's own handling moves to the next
            // row. Handled is set only when a product is selected, so otherwise the grid still
            // processes the key.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (_viewModel?.ProductoSeleccionado != null)
                {
                    e.Handled = true;
                    _viewModel.AbrirAjusteCommand.Execute(_viewModel.ProductoSeleccionado);
                }
            }
        }

        /// <summary>
        /// Walks up the visual tree from child, itself included, and returns the first element of
        /// type T. It returns null at the root or when child is null.
        /// </summary>
        private static T? FindVisualParent<T>(System.Windows.DependencyObject? child) where T : System.Windows.DependencyObject
        {
            while (child != null)
            {
                if (child is T parent) return parent;
                child = System.Windows.Media.VisualTreeHelper.GetParent(child);
            }
            return null;
        }
    }
}
