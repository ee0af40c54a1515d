/*
 * Code-behind for the cash-cut view. It sets ModeloVistaCorteCaja as the DataContext and answers
 * the view model's request events: it resolves a dialog window from the service provider, gives it
 * the hosting window as owner when that window is visible, and shows it modally. After a dialog
 * closes, it starts CargarTurnoCommand without awaiting it to reload the shift. For the opening
 * and movement dialogs this happens on a true result, and for ticket history when RequiereRecarga
 * is set. Filter and row handlers pass on to the view model's history members once the control has
 * loaded.
 */
using GalneRen.Interfaz.ModelosVista.CajaTurnos;
using GalneRen.Interfaz.Vistas.Cobro;
using GalneRen.Nucleo.Dominio.DTOs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Interfaz.Vistas.Caja
{
    public partial class VistaCorteCaja : UserControl
    {
        private readonly ModeloVistaCorteCaja _modeloVista;
        private readonly IServiceProvider _serviceProvider;

        public VistaCorteCaja(ModeloVistaCorteCaja modeloVista, IServiceProvider serviceProvider)
        {
            InitializeComponent();
            _modeloVista = modeloVista;
            _serviceProvider = serviceProvider;
            DataContext = _modeloVista;

            // Suscribirse al evento para abrir el modal de apertura de turno
            _modeloVista.SolicitarAperturaModalTurno += () =>
            {
                var modalApertura = _serviceProvider.GetRequiredService<ModalAperturaTurno>();
                // Uses the main window when this control is not yet inside a window.
                var ventanaPadre = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (ventanaPadre != null && ventanaPadre.IsVisible) modalApertura.Owner = ventanaPadre;

                if (modalApertura.ShowDialog() == true)
                {
                    _ = _modeloVista.CargarTurnoCommand.ExecuteAsync(null);
                    // After a shift opens, the main window's shift status is refreshed too, but
                    // only when it is a VentanaPrincipal.
                    if (Application.Current?.MainWindow is VentanaPrincipal ventana)
                        _ = ventana.ActualizarEstadoTurnoAsync();
                }
            };

            _modeloVista.SolicitarModalMovimiento += tipo =>
            {
                var modalMovimiento = _serviceProvider.GetRequiredService<ModalMovimientoCaja>();
                var ventanaPadre = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (ventanaPadre != null && ventanaPadre.IsVisible) modalMovimiento.Owner = ventanaPadre;

                // The type is set before ShowDialog because ShowDialog blocks until the window
                // closes.
                modalMovimiento.IniciarParaTipo(tipo);
                if (modalMovimiento.ShowDialog() == true)
                {
                    _ = _modeloVista.CargarTurnoCommand.ExecuteAsync(null);
                }
            };

            _modeloVista.SolicitarModalHistorialTickets += () =>
            {
                var modalHistorial = _serviceProvider.GetRequiredService<ModalHistorialTickets>();
                var ventanaPadre = Window.GetWindow(this) ?? Application.Current?.MainWindow;
                if (ventanaPadre != null && ventanaPadre.IsVisible) modalHistorial.Owner = ventanaPadre;

                modalHistorial.ShowDialog();

                // The dialog's result is ignored; the view model's RequiereRecarga flag alone
                // decides whether to reload.
                if (_modeloVista.RequiereRecarga)
                {
                    _ = _modeloVista.CargarTurnoCommand.ExecuteAsync(null);
                }
            };
        }

        private void FiltroPeriodo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers SelectionChanged events raised inside InitializeComponent,
            // which run before _modeloVista is assigned; the IsLoaded check skips history loads
            // before the view is shown.
            if (IsLoaded && _modeloVista is not null)
            {
                _ = _modeloVista.CargarHistorialCommand.ExecuteAsync(null);
            }
        }

        private void FiltroTipo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (IsLoaded && _modeloVista is not null)
            {
                // A period change runs the async history command again, while a type change only
                // calls AplicarFiltrosHistorial.
                _modeloVista.AplicarFiltrosHistorial();
            }
        }

        private void FilaHistorial_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow fila)
            {
                // A double-click opens the detail only when the view model's
                // PuedeVerDetalleCompletoCorte allows it.
                if (fila.DataContext is DtoHistorialCorte dtoCorte && _modeloVista is not null && _modeloVista.PuedeVerDetalleCompletoCorte)
                {
                    _ = _modeloVista.VerDetalleCorteCommand.ExecuteAsync(dtoCorte);
                }
            }
        }
    }
}
