using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Catalogo;

namespace GalneRen.Interfaz.Vistas.Catalogo;

/// <summary>
/// Pantalla del catálogo de productos; el modelo se inyecta y es el contexto de enlace.
/// </summary>
public partial class VistaCatalogo : UserControl
{
    private readonly ModeloVistaCatalogo _viewModel;

    public VistaCatalogo(ModeloVistaCatalogo viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }
}
