using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Control reutilizable que encapsula el estándar visual de cabecera de vistas corporativas de GalneRen.
/// </summary>
[System.Windows.Markup.ContentProperty(nameof(Acciones))]
public partial class EncabezadoVistaGalneRen : UserControl
{
    /// <summary>
    /// Propiedad Titulo.
    /// </summary>
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(
            nameof(Titulo),
            typeof(string),
            typeof(EncabezadoVistaGalneRen),
            new PropertyMetadata("Título del Módulo"));

    /// <summary>
    /// Propiedad Subtitulo.
    /// </summary>
    public static readonly DependencyProperty SubtituloProperty =
        DependencyProperty.Register(
            nameof(Subtitulo),
            typeof(string),
            typeof(EncabezadoVistaGalneRen),
            new PropertyMetadata(string.Empty, OnSubtituloChanged));

    /// <summary>
    /// Propiedad Icono.
    /// </summary>
    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(
            nameof(Icono),
            typeof(SymbolRegular),
            typeof(EncabezadoVistaGalneRen),
            new PropertyMetadata(SymbolRegular.Empty, OnIconoChanged));

    /// <summary>
    /// Propiedad Acciones (Botones o comandos extra del lado derecho superior).
    /// </summary>
    public static readonly DependencyProperty AccionesProperty =
        DependencyProperty.Register(
            nameof(Acciones),
            typeof(object),
            typeof(EncabezadoVistaGalneRen),
            new PropertyMetadata(null));

    /// <summary>
    /// Propiedad oculta de control de Visibilidad del ícono.
    /// </summary>
    public static readonly DependencyProperty VisibilidadIconoProperty =
        DependencyProperty.Register(
            nameof(VisibilidadIcono),
            typeof(Visibility),
            typeof(EncabezadoVistaGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    /// <summary>
    /// Propiedad oculta de control de Visibilidad del subtítulo.
    /// </summary>
    public static readonly DependencyProperty VisibilidadSubtituloProperty =
        DependencyProperty.Register(
            nameof(VisibilidadSubtitulo),
            typeof(Visibility),
            typeof(EncabezadoVistaGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    /// <summary>
    /// Constructor de EncabezadoVistaGalneRen.
    /// </summary>
    public EncabezadoVistaGalneRen()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Titulo vinculado.
    /// </summary>
    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    /// <summary>
    /// Subtitulo vinculado.
    /// </summary>
    public string Subtitulo
    {
        get => (string)GetValue(SubtituloProperty);
        set => SetValue(SubtituloProperty, value);
    }

    /// <summary>
    /// Icono vinculado.
    /// </summary>
    public SymbolRegular Icono
    {
        get => (SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    /// <summary>
    /// Acciones o comandos del lado derecho.
    /// </summary>
    public object Acciones
    {
        get => GetValue(AccionesProperty);
        set => SetValue(AccionesProperty, value);
    }

    /// <summary>
    /// Controla si el icono se renderiza.
    /// </summary>
    public Visibility VisibilidadIcono
    {
        get => (Visibility)GetValue(VisibilidadIconoProperty);
        set => SetValue(VisibilidadIconoProperty, value);
    }

    /// <summary>
    /// Controla si se renderiza el subtítulo descriptivo.
    /// </summary>
    public Visibility VisibilidadSubtitulo
    {
        get => (Visibility)GetValue(VisibilidadSubtituloProperty);
        set => SetValue(VisibilidadSubtituloProperty, value);
    }

    private static void OnIconoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EncabezadoVistaGalneRen encabezado)
        {
            // The callback fires only on a change, so setting Icono back to Empty hides the icon
            // again.
            if (e.NewValue is SymbolRegular icono)
            {
                encabezado.VisibilidadIcono = icono != SymbolRegular.Empty ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    private static void OnSubtituloChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is EncabezadoVistaGalneRen encabezado)
        {
            // A null subtitle does not match the pattern and leaves visibility as it was; empty or
            // whitespace hides it.
            if (e.NewValue is string subtitulo)
            {
                encabezado.VisibilidadSubtitulo = !string.IsNullOrWhiteSpace(subtitulo) ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
