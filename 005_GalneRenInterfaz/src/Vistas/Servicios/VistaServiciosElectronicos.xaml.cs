using GalneRen.Interfaz.ModelosVista.Servicios;
using System.Windows;
using System.Windows.Controls;

namespace GalneRen.Interfaz.Vistas.Servicios;

/// <summary>
/// Vista principal del módulo de servicios electrónicos.
/// </summary>
public partial class VistaServiciosElectronicos : UserControl
{
    private readonly ModeloVistaServiciosElectronicos _viewModel;

    /// <summary>
    /// Inicializa una nueva instancia de la vista de servicios electrónicos.
    /// </summary>
    public VistaServiciosElectronicos(ModeloVistaServiciosElectronicos viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        // The injected view model becomes the DataContext, so the XAML bindings resolve against
        // it.
        DataContext = _viewModel;
    }
}
