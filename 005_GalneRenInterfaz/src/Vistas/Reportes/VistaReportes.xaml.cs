using GalneRen.Interfaz.ModelosVista.Reportes;
using GalneRen.Interfaz.Vistas.Cobro;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Reportes;

/// <summary>
/// Cuadro de mandos de reportes e inventario.
/// </summary>
public partial class VistaReportes : UserControl
{
    private readonly ModeloVistaReportes _viewModel;
    private readonly IServiceProvider _serviceProvider;

    public VistaReportes(ModeloVistaReportes viewModel, IServiceProvider serviceProvider)
    {
        InitializeComponent();

        _viewModel = viewModel;
        _serviceProvider = serviceProvider;
        DataContext = _viewModel;

        // Cuando el ViewModel pide el historial de tickets, se resuelve el modal por inyección de
        // dependencias, se asigna a la ventana principal como dueña y se abre.
        _viewModel.SolicitarModalHistorialTickets += () =>
        {
            var modal = _serviceProvider.GetRequiredService<ModalHistorialTickets>();
            // Falls back to the application's main window when this view is not yet hosted in a
            // window.
            var ventanaPadre = Window.GetWindow(this) ?? Application.Current?.MainWindow;
            // A window that is not shown cannot own a dialog, so the owner is set only when
            // visible; otherwise the dialog opens without one.
            if (ventanaPadre != null && ventanaPadre.IsVisible)
            {
                modal.Owner = ventanaPadre;
            }

            modal.ShowDialog();
        };
    }

    private void IrAAuditoriaInventario_Click(object sender, RoutedEventArgs e)
    {
        // Utilizamos el mecanismo de navegación por etiquetas de la ventana principal
        if (Window.GetWindow(this) is VentanaPrincipal ventanaPrincipal)
        {
            // Nothing happens when the hosting window is not a VentanaPrincipal.
            ventanaPrincipal.NavegarPorTag("auditoria", "inventario");
        }
    }

    private void PanelFiltros_FiltrosAplicados(object? sender, EventArgs e)
    {
        // The task is discarded, so any exception not handled inside AplicarFiltrosAsync goes
        // unobserved here.
        _ = _viewModel.AplicarFiltrosAsync();
    }

    private void PanelFiltros_FiltrosLimpiados(object? sender, EventArgs e)
    {
        _ = _viewModel.LimpiarFiltrosAsync();
    }
}
