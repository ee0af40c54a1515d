/*
 * A date picker user control shows the chosen date as formatted text, or a placeholder, and opens
 * a popup with a six-week day grid for picking a date. The dependency properties Fecha,
 * FechaMinima, FechaMaxima and the format settings feed two refresh routines:
 * ActualizarEstadoVisual updates the field, and RegenerarCuadriculaCalendario rebuilds DiasDelMes
 * from _mesVisualizado, the month state shared with the navigation buttons. Loaded subscribes to
 * the host window and the nearest ScrollViewer so the popup closes on outside clicks,
 * deactivation, moves, resizes and scrolling, and Unloaded detaches those handlers. Day buttons,
 * the today button and the clear buttons all write Fecha, which binds two-way by default.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace GalneRen.Interfaz.Controles
{
    public partial class CampoFechaGalneRen : UserControl
    {
        /// <summary>
        /// Fixed culture for month names and date text, so the output does not follow the thread's
        /// current culture.
        /// </summary>
        private static readonly CultureInfo CulturaEsMx = new("es-MX");

        /// <summary>
        /// Kept so Unloaded can detach exactly the handlers Loaded attached to this window.
        /// </summary>
        private Window? _ventanaPadre;
        private ScrollViewer? _parentScrollViewer;

        /// <summary>
        /// Bound to ItemsDias; every regeneration clears it and refills it with 42 entries.
        /// </summary>
        public ObservableCollection<DiaCalendarioItem> DiasDelMes { get; } = new();
        /// <summary>
        /// Only its year and month are read by the grid builder. Navigation shifts it by whole
        /// months, and it is reset from Fecha, or today, when the popup opens and whenever Fecha
        /// gets a value.
        /// </summary>
        private DateTime _mesVisualizado = DateTime.Today;

        /// <summary>
        /// Two-way by default, so a plain XAML binding receives the picked date without declaring
        /// Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty FechaProperty =
            DependencyProperty.Register(nameof(Fecha), typeof(DateTime?), typeof(CampoFechaGalneRen),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnFechaChanged));

        /// <summary>
        /// Bounds are inclusive and compared by date only; a change rebuilds the grid only while
        /// the popup is open, since opening rebuilds it anyway.
        /// </summary>
        public static readonly DependencyProperty FechaMinimaProperty =
            DependencyProperty.Register(nameof(FechaMinima), typeof(DateTime?), typeof(CampoFechaGalneRen),
                new PropertyMetadata(null, OnRangoChanged));

        public static readonly DependencyProperty FechaMaximaProperty =
            DependencyProperty.Register(nameof(FechaMaxima), typeof(DateTime?), typeof(CampoFechaGalneRen),
                new PropertyMetadata(null, OnRangoChanged));

        public static readonly DependencyProperty PlaceholderProperty =
            DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(CampoFechaGalneRen),
                new PropertyMetadata("dd/mm/aaaa", OnVisualPropChanged));

        public static readonly DependencyProperty IconoProperty =
            DependencyProperty.Register(nameof(Icono), typeof(Wpf.Ui.Controls.SymbolRegular), typeof(CampoFechaGalneRen),
                new PropertyMetadata(Wpf.Ui.Controls.SymbolRegular.CalendarLtr));

        public static readonly DependencyProperty FormatoFechaProperty =
            DependencyProperty.Register(nameof(FormatoFecha), typeof(string), typeof(CampoFechaGalneRen),
                new PropertyMetadata("dd/MM/yyyy", OnVisualPropChanged));

        /// <summary>
        /// The clear button is shown only when this is true and a date is set.
        /// </summary>
        public static readonly DependencyProperty PermitirLimpiarProperty =
            DependencyProperty.Register(nameof(PermitirLimpiar), typeof(bool), typeof(CampoFechaGalneRen),
                new PropertyMetadata(false, OnVisualPropChanged));

        /// <summary>
        /// Written only by RegenerarCuadriculaCalendario, through the private setter below.
        /// </summary>
        public static readonly DependencyProperty TituloMesAnioProperty =
            DependencyProperty.Register(nameof(TituloMesAnio), typeof(string), typeof(CampoFechaGalneRen),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Written only by ActualizarEstadoVisual; empty while Fecha is null.
        /// </summary>
        public static readonly DependencyProperty TextoFechaFormateadaProperty =
            DependencyProperty.Register(nameof(TextoFechaFormateada), typeof(string), typeof(CampoFechaGalneRen),
                new PropertyMetadata(string.Empty));

        public CampoFechaGalneRen()
        {
            InitializeComponent();
            ItemsDias.ItemsSource = DiasDelMes;

            Loaded += CampoFechaGalneRen_Loaded;
            Unloaded += CampoFechaGalneRen_Unloaded;
            PreviewKeyDown += CampoFechaGalneRen_PreviewKeyDown;
        }

        private void CampoFechaGalneRen_Loaded(object sender, RoutedEventArgs e)
        {
            // GetWindow returns null when the control is not inside a Window; outside-click and
            // window-change closing are then inactive.
            _ventanaPadre = Window.GetWindow(this);
            if (_ventanaPadre != null)
            {
                _ventanaPadre.PreviewMouseDown += VentanaPadre_PreviewMouseDown;
                // These window events close the popup, because the popup is a separate top-level
                // window and does not follow the host when it moves, resizes or changes state.
                _ventanaPadre.Deactivated += VentanaPadre_CerrarPopup;
                _ventanaPadre.StateChanged += VentanaPadre_CerrarPopup;
                _ventanaPadre.LocationChanged += VentanaPadre_CerrarPopup;
                _ventanaPadre.SizeChanged += VentanaPadre_CerrarPopup;
            }

            // Only the nearest ScrollViewer ancestor is watched; scrolling in outer scroll
            // containers does not close the popup.
            _parentScrollViewer = BuscarPadre<ScrollViewer>(this);
            if (_parentScrollViewer != null)
            {
                _parentScrollViewer.ScrollChanged += ParentScrollViewer_ScrollChanged;
            }

            // Copies an AutomationId set on the control onto the clickable border, so UI
            // automation can find the element that opens the popup.
            var idInstancia = AutomationProperties.GetAutomationId(this);
            if (!string.IsNullOrEmpty(idInstancia))
            {
                AutomationProperties.SetAutomationId(ContenedorBorder, idInstancia);
            }

            // Prevenir sobreescritura si se seteó manualmente en XAML
            if (ItemsDias.ItemsSource == null)
            {
                ItemsDias.ItemsSource = DiasDelMes;
            }

            // Syncs the text, placeholder and clear-button visibility with whatever Fecha holds at
            // load time.
            ActualizarEstadoVisual();
        }

        private void CampoFechaGalneRen_Unloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors Loaded. Nulling the references means a later Loaded, for example after the
            // control is re-parented, subscribes afresh without leaving handlers on the old
            // window.
            if (_ventanaPadre != null)
            {
                _ventanaPadre.PreviewMouseDown -= VentanaPadre_PreviewMouseDown;
                _ventanaPadre.Deactivated -= VentanaPadre_CerrarPopup;
                _ventanaPadre.StateChanged -= VentanaPadre_CerrarPopup;
                _ventanaPadre.LocationChanged -= VentanaPadre_CerrarPopup;
                _ventanaPadre.SizeChanged -= VentanaPadre_CerrarPopup;
                _ventanaPadre = null;
            }

            if (_parentScrollViewer != null)
            {
                _parentScrollViewer.ScrollChanged -= ParentScrollViewer_ScrollChanged;
                _parentScrollViewer = null;
            }
        }

        private void VentanaPadre_CerrarPopup(object? sender, EventArgs e)
        {
            if (PopupCalendario.IsOpen)
            {
                PopupCalendario.IsOpen = false;
            }
        }

        private void ParentScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (PopupCalendario.IsOpen)
            {
                // A change of 1 pixel or less is ignored, so tiny layout-driven offsets keep the
                // popup open; a VerticalChange of 0.5 keeps it, 12 closes it.
                if (Math.Abs(e.VerticalChange) > 1.0 || Math.Abs(e.HorizontalChange) > 1.0)
                {
                    PopupCalendario.IsOpen = false;
                }
            }
        }

        /// <summary>
        /// Runs on the tunneling phase for every click in the window, before any child sees it.
        /// Clicks on the control itself are left open here, so ContenedorBorder_MouseLeftButtonDown
        /// can do the toggling.
        /// </summary>
        private void VentanaPadre_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!PopupCalendario.IsOpen) return;

            var pos = e.GetPosition(this);
            // Hit test by bounds in the control's own coordinates: for a 200x32 control, a click
            // at (250, 10) is outside, while (50, 10) is inside.
            bool isOverControlContainer = pos.X >= 0.0 && pos.X <= this.ActualWidth && pos.Y >= 0.0 && pos.Y <= this.ActualHeight;

            bool isOverPopup = false;
            if (PopupCalendario.Child is FrameworkElement child)
            {
                // GetPosition also maps into the popup child's coordinates, even though the child
                // lives in the popup's own window.
                var posPopup = e.GetPosition(child);
                isOverPopup = posPopup.X >= 0.0 && posPopup.X <= child.ActualWidth && posPopup.Y >= 0.0 && posPopup.Y <= child.ActualHeight;
            }

            if (!isOverControlContainer && !isOverPopup)
            {
                PopupCalendario.IsOpen = false;
            }
        }


        public DateTime? Fecha { get => (DateTime?)GetValue(FechaProperty); set => SetValue(FechaProperty, value); }
        public DateTime? FechaMinima { get => (DateTime?)GetValue(FechaMinimaProperty); set => SetValue(FechaMinimaProperty, value); }
        public DateTime? FechaMaxima { get => (DateTime?)GetValue(FechaMaximaProperty); set => SetValue(FechaMaximaProperty, value); }
        public string Placeholder { get => (string)GetValue(PlaceholderProperty); set => SetValue(PlaceholderProperty, value); }

        public Wpf.Ui.Controls.SymbolRegular Icono { get => (Wpf.Ui.Controls.SymbolRegular)GetValue(IconoProperty); set => SetValue(IconoProperty, value); }
        public string FormatoFecha { get => (string)GetValue(FormatoFechaProperty); set => SetValue(FormatoFechaProperty, value); }
        public bool PermitirLimpiar { get => (bool)GetValue(PermitirLimpiarProperty); set => SetValue(PermitirLimpiarProperty, value); }
        public string TituloMesAnio { get => (string)GetValue(TituloMesAnioProperty); private set => SetValue(TituloMesAnioProperty, value); }
        public string TextoFechaFormateada { get => (string)GetValue(TextoFechaFormateadaProperty); private set => SetValue(TextoFechaFormateadaProperty, value); }

        /// <summary>
        /// A new non-null date moves the visible month to that date's month, while null keeps the
        /// current month. The grid is rebuilt only when it is visible, so the selection highlight
        /// moves.
        /// </summary>
        private static void OnFechaChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CampoFechaGalneRen control)
            {
                if (control.Fecha.HasValue) control._mesVisualizado = control.Fecha.Value;

                control.ActualizarEstadoVisual();
                if (control.PopupCalendario != null && control.PopupCalendario.IsOpen)
                {
                    control.RegenerarCuadriculaCalendario();
                }
            }
        }

        private static void OnRangoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CampoFechaGalneRen control && control.PopupCalendario != null && control.PopupCalendario.IsOpen)
            {
                control.RegenerarCuadriculaCalendario();
            }
        }

        private static void OnVisualPropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CampoFechaGalneRen control) control.ActualizarEstadoVisual();
        }

        /// <summary>
        /// Builds a Sunday-first grid: DayOfWeek gives Sunday as 0, so a month starting on
        /// Wednesday (3) begins three days earlier. Forty-two cells always fit, because at most 6
        /// leading days plus 31 days is 37.
        /// </summary>
        private void RegenerarCuadriculaCalendario()
        {
            DiasDelMes.Clear();

            int anio = _mesVisualizado.Year;
            int mes = _mesVisualizado.Month;

            var nombreMeses = CulturaEsMx.DateTimeFormat.GetMonthName(mes);
            // es-MX month names are lowercase, so "marzo" becomes "Marzo" for the title.
            if (nombreMeses.Length > 0) nombreMeses = char.ToUpper(nombreMeses[0]) + nombreMeses.Substring(1);
            TituloMesAnio = $"{nombreMeses} {anio}";

            var primerDiaDelMes = new DateTime(anio, mes, 1);
            int diaSemanaInicio = (int)primerDiaDelMes.DayOfWeek;

            var inicioCalendario = primerDiaDelMes.AddDays(-diaSemanaInicio);
            var hoy = DateTime.Today;
            var fechaSeleccionadaNormalizada = Fecha?.Date;

            for (int i = 0; i < 42; i++)
            {
                var diaCalendario = inicioCalendario.AddDays(i);
                // False for the leading and trailing days borrowed from the neighbouring months.
                bool esMesActual = diaCalendario.Month == mes && diaCalendario.Year == anio;
                bool esHoy = diaCalendario.Date == hoy;
                // Compares date parts only, so a Fecha carrying a time of day still highlights its
                // day.
                bool esSeleccionado = fechaSeleccionadaNormalizada.HasValue && diaCalendario.Date == fechaSeleccionadaNormalizada.Value;

                bool estaHabilitado = true;
                // Out-of-range days stay in the grid but are marked disabled; BtnDia_Click ignores
                // them.
                if (FechaMinima.HasValue && diaCalendario.Date < FechaMinima.Value.Date) estaHabilitado = false;
                if (FechaMaxima.HasValue && diaCalendario.Date > FechaMaxima.Value.Date) estaHabilitado = false;

                DiasDelMes.Add(new DiaCalendarioItem
                {
                    Fecha = diaCalendario,
                    EsMesActual = esMesActual,
                    EsHoy = esHoy,
                    EsSeleccionado = esSeleccionado,
                    EstaHabilitado = estaHabilitado
                });
            }
        }

        /// <summary>
        /// Called on load, on Fecha changes and on placeholder, format or PermitirLimpiar changes;
        /// it never touches the popup grid.
        /// </summary>
        private void ActualizarEstadoVisual()
        {
            if (Fecha.HasValue)
            {
                TextoFechaFormateada = Fecha.Value.ToString(FormatoFecha, CulturaEsMx);
                TxtFecha.Visibility = Visibility.Visible;
                TxtPlaceholder.Visibility = Visibility.Collapsed;
                BtnLimpiar.Visibility = PermitirLimpiar ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                TextoFechaFormateada = string.Empty;
                TxtFecha.Visibility = Visibility.Collapsed;
                TxtPlaceholder.Visibility = Visibility.Visible;
                BtnLimpiar.Visibility = Visibility.Collapsed;
            }
        }


        private void ContenedorBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Presses that start inside the clear button are left to that button's handlers
            // instead of toggling the popup.
            if (e.OriginalSource is DependencyObject source && EsDescendienteDe(source, BtnLimpiar))
            {
                return;
            }

            PopupCalendario.IsOpen = !PopupCalendario.IsOpen;
            // Marks the click handled so ancestors further up the bubbling route do not react to
            // the same click.
            e.Handled = true;
        }

        private void PopupCalendario_Opened(object sender, EventArgs e)
        {
            // Re-attaches the item source in case something cleared it after construction.
            if (ItemsDias.ItemsSource == null)
            {
                ItemsDias.ItemsSource = DiasDelMes;
            }

            // Each opening discards earlier month navigation and shows the selected date's month,
            // or the current month if no date is set.
            _mesVisualizado = Fecha ?? DateTime.Today;
            RegenerarCuadriculaCalendario();
        }

        private void PopupCalendario_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Clears on press rather than on click; the same clearing also runs in BtnLimpiar_Click,
        /// and clearing twice only sets null again.
        /// </summary>
        private void BtnLimpiar_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Setting null fires OnFechaChanged, which swaps the text back to the placeholder and
            // hides this button.
            Fecha = null;
            if (PopupCalendario.IsOpen) PopupCalendario.IsOpen = false;
            e.Handled = true;
        }

        private void BtnLimpiar_Click(object sender, RoutedEventArgs e)
        {
            Fecha = null;
            if (PopupCalendario.IsOpen) PopupCalendario.IsOpen = false;
            e.Handled = true;
        }

        private void BtnLimpiarPopup_Click(object sender, RoutedEventArgs e)
        {
            Fecha = null;
            PopupCalendario.IsOpen = false;
            e.Handled = true;
        }

        private void BtnMesAnterior_Click(object sender, RoutedEventArgs e)
        {
            // AddMonths clamps the day to the target month's length, which is harmless since only
            // year and month are used.
            _mesVisualizado = _mesVisualizado.AddMonths(-1);
            RegenerarCuadriculaCalendario();
            e.Handled = true;
        }

        private void BtnMesSiguiente_Click(object sender, RoutedEventArgs e)
        {
            _mesVisualizado = _mesVisualizado.AddMonths(1);
            RegenerarCuadriculaCalendario();
            e.Handled = true;
        }

        private void BtnDia_Click(object sender, RoutedEventArgs e)
        {
            // DataContext is the DiaCalendarioItem behind the clicked cell; clicks on disabled
            // days are swallowed without changing Fecha.
            if (sender is Button btn && btn.DataContext is DiaCalendarioItem diaItem && diaItem.EstaHabilitado)
            {
                Fecha = diaItem.Fecha;
                PopupCalendario.IsOpen = false;
            }
            e.Handled = true;
        }

        private void BtnSeleccionarHoy_Click(object sender, RoutedEventArgs e)
        {
            // DateTime.Today has no time part, so the stored value matches the grid cell exactly.
            Fecha = DateTime.Today;
            PopupCalendario.IsOpen = false;
            e.Handled = true;
        }

        private void BtnCerrar_Click(object sender, RoutedEventArgs e)
        {
            PopupCalendario.IsOpen = false;
            e.Handled = true;
        }

        /// <summary>
        /// Enter, Down or F4 open a closed popup and Escape closes an open one; every other key
        /// passes through unhandled.
        /// </summary>
        private void CampoFechaGalneRen_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Enter || e.Key == Key.Down || e.Key == Key.F4) && !PopupCalendario.IsOpen)
            {
                PopupCalendario.IsOpen = true;
                e.Handled = true;
            }
            else if (e.Key == Key.Escape && PopupCalendario.IsOpen)
            {
                PopupCalendario.IsOpen = false;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Walks up the visual tree from origen, including origen itself, until the root, returning
        /// true on reference equality with objetivo.
        /// </summary>
        private static bool EsDescendienteDe(DependencyObject? origen, DependencyObject objetivo)
        {
            for (var actual = origen; actual != null; actual = VisualTreeHelper.GetParent(actual))
            {
                if (ReferenceEquals(actual, objetivo))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts from the parent, so the child itself never matches; returns the first ancestor of
        /// type T, or null at the root.
        /// </summary>
        private static T? BuscarPadre<T>(DependencyObject objetoHijo) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(objetoHijo);
            while (parent != null)
            {
                if (parent is T objetivo) return objetivo;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }
    }
}
