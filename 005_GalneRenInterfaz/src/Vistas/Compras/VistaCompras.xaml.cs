/*
 * Keyboard and mouse handling for a purchase entry screen with a search box and suggestion list on
 * top and a grid of purchase lines below. Key handlers move focus between the search box and the
 * quantity or cost fields of the lines. They also pass picked products or typed codes to the view
 * model, and send characters typed on the grid to the search box. The tax buttons build context
 * menus on each click; a chosen entry writes its rate to the line and asks the view model to
 * refresh the fiscal totals. The view model given to the constructor is the DataContext and the
 * source of suggestions, lines and tax lists.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalneRen.Interfaz.Controles;
using GalneRen.Interfaz.ModelosVista.Compras;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.Vistas.Compras
{
    public partial class VistaCompras : UserControl
    {
        /// <summary>
        /// Same instance as the DataContext, so bindings and these handlers read and change the
        /// same state.
        /// </summary>
        private readonly ModeloVistaCompras _viewModel;

        public VistaCompras(ModeloVistaCompras viewModel)
        {
            InitializeComponent();
            _viewModel = viewModel;
            DataContext = _viewModel;
        }
        /// <summary>
        /// Tunneling handler that runs before TxtBusquedaCompra_KeyDown. Any key marked handled
        /// here never reaches that handler, because it checks e.Handled.
        /// </summary>
        private void TxtBusquedaCompra_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_viewModel.MostrarSugerencias && _viewModel.ProductosSugeridos.Count > 0)
            {
                if (e.Key == Key.Down)
                {
                    // Wraps around the list: with 3 suggestions, index 2 goes to 0. With nothing
                    // selected (-1), Down selects index 0.
                    if (ListSugerenciasCompras.SelectedIndex < _viewModel.ProductosSugeridos.Count - 1)
                        ListSugerenciasCompras.SelectedIndex++;
                    else
                        ListSugerenciasCompras.SelectedIndex = 0;

                    if (ListSugerenciasCompras.SelectedItem != null)
                        ListSugerenciasCompras.ScrollIntoView(ListSugerenciasCompras.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == Key.Up)
                {
                    // From index 0, or with nothing selected (-1), Up jumps to the last
                    // suggestion: with 3 suggestions, index becomes 2.
                    if (ListSugerenciasCompras.SelectedIndex > 0)
                        ListSugerenciasCompras.SelectedIndex--;
                    else
                        ListSugerenciasCompras.SelectedIndex = _viewModel.ProductosSugeridos.Count - 1;

                    if (ListSugerenciasCompras.SelectedItem != null)
                        ListSugerenciasCompras.ScrollIntoView(ListSugerenciasCompras.SelectedItem);
                    e.Handled = true;
                }
                else if (e.Key == Key.Enter)
                {
                    // Al presionar Enter con una sugerencia seleccionada, se selecciona ese producto.
                    if (ListSugerenciasCompras.SelectedIndex >= 0)
                    {
                        // If the selected entry is not a DtoProductoCatalogo, Enter stays
                        // unhandled here. It then falls through to the direct search in
                        // TxtBusquedaCompra_KeyDown.
                        var productoSeleccionado = ListSugerenciasCompras.SelectedItem as DtoProductoCatalogo;
                        if (productoSeleccionado != null)
                        {
                            _viewModel.SeleccionarProducto(productoSeleccionado);
                            TxtBusquedaCompra.Focus();
                            e.Handled = true;
                        }
                    }
                }
                else if (e.Key == Key.Escape)
                {
                    // Only hides the list; the typed text is kept.
                    _viewModel.MostrarSugerencias = false;
                    e.Handled = true;
                }
            }
            // Tecla Abajo desde el buscador mueve el foco a la columna CANT de la primera partida.
            else if (e.Key == Key.Down && !_viewModel.MostrarSugerencias && _viewModel.Partidas.Count > 0)
            {
                // This Tag value must match the Tag of a field in the row, because
                // EnfocarCampoEnFila finds the field to focus by its Tag.
                MoverFocoPartida(0, "ColumnaCantidad");
                e.Handled = true;
            }
        }

        /// <summary>
        /// Only acts on an Enter that the preview handler left unhandled, so a suggestion taken
        /// there is never also searched for as text.
        /// </summary>
        private async void TxtBusquedaCompra_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && !e.Handled)
            {
                // Prioridad 1: si hay sugerencias visibles y solo una, seleccionarla.

                if (_viewModel.MostrarSugerencias && _viewModel.ProductosSugeridos.Count == 1)
                {
                    // A single visible suggestion is taken even when nothing in the list is
                    // selected.
                    _viewModel.SeleccionarProducto(_viewModel.ProductosSugeridos[0]);
                    TxtBusquedaCompra.Focus();
                    e.Handled = true;
                    return;
                }

                // Prioridad 2: si hay texto escrito (escaneo de código o nombre completo), procesar
                // búsqueda directa.
                string criterio = TxtBusquedaCompra.Texto?.Trim();
                if (!string.IsNullOrWhiteSpace(criterio))
                {
                    // Focus returns to the search box only after the view model finishes
                    // processing the code.
                    await _viewModel.ProcesarCodigoDirectoAsync(criterio);
                    TxtBusquedaCompra.Focus();
                    e.Handled = true;
                }
            }
        }

        private void ListSugerenciasCompras_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Climbs from the clicked element to its ListBoxItem, stopping at the list itself.
            // Clicks on empty space or the scrollbar end at the list and are ignored.
            DependencyObject origen = e.OriginalSource as DependencyObject;
            while (origen != null && !(origen is ListBoxItem) && origen != ListSugerenciasCompras)
            {
                // VisualTreeHelper.GetParent only accepts Visual or Visual3D. Content elements
                // such as text runs are climbed through their logical Parent, and any other node
                // ends the walk.
                if (origen is Visual || origen is System.Windows.Media.Media3D.Visual3D)
                    origen = VisualTreeHelper.GetParent(origen);
                else if (origen is FrameworkContentElement contentElement)
                    origen = contentElement.Parent;
                else
                    break;
            }

            // Marking the preview event handled keeps the ListBox from processing the click
            // itself. The product goes straight to the view model, and focus goes back to the
            // search box.
            if (origen is ListBoxItem itemClicked && itemClicked.DataContext is DtoProductoCatalogo producto)
            {
                e.Handled = true;
                _viewModel.SeleccionarProducto(producto);
                TxtBusquedaCompra.Focus();
            }
        }

        private void SugerenciaProducto_Click(object sender, MouseButtonEventArgs e)
        {
            // Takes the product from the clicked element's DataContext, which is the bound
            // suggestion item.
            if (sender is FrameworkElement fe && fe.DataContext is DtoProductoCatalogo producto)
            {
                _viewModel.SeleccionarProducto(producto);
                TxtBusquedaCompra.Focus();
            }
        }

        private void BtnTasaIva_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is DtoItemCompra item)
            {
                // A fresh menu is built on each click, so the bold entry and checkmark always
                // reflect the line's current VAT rate.
                var menu = new ContextMenu();
                foreach (var imp in _viewModel.ImpuestosIvaDisponibles)
                {
                    var menuItem = new MenuItem
                    {
                        Header = imp.DisplayTexto,
                        FontWeight = item.ImpuestoCompraPorcentaje == imp.Porcentaje ? FontWeights.SemiBold : FontWeights.Normal
                    };

                    if (item.ImpuestoCompraPorcentaje == imp.Porcentaje)
                    {
                        menuItem.Icon = new Wpf.Ui.Controls.SymbolIcon
                        {
                            Symbol = Wpf.Ui.Controls.SymbolRegular.Checkmark24,
                            FontSize = 15,
                            Foreground = (Brush)Application.Current.FindResource("AcentoPrimarioBrush")
                        };
                    }

                    // Each lambda captures its own item and imp, so every entry writes its own
                    // rate to the line whose button was clicked.
                    menuItem.Click += (_, _) =>
                    {
                        item.ImpuestoCompraPorcentaje = imp.Porcentaje;
                        // Called after changing the rate so the totals that depend on it are
                        // refreshed.
                        _viewModel.NotificarTotalesFiscales();
                    };
                    menu.Items.Add(menuItem);
                }

                // Placed under the button and opened directly, so a left click shows the menu.
                menu.PlacementTarget = btn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        private void BtnTasaIeps_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is DtoItemCompra item)
            {
                var menu = new ContextMenu();

                // A fixed zero entry always comes first, whether or not the IEPS list contains a
                // zero rate.
                var menuSinIeps = new MenuItem
                {
                    Header = "Sin IEPS (0%)",
                    FontWeight = item.ImpuestoIepsPorcentaje == 0 ? FontWeights.SemiBold : FontWeights.Normal
                };

                if (item.ImpuestoIepsPorcentaje == 0)
                {
                    menuSinIeps.Icon = new Wpf.Ui.Controls.SymbolIcon
                    {
                        Symbol = Wpf.Ui.Controls.SymbolRegular.Checkmark24,
                        FontSize = 15,
                        Foreground = (Brush)Application.Current.FindResource("AcentoPrimarioBrush")
                    };
                }
                menuSinIeps.Click += (_, _) =>
                {
                    item.ImpuestoIepsPorcentaje = 0m;
                    _viewModel.NotificarTotalesFiscales();
                };
                menu.Items.Add(menuSinIeps);

                foreach (var imp in _viewModel.ImpuestosIepsDisponibles)
                {
                    // Zero rates from the list are skipped so the menu never shows a second 0%
                    // entry beside the fixed one.
                    if (imp.Porcentaje == 0) continue;
                    var menuItem = new MenuItem
                    {
                        Header = imp.DisplayTexto,
                        FontWeight = item.ImpuestoIepsPorcentaje == imp.Porcentaje ? FontWeights.SemiBold : FontWeights.Normal
                    };

                    if (item.ImpuestoIepsPorcentaje == imp.Porcentaje)
                    {
                        menuItem.Icon = new Wpf.Ui.Controls.SymbolIcon
                        {
                            Symbol = Wpf.Ui.Controls.SymbolRegular.Checkmark24,
                            FontSize = 15,
                            Foreground = (Brush)Application.Current.FindResource("AcentoPrimarioBrush")
                        };
                    }

                    menuItem.Click += (_, _) =>
                    {
                        item.ImpuestoIepsPorcentaje = imp.Porcentaje;
                        _viewModel.NotificarTotalesFiscales();
                    };
                    menu.Items.Add(menuItem);
                }

                menu.PlacementTarget = btn;
                menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                menu.IsOpen = true;
            }
        }

        /// <summary>
        /// The typed cost reaches the line through ActualizarCosto when the cell loses focus; a
        /// negative cost is refused there and the cell shows the line's cost again.
        /// </summary>
        private void CampoCosto_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is CampoTextoGalneRen campo && campo.DataContext is DtoItemCompra item)
            {
                // The command receives the line and the typed decimal as a Tuple pair, in that
                // order. Execute is called directly rather than through a binding.
                _viewModel.ActualizarCostoCommand.Execute(Tuple.Create(item, campo.ValorDecimal));
                campo.GetBindingExpression(CampoTextoGalneRen.ValorDecimalProperty)?.UpdateTarget();
            }
        }

        /// <summary>
        /// Handled at the view level in the tunneling phase, so these keys are seen before any
        /// child control gets them.
        /// </summary>
        private void VistaCompras_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Tecla F3: siempre devuelve el cursor al buscador, sin importar qué control tenga el foco.
            if (e.Key == Key.F3)
            {
                EnfocarBuscador();
                e.Handled = true;
            }
            // Escape estando sobre la grilla de partidas también regresa al buscador.
            else if (e.Key == Key.Escape && Keyboard.FocusedElement is DependencyObject focusedElement &&
                     (focusedElement == GridPartidasCompras ||
                      BuscarAncestro<DataGrid>(focusedElement) == GridPartidasCompras))
            {
                EnfocarBuscador();
                e.Handled = true;
            }
        }

        // Si el usuario empieza a teclear sobre la grilla fuera de un campo de texto, el texto
        // escrito se redirige al input del buscador para no perder el carácter.
        private void GridPartidasCompras_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            DependencyObject focusedElement = Keyboard.FocusedElement as DependencyObject;
            // With no focused element, both checks are false and the character is still
            // redirected.
            if (focusedElement is TextBox ||
                BuscarAncestro<TextBox>(focusedElement) != null)
            {
                return; // Una celda de texto ya tiene su propio input: no interferir.
            }

            // Only the first character is checked; control characters such as backspace produce no
            // redirect.
            if (!string.IsNullOrEmpty(e.Text) && !char.IsControl(e.Text[0]))
            {
                TxtBusquedaCompra.Focus();
                // Replaces any previous search text with the typed character. The caret is then
                // moved to the end, so later keystrokes append after it.
                TxtBusquedaCompra.Texto = e.Text;
                if (TxtBusquedaCompra.TextBoxInterno != null)
                    TxtBusquedaCompra.TextBoxInterno.CaretIndex = TxtBusquedaCompra.Texto.Length;
                e.Handled = true;
            }
        }

        // Navegación y acciones de teclado para el contenedor de partidas.
        private void GridPartidasCompras_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            DependencyObject focusedElement = Keyboard.FocusedElement as DependencyObject;
            // Null when focus is not inside a CampoTextoGalneRen, for example when a whole row has
            // focus.
            CampoTextoGalneRen campoActual = BuscarAncestro<CampoTextoGalneRen>(focusedElement);

            // 1. Tecla ENTER dentro de un campo de la tabla: si el contenido es numérico de 7 o más dígitos,
            // se trata como un código escaneado y se procesa desde el buscador.
            if (e.Key == Key.Enter)
            {
                if (campoActual != null)
                {
                    string codigoBarras = campoActual.Texto?.Trim() ?? string.Empty;
                    // Treated as a scanned code when the text has at least 7 characters and all
                    // are digits: "7501234" qualifies, while "123456" and "12.5" do not.
                    bool esCodigoBarras = codigoBarras.Length >= 7 && codigoBarras.All(char.IsDigit);

                    if (esCodigoBarras)
                    {
                        // Marked handled first so the grid does not also act on this Enter.
                        e.Handled = true;

                        // Restaurar en el campo el valor de la línea según su columna (cantidad o costo).
                        if (campoActual.DataContext is DtoItemCompra lineaFuente)
                        {
                            if (campoActual.Tag as string == "ColumnaCantidad")
                            {
                                // Undoes the scanned digits in the field, so they are not left
                                // there as a quantity. A quantity of 3 is restored as 3, while 0
                                // or 25000 are replaced by 1.
                                campoActual.ValorDecimal = lineaFuente.Cantidad > 0 && lineaFuente.Cantidad < 10000
                                    ? lineaFuente.Cantidad
                                    : 1m;
                            }
                            else if (campoActual.Tag as string == "ColumnaCosto")
                            {
                                // The cost field gets the line's unit cost back in place of the
                                // scanned digits.
                                campoActual.ValorDecimal = lineaFuente.CostoUnitario;
                            }
                        }

                        // Mover el foco al buscador superior
                        EnfocarBuscador();

                        // Limpiar el contenido del buscador
                        TxtBusquedaCompra.Texto = string.Empty;

                        // Procesar de inmediato el código escaneado
                        _ = _viewModel.ProcesarCodigoDirectoAsync(codigoBarras);
                    }
                    else
                    {
                        // Si el contenido no es un código de barras, Enter regresa al buscador
                        EnfocarBuscador();
                        e.Handled = true;
                    }
                }
                else
                {
                    // Si el foco está en una celda de la tabla, regresar el foco al buscador superior
                    EnfocarBuscador();
                    e.Handled = true;
                }
                // Enter always stops here, so it never reaches the arrow-key navigation below.
                return;
            }

            // 2. Flechas ARRIBA y ABAJO: navegación libre entre partidas (bidireccional).
            if (e.Key != Key.Down && e.Key != Key.Up)
                return;

            if (focusedElement == null)
                return;

            // Resolver la fila subyacente, ya sea que el foco esté en un campo de texto (CampoTextoGalneRen)
            // o en la fila completa del DataGrid.
            DtoItemCompra itemActual =
                (focusedElement as FrameworkElement)?.DataContext as DtoItemCompra ??
                (campoActual as FrameworkElement)?.DataContext as DtoItemCompra;

            if (itemActual == null)
                return;

            // -1 when the line is no longer in Partidas; the key is then left alone.
            int indiceActual = _viewModel.Partidas.IndexOf(itemActual);
            if (indiceActual < 0)
                return;

            // Down from index 2 targets 3; Up from 2 targets 1.
            int nuevoIndice = e.Key == Key.Down ? indiceActual + 1 : indiceActual - 1;

            // Flecha ARRIBA en la primera partida regresa el cursor al buscador.
            if (nuevoIndice < 0 && e.Key == Key.Up)
            {
                EnfocarBuscador();
                e.Handled = true;
                return;
            }

            // Down on the last line is left unhandled, so the grid's default handling applies.
            if (nuevoIndice < 0 || nuevoIndice >= _viewModel.Partidas.Count)
                return;

            e.Handled = true;
            // Keeps the same column through the current field's Tag. If focus was on a row, the
            // Tag is null and the new row itself is focused.
            MoverFocoPartida(nuevoIndice, (campoActual as FrameworkElement)?.Tag as string);
        }

        // Devuelve el foco al buscador superior y selecciona su texto.
        public void EnfocarBuscador()
        {
            // Deferred at Input priority until the current handler returns. Callers can change
            // state first, such as clearing Texto, before focus moves and the text is selected.
            Dispatcher.InvokeAsync(() =>
            {
                TxtBusquedaCompra.Focus();
                TxtBusquedaCompra.SelectAll();
            }, DispatcherPriority.Input);
        }

        // Selecciona la partida indicada y mueve el foco a la misma columna en la nueva fila.
        private void MoverFocoPartida(int nuevoIndice, string columnaTag)
        {
            // Out-of-range indices are ignored, which also covers an empty list.
            if (nuevoIndice < 0 || nuevoIndice >= _viewModel.Partidas.Count)
                return;

            GridPartidasCompras.SelectedIndex = nuevoIndice;
            DtoItemCompra itemNuevo = _viewModel.Partidas[nuevoIndice];
            GridPartidasCompras.ScrollIntoView(itemNuevo);
            // Forcing layout after ScrollIntoView lets the row container exist now, so the lookup
            // below can usually succeed right away.
            GridPartidasCompras.UpdateLayout();

            if (GridPartidasCompras.ItemContainerGenerator.ContainerFromIndex(nuevoIndice) is DataGridRow rowNuevo)
            {
                EnfocarCampoEnFila(rowNuevo, columnaTag);
            }
            else
            {
                // Esperar a que el contenedor de la nueva partida se materialice (scroll virtualizado).
                GridPartidasCompras.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                {
                    if (GridPartidasCompras.ItemContainerGenerator.ContainerFromIndex(nuevoIndice) is DataGridRow rowDiferida)
                        EnfocarCampoEnFila(rowDiferida, columnaTag);
                }));
            }
        }

        private void EnfocarCampoEnFila(DataGridRow row, string columnaTag)
        {
            // A null or empty Tag skips the field search, and the whole row is focused instead.
            if (!string.IsNullOrEmpty(columnaTag))
            {
                // Depth-first search for the first field in the row whose Tag equals the column
                // name.
                CampoTextoGalneRen campo = BuscarDescendiente<CampoTextoGalneRen>(
                    row, c => c.Tag as string == columnaTag);

                if (campo != null)
                {
                    campo.Focus();
                    campo.SelectAll();
                    return;
                }
            }

            // Also reached when no field in the row carries that Tag.
            row.Focus();
        }

        /// <summary>
        /// Checks the starting element itself before walking up visual parents; null input returns
        /// null.
        /// </summary>
        private static T BuscarAncestro<T>(DependencyObject actual) where T : DependencyObject
        {
            while (actual != null)
            {
                if (actual is T encontrado)
                    return encontrado;
                actual = VisualTreeHelper.GetParent(actual);
            }
            return null;
        }

        /// <summary>
        /// Depth-first in child order, checking each child before its own descendants; returns the
        /// first match. A null predicate accepts any T.
        /// </summary>
        private static T BuscarDescendiente<T>(DependencyObject padre, Func<T, bool> predicado = null) where T : DependencyObject
        {
            int total = VisualTreeHelper.GetChildrenCount(padre);
            for (int i = 0; i < total; i++)
            {
                DependencyObject hijo = VisualTreeHelper.GetChild(padre, i);
                if (hijo is T encontrado && (predicado == null || predicado(encontrado)))
                    return encontrado;

                T descendiente = BuscarDescendiente<T>(hijo, predicado);
                if (descendiente != null)
                    return descendiente;
            }
            return null;
        }

        /// <summary>
        /// Opens the button's own ContextMenu on a left click, placed below the button; a button
        /// without one does nothing.
        /// </summary>
        private void BtnColumnasCompras_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.ContextMenu != null)
            {
                btn.ContextMenu.PlacementTarget = btn;
                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.IsOpen = true;
            }
        }
    }
}
