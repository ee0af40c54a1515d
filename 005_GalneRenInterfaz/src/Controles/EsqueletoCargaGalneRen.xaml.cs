/*
 * Shows a loading placeholder with an optional message, one of three placeholder panels and a
 * looping shimmer storyboard taken from the control's resources. Two dependency properties do more
 * than store a value: changing MostrarMensaje rewrites VisibilidadMensaje, and changing Modo shows
 * exactly one of the three panels. The shimmer runs only while the control is loaded and visible,
 * and both the start and stop paths swallow any exception.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GalneRen.Interfaz.Controles
{
    public partial class EsqueletoCargaGalneRen : UserControl
    {
        public static readonly DependencyProperty MensajeCargaProperty =
            DependencyProperty.Register(
                nameof(MensajeCarga),
                typeof(string),
                typeof(EsqueletoCargaGalneRen),
                new PropertyMetadata("Cargando información..."));

        /// <summary>
        /// Its change callback keeps VisibilidadMensaje in step, and the defaults already agree
        /// because true here maps to the Visible default below.
        /// </summary>
        public static readonly DependencyProperty MostrarMensajeProperty =
            DependencyProperty.Register(
                nameof(MostrarMensaje),
                typeof(bool),
                typeof(EsqueletoCargaGalneRen),
                new PropertyMetadata(true, OnMostrarMensajeChanged));

        /// <summary>
        /// In this class it is written only by OnMostrarMensajeChanged, which maps true to Visible
        /// and false to Collapsed.
        /// </summary>
        public static readonly DependencyProperty VisibilidadMensajeProperty =
            DependencyProperty.Register(
                nameof(VisibilidadMensaje),
                typeof(Visibility),
                typeof(EsqueletoCargaGalneRen),
                new PropertyMetadata(Visibility.Visible));

        public static readonly DependencyProperty AlturaCabeceraProperty =
            DependencyProperty.Register(
                nameof(AlturaCabecera),
                typeof(GridLength),
                typeof(EsqueletoCargaGalneRen),
                new PropertyMetadata(new GridLength(35)));

        /// <summary>
        /// The callback fires only when the value actually changes, so with the default Tabla the
        /// panels keep whatever visibility the XAML gives them until Modo is set to another value.
        /// </summary>
        public static readonly DependencyProperty ModoProperty =
            DependencyProperty.Register(
                nameof(Modo),
                typeof(ModoEsqueletoCarga),
                typeof(EsqueletoCargaGalneRen),
                new PropertyMetadata(
                    ModoEsqueletoCarga.Tabla,
                    OnModoChanged));

        /// <summary>
        /// Keeps the started storyboard so DetenerAnimacion stops that same instance; while it is
        /// null the stop call does nothing.
        /// </summary>
        private Storyboard? _storyboardShimmer;

        public EsqueletoCargaGalneRen()
        {
            InitializeComponent();

            Loaded += (_, _) => IniciarAnimacion();
            Unloaded += (_, _) => DetenerAnimacion();
            // Covers hiding without unloading, such as a parent collapsing the skeleton, so the
            // shimmer does not keep running while invisible; NewValue arrives boxed, hence the
            // pattern match on true.
            IsVisibleChanged += (_, e) =>
            {
                if (e.NewValue is true)
                    IniciarAnimacion();
                else
                    DetenerAnimacion();
            };
        }

        public string MensajeCarga
        {
            get => (string)GetValue(MensajeCargaProperty);
            set => SetValue(MensajeCargaProperty, value);
        }

        public bool MostrarMensaje
        {
            get => (bool)GetValue(MostrarMensajeProperty);
            set => SetValue(MostrarMensajeProperty, value);
        }

        public Visibility VisibilidadMensaje
        {
            get => (Visibility)GetValue(VisibilidadMensajeProperty);
            private set => SetValue(VisibilidadMensajeProperty, value);
        }

        public GridLength AlturaCabecera
        {
            get => (GridLength)GetValue(AlturaCabeceraProperty);
            set => SetValue(AlturaCabeceraProperty, value);
        }

        public ModoEsqueletoCarga Modo
        {
            get => (ModoEsqueletoCarga)GetValue(ModoProperty);
            set => SetValue(ModoProperty, value);
        }

        private static void OnMostrarMensajeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is EsqueletoCargaGalneRen esqueleto && e.NewValue is bool mostrarMensaje)
                esqueleto.VisibilidadMensaje = mostrarMensaje ? Visibility.Visible : Visibility.Collapsed;
        }

        private static void OnModoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not EsqueletoCargaGalneRen esqueleto || e.NewValue is not ModoEsqueletoCarga modo)
                return;

            // Each panel is compared against the new mode, so for Tarjetas the table and KPI
            // panels collapse and only the cards panel shows.
            esqueleto.PanelModoTabla.Visibility = modo == ModoEsqueletoCarga.Tabla
                ? Visibility.Visible
                : Visibility.Collapsed;

            esqueleto.PanelModoTarjetas.Visibility = modo == ModoEsqueletoCarga.Tarjetas
                ? Visibility.Visible
                : Visibility.Collapsed;

            esqueleto.PanelModoKpis.Visibility = modo == ModoEsqueletoCarga.Kpis
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        private void IniciarAnimacion()
        {
            try
            {
                // The storyboard is looked up in this control's resources on every start; if the
                // key does not hold a Storyboard, nothing starts.
                if (Resources["AnimacionShimmer"] is Storyboard storyboard)
                {
                    _storyboardShimmer = storyboard;
                    // The second argument makes the storyboard controllable on this element, which
                    // Stop(this) requires to have any effect.
                    _storyboardShimmer.Begin(this, true);
                }
            }
            catch
            {
                // El esqueleto no debe romper la vista si la animación falla.
            }
        }

        private void DetenerAnimacion()
        {
            try
            {
                _storyboardShimmer?.Stop(this);
            }
            catch
            {
                // Se ignora para mantener estable la transición.
            }
        }
    }
}
