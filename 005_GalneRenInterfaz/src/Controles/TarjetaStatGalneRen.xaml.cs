using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Stat Card flotante para resumen de métricas.
/// </summary>
public partial class TarjetaStatGalneRen : UserControl
{
    #region Dependency Properties

    /// <summary>
    /// Etiqueta de la tarjeta.
    /// </summary>
    public static readonly DependencyProperty EtiquetaProperty =
        DependencyProperty.Register(nameof(Etiqueta), typeof(string), typeof(TarjetaStatGalneRen),
            new PropertyMetadata("Total"));

    /// <summary>
    /// Valor principal de la tarjeta.
    /// </summary>
    public static readonly DependencyProperty ValorProperty =
        DependencyProperty.Register(nameof(Valor), typeof(string), typeof(TarjetaStatGalneRen),
            new PropertyMetadata("$0.00"));

    /// <summary>
    /// Texto secundario/adicional de la tarjeta.
    /// </summary>
    public static readonly DependencyProperty SubtextoProperty =
        DependencyProperty.Register(nameof(Subtexto), typeof(string), typeof(TarjetaStatGalneRen),
            new PropertyMetadata(string.Empty, OnSubtextoChanged));

    /// <summary>
    /// Ícono SymbolRegular de la tarjeta.
    /// </summary>
    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(nameof(Icono), typeof(SymbolRegular), typeof(TarjetaStatGalneRen),
            new PropertyMetadata(SymbolRegular.Empty, OnIconoChanged));

    /// <summary>
    /// Visibilidad calculada del ícono.
    /// </summary>
    public static readonly DependencyProperty VisibilidadIconoProperty =
        DependencyProperty.Register(nameof(VisibilidadIcono), typeof(Visibility), typeof(TarjetaStatGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    /// <summary>
    /// Visibilidad calculada del subtexto.
    /// </summary>
    public static readonly DependencyProperty VisibilidadSubtextoProperty =
        DependencyProperty.Register(nameof(VisibilidadSubtexto), typeof(Visibility), typeof(TarjetaStatGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    #endregion

    /// <summary>
    /// Constructor del control.
    /// </summary>
    public TarjetaStatGalneRen()
    {
        InitializeComponent();
    }

    #region Propiedades Públicas

    /// <summary>
    /// Etiqueta del indicador.
    /// </summary>
    public string Etiqueta
    {
        get => (string)GetValue(EtiquetaProperty);
        set => SetValue(EtiquetaProperty, value);
    }

    /// <summary>
    /// Valor del indicador.
    /// </summary>
    public string Valor
    {
        get => (string)GetValue(ValorProperty);
        set => SetValue(ValorProperty, value);
    }

    /// <summary>
    /// Texto explicativo secundario.
    /// </summary>
    public string Subtexto
    {
        get => (string)GetValue(SubtextoProperty);
        set => SetValue(SubtextoProperty, value);
    }

    /// <summary>
    /// Ícono de WPF-UI SymbolRegular.
    /// </summary>
    public SymbolRegular Icono
    {
        get => (SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    /// <summary>
    /// Visibilidad calculada del ícono (se oculta si es SymbolRegular.Empty).
    /// </summary>
    public Visibility VisibilidadIcono
    {
        get => (Visibility)GetValue(VisibilidadIconoProperty);
        set => SetValue(VisibilidadIconoProperty, value);
    }

    /// <summary>
    /// Visibilidad calculada del subtexto (se oculta si está vacío).
    /// </summary>
    public Visibility VisibilidadSubtexto
    {
        get => (Visibility)GetValue(VisibilidadSubtextoProperty);
        set => SetValue(VisibilidadSubtextoProperty, value);
    }

    #endregion

    #region Handlers de propiedades

    /// <summary>
    /// Maneja el cambio de la propiedad Icono.
    /// </summary>
    private static void OnIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Hides the icon column when the symbol is Empty, so the text takes the full width.
        if (d is TarjetaStatGalneRen tarjeta && e.NewValue is SymbolRegular nuevoIcono)
        {
            tarjeta.VisibilidadIcono = nuevoIcono == SymbolRegular.Empty
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    /// <summary>
    /// Maneja el cambio de la propiedad Subtexto.
    /// </summary>
    private static void OnSubtextoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A null Subtexto is not a string, so the visibility is left as it was.
        if (d is TarjetaStatGalneRen tarjeta && e.NewValue is string texto)
        {
            // Text that is only whitespace counts as empty and collapses the line, so it takes no
            // space.
            tarjeta.VisibilidadSubtexto = string.IsNullOrWhiteSpace(texto)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    #endregion
}
