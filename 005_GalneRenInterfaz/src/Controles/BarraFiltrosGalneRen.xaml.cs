/*
 * Filter bar control that sets a reporting period and asks the host to refilter. A click on a
 * preset button stores that button's Tag in PeriodoSeleccionado and restyles the presets. It then
 * hands the period to ComandoCambiarPeriodo when that command can run; otherwise it computes
 * FechaInicio/FechaFin locally and runs ComandoFiltrar. The Filtrar button switches the period to
 * "personalizado", so the bound dates are used as they are. Preset highlighting is recomputed
 * after load and after every PeriodoSeleccionado change. Events from the inner filter panel are
 * re-raised with this control as the sender.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using TextBlock = System.Windows.Controls.TextBlock;

namespace GalneRen.Interfaz.Controles
{
    /// <summary>
    /// UserControl reutilizable que combina PanelFiltrosGalneRen con:
    /// - Presets de periodo (Hoy, Ayer, Semana, Mes, Todo)
    /// - Controles de rango de fechas personalizado
    /// - Expander para filtros avanzados (moneda, tipo doc, categoria, etc.)
    /// - Área para acciones extra
    /// </summary>
    public partial class BarraFiltrosGalneRen : UserControl
    {
        /// <summary>
        /// Attached flag that ActualizarEstilosBotonesPeriodo sets to true on the active preset
        /// button and false on every other tagged button. It defaults to false, and AffectsRender
        /// makes a change trigger a redraw.
        /// </summary>
        public static readonly DependencyProperty EsBotonActivoProperty =
            DependencyProperty.RegisterAttached("EsBotonActivo", typeof(bool), typeof(BarraFiltrosGalneRen),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));
                
        public BarraFiltrosGalneRen()
        {
            InitializeComponent();
            
            // Restyling is queued at Loaded dispatcher priority rather than run inline, so it
            // happens after the current load work, once the preset panel and its buttons exist.
            Loaded += (_, _) =>
                Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(ActualizarEstilosBotonesPeriodo));
        }

        /// <summary>
        /// Static get/set pair that lets the attached flag be read and written on any
        /// DependencyObject, including the preset buttons.
        /// </summary>
        public static bool GetEsBotonActivo(DependencyObject obj) => (bool)obj.GetValue(EsBotonActivoProperty);
        public static void SetEsBotonActivo(DependencyObject obj, bool value) => obj.SetValue(EsBotonActivoProperty, value);

        #region Dependency Properties

        /// <summary>
        /// Periodo seleccionado: "hoy", "ayer", "semana", "mes", "todo", "personalizado"
        /// </summary>
        public string PeriodoSeleccionado
        {
            get => (string)GetValue(PeriodoSeleccionadoProperty);
            set => SetValue(PeriodoSeleccionadoProperty, value);
        }
        /// <summary>
        /// Defaults to "hoy" and binds two-way, so a view-model bound to it sees period changes
        /// made by clicks here.
        /// </summary>
        public static readonly DependencyProperty PeriodoSeleccionadoProperty =
            DependencyProperty.Register(nameof(PeriodoSeleccionado), typeof(string), typeof(BarraFiltrosGalneRen),
                new FrameworkPropertyMetadata("hoy", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnPeriodoSeleccionadoChanged));
                    
        /// <summary>
        /// Any change, whether from a click, from code or from a binding, queues a restyle. After a
        /// click, the restyle therefore runs once directly and once more from this queue.
        /// </summary>
        private static void OnPeriodoSeleccionadoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BarraFiltrosGalneRen barra)
            {
                barra.Dispatcher.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(barra.ActualizarEstilosBotonesPeriodo));
            }
        }

        /// <summary>
        /// Fecha de inicio del rango personalizado
        /// </summary>
        public DateTime? FechaInicio
        {
            get => (DateTime?)GetValue(FechaInicioProperty);
            set => SetValue(FechaInicioProperty, value);
        }
        /// <summary>
        /// The date properties bind two-way, so dates written by AplicarPeriodoPorDefecto flow back
        /// to the bound source.
        /// </summary>
        public static readonly DependencyProperty FechaInicioProperty =
            DependencyProperty.Register(nameof(FechaInicio), typeof(DateTime?), typeof(BarraFiltrosGalneRen),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Fecha de fin del rango personalizado
        /// </summary>
        public DateTime? FechaFin
        {
            get => (DateTime?)GetValue(FechaFinProperty);
            set => SetValue(FechaFinProperty, value);
        }
        public static readonly DependencyProperty FechaFinProperty =
            DependencyProperty.Register(nameof(FechaFin), typeof(DateTime?), typeof(BarraFiltrosGalneRen),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Comando ejecutado al cambiar el periodo
        /// </summary>
        public ICommand? ComandoCambiarPeriodo
        {
            get => (ICommand?)GetValue(ComandoCambiarPeriodoProperty);
            set => SetValue(ComandoCambiarPeriodoProperty, value);
        }
        /// <summary>
        /// When this command is executed, its parameter is the clicked button's Tag string, such as
        /// "semana".
        /// </summary>
        public static readonly DependencyProperty ComandoCambiarPeriodoProperty =
            DependencyProperty.Register(nameof(ComandoCambiarPeriodo), typeof(ICommand), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(null));

        /// <summary>
        /// Comando explícito para aplicar/refiltrar.
        /// </summary>
        public ICommand? ComandoFiltrar
        {
            get => (ICommand?)GetValue(ComandoFiltrarProperty);
            set => SetValue(ComandoFiltrarProperty, value);
        }
        /// <summary>
        /// Runs with a null parameter, both after local preset dates are applied and when the
        /// Filtrar button is clicked.
        /// </summary>
        public static readonly DependencyProperty ComandoFiltrarProperty =
            DependencyProperty.Register(nameof(ComandoFiltrar), typeof(ICommand), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(null));

        /// <summary>
        /// Lista de filtros activos que se muestran en chips
        /// </summary>
        public ObservableCollection<FiltroActivoItem>? FiltrosActivos
        {
            get => (ObservableCollection<FiltroActivoItem>?)GetValue(FiltrosActivosProperty);
            set => SetValue(FiltrosActivosProperty, value);
        }
        public static readonly DependencyProperty FiltrosActivosProperty =
            DependencyProperty.Register(nameof(FiltrosActivos), typeof(ObservableCollection<FiltroActivoItem>),
                typeof(BarraFiltrosGalneRen), new PropertyMetadata(null));

        /// <summary>
        /// Contenido personalizado para el área de filtros avanzados
        /// </summary>
        public object? ContenidoFiltrosAvanzados
        {
            get => GetValue(ContenidoFiltrosAvanzadosProperty);
            set => SetValue(ContenidoFiltrosAvanzadosProperty, value);
        }
        public static readonly DependencyProperty ContenidoFiltrosAvanzadosProperty =
            DependencyProperty.Register(nameof(ContenidoFiltrosAvanzados), typeof(object), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(null));

        /// <summary>
        /// Texto del botón que expande filtros avanzados
        /// </summary>
        public string TextoBotonFiltros
        {
            get => (string)GetValue(TextoBotonFiltrosProperty);
            set => SetValue(TextoBotonFiltrosProperty, value);
        }
        public static readonly DependencyProperty TextoBotonFiltrosProperty =
            DependencyProperty.Register(nameof(TextoBotonFiltros), typeof(string), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata("Filtros avanzados"));

        /// <summary>
        /// Mostrar presets de periodo (Hoy, Ayer, Semana, Mes, Todo)
        /// </summary>
        public bool MostrarPresetsPeriodo
        {
            get => (bool)GetValue(MostrarPresetsPeriodoProperty);
            set => SetValue(MostrarPresetsPeriodoProperty, value);
        }
        public static readonly DependencyProperty MostrarPresetsPeriodoProperty =
            DependencyProperty.Register(nameof(MostrarPresetsPeriodo), typeof(bool), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(true));

        /// <summary>
        /// Mostrar controles de rango de fechas personalizado
        /// </summary>
        public bool MostrarRangoPersonalizado
        {
            get => (bool)GetValue(MostrarRangoPersonalizadoProperty);
            set => SetValue(MostrarRangoPersonalizadoProperty, value);
        }
        public static readonly DependencyProperty MostrarRangoPersonalizadoProperty =
            DependencyProperty.Register(nameof(MostrarRangoPersonalizado), typeof(bool), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(true));

        /// <summary>
        /// Mostrar expander de filtros avanzados
        /// </summary>
        public bool MostrarFiltrosAvanzados
        {
            get => (bool)GetValue(MostrarFiltrosAvanzadosProperty);
            set => SetValue(MostrarFiltrosAvanzadosProperty, value);
        }
        public static readonly DependencyProperty MostrarFiltrosAvanzadosProperty =
            DependencyProperty.Register(nameof(MostrarFiltrosAvanzados), typeof(bool), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(true));

        /// <summary>
        /// Mostrar botón "Todo" para mostrar todos los registros
        /// </summary>
        public bool MostrarBotonTodo
        {
            get => (bool)GetValue(MostrarBotonTodoProperty);
            set => SetValue(MostrarBotonTodoProperty, value);
        }
        public static readonly DependencyProperty MostrarBotonTodoProperty =
            DependencyProperty.Register(nameof(MostrarBotonTodo), typeof(bool), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(false));

        /// <summary>
        /// Contenido personalizado para área de acciones extra
        /// </summary>
        public object? AccionesExtra
        {
            get => GetValue(AccionesExtraProperty);
            set => SetValue(AccionesExtraProperty, value);
        }
        public static readonly DependencyProperty AccionesExtraProperty =
            DependencyProperty.Register(nameof(AccionesExtra), typeof(object), typeof(BarraFiltrosGalneRen),
                new PropertyMetadata(null));

        #endregion

        #region Eventos

        /// <summary>
        /// Se dispara cuando se aplican filtros
        /// </summary>
        public event EventHandler? FiltrosAplicados;

        /// <summary>
        /// Se dispara cuando se limpian los filtros
        /// </summary>
        public event EventHandler? FiltrosLimpiados;

        /// <summary>
        /// Se dispara cuando cambia el periodo
        /// </summary>
        public event EventHandler? PeriodoCambiado;

        #endregion

        #region Event Handlers

        private void BtnPeriodo_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose Tag is a string take part. Other senders are ignored and raise no
            // event.
            if (sender is Button btn && btn.Tag is string periodo)
            {
                PeriodoSeleccionado = periodo;
                // Called directly so the highlight updates at once, without waiting for the queued
                // restyle from the property callback.
                ActualizarEstilosBotonesPeriodo();

                // Preferimos comando MVVM (CambiarPeriodoCommand)
                if (ComandoCambiarPeriodo != null && ComandoCambiarPeriodo.CanExecute(periodo))
                    ComandoCambiarPeriodo.Execute(periodo);
                else
                    AplicarPeriodoPorDefecto(periodo);
                // Raised after the period is handled, whether by the command or by the local date
                // calculation.
                PeriodoCambiado?.Invoke(this, EventArgs.Empty);
            }

        }

        /// <summary>
        /// Walks the direct children of the preset panel and marks the button whose trimmed,
        /// lower-cased Tag equals the current period. It also recolours that button's text and
        /// icons.
        /// </summary>
        public void ActualizarEstilosBotonesPeriodo()
        {
            // The panel field is null until InitializeComponent has built the visual tree, so an
            // early call does nothing.
            if (PnlPresetsPeriodo == null)
                return;

            var periodoActual = PeriodoSeleccionado?.Trim().ToLowerInvariant() ?? "hoy";
            if (periodoActual == "todo")
                periodoActual = "todos";

            foreach (var child in PnlPresetsPeriodo.Children)
            {
                if (child is Button btn)
                {
                    var tag = btn.Tag as string;
                    if (tag != null)
                    {
                        bool esActivo = tag.Trim().ToLowerInvariant() == periodoActual;
                        // This flag is set on every tagged button, which clears the mark on the
                        // previously active one.
                        SetEsBotonActivo(btn, esActivo);

                        // Clearing local values lets the style, or the inherited value, supply the
                        // background and border again. Otherwise a value set earlier would stay.
                        btn.ClearValue(Control.BackgroundProperty);
                        btn.ClearValue(Control.BorderBrushProperty);

                        // Text and icon colours are set only when the button content is a
                        // StackPanel. Any other content keeps its current colours.
                        if (btn.Content is StackPanel panel)
                        {
                            foreach (var child2 in panel.Children)
                            {
                                if (child2 is TextBlock tb)
                                {
                                    // FindResource throws when the key cannot be found, so
                                    // TextoPrincipalBrush must be available to this control.
                                    tb.Foreground = esActivo ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("TextoPrincipalBrush");
                                    tb.FontWeight = esActivo ? FontWeights.Bold : FontWeights.SemiBold;
                                }
                                else if (child2 is SymbolIcon icon)
                                {
                                    // Inactive icons use AcentoPrimarioBrush, which has the same
                                    // lookup requirement as the text brush.
                                    icon.Foreground = esActivo ? System.Windows.Media.Brushes.White : (System.Windows.Media.Brush)FindResource("AcentoPrimarioBrush");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Local fallback that sets both dates to midnight values based on DateTime.Today. For
        /// example, on day 15 of a month, "semana" gives day 9 to day 15, seven days inclusive, and
        /// "mes" gives day 1 to day 15.
        /// </summary>
        private void AplicarPeriodoPorDefecto(string periodo)
        {
            var hoy = DateTime.Today;

            switch (periodo.ToLowerInvariant())
            {
                case "hoy":
                    FechaInicio = hoy;
                    FechaFin = hoy;
                    break;
                case "ayer":
                    FechaInicio = hoy.AddDays(-1);
                    FechaFin = hoy.AddDays(-1);
                    break;
                case "semana":
                    // AddDays handles month and year boundaries, so early in a month the start can
                    // fall in the previous month.
                    FechaInicio = hoy.AddDays(-6); // Últimos 7 días
                    FechaFin = hoy;
                    break;
                case "mes":
                    FechaInicio = new DateTime(hoy.Year, hoy.Month, 1);
                    FechaFin = hoy;
                    break;
                case "todos":
                    FechaInicio = new DateTime(2020, 1, 1);
                    FechaFin = hoy;
                    break;
            }

            // The null-conditional call compared with true skips execution both when no command is
            // bound and when CanExecute returns false.
            if (ComandoFiltrar?.CanExecute(null) == true)
                ComandoFiltrar.Execute(null);
        }

        /// <summary>
        /// Applies whatever dates are currently bound. A preset button is highlighted only if its
        /// Tag is "personalizado".
        /// </summary>
        private void BtnFiltrar_Click(object sender, RoutedEventArgs e)
        {
            PeriodoSeleccionado = "personalizado";
            ActualizarEstilosBotonesPeriodo();

            if (ComandoFiltrar?.CanExecute(null) == true)
                ComandoFiltrar.Execute(null);

            // Raised even when ComandoFiltrar is missing or cannot execute.
            FiltrosAplicados?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Re-raises the inner panel's event with this bar as the sender, so subscribers only need
        /// to listen to the bar.
        /// </summary>
        private void PanelFiltrosInterno_FiltrosAplicados(object? sender, EventArgs e)
        {
            FiltrosAplicados?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Limpiar on the inner panel is relayed the same way. The period and dates are not reset
        /// here.
        /// </summary>
        private void PanelFiltrosInterno_FiltrosLimpiados(object? sender, EventArgs e)
        {
            FiltrosLimpiados?.Invoke(this, EventArgs.Empty);
        }

        #endregion
    }
}
