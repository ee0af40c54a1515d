/*
 * A WPF user control that wraps an inner combo box, ComboInterno, inside a bordered container and
 * adds placeholder text, an optional left icon and wrap-around keyboard navigation. Selection
 * flows both ways between the two. The outer dependency-property callbacks push SelectedItem,
 * SelectedValue and SelectedIndex into ComboInterno. ComboInterno_SelectionChanged copies the
 * inner values back and re-raises the change as this control's own routed event. Inequality checks
 * on each side stop the round trip from looping. ActualizarEstadoVisual is the single refresh
 * point for placeholder visibility and text, and property callbacks, source-collection
 * notifications and selection changes all call it.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using GalneRen.Interfaz.Controles;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles
{
    [System.Windows.Markup.ContentProperty(nameof(Items))] // Opcional: permite meter <ComboBoxItem> automáticamente
    public partial class SelectorGalneRen : System.Windows.Controls.UserControl
    {
        // =========================================================
        // PROPIEDADES COMPARTIDAS (Datos)
        // =========================================================

        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register(
            nameof(ItemsSource), typeof(IEnumerable), typeof(SelectorGalneRen),
            new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Binds two-way by default, so a binding on SelectedItem receives the value copied back
        /// from ComboInterno_SelectionChanged without an explicit Mode.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty = DependencyProperty.Register(
            nameof(SelectedItem), typeof(object), typeof(SelectorGalneRen),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedItemChanged));

        public static readonly DependencyProperty SelectedValueProperty = DependencyProperty.Register(
            nameof(SelectedValue), typeof(object), typeof(SelectorGalneRen),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedValueChanged));

        public static readonly DependencyProperty SelectedValuePathProperty = DependencyProperty.Register(
            nameof(SelectedValuePath), typeof(string), typeof(SelectorGalneRen), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty DisplayMemberPathProperty = DependencyProperty.Register(
            nameof(DisplayMemberPath), typeof(string), typeof(SelectorGalneRen), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ItemTemplateProperty = DependencyProperty.Register(
            nameof(ItemTemplate), typeof(DataTemplate), typeof(SelectorGalneRen), new PropertyMetadata(null));

        public static readonly DependencyProperty ItemContainerStyleProperty = DependencyProperty.Register(
            nameof(ItemContainerStyle), typeof(Style), typeof(SelectorGalneRen),
            new PropertyMetadata(null, OnItemContainerStyleChanged));

        // =========================================================
        // PROPIEDADES PERSONALIZADAS (Apariencia / Estado)
        // =========================================================

        public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.Register(
            nameof(Placeholder), typeof(string), typeof(SelectorGalneRen),
            new PropertyMetadata(string.Empty, OnPlaceholderChanged));

        /// <summary>
        /// Text shown instead of Placeholder when the control has no items at all; a blank or
        /// whitespace value falls back to the built-in message.
        /// </summary>
        public static readonly DependencyProperty PlaceholderVacioProperty = DependencyProperty.Register(
            nameof(PlaceholderVacio), typeof(string), typeof(SelectorGalneRen),
            new PropertyMetadata(string.Empty, OnPlaceholderChanged));

        /// <summary>
        /// Read-only property written only by ActualizarEstadoVisual; its default equals the
        /// fallback text used there, so it reads the same before the first refresh.
        /// </summary>
        public static readonly DependencyPropertyKey TextoVacioEfectivoPropertyKey =
            DependencyProperty.RegisterReadOnly(
                nameof(TextoVacioEfectivo), typeof(string), typeof(SelectorGalneRen),
                new PropertyMetadata("No hay opciones disponibles"));

        public static readonly DependencyProperty TextoVacioEfectivoProperty =
            TextoVacioEfectivoPropertyKey.DependencyProperty;

        public static readonly DependencyProperty IconoProperty = DependencyProperty.Register(
            nameof(Icono), typeof(SymbolRegular), typeof(SelectorGalneRen),
            new PropertyMetadata(SymbolRegular.Empty, OnIconoChanged));

        public string TextoVacioEfectivo
        {
            get => (string)GetValue(TextoVacioEfectivoProperty);
            private set => SetValue(TextoVacioEfectivoPropertyKey, value);
        }

        /// <summary>
        /// The default of -1 means no selection, which the keyboard handler treats as "before the
        /// first item" when moving down.
        /// </summary>
        public static readonly DependencyProperty SelectedIndexProperty = DependencyProperty.Register(
            nameof(SelectedIndex), typeof(int), typeof(SelectorGalneRen),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedIndexChanged));

        /// <summary>
        /// Registered separately from the inner combo's event and raised with the inner event's
        /// removed and added items, so handlers attached to this control see the same change data.
        /// </summary>
        public static readonly RoutedEvent SelectionChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(SelectionChanged), RoutingStrategy.Bubble, typeof(SelectionChangedEventHandler), typeof(SelectorGalneRen));

        public event SelectionChangedEventHandler SelectionChanged { add => AddHandler(SelectionChangedEvent, value); remove => RemoveHandler(SelectionChangedEvent, value); }

        // --- Accessors ---
        public IEnumerable ItemsSource { get => (IEnumerable)GetValue(ItemsSourceProperty); set => SetValue(ItemsSourceProperty, value); }
        public object SelectedItem { get => GetValue(SelectedItemProperty); set => SetValue(SelectedItemProperty, value); }
        public object SelectedValue { get => GetValue(SelectedValueProperty); set => SetValue(SelectedValueProperty, value); }
        public string SelectedValuePath { get => (string)GetValue(SelectedValuePathProperty); set => SetValue(SelectedValuePathProperty, value); }
        public string DisplayMemberPath { get => (string)GetValue(DisplayMemberPathProperty); set => SetValue(DisplayMemberPathProperty, value); }
        public DataTemplate ItemTemplate { get => (DataTemplate)GetValue(ItemTemplateProperty); set => SetValue(ItemTemplateProperty, value); }

        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }
        public string PlaceholderVacio { get => (string)GetValue(PlaceholderVacioProperty); set => SetValue(PlaceholderVacioProperty, value); }

        /// <summary>
        /// Together with the ContentProperty attribute, this lets child elements written in XAML go
        /// straight into the inner combo's item list.
        /// </summary>
        public ItemCollection Items => ComboInterno.Items;
        /// <summary>
        /// Only a non-null Style is forwarded, so clearing ItemContainerStyle leaves the last style
        /// in place on the inner combo.
        /// </summary>
        private static void OnItemContainerStyleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl && ctrl.ComboInterno != null)
            {
                if (e.NewValue is Style nuevoEstilo)
                {
                    ctrl.ComboInterno.ItemContainerStyle = nuevoEstilo;
                }
            }
        }
        public Style ItemContainerStyle { get => (Style)GetValue(ItemContainerStyleProperty); set => SetValue(ItemContainerStyleProperty, value); }

        public SymbolRegular Icono { get => (SymbolRegular)GetValue(IconoProperty); set => SetValue(IconoProperty, value); }
        public int SelectedIndex { get => (int)GetValue(SelectedIndexProperty); set => SetValue(SelectedIndexProperty, value); }

        /// <summary>
        /// The control itself is made focusable and a tab stop, and the GotFocus handler then moves
        /// focus on to ComboInterno, so tabbing in lands keyboard input in the combo.
        /// </summary>
        public SelectorGalneRen()
        {
            InitializeComponent();

            Focusable = true;
            IsTabStop = true;

            // The AutomationId is copied on Loaded because markup sets attached values after the
            // constructor has run. It is copied once, so later changes are not forwarded.
            Loaded += (_, _) =>
            {
                var id = AutomationProperties.GetAutomationId(this);
                if (!string.IsNullOrEmpty(id) && ComboInterno != null)
                {
                    AutomationProperties.SetAutomationId(ComboInterno, id);
                }
            };

            GotFocus += (_, _) =>
            {
                if (!ComboInterno.IsKeyboardFocusWithin)
                {
                    ComboInterno.Focus();
                }
            };

            // The same handler is attached to the control and to the inner combo. Each branch that
            // acts sets Handled, and later handlers on the route then skip an already handled key,
            // so the key is not processed twice.
            PreviewKeyDown += SelectorGalneRen_PreviewKeyDown;
            ComboInterno.PreviewKeyDown += SelectorGalneRen_PreviewKeyDown;

            // Sets the initial placeholder state before any property has been assigned.
            ActualizarEstadoVisual();
        }

        /// <summary>
        /// Moves the CollectionChanged subscription from the old source to the new one, so adds and
        /// removes refresh the placeholder. Without the unsubscribe, a replaced collection would
        /// still trigger refreshes and keep a reference to this control.
        /// </summary>
        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl)
            {
                if (e.OldValue is INotifyCollectionChanged oldNotify)
                    oldNotify.CollectionChanged -= ctrl.ItemsSource_CollectionChanged;

                if (e.NewValue is INotifyCollectionChanged newNotify)
                    newNotify.CollectionChanged += ctrl.ItemsSource_CollectionChanged;

                ctrl.ActualizarEstadoVisual();
            }
        }

        private void ItemsSource_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            ActualizarEstadoVisual();
        }

        /// <summary>
        /// The comparison uses reference inequality on object, so boxed value types with equal
        /// values still count as different and are reassigned.
        /// </summary>
        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl)
            {
                if (ctrl.ComboInterno != null && ctrl.ComboInterno.SelectedItem != e.NewValue)
                {
                    ctrl.ComboInterno.SelectedItem = e.NewValue;
                }
                ctrl.ActualizarEstadoVisual();
            }
        }

        /// <summary>
        /// Like SelectedItem, this is pushed to the inner combo only when it differs by reference,
        /// which keeps the copy-back in ComboInterno_SelectionChanged from re-entering
        /// indefinitely.
        /// </summary>
        private static void OnSelectedValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl)
            {
                if (ctrl.ComboInterno != null && ctrl.ComboInterno.SelectedValue != e.NewValue)
                {
                    ctrl.ComboInterno.SelectedValue = e.NewValue;
                }
                ctrl.ActualizarEstadoVisual();
            }
        }

        /// <summary>
        /// Compares as int, so the echo from ComboInterno_SelectionChanged stops here; any other
        /// value, including -1, is handed to the inner combo as is.
        /// </summary>
        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl)
            {
                if (e.NewValue is int newValue && ctrl.ComboInterno.SelectedIndex != newValue)
                {
                    ctrl.ComboInterno.SelectedIndex = newValue;
                }
                ctrl.ActualizarEstadoVisual();
            }
        }

        private static void OnPlaceholderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl)
            {
                ctrl.ActualizarEstadoVisual();
            }
        }

        /// <summary>
        /// The icon collapses only when Icono is SymbolRegular.Empty, and any other symbol makes it
        /// visible.
        /// </summary>
        private static void OnIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SelectorGalneRen ctrl)
            {
                ctrl.IconoIzquierda.Visibility = ctrl.Icono != SymbolRegular.Empty ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Focusing on preview, before the click is processed, keeps keyboard focus inside the
        /// combo when the user clicks the surrounding border.
        /// </summary>
        private void ContenedorBorder_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!ComboInterno.IsKeyboardFocusWithin)
            {
                ComboInterno.Focus();
            }
        }

        /// <summary>
        /// Only clicks outside ComboInterno toggle the dropdown; clicks inside it are left to the
        /// combo's own handling so the dropdown is not toggled twice. Handled stops the click from
        /// bubbling further.
        /// </summary>
        private void ContenedorBorder_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.OriginalSource is DependencyObject source &&
                !ComboInterno.IsAncestorOf(source) &&
                e.OriginalSource != ComboInterno)
            {
                ComboInterno.IsDropDownOpen = !ComboInterno.IsDropDownOpen;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Down and Up open a closed dropdown and also move the selection one step, wrapping at
        /// both ends. For example, with 3 items, Down from index 2 goes to 0, and Down from -1 goes
        /// to 0. With no items, the keys only open the dropdown.
        /// </summary>
        private void SelectorGalneRen_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            int itemCount = ComboInterno.Items.Count;

            if (e.Key == Key.Down)
            {
                if (!ComboInterno.IsDropDownOpen)
                {
                    ComboInterno.IsDropDownOpen = true;

                    if (itemCount > 0)
                    {
                        if (ComboInterno.SelectedIndex < itemCount - 1)
                        {
                            ComboInterno.SelectedIndex++;
                        }
                        else
                        {
                            ComboInterno.SelectedIndex = 0;
                        }
                    }
                }
                else if (itemCount > 0)
                {
                    if (ComboInterno.SelectedIndex < itemCount - 1)
                    {
                        ComboInterno.SelectedIndex++;
                    }
                    else
                    {
                        ComboInterno.SelectedIndex = 0;
                    }
                }

                DesplazarElementoASeleccion();
                e.Handled = true;
            }
            else if (e.Key == Key.Up)
            {
                // The Up branch mirrors Down. With 3 items, Up from 0 or from -1 goes to the last
                // index, 2, because neither value is greater than 0.
                if (!ComboInterno.IsDropDownOpen)
                {
                    ComboInterno.IsDropDownOpen = true;

                    if (itemCount > 0)
                    {
                        if (ComboInterno.SelectedIndex > 0)
                        {
                            ComboInterno.SelectedIndex--;
                        }
                        else
                        {
                            ComboInterno.SelectedIndex = itemCount - 1;
                        }
                    }
                }
                else if (itemCount > 0)
                {
                    if (ComboInterno.SelectedIndex > 0)
                    {
                        ComboInterno.SelectedIndex--;
                    }
                    else
                    {
                        ComboInterno.SelectedIndex = itemCount - 1;
                    }
                }

                DesplazarElementoASeleccion();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                if (ComboInterno.IsDropDownOpen)
                {
                    ComboInterno.IsDropDownOpen = false;
                    e.Handled = true;
                }
                else if (e.Key == Key.Space || (e.Key == Key.Down && Keyboard.Modifiers.HasFlag(ModifierKeys.Alt)))
                {
                    ComboInterno.IsDropDownOpen = true;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Escape)
            {
                if (ComboInterno.IsDropDownOpen)
                {
                    ComboInterno.IsDropDownOpen = false;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Deferred to Loaded priority so that containers created by opening the dropdown or
        /// changing the selection exist before lookup. ContainerFromIndex returns null for an item
        /// with no generated container, and then nothing scrolls.
        /// </summary>
        private void DesplazarElementoASeleccion()
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (ComboInterno.SelectedIndex >= 0)
                {
                    if (ComboInterno.ItemContainerGenerator.ContainerFromIndex(ComboInterno.SelectedIndex) is FrameworkElement elementoVisual)
                    {
                        elementoVisual.BringIntoView();
                    }
                }
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Highlights the border with the accent brush at thickness 2 while the list is open.
        /// FindResource throws if the resource key cannot be resolved from this control.
        /// </summary>
        private void ComboInterno_DropDownOpened(object sender, EventArgs e)
        {
            if (!ComboInterno.IsKeyboardFocusWithin)
            {
                ComboInterno.Focus();
            }

            ContenedorBorder.BorderBrush = (Brush)FindResource("AcentoPrincipalBrush");
            ContenedorBorder.BorderThickness = new Thickness(2);

            DesplazarElementoASeleccion();
        }

        /// <summary>
        /// Restores the normal border only when keyboard focus has left the combo; if focus is
        /// still inside, the accent border stays after closing.
        /// </summary>
        private void ComboInterno_DropDownClosed(object sender, EventArgs e)
        {
            if (!ComboInterno.IsKeyboardFocusWithin)
            {
                ContenedorBorder.BorderBrush = (Brush)FindResource("BordeBrush");
                ContenedorBorder.BorderThickness = new Thickness(1.5);
            }
        }

        /// <summary>
        /// Each assignment below runs the matching outer callback, which finds the inner combo
        /// already holding the value and only refreshes the visual state. The index is copied last,
        /// after the item and value.
        /// </summary>
        private void ComboInterno_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (SelectedValue != ComboInterno.SelectedValue)
            {
                SelectedValue = ComboInterno.SelectedValue;
            }
            if (SelectedItem != ComboInterno.SelectedItem)
            {
                SelectedItem = ComboInterno.SelectedItem;
            }
            if (SelectedIndex != ComboInterno.SelectedIndex)
            {
                SelectedIndex = ComboInterno.SelectedIndex;
            }

            // Refreshed here as well, because the inequality checks above may skip every property
            // callback.
            ActualizarEstadoVisual();

            DesplazarElementoASeleccion();

            // Raised after the outer properties are updated, so handlers reading SelectedItem,
            // SelectedValue or SelectedIndex see the new selection.
            RaiseEvent(new SelectionChangedEventArgs(SelectionChangedEvent, e.RemovedItems, e.AddedItems));
        }

        private void ActualizarEstadoVisual()
        {
            // Property callbacks can run before the named template elements exist, so the refresh
            // quietly does nothing until they do.
            if (ComboInterno == null || TxtPlaceholder == null) return;

            int cantidadElementos = ContarElementos();
            // A selection counts only when items exist, so stale selection values over an empty
            // list still show the empty-list text. Otherwise a non-null item, a value with
            // non-empty text, or an index of 0 or more is enough. For example, with 4 items, index
            // -1 and a null item, the placeholder is shown.
            bool haySeleccion = cantidadElementos > 0 &&
                                (ComboInterno.SelectedItem != null ||
                                 (ComboInterno.SelectedValue != null && !string.IsNullOrEmpty(ComboInterno.SelectedValue.ToString())) ||
                                 ComboInterno.SelectedIndex >= 0);

            // TextoVacioEfectivo is updated on every refresh, even when a selection hides the
            // placeholder, so anything bound to it always has the current empty-list text.
            string textoModoVacio = !string.IsNullOrWhiteSpace(PlaceholderVacio) ? PlaceholderVacio : "No hay opciones disponibles";
            TextoVacioEfectivo = textoModoVacio;

            if (haySeleccion)
            {
                TxtPlaceholder.Visibility = Visibility.Collapsed;
            }
            else
            {
                // With zero items the empty-list text wins. Otherwise Placeholder is used, with
                // the generic prompt when Placeholder is blank.
                string textoMostrado = cantidadElementos == 0
                    ? textoModoVacio
                    : (!string.IsNullOrWhiteSpace(Placeholder)
                       ? Placeholder
                       : "Seleccione una opción");

                TxtPlaceholder.Text = textoMostrado;
                TxtPlaceholder.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Uses the inner combo's item count when it is above zero. Only when that count is zero
        /// does it measure ItemsSource directly, which covers a source whose items the inner list
        /// does not hold.
        /// </summary>
        private int ContarElementos()
        {
            if (ComboInterno?.Items != null && ComboInterno.Items.Count > 0)
            {
                return ComboInterno.Items.Count;
            }
            if (ItemsSource == null) return 0;

            if (ItemsSource is System.Collections.ICollection coll)
                return coll.Count;

            if (ItemsSource is System.Collections.IList list)
                return list.Count;

            // A plain enumerable is counted by walking it fully on every refresh, so the cost
            // grows with its size, and a sequence that can be enumerated only once would be
            // consumed here.
            int count = 0;
            foreach (var _ in ItemsSource)
                count++;
            return count;
        }
    }
}
