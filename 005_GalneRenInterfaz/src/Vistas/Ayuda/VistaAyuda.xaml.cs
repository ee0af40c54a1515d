using System.ComponentModel;
using System.Windows.Controls;
using GalneRen.Interfaz.ModelosVista.Ayuda;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.Vistas.Ayuda;

/// <summary>
/// Centro de ayuda: lista de módulos con su guía, búsqueda en las guías y atajos de teclado.
/// La guía del modelo llega como HTML y se muestra en el navegador integrado.
/// </summary>
public partial class VistaAyuda : UserControl
{
    private readonly ModeloVistaAyuda _viewModel;

    public VistaAyuda(ModeloVistaAyuda viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = _viewModel;

        _viewModel.PropertyChanged += ModeloVista_PropertyChanged;
        // The model does not implement IActivableVista, so it is initialised here unless a load
        // (the main window's help context) is already running; later loads return at once
        // because the modules are already listed.
        Loaded += async (_, _) =>
        {
            if (!_viewModel.EstaCargando)
            {
                await _viewModel.InicializarAsync();
            }
            MostrarContenido();
        };
    }

    private void ModeloVista_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ModeloVistaAyuda.ContenidoHtmlActual))
        {
            MostrarContenido();
        }
    }

    private void MostrarContenido()
    {
        var html = _viewModel.ContenidoHtmlActual;
        NavegadorGuia.NavigateToString(string.IsNullOrWhiteSpace(html) ? "<html><body></body></html>" : html);
    }

    private async void ListaResultados_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ListaResultados.SelectedItem is DtoResultadoBusquedaAyuda resultado)
        {
            await _viewModel.SeleccionarResultadoBusquedaAsync(resultado);
        }
    }
}
