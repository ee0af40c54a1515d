/*
 * Price-check dialog for the catalog. As the user types in TxtConsulta, a debounced search merges
 * exact code matches with a text search from IServicioCatalogo into a popup of suggestions. A
 * keyboard or mouse pick goes to MostrarProductoAsync, which fills the product panel with price,
 * offer, volume tiers and stock. Enter or the Consultar button runs RealizarConsultaAsync, which
 * shows a single match directly and falls back to the popup when several remain. The searches
 * share _sugerencias and the popup, _productoActual holds the product the panel currently shows,
 * and only BtnAgregarVenta copies it to ProductoSeleccionado and closes with DialogResult true.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios;
using GalneRen.Nucleo.Utilidades;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Cobro
{
    public partial class ModalVerificadorPrecios : FluentWindow
    {
        /// <summary>
        /// Catalog service supplied by the caller; every lookup in the dialog goes through it.
        /// </summary>
        private readonly IServicioCatalogo _servicioCatalogo;
        /// <summary>Coordina canceladores de búsquedas en tipeo (pierden la carrera frente a la última pulsación).</summary>
        private CancellationTokenSource? _ctsBusqueda;
        /// <summary>
        /// Backing list for ListSugerencias, bound once in the constructor, so the searches refresh
        /// the popup by clearing and adding items instead of reassigning the source.
        /// </summary>
        private readonly ObservableCollection<DtoProductoCatalogo> _sugerencias = new();
        /// <summary>
        /// Product currently rendered in PanelProducto. It is set at the start of
        /// MostrarProductoAsync, reset to null when a query finds nothing, and is what
        /// BtnAgregarVenta hands back.
        /// </summary>
        private DtoProductoCatalogo? _productoActual;

        /// <summary>
        /// Result for the caller; it stays null unless the user confirms with BtnAgregarVenta.
        /// </summary>
        public DtoProductoCatalogo? ProductoSeleccionado { get; private set; }

        public ModalVerificadorPrecios(IServicioCatalogo servicioCatalogo)
        {
            InitializeComponent();
            _servicioCatalogo = servicioCatalogo;

            ListSugerencias.ItemsSource = _sugerencias;

            // Focus is deferred to Loaded so the cursor lands in the query box once the window is
            // shown.
            Loaded += ModalVerificadorPrecios_Loaded;
        }

        private void ModalVerificadorPrecios_Loaded(object sender, RoutedEventArgs e)
        {
            TxtConsulta.Focus();
        }

        private void Ventana_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (PopupSugerencias.IsOpen)
                {
                    PopupSugerencias.IsOpen = false;
                    e.Handled = true;
                }
                else
                {
                    Close();
                }
            }
        }

        /// <summary>
        /// Runs on every keystroke. Each call cancels and discards the previous source and creates
        /// its own, so only the latest text survives. Typing «ji» and then «jit» within 90 ms
        /// cancels the first delay, and a search already past the delay is dropped at its next
        /// IsCancellationRequested check.
        /// </summary>
        private async void TxtConsulta_TextChanged(object sender, TextChangedEventArgs e)
        {
            _ctsBusqueda?.Cancel();
            _ctsBusqueda?.Dispose();
            _ctsBusqueda = null;

            var texto = TxtConsulta.Texto?.Trim() ?? string.Empty;

            // Texts shorter than two characters after trimming, such as «a» or only spaces, hide
            // the popup and empty the suggestions without calling the service.
            if (string.IsNullOrWhiteSpace(texto) || texto.Length < 2)
            {
                PopupSugerencias.IsOpen = false;
                _sugerencias.Clear();
                PanelSinResultados.Visibility = Visibility.Collapsed;
                return;
            }

            var cts = new CancellationTokenSource();
            _ctsBusqueda = cts;

            try
            {
                await Task.Delay(90, cts.Token); // Debounce 90ms

                if (cts.IsCancellationRequested) return;

                // Búsqueda 1: Exacta por código de barras / código interno / empaque (resultados únicos instantáneos).
                // En tipeo parcial (p. ej. «jitomate») este método puede devolver varios productos: no es todo el catálogo,
                // solo coincidencias EXACTAS de código. Por eso mezclamos con BuscarProductosAsync (LIKE en nombre + códigos).
                var resExacta = await _servicioCatalogo.ObtenerProductosPorCodigoBarrasAsync(texto);

                // The service calls take no token, so this check after each await is what stops an
                // outdated search from overwriting the suggestions of a newer one.
                if (cts.IsCancellationRequested) return;

                // Exact code matches are added first, so they lead the list and keep their place
                // when the text search returns the same product.
                var listaUnificada = new List<DtoProductoCatalogo>();
                if (resExacta.IsExito && resExacta.Datos != null && resExacta.Datos.Any())
                {
                    listaUnificada.AddRange(resExacta.Datos);
                }

                var resFulltext = await _servicioCatalogo.BuscarProductosAsync(texto, null, null, true, 25);

                if (cts.IsCancellationRequested) return;

                if (resFulltext.IsExito && resFulltext.Datos != null)
                {
                    foreach (var p in resFulltext.Datos)
                    {
                        // Duplicates are detected by ProductoId, so a product found by both
                        // searches appears once, at its exact-match position.
                        if (!listaUnificada.Any(x => x.ProductoId == p.ProductoId))
                        {
                            listaUnificada.Add(p);
                        }
                    }
                }

                // Limpiar e introducir todos
                _sugerencias.Clear();

                if (listaUnificada.Count > 0)
                {
                    // At most 15 of the merged items are shown, even though the text search alone
                    // may return up to 25.
                    foreach (var p in listaUnificada.Take(15))
                    {
                        _sugerencias.Add(p);
                    }

                    PanelSinResultados.Visibility = Visibility.Collapsed;
                    ListSugerencias.Visibility = Visibility.Visible;
                    ListSugerencias.SelectedIndex = -1; // Nada seleccionado por default

                    PopupSugerencias.IsOpen = true;
                }
                else
                {
                    // An empty result still opens the popup, showing PanelSinResultados in place
                    // of the list.
                    ListSugerencias.Visibility = Visibility.Collapsed;
                    PanelSinResultados.Visibility = Visibility.Visible;
                    PopupSugerencias.IsOpen = true;
                }
            }
            catch (System.OperationCanceledException)
            {
                // Excepcion silenciosa al cancelar Task.Delay
            }
            catch
            {
                // Ignorar en debounce fallido
                PopupSugerencias.IsOpen = false;
                // Any failure other than cancellation leaves the popup closed and the suggestion
                // list empty instead of showing results from an earlier text.
                _sugerencias.Clear();
            }
        }

        /// <summary>
        /// Arrow keys move through the suggestions while focus stays in the text box. They are
        /// handled here in the preview phase, so the text box does not act on them while the popup
        /// is open.
        /// </summary>
        private void TxtConsulta_PreviewKeyDownInterno(object sender, KeyEventArgs e)
        {
            // Navegación desde el TextBox a la lista de sugerencias
            if (PopupSugerencias.IsOpen)
            {
                if (e.Key == Key.Down)
                {
                    if (_sugerencias.Count > 0)
                    {
                        // Down wraps around: with three items, index 2 goes back to 0, and the
                        // unselected -1 left by the typing search moves to 0.
                        if (ListSugerencias.SelectedIndex < _sugerencias.Count - 1)
                            ListSugerencias.SelectedIndex++;
                        else
                            ListSugerencias.SelectedIndex = 0;

                        if (ListSugerencias.SelectedItem != null)
                            ListSugerencias.ScrollIntoView(ListSugerencias.SelectedItem);
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Up)
                {
                    if (_sugerencias.Count > 0)
                    {
                        // Up also wraps: from 0, or from the unselected -1, it jumps to the last
                        // item at count minus one.
                        if (ListSugerencias.SelectedIndex > 0)
                            ListSugerencias.SelectedIndex--;
                        else
                            ListSugerencias.SelectedIndex = _sugerencias.Count - 1;

                        if (ListSugerencias.SelectedItem != null)
                            ListSugerencias.ScrollIntoView(ListSugerencias.SelectedItem);
                    }
                    e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    PopupSugerencias.IsOpen = false;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Enter with a highlighted suggestion shows that product at once. Otherwise the popup
        /// closes, and Enter either closes the dialog on an empty box or runs the full query.
        /// </summary>
        private void TxtConsulta_KeyDownInterno(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                e.Handled = true;
                // Cancelling here makes a pending typing search stop at its next check, so it
                // cannot reopen the popup after Enter has been handled.
                _ctsBusqueda?.Cancel();

                if (PopupSugerencias.IsOpen)
                {
                    if (ListSugerencias.SelectedItem is DtoProductoCatalogo productoSeleccionado)
                    {
                        PopupSugerencias.IsOpen = false;
                        // Discarding the task lets the key handler return at once; the product
                        // panel updates when MostrarProductoAsync finishes.
                        _ = MostrarProductoAsync(productoSeleccionado);
                        return;
                    }
                }

                // Si Enter se presiona sin selección, cerrar popup y realizar búsqueda normal
                PopupSugerencias.IsOpen = false;
                if (string.IsNullOrWhiteSpace(TxtConsulta.Texto))
                {
                    Close();
                }
                else
                {
                    _ = RealizarConsultaAsync();
                }
            }
        }

        /// <summary>
        /// Handles Enter pressed while the suggestion list itself has focus.
        /// </summary>
        private async void ListSugerencias_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (ListSugerencias.SelectedItem is DtoProductoCatalogo producto)
                {
                    PopupSugerencias.IsOpen = false;
                    await MostrarProductoAsync(producto);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Mouse picks are resolved in the preview phase, before the ListBox processes the click.
        /// </summary>
        private async void ListSugerencias_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Buscar qué ListBoxItem fue el origen del clic (subiendo por el Visual Tree)
            DependencyObject? parent = e.OriginalSource as DependencyObject;
            // The climb stops at the first ListBoxItem, at the list itself, or at a node that is
            // neither visual nor content element. Content elements such as text runs have no
            // visual parent, so their logical Parent is followed instead.
            while (parent != null && parent is not ListBoxItem && parent != ListSugerencias)
            {
                if (parent is Visual || parent is System.Windows.Media.Media3D.Visual3D)
                {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                else if (parent is FrameworkContentElement fce)
                {
                    parent = fce.Parent;
                }
                else
                {
                    break;
                }
            }

            // Clicks that reach no ListBoxItem, such as those on blank list space, fall through
            // without being handled.
            if (parent is ListBoxItem item && item.DataContext is DtoProductoCatalogo producto)
            {
                e.Handled = true; // Prevenir que el ListBox le asigne selección por default
                PopupSugerencias.IsOpen = false;
                await MostrarProductoAsync(producto);
            }
        }

        /// <summary>
        /// Runs the same query as Enter pressed without a selected suggestion.
        /// </summary>
        private void BtnConsultar_Click(object sender, RoutedEventArgs e)
        {
            PopupSugerencias.IsOpen = false;
            _ = RealizarConsultaAsync();
        }

        private void BtnAgregarVenta_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing until a product is on display, so the dialog cannot return true with
            // ProductoSeleccionado still null.
            if (_productoActual != null)
            {
                ProductoSeleccionado = _productoActual;
                DialogResult = true;
                Close();
            }
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Resolves the typed term to at most one product. The exact code lookup comes first, and
        /// the text search runs only when that lookup fails or finds nothing.
        /// </summary>
        private async Task RealizarConsultaAsync()
        {
            var termino = TxtConsulta.Texto.Trim();
            if (string.IsNullOrWhiteSpace(termino)) return;

            DtoProductoCatalogo? productoAProcesar = null;

            var resExacta = await _servicioCatalogo.ObtenerProductosPorCodigoBarrasAsync(termino);
            if (resExacta.IsExito && resExacta.Datos != null && resExacta.Datos.Any())
            {
                var lista = resExacta.Datos.ToList();
                if (lista.Count == 1)
                {
                    productoAProcesar = lista[0];
                }
                else
                {
                    // Several products sharing the code open the popup with the first one
                    // preselected, so a second Enter takes it. Unlike the typing search, this list
                    // is not capped at 15.
                    _sugerencias.Clear();
                    foreach (var p in lista) _sugerencias.Add(p);
                    PanelSinResultados.Visibility = Visibility.Collapsed;
                    ListSugerencias.Visibility = Visibility.Visible;
                    ListSugerencias.SelectedIndex = 0;
                    PopupSugerencias.IsOpen = true;
                    return;
                }
            }
            else
            {
                var resFulltext = await _servicioCatalogo.BuscarProductosAsync(termino, null, null, true, 25);
                // A failed search or an empty list leaves productoAProcesar null and ends in the
                // not-found branch below.
                if (resFulltext.IsExito && resFulltext.Datos != null)
                {
                    var lista = resFulltext.Datos.ToList();
                    if (lista.Count == 1)
                    {
                        // Auto-seleccionar si hay resultado único claro de búsqueda
                        productoAProcesar = lista[0];
                    }
                    else if (lista.Count > 1)
                    {
                        // Intentar match exacto de cualquier código o nombre
                        var coincidenciaExacta = lista.FirstOrDefault(p => 
                            string.Equals(p.CodigoBarras, termino, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.CodigoInterno, termino, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(p.CodigoBarrasEmpaque, termino, StringComparison.OrdinalIgnoreCase) ||
                            string.Equals(MotorBusquedaProductos.Normalizar(p.Nombre), MotorBusquedaProductos.Normalizar(termino), StringComparison.OrdinalIgnoreCase));

                        // The first result, in service order, that meets any of the four
                        // equalities is taken.
                        if (coincidenciaExacta != null)
                        {
                            productoAProcesar = coincidenciaExacta;
                        }
                        else
                        {
                            // With no exact match, up to 15 candidates go to the popup with the
                            // first one preselected, and the product panel keeps its previous
                            // content.
                            _sugerencias.Clear();
                            foreach (var p in lista.Take(15)) _sugerencias.Add(p);
                            PanelSinResultados.Visibility = Visibility.Collapsed;
                            ListSugerencias.Visibility = Visibility.Visible;
                            ListSugerencias.SelectedIndex = 0;
                            PopupSugerencias.IsOpen = true;
                            return;
                        }
                    }
                }
            }

            if (productoAProcesar != null)
            {
                await MostrarProductoAsync(productoAProcesar);
            }
            else
            {
                // Not found: with _productoActual cleared, BtnAgregarVenta does nothing, and the
                // panel returns to the waiting state.
                _productoActual = null;
                PanelEsperando.Visibility = Visibility.Visible;
                PanelProducto.Visibility = Visibility.Collapsed;

                TxtConsulta.Focus();
                TxtConsulta.SelectAll(); // Selecciona todo para permitir sobreescritura rápida del producto no encontrado
            }
        }

        /// <summary>
        /// Fills every section of PanelProducto from the DTO. Each branch sets or resets the
        /// visibility, text and decoration it owns, because the same controls are reused from one
        /// product to the next.
        /// </summary>
        private async Task MostrarProductoAsync(DtoProductoCatalogo p)
        {
            // Assigned before any await so the check after loading tiers can tell whether a newer
            // product replaced this one in the meantime.
            _productoActual = p;
            // Amounts use the es-MX currency format with two decimals, so 25.5 becomes «$25.50».
            var mxCulture = CultureInfo.GetCultureInfo("es-MX");

            TxtNombreProducto.Text = p.Nombre;
            // The shown code falls back from barcode to internal code, then to «Sin código» when
            // both are blank.
            var codigoDisplay = !string.IsNullOrWhiteSpace(p.CodigoBarras) ? p.CodigoBarras
                              : (!string.IsNullOrWhiteSpace(p.CodigoInterno) ? p.CodigoInterno : "Sin código");
            TxtCodigoProducto.Text = $"Código: {codigoDisplay} · Categoría: {p.CategoriaNombre}";

            TxtUnidad.Text = p.EsGranel ? $"Por kg ({p.Unidad})" : $"Por {p.Unidad}";

            // ─── Precios & Ofertas ───
            if (p.TieneOfertaVigente && p.PrecioOferta.HasValue && p.PrecioOferta.Value > 0)
            {
                // The offer box appears only when the offer flag is set and PrecioOferta has a
                // value above zero. The regular price is then struck through and relabelled as the
                // earlier price.
                BorderOferta.Visibility = Visibility.Visible;
                TxtPrecioOferta.Text = p.PrecioOferta.Value.ToString("C2", mxCulture);

                // Dates are converted with ManejadorFechasGalneRen.AFechaLocal before formatting. A
                // missing end falls back to "desde", and both missing fall back to a plain label.
                var desde = p.OfertaDesde is DateTime dt1 ? ManejadorFechasGalneRen.AFechaLocal(dt1) : (DateTime?)null;
                var hasta = p.OfertaHasta is DateTime dt2 ? ManejadorFechasGalneRen.AFechaLocal(dt2) : (DateTime?)null;
                string vigenciaStr;
                if (desde.HasValue && hasta.HasValue)
                    vigenciaStr = $"Vigente del {desde:dd/MM} al {hasta:dd/MM}";
                else if (hasta.HasValue)
                    vigenciaStr = $"Vigente hasta el {hasta:dd/MM}";
                else if (desde.HasValue)
                    vigenciaStr = $"Vigente desde el {desde:dd/MM}";
                else
                    vigenciaStr = "Oferta vigente";

                TxtVigenciaOferta.Text = vigenciaStr;
                LblTituloPrecio.Text = "PRECIO REGULAR (ANTES)";
                TxtPrecioVenta.Text = p.PrecioVenta.ToString("C2", mxCulture);
                TxtPrecioVenta.TextDecorations = TextDecorations.Strikethrough;
            }
            else
            {
                BorderOferta.Visibility = Visibility.Collapsed;
                LblTituloPrecio.Text = "PRECIO AL PÚBLICO";
                TxtPrecioVenta.Text = p.PrecioVenta.ToString("C2", mxCulture);
                // Clearing the decoration matters when a product on offer was shown just before
                // this one.
                TxtPrecioVenta.TextDecorations = null;
            }

            // ─── Escalas de Mayoreo / Precios por Volumen ───
            var listaMayoreo = new List<ItemMayoreoVerificador>();

            // Cargar escalas múltiples desde repositorio si no vienen en DtoProductoCatalogo
            var escalas = p.EscalasMayoreo;
            if (escalas == null || escalas.Count == 0)
            {
                // Tiers are requested from the service only when the DTO brings none.
                var resEscalas = await _servicioCatalogo.ObtenerEscalasMayoreoAsync(p.ProductoId);
                // If another call to MostrarProductoAsync started during this await,
                // _productoActual points at that product and this call stops, leaving the rest of
                // the panel to the newer call.
                if (!ReferenceEquals(_productoActual, p)) return;
                if (resEscalas.IsExito && resEscalas.Datos != null)
                {
                    escalas = resEscalas.Datos;
                }
            }

            if (escalas != null && escalas.Count > 0)
            {
                // Tiers are listed from smallest to largest minimum quantity. The unit gets a
                // literal «s», so a minimum of 6 with unit «pieza» reads «A partir de 6 piezas:».
                foreach (var e in escalas.OrderBy(e => e.CantidadMinima))
                {
                    listaMayoreo.Add(new ItemMayoreoVerificador(
                        $"A partir de {e.CantidadMinima} {p.Unidad}s:",
                        $"{e.PrecioUnitarioFormato} c/u"));
                }
            }
            else if (p.PrecioMayoreo.HasValue && p.PrecioMayoreo.Value > 0 && p.MinimoMayoreo > 0)
            {
                // Without tiers, the single PrecioMayoreo row is shown only when both that price
                // and MinimoMayoreo are above zero.
                listaMayoreo.Add(new ItemMayoreoVerificador(
                    $"A partir de {p.MinimoMayoreo} {p.Unidad}s:",
                    $"{p.PrecioMayoreo.Value.ToString("C2", mxCulture)} c/u"));
            }

            // The package row does not depend on the tiers and needs all four conditions. The
            // format 0.### prints 12 as «12» and 12.5 as «12.5».
            if (p.PermiteVentaEmpaque && p.PrecioEmpaque.HasValue && p.PrecioEmpaque.Value > 0 && p.TieneEmpaqueMultiple)
            {
                listaMayoreo.Add(new ItemMayoreoVerificador(
                    $"{p.EmpaqueCompra} ({p.CantidadPorEmpaque:0.###} {p.Unidad}s):",
                    p.PrecioEmpaque.Value.ToString("C2", mxCulture) ?? ""));
            }

            if (listaMayoreo.Count > 0)
            {
                ItemsEscalasMayoreo.ItemsSource = listaMayoreo;
                ItemsEscalasMayoreo.Visibility = Visibility.Visible;
                TxtSinMayoreo.Visibility = Visibility.Collapsed;
                TxtBadgeMayoreo.Visibility = Visibility.Visible;
                // Badge count: one row reads «1 escala», three rows read «3 escalas».
                TxtBadgeMayoreo.Text = $"{listaMayoreo.Count} escala{(listaMayoreo.Count > 1 ? "s" : "")}";
            }
            else
            {
                // ItemsSource is set to null so the rows of the previous product do not stay
                // bound.
                ItemsEscalasMayoreo.ItemsSource = null;
                ItemsEscalasMayoreo.Visibility = Visibility.Collapsed;
                TxtSinMayoreo.Visibility = Visibility.Visible;
                TxtBadgeMayoreo.Visibility = Visibility.Collapsed;
            }

            // ─── Stock ───
            TxtStockActual.Text = p.StockFormato;

            // ─── Mostrar Panel Producto & Resetear textbox ───
            PanelEsperando.Visibility = Visibility.Collapsed;
            // The panel is revealed only after every section has been filled.
            PanelProducto.Visibility = Visibility.Visible;

            TxtConsulta.Focus();
            TxtConsulta.SelectAll(); // Selecciona todo para la siguiente búsqueda
        }
    }
}
