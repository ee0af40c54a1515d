using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Catalogo;

namespace GalneRen.Interfaz.Vistas.Catalogo;

/// <summary>
/// Pantalla del catálogo de productos (etiqueta "catalogo" de la ventana principal). Los modales
/// del catálogo viven dentro de esta vista y se muestran con las banderas del modelo de vista.
/// </summary>
public partial class VistaCatalogo : UserControl
{
    public VistaCatalogo(ModeloVistaCatalogo viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
