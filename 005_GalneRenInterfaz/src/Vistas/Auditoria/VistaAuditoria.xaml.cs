/*
 * Audit view that only loads its XAML and uses the injected ModeloVistaAuditoria as its data
 * context.
 */
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Auditoria;

namespace GalneRen.Interfaz.Vistas.Auditoria;

public partial class VistaAuditoria : UserControl
{
    private readonly ModeloVistaAuditoria _viewModel;

    public VistaAuditoria(ModeloVistaAuditoria viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;
    }
}
