/*
 * A WPF user control that wraps an inner button, BotonInterno, and exposes its text, optional
 * icon, command and loading state as dependency properties. Setting Icono recomputes
 * VisibilidadIcono, and setting IsLoading swaps the content panel for the loading panel and sets
 * PuedePresionar to the opposite value. Clicks on the inner button are passed on as this control's
 * own Click event, but only while IsLoading is false. When the control loads, its automation id is
 * copied to the inner button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;

namespace GalneRen.Interfaz.Controles
{
    /// <summary>
    /// Botón secundario con texto, icono opcional y estado de carga.
    /// </summary>
    public partial class BotonSecundarioGalneRen : System.Windows.Controls.UserControl
    {
        public static readonly DependencyProperty TextoProperty =
            DependencyProperty.Register(nameof(Texto), typeof(string), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata("Cancelar"));

        public static readonly DependencyProperty TextoCargandoProperty =
            DependencyProperty.Register(nameof(TextoCargando), typeof(string), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata("Cargando..."));

        /// <summary>
        /// The change callback runs only when the value actually changes. With the default Empty,
        /// it never fires, so VisibilidadIcono must start at Collapsed to match.
        /// </summary>
        public static readonly DependencyProperty IconoProperty =
            DependencyProperty.Register(nameof(Icono), typeof(Wpf.Ui.Controls.SymbolRegular), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata(Wpf.Ui.Controls.SymbolRegular.Empty, OnIconoChanged));

        /// <summary>
        /// OnIconoChanged overwrites this value on every icon change, so a value set directly only
        /// lasts until Icono changes again.
        /// </summary>
        public static readonly DependencyProperty VisibilidadIconoProperty =
            DependencyProperty.Register(nameof(VisibilidadIcono), typeof(Visibility), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata(Visibility.Collapsed));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register(nameof(Command), typeof(ICommand), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register(nameof(CommandParameter), typeof(object), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata(null));

        /// <summary>
        /// OnIsLoadingChanged only runs on a change. While IsLoading stays at its default false,
        /// the panels keep whatever visibility they started with.
        /// </summary>
        public static readonly DependencyProperty IsLoadingProperty =
            DependencyProperty.Register(nameof(IsLoading), typeof(bool), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata(false, OnIsLoadingChanged));

        /// <summary>
        /// Each IsLoading change overwrites this value, so a value set by a caller is replaced the
        /// next time the loading state toggles.
        /// </summary>
        public static readonly DependencyProperty PuedePresionarProperty =
            DependencyProperty.Register(nameof(PuedePresionar), typeof(bool), typeof(BotonSecundarioGalneRen),
                new PropertyMetadata(true));

        /// <summary>Se produce al pulsar el botón cuando no está cargando.</summary>
        public event RoutedEventHandler Click;

        public BotonSecundarioGalneRen()
        {
            InitializeComponent();
            // The id is read once the control has loaded, so setting it on this control names the
            // inner button for UI automation. A null or empty id leaves the inner button's id
            // unchanged, and an id set after Loaded is only copied if Loaded runs again.
            Loaded += (_, _) =>
            {
                string idAutomatizacion = AutomationProperties.GetAutomationId(this);
                if (!string.IsNullOrEmpty(idAutomatizacion))
                {
                    AutomationProperties.SetAutomationId(BotonInterno, idAutomatizacion);
                }
            };
        }

        /// <summary>Texto del botón.</summary>
        public string Texto
        {
            get => (string)GetValue(TextoProperty);
            set => SetValue(TextoProperty, value);
        }

        /// <summary>Texto mostrado mientras el botón está cargando.</summary>
        public string TextoCargando
        {
            get => (string)GetValue(TextoCargandoProperty);
            set => SetValue(TextoCargandoProperty, value);
        }

        /// <summary>Icono del botón; si no hay ninguno, el icono se oculta.</summary>
        public Wpf.Ui.Controls.SymbolRegular Icono
        {
            get => (Wpf.Ui.Controls.SymbolRegular)GetValue(IconoProperty);
            set => SetValue(IconoProperty, value);
        }

        /// <summary>Visibilidad del icono.</summary>
        public Visibility VisibilidadIcono
        {
            get => (Visibility)GetValue(VisibilidadIconoProperty);
            set => SetValue(VisibilidadIconoProperty, value);
        }

        public ICommand Command
        {
            get => (ICommand)GetValue(CommandProperty);
            set => SetValue(CommandProperty, value);
        }

        public object CommandParameter
        {
            get => GetValue(CommandParameterProperty);
            set => SetValue(CommandParameterProperty, value);
        }

        /// <summary>Indica si el botón está en estado de carga.</summary>
        public bool IsLoading
        {
            get => (bool)GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        /// <summary>Indica si el botón puede pulsarse.</summary>
        public bool PuedePresionar
        {
            get => (bool)GetValue(PuedePresionarProperty);
            set => SetValue(PuedePresionarProperty, value);
        }

        private static void OnIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Both type checks must pass before anything changes. For example, Empty gives
            // Collapsed, and any other symbol gives Visible.
            if (d is BotonSecundarioGalneRen boton && e.NewValue is Wpf.Ui.Controls.SymbolRegular icono)
            {
                boton.VisibilidadIcono = icono != Wpf.Ui.Controls.SymbolRegular.Empty
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private static void OnIsLoadingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is BotonSecundarioGalneRen boton)
            {
                bool cargando = (bool)e.NewValue;
                // For example, setting IsLoading to true hides PanelContenido, shows PanelCarga
                // and sets PuedePresionar to false. Setting it back to false reverses all three.
                boton.PanelContenido.Visibility = cargando ? Visibility.Collapsed : Visibility.Visible;
                boton.PanelCarga.Visibility = cargando ? Visibility.Visible : Visibility.Collapsed;
                boton.PuedePresionar = !cargando;
            }
        }

        private void BotonInterno_Click(object sender, RoutedEventArgs e)
        {
            // A click that reaches the handler while loading is dropped here, even if the inner
            // button still accepts input.
            if (IsLoading)
            {
                return;
            }
            // The event is raised with this control as the sender and the inner button's original
            // event arguments. The null-conditional call does nothing when there are no
            // subscribers.
            Click?.Invoke(this, e);
        }
    }
}
