using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Clientes;

namespace GalneRen.Interfaz.Vistas.Clientes;

/// <summary>
/// Pantalla de clientes (crédito, estado de cuenta y abonos); el modelo se inyecta y es el
/// contexto de enlace.
/// </summary>
public partial class VistaClientes : UserControl
{
    private readonly ModeloVistaClientes _viewModel;

    public VistaClientes(ModeloVistaClientes viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }
}
