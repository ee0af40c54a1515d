using System.Windows;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Freezable auxiliar para propagar DataContext al interior de ContentPanel en PanelFiltrosGalneRen.
/// </summary>
public class ProxyEnlaceGalneRen : Freezable
{
    /// <summary>
    /// Freezable requires this override; returning the same type lets WPF create copies when
    /// cloning.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new ProxyEnlaceGalneRen();

    // Propiedad de dependencia para capturar la fuente de enlace
    public static readonly DependencyProperty DatosProperty =
        DependencyProperty.Register(
            nameof(Datos),
            typeof(object),
            typeof(ProxyEnlaceGalneRen),
            new UIPropertyMetadata(null));

    public object? Datos
    {
        get => GetValue(DatosProperty);
        set => SetValue(DatosProperty, value);
    }
}
