/*
 * A searchable dropdown for WPF. Each non-null element of ItemsSource is wrapped in an
 * ItemSelectorBuscable, with a main text and an optional secondary text read by reflection. The
 * wrappers are kept as a full cache in _todosLosItems and as the visible subset in ItemsFiltrados,
 * which ListItems displays. Text typed in TxtBuscador narrows that subset, and a click or Enter
 * writes the chosen wrapper's model into SelectedItem. SelectedItem and SelectedValue are kept in
 * step through SelectedValuePath, under a re-entrancy flag. The popup closes on clicks outside it,
 * detected through the parent window's PreviewMouseDown, which is hooked in Loaded and unhooked in
 * Unloaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles
{
    public partial class SelectorBuscableGalneRen : UserControl
    {
        /// <summary>
        /// Re-entrancy guard for the two sync methods. While one of them writes the other selection
        /// property, the change callback that write triggers finds the flag set and returns without
        /// syncing back, which prevents an endless item/value loop. OnSelectedItemChanged still
        /// refreshes the visual and raises SelectionChanged under the guard, because only the sync
        /// call checks the flag.
        /// </summary>
        private bool _actualizandoSeleccionInterna;
        /// <summary>
        /// Keeps the window whose PreviewMouseDown was hooked in Loaded, so Unloaded removes the
        /// handler from that same instance.
        /// </summary>
        private Window? _ventanaPadre;        
        // ==========================================
        // DEPENDENCY PROPERTIES
        // ==========================================

        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(
                nameof(ItemsSource),
                typeof(IEnumerable),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Two-way by default, so a binding on the host receives the item the user picks. Its
        /// callback derives SelectedValue, refreshes the closed display and raises
        /// SelectionChanged, in that order.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(
                nameof(SelectedItem),
                typeof(object),
                typeof(SelectorBuscableGalneRen),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedItemChanged));

        /// <summary>
        /// Name of the property that is read by reflection (public, instance, case-insensitive) to
        /// turn an item into its value. Empty means the item itself is the value.
        /// </summary>
        public static readonly DependencyProperty SelectedValuePathProperty =
            DependencyProperty.Register(
                nameof(SelectedValuePath),
                typeof(string),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata(string.Empty, OnSelectedValuePathChanged));

        /// <summary>
        /// Two-way by default. Setting it from outside looks up the first item whose value matches
        /// and makes that the SelectedItem.
        /// </summary>
        public static readonly DependencyProperty SelectedValueProperty =
            DependencyProperty.Register(
                nameof(SelectedValue),
                typeof(object),
                typeof(SelectorBuscableGalneRen),
                new FrameworkPropertyMetadata(
                    null,
                    FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedValueChanged));

        /// <summary>
        /// DisplayMemberPath and SubTitleMemberPath share OnMemberPathChanged, so changing either
        /// rebuilds every wrapper.
        /// </summary>
        public static readonly DependencyProperty DisplayMemberPathProperty =
            DependencyProperty.Register(
                nameof(DisplayMemberPath),
                typeof(string),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata(string.Empty, OnMemberPathChanged));

        public static readonly DependencyProperty SubTitleMemberPathProperty =
            DependencyProperty.Register(
                nameof(SubTitleMemberPath),
                typeof(string),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata(string.Empty, OnMemberPathChanged));

        /// <summary>
        /// Its callback only re-runs ActualizarSeleccionVisual.
        /// </summary>
        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(
                nameof(Placeholder),
                typeof(string),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata("Seleccionar...", OnPlaceholderChanged));

        public static readonly DependencyProperty PlaceholderBuscadorProperty =
            DependencyProperty.Register(
                nameof(PlaceholderBuscador),
                typeof(string),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata("Buscar..."));

        /// <summary>
        /// The callback runs only when the value changes, so if Icono is never set, IconoIzquierda
        /// keeps whatever visibility the markup gives it.
        /// </summary>
        public static readonly DependencyProperty IconoProperty =
            DependencyProperty.Register(
                nameof(Icono),
                typeof(SymbolRegular),
                typeof(SelectorBuscableGalneRen),
                new PropertyMetadata(default(SymbolRegular), OnIconoChanged));

        // ==========================================
        // ROUTED EVENTS
        // ==========================================

        public static readonly RoutedEvent SelectionChangedEvent =
            EventManager.RegisterRoutedEvent(
                "SelectionChanged",
                RoutingStrategy.Bubble,
                typeof(SelectionChangedEventHandler),
                typeof(SelectorBuscableGalneRen));

        /// <summary>
        /// CLR wrapper over the bubbling routed event, which is raised only from
        /// OnSelectedItemChanged.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged
        {
            add => AddHandler(SelectionChangedEvent, value);
            remove => RemoveHandler(SelectionChangedEvent, value);
        }

        // ==========================================
        // PROPIEDADES PUBLICAS
        // ==========================================

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public string SelectedValuePath
        {
            get => (string)GetValue(SelectedValuePathProperty);
            set => SetValue(SelectedValuePathProperty, value);
        }

        public object? SelectedValue
        {
            get => GetValue(SelectedValueProperty);
            set => SetValue(SelectedValueProperty, value);
        }

        public string DisplayMemberPath
        {
            get => (string)GetValue(DisplayMemberPathProperty);
            set => SetValue(DisplayMemberPathProperty, value);
        }

        public string SubTitleMemberPath
        {
            get => (string)GetValue(SubTitleMemberPathProperty);
            set => SetValue(SubTitleMemberPathProperty, value);
        }

        public string Placeholder
        {
            get => (string)GetValue(PlaceholderProperty);
            set => SetValue(PlaceholderProperty, value);
        }

        public string PlaceholderBuscador
        {
            get => (string)GetValue(PlaceholderBuscadorProperty);
            set => SetValue(PlaceholderBuscadorProperty, value);
        }

        public SymbolRegular Icono
        {
            get => (SymbolRegular)GetValue(IconoProperty);
            set => SetValue(IconoProperty, value);
        }

        // ==========================================
        // ITEMS FILTRADOS INTERNAMENTE
        // ==========================================
        private readonly List<ItemSelectorBuscable> _todosLosItems = new();
        /// <summary>
        /// The collection ListItems is bound to. It holds the same wrapper instances as
        /// _todosLosItems, so filtering never creates new wrappers.
        /// </summary>
        public ObservableCollection<ItemSelectorBuscable> ItemsFiltrados { get; } = new();

        // ==========================================
        // MODELO INTERNO POR ITEM
        // ==========================================
        public class ItemSelectorBuscable
        {
            /// <summary>
            /// ModeloOriginal is the untouched object from ItemsSource, and it is what gets written
            /// to SelectedItem. ToString returns the main text.
            /// </summary>
            public required object ModeloOriginal { get; init; }
            public required string TextoPrincipal { get; init; }
            public string? TextoSecundario { get; init; }
            /// <summary>
            /// True only when the secondary text has at least one non-whitespace character.
            /// </summary>
            public bool TieneSecundario => !string.IsNullOrWhiteSpace(TextoSecundario);

            public override string ToString() => TextoPrincipal;
        }

        // ==========================================
        // CONSTRUCTOR
        // ==========================================
        public SelectorBuscableGalneRen()
        {
            InitializeComponent();
            // The binding is set once here. Afterwards only the contents of ItemsFiltrados change,
            // never the collection instance.
            ListItems.ItemsSource = ItemsFiltrados;

            // Loaded and Unloaded hook and unhook the window and collection handlers. The
            // control-level PreviewKeyDown opens and closes the popup from the keyboard.
            Loaded += SelectorBuscableGalneRen_Loaded;
            Unloaded += SelectorBuscableGalneRen_Unloaded;
            PreviewKeyDown += SelectorBuscableGalneRen_PreviewKeyDown;
        }

        // ==========================================
        // CICLO DE VIDA: CARGA Y DESCARGA
        // ==========================================
        private void SelectorBuscableGalneRen_Loaded(object sender, RoutedEventArgs e)
        {
            // If there is no window, outside clicks are never detected and the popup closes only
            // by keyboard, by selection or by clicking the control.
            _ventanaPadre = Window.GetWindow(this);
            if (_ventanaPadre != null)
            {
                _ventanaPadre.PreviewMouseDown += VentanaPadre_PreviewMouseDown;
            }

            if (ItemsSource is INotifyCollectionChanged obs)
            {
                // OnItemsSourceChanged may already have subscribed, so removing first keeps a
                // single subscription. Reloading here covers changes made while Unloaded had the
                // handler detached. A non-observable source is not reloaded at this point.
                obs.CollectionChanged -= Coleccion_CollectionChanged;
                obs.CollectionChanged += Coleccion_CollectionChanged;
                CargarItems();
            }

            // Heredar el AutomationProperties.AutomationId al buscador interno si existe
            var automationId = AutomationProperties.GetAutomationId(this);
            if (!string.IsNullOrWhiteSpace(automationId))
            {
                // For example, an AutomationId of X gives the inner search box X_Buscador.
                AutomationProperties.SetAutomationId(TxtBuscador, automationId + "_Buscador");
            }
        }

        private void SelectorBuscableGalneRen_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_ventanaPadre != null)
            {
                _ventanaPadre.PreviewMouseDown -= VentanaPadre_PreviewMouseDown;
                _ventanaPadre = null;
            }

            // The handler is detached on unload; a later Loaded reattaches it and reloads.
            if (ItemsSource is INotifyCollectionChanged obs)
            {
                obs.CollectionChanged -= Coleccion_CollectionChanged;
            }
        }

        /// <summary>
        /// Runs on the window before any child's handler sees the click. The popup closes only when
        /// the point falls outside both the control's rectangle and the popup content's rectangle.
        /// The event is not marked handled, so the click still reaches its target.
        /// </summary>
        private void VentanaPadre_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!PopupDesplegable.IsOpen)
                return;

            // Coordenadas relativas al control actual
            var pt = e.GetPosition(this);
            // Bounds test in local coordinates. For a control 200 wide, a click at X = -5 or X =
            // 201 counts as outside.
            bool clickDentroDelControl = pt.X >= 0 && pt.X <= this.ActualWidth &&
                                         pt.Y >= 0 && pt.Y <= this.ActualHeight;

            // Coordenadas relativas al contenido del popup
            bool clickDentroDelPopup = false;
            if (PopupDesplegable.Child is FrameworkElement content)
            {
                var ptPopup = e.GetPosition(content);
                clickDentroDelPopup = ptPopup.X >= 0 && ptPopup.X <= content.ActualWidth &&
                                      ptPopup.Y >= 0 && ptPopup.Y <= content.ActualHeight;
            }

            // A click on the control itself is left to ContenedorBorder_MouseLeftButtonDown, which
            // does the toggling.
            if (!clickDentroDelControl && !clickDentroDelPopup)
            {
                PopupDesplegable.IsOpen = false;
            }
        }

        // ==========================================
        // PROPIEDADES: CAMBIOS Y CARGA DE ITEMS
        // ==========================================
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                // Moves the change handler from the old collection to the new one, then rebuilds
                // the wrappers. This can run before Loaded, which is why Loaded removes the
                // handler before adding it.
                if (e.OldValue is INotifyCollectionChanged oldObs)
                    oldObs.CollectionChanged -= selector.Coleccion_CollectionChanged;

                if (e.NewValue is INotifyCollectionChanged newObs)
                    newObs.CollectionChanged += selector.Coleccion_CollectionChanged;

                selector.CargarItems();
            }
        }

        /// <summary>
        /// Any add, remove or reset triggers a full rebuild. CargarItems refills ItemsFiltrados
        /// with every item, regardless of the text currently in the search box.
        /// </summary>
        private void Coleccion_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            CargarItems();
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                // The value is synced before the event is raised, so handlers of SelectionChanged
                // already see the matching SelectedValue.
                selector.SincronizarSelectedValueDesdeItem();
                selector.ActualizarSeleccionVisual();

                // Disparar RoutedEvent de cambio
                selector.RaiseEvent(new SelectionChangedEventArgs(
                    SelectionChangedEvent,
                    new ArrayList { e.OldValue! },
                    new ArrayList { e.NewValue! }));
            }
        }

        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                // Resolves SelectedItem from the newly set value.
                selector.SincronizarSelectedItemDesdeValue();
            }
        }

        private static void OnSelectedValuePathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                // A new path changes how values map to items, so the item is looked up again from
                // the current value.
                selector.SincronizarSelectedItemDesdeValue();
            }
        }

        /// <summary>
        /// Finds the item matching SelectedValue and writes it to SelectedItem. The finally block
        /// clears the guard even on the early returns.
        /// </summary>
        private void SincronizarSelectedItemDesdeValue()
        {
            if (_actualizandoSeleccionInterna)
                return;

            _actualizandoSeleccionInterna = true;
            try
            {
                // A null value, or one whose text is empty or whitespace, clears the selection.
                if (SelectedValue == null || string.IsNullOrWhiteSpace(SelectedValue.ToString()))
                {
                    SelectedItem = null;
                    return;
                }

                // With no items yet, SelectedItem is left as it is. CargarItems retries this
                // lookup once items arrive, if SelectedItem is still null.
                if (ItemsSource == null)
                    return;

                var propModelo = SelectedValuePath;
                var valorTarget = SelectedValue.ToString();
                object? nuevoItem = null;

                foreach (var item in ItemsSource)
                {
                    if (item == null)
                        continue;

                    // Without a path, an item matches when it equals the value or has an identical
                    // ToString (ordinal). With a path, the property's text is compared with the
                    // value's text, ignoring case. For example, with path Id and value 7, the
                    // first item whose Id prints as "7" is chosen.
                    if (string.IsNullOrWhiteSpace(propModelo))
                    {
                        if (object.Equals(item, SelectedValue) || item.ToString() == valorTarget)
                        {
                            nuevoItem = item;
                            break;
                        }
                    }
                    else
                    {
                        var valorItem = ExtraerPropiedad(item, propModelo);
                        if (string.Equals(valorItem, valorTarget, StringComparison.OrdinalIgnoreCase))
                        {
                            nuevoItem = item;
                            break;
                        }
                    }
                }

                // The first match wins. No match sets SelectedItem to null. That write fires
                // OnSelectedItemChanged, whose back-sync is skipped by the guard.
                SelectedItem = nuevoItem;
            }
            finally
            {
                _actualizandoSeleccionInterna = false;
            }
        }

        /// <summary>
        /// Derives SelectedValue from SelectedItem: null gives null, no path gives the item itself,
        /// otherwise the value of the named property.
        /// </summary>
        private void SincronizarSelectedValueDesdeItem()
        {
            if (_actualizandoSeleccionInterna)
                return;

            _actualizandoSeleccionInterna = true;
            try
            {
                if (SelectedItem == null)
                {
                    SelectedValue = null;
                    return;
                }

                if (string.IsNullOrWhiteSpace(SelectedValuePath))
                {
                    SelectedValue = SelectedItem;
                    return;
                }

                var tipo = SelectedItem.GetType();
                var prop = tipo.GetProperty(SelectedValuePath, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
                // If the item has no such property, SelectedValue becomes null. The guard keeps
                // that null from clearing SelectedItem.
                SelectedValue = prop?.GetValue(SelectedItem);
            }
            finally
            {
                _actualizandoSeleccionInterna = false;
            }
        }

        private static void OnMemberPathChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                selector.CargarItems();
            }
        }

        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                selector.ActualizarSeleccionVisual();
            }
        }

        private static void OnIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorBuscableGalneRen selector)
            {
                // The icon shows for any value other than SymbolRegular.Empty.
                selector.IconoIzquierda.Visibility = selector.Icono != SymbolRegular.Empty
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Rebuilds both lists from ItemsSource, skipping null elements, then reconciles the
        /// selection and the closed display.
        /// </summary>
        private void CargarItems()
        {
            _todosLosItems.Clear();
            ItemsFiltrados.Clear();

            if (ItemsSource != null)
            {
                foreach (var item in ItemsSource)
                {
                    if (item == null) continue;

                    // With an empty path, ExtraerPropiedad returns a string item as is and
                    // anything else as empty text, so the ToString fallback applies. The same
                    // fallback applies when the property is missing or null.
                    var main = ExtraerPropiedad(item, DisplayMemberPath);
                    if (string.IsNullOrWhiteSpace(main))
                    {
                        main = item is string s ? s : item.ToString() ?? string.Empty;
                    }

                    string? sub = null;
                    if (!string.IsNullOrWhiteSpace(SubTitleMemberPath))
                    {
                        var subVal = ExtraerPropiedad(item, SubTitleMemberPath);
                        // A Telefono subtitle path (any letter case) always yields a line, using
                        // "Tel: Sin registrar" when the value is empty. Any other path yields its
                        // value only when it is not blank.
                        if (SubTitleMemberPath.Equals("Telefono", StringComparison.OrdinalIgnoreCase))
                        {
                            sub = !string.IsNullOrWhiteSpace(subVal) ? $"Tel: {subVal}" : "Tel: Sin registrar";
                        }
                        else if (!string.IsNullOrWhiteSpace(subVal))
                        {
                            sub = subVal;
                        }
                    }

                    // When the configured subtitle is blank, the item still gets a phone line if
                    // it has a Telefono property. For example, with SubTitleMemberPath Email and
                    // an empty email, an item with Telefono 555 shows "Tel: 555".
                    if (string.IsNullOrWhiteSpace(sub))
                    {
                        // Automatic fallback for clients lacking telephone or displaying plain items
                        sub = ExtraerSecundarioAutomatico(item);
                    }

                    var wrapper = new ItemSelectorBuscable
                    {
                        ModeloOriginal = item,
                        TextoPrincipal = main,
                        TextoSecundario = sub
                    };

                    // The same wrapper goes into both lists. The visible list is reset to
                    // everything, with no filter.
                    _todosLosItems.Add(wrapper);
                    ItemsFiltrados.Add(wrapper);
                }
            }

            // Sincronizar SelectedItem <-> SelectedValue inicial
            if (SelectedItem != null)
            {
                // An existing item takes precedence and its value is recomputed. Only when no item
                // is selected is a pending value resolved against the new items.
                SincronizarSelectedValueDesdeItem();
            }
            else if (SelectedValue != null)
            {
                SincronizarSelectedItemDesdeValue();
            }

            ActualizarSeleccionVisual();
        }

        /// <summary>
        /// Returns the named property as text. The lookup ignores case, so "nombre" finds Nombre. A
        /// missing property or a null value gives an empty string, never null.
        /// </summary>
        private static string ExtraerPropiedad(object obj, string propertyName)
        {
            if (string.IsNullOrWhiteSpace(propertyName))
                return obj is string s ? s : string.Empty;

            var tipo = obj.GetType();
            var prop = tipo.GetProperty(propertyName, BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            return prop?.GetValue(obj)?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Returns null when the type has no Telefono property (any letter case). Otherwise it
        /// returns "Tel: " plus the value, or "Tel: Sin registrar" when the value is blank.
        /// </summary>
        private static string? ExtraerSecundarioAutomatico(object obj)
        {
            var tipo = obj.GetType();
            var prop = tipo.GetProperty("Telefono", BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance);
            if (prop != null)
            {
                var val = prop.GetValue(obj)?.ToString();
                return string.IsNullOrWhiteSpace(val) ? "Tel: Sin registrar" : $"Tel: {val}";
            }
            return null;
        }

        /// <summary>
        /// Shows either the selected item's text or the placeholder, and highlights the matching
        /// row.
        /// </summary>
        private void ActualizarSeleccionVisual()
        {
            if (SelectedItem != null)
            {
                // The display text uses the path, with the same ToString fallback as CargarItems.
                var textoPrincipal = ExtraerPropiedad(SelectedItem, DisplayMemberPath);
                if (string.IsNullOrWhiteSpace(textoPrincipal))
                    textoPrincipal = SelectedItem.ToString() ?? string.Empty;
                TxtSeleccion.Text = textoPrincipal;
                TxtSeleccion.Visibility = Visibility.Visible;
                TxtPlaceholder.Visibility = Visibility.Collapsed;

                // Resaltar selección activa en la lista
                var matchedItem = ItemsFiltrados.FirstOrDefault(i => Object.Equals(i.ModeloOriginal, SelectedItem));
                if (matchedItem != null)
                {
                    ListItems.SelectedItem = matchedItem;
                }
            }
            else
            {
                // With no selection, the text is cleared, the placeholder is shown and the list
                // highlight is removed.
                TxtSeleccion.Text = string.Empty;
                TxtSeleccion.Visibility = Visibility.Collapsed;
                TxtPlaceholder.Visibility = Visibility.Visible;
                ListItems.SelectedItem = null;
            }
        }

        // ==========================================
        // EVENTOS DEL CONTROL: INTERACCION DE APERTURA
        // ==========================================
        private void ContenedorBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles the popup. Marking the event handled stops it from bubbling further up.
            PopupDesplegable.IsOpen = !PopupDesplegable.IsOpen;
            e.Handled = true;
        }

        private void PopupDesplegable_Opened(object sender, EventArgs e)
        {
            // Refrescar cache fresco al abrir y limpiar filtro
            CargarItems();
            TxtBuscador.Text = string.Empty;
            // FiltrarItems ends by selecting index 0 when there are results, so after opening, the
            // highlighted row is the first one, not the current selection.
            FiltrarItems(string.Empty);

            // Enfocar buscador con retraso para dar tiempo al layout del popup
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TxtBuscador.Focus();
                Keyboard.Focus(TxtBuscador);
            }));
        }

        // ==========================================
        // EVENTOS DEL BUSCADOR INTERNO
        // ==========================================
        private void TxtBuscador_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Fires on every keystroke. An empty box shows the search placeholder and hides the
            // clear button, and any text does the reverse.
            var filtro = TxtBuscador.Text;

            // Mostrar/ocultar placeholder de búsqueda
            TxtPlaceholderBuscador.Visibility = string.IsNullOrEmpty(filtro) ? Visibility.Visible : Visibility.Collapsed;

            // Mostrar/ocultar botón de limpiar
            BtnLimpiarBusqueda.Visibility = string.IsNullOrEmpty(filtro) ? Visibility.Collapsed : Visibility.Visible;

            FiltrarItems(filtro);
        }

        private void BtnLimpiarBusqueda_Click(object sender, RoutedEventArgs e)
        {
            // Empties the search text and puts the caret back in the search box.
            TxtBuscador.Text = string.Empty;
            TxtBuscador.Focus();
        }

        /// <summary>
        /// Rebuilds ItemsFiltrados from the cache, keeping cache order.
        /// </summary>
        private void FiltrarItems(string filtro)
        {
            ItemsFiltrados.Clear();

            // A blank or whitespace-only filter shows every item.
            if (string.IsNullOrWhiteSpace(filtro))
            {
                foreach (var item in _todosLosItems)
                {
                    ItemsFiltrados.Add(item);
                }
            }
            else
            {
                // The filter is trimmed and matched as a case-insensitive substring of either
                // text. For example, " ana " matches "Mariana" and "ANA", and "555" matches a
                // secondary line of "Tel: 5551234".
                var filtroLower = filtro.Trim().ToLowerInvariant();

                // Busqueda secuencial inmediata en memoria O(n)
                foreach (var item in _todosLosItems)
                {
                    bool matchPrincipal = item.TextoPrincipal.Contains(filtroLower, StringComparison.OrdinalIgnoreCase);
                    bool matchSecundario = !string.IsNullOrEmpty(item.TextoSecundario) &&
                                           item.TextoSecundario.Contains(filtroLower, StringComparison.OrdinalIgnoreCase);

                    if (matchPrincipal || matchSecundario)
                    {
                        ItemsFiltrados.Add(item);
                    }
                }
            }

            PanelSinResultados.Visibility = ItemsFiltrados.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Selecting the first result lets Enter in the search box confirm it directly.
            if (ItemsFiltrados.Count > 0)
            {
                ListItems.SelectedIndex = 0;
            }
        }

        // ==========================================
        // EVENTOS DE SELECCION: LISTA E INTERACCION
        // ==========================================
        private void ConfirmarSeleccion(ItemSelectorBuscable? item)
        {
            // A null item only closes the popup. Reselecting the current model changes nothing, so
            // no SelectionChanged is raised, but the display is still refreshed here.
            if (item != null)
            {
                SelectedItem = item.ModeloOriginal; // Si la propiedad es TwoWay, el host se actualiza
            }
            PopupDesplegable.IsOpen = false;
            ActualizarSeleccionVisual();
        }

        private void ListItems_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Only a release over a ListBoxItem confirms; clicks on the scrollbar or on empty
            // space are ignored. The ListBox has already selected the row on mouse down, so
            // SelectedItem is the clicked row by now.
            if (e.OriginalSource is DependencyObject origen &&
                ItemsControl.ContainerFromElement(ListItems, origen) is ListBoxItem &&
                ListItems.SelectedItem is ItemSelectorBuscable selected)
            {
                ConfirmarSeleccion(selected);
                e.Handled = true;
            }
        }

        private void TxtBuscador_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down moves focus into the list, on the highlighted row or on row 0. The row
            // container can be null if it has not been generated yet.
            if (e.Key == Key.Down)
            {
                if (ItemsFiltrados.Count > 0)
                {
                    ListItems.Focus();
                    if (ListItems.SelectedIndex < 0)
                    {
                        ListItems.SelectedIndex = 0;
                    }
                    (ListItems.ItemContainerGenerator.ContainerFromIndex(ListItems.SelectedIndex) as ListBoxItem)?.Focus();
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Confirmar el primer resultado por defecto si hay resultados
                if (ListItems.SelectedItem is ItemSelectorBuscable selected)
                {
                    ConfirmarSeleccion(selected);
                }
                else if (ItemsFiltrados.Count > 0)
                {
                    ConfirmarSeleccion(ItemsFiltrados[0]);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                // Cerrar popup de manera local, capturando el evento para evitar que Escape burbujee 
                // y cierre inmediatamente toda la ventana modal contenedora del catálogo.
                PopupDesplegable.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Keys handled while focus is inside the list.
        /// </summary>
        private void ListItems_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (ListItems.SelectedItem is ItemSelectorBuscable selected)
                {
                    ConfirmarSeleccion(selected);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                PopupDesplegable.IsOpen = false;
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // Up on the first row returns focus to the search box. On any other row, Up is
                // left to the list's normal navigation.
                if (ListItems.SelectedIndex == 0)
                {
                    TxtBuscador.Focus();
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// F4 always opens the popup and never toggles it. Down and Enter open it only while it is
        /// closed, and Escape closes it only while it is open. Other keys pass through.
        /// </summary>
        private void SelectorBuscableGalneRen_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F4 || ((e.Key == Key.Down || e.Key == Key.Enter) && !PopupDesplegable.IsOpen))
            {
                PopupDesplegable.IsOpen = true;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && PopupDesplegable.IsOpen)
            {
                PopupDesplegable.IsOpen = false;
                e.Handled = true;
            }
        }
    }
}
