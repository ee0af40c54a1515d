/*
 * Shows the activation view model in a window, keeps a theme toggle button in step with the theme
 * service, and opens the installation guide. The toggle's icon, label and tooltip are refreshed on
 * load, on every TemaCambiado event and right after the toggle's own save. When the view model
 * raises ActivacionCompletada, the window sets DialogResult to true and closes, so a caller using
 * ShowDialog gets true only on that path.
 */
using System;
using System.Windows;
using GalneRen.Interfaz.ModelosVista.Configuracion;
using GalneRen.Nucleo.Contratos;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Vistas.Configuracion
{
    public partial class VistaActivacion : FluentWindow
    {
        private readonly ModeloVistaActivacion _viewModel;
        private readonly IServicioTema _servicioTema;
        private readonly IServicioAyuda _servicioAyuda;

        public VistaActivacion(ModeloVistaActivacion viewModel, IServicioTema servicioTema, IServicioAyuda servicioAyuda)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _servicioTema = servicioTema;
            _servicioAyuda = servicioAyuda;

            this.DataContext = _viewModel;
            
            // Maximizar la ventana al cargar para mayor visibilidad
            this.Loaded += (_, _) => 
            {
                this.WindowState = WindowState.Maximized;
                ActualizarBotonTema();
            };

            _servicioTema.TemaCambiado += _ => ActualizarBotonTema();
            
            _viewModel.ActivacionCompletada += () =>
            {
                // Setting DialogResult throws InvalidOperationException unless the window was
                // opened with ShowDialog.
                this.DialogResult = true;
                this.Close();
            };
        }

        private void BtnGuiaInstalacion_Click(object sender, RoutedEventArgs e)
        {
            var ventanaGuia = new GalneRen.Interfaz.Vistas.Ayuda.VentanaVisorGuia(_servicioAyuda, "instalacion", this);
            ventanaGuia.ShowDialog();
        }

        private async void BtnCambiarTema_Click(object sender, RoutedEventArgs e)
        {
            // Picks the opposite of the current theme: a dark theme gives "claro", a light one
            // gives "oscuro".
            var temaDestino = _servicioTema.EsTemaOscuro ? "claro" : "oscuro";
            await _servicioTema.GuardarPreferenciaTemaAsync(null, temaDestino, null);
            // Refreshes directly after the save instead of relying on the TemaCambiado event
            // alone.
            ActualizarBotonTema();
        }

        private void ActualizarBotonTema()
        {
            // Returns early, changing nothing, when any of the three named elements is missing.
            if (IconoTema == null || TxtTemaActual == null || BtnCambiarTema == null) return;

            // The button advertises the theme it will switch to, not the current one, so a dark
            // theme shows the sun icon and "Modo Claro".
            if (_servicioTema.EsTemaOscuro)
            {
                IconoTema.Symbol = Wpf.Ui.Controls.SymbolRegular.WeatherSunny24;
                TxtTemaActual.Text = "Modo Claro";
                BtnCambiarTema.ToolTip = "Cambiar a Modo Claro (fondo blanco/zinc suave)";
            }
            else
            {
                IconoTema.Symbol = Wpf.Ui.Controls.SymbolRegular.WeatherMoon24;
                TxtTemaActual.Text = "Modo Oscuro";
                BtnCambiarTema.ToolTip = "Cambiar a Modo Oscuro (Dark Zinc RenveNix)";
            }
        }
    }
}
