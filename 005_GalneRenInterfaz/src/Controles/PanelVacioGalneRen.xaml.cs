/*
 * Placeholder panel for empty lists, with a title, an icon, an optional message and an optional
 * action that takes either a command button or arbitrary slot content. The message and the button
 * are hidden by default. Setting Mensaje or TextoAccion to non-blank text makes the matching
 * element visible through the property-changed callbacks, and setting it back to blank or
 * whitespace hides it again.
 */
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;

namespace GalneRen.Interfaz.Controles;

public partial class PanelVacioGalneRen : System.Windows.Controls.UserControl
{
    public static readonly DependencyProperty TituloProperty =
        DependencyProperty.Register(
            nameof(Titulo),
            typeof(string),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata("No se encontraron registros"));

    public static readonly DependencyProperty MensajeProperty =
        DependencyProperty.Register(
            nameof(Mensaje),
            typeof(string),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(string.Empty, OnMensajeChanged));

    /// <summary>
    /// Default icon is SearchInfo24; the action button's default icon, declared below, is Add24.
    /// </summary>
    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(
            nameof(Icono),
            typeof(SymbolRegular),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(SymbolRegular.SearchInfo24));

    public static readonly DependencyProperty TextoAccionProperty =
        DependencyProperty.Register(
            nameof(TextoAccion),
            typeof(string),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(string.Empty, OnTextoAccionChanged));

    public static readonly DependencyProperty IconoAccionProperty =
        DependencyProperty.Register(
            nameof(IconoAccion),
            typeof(SymbolRegular),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(SymbolRegular.Add24));

    public static readonly DependencyProperty ComandoAccionProperty =
        DependencyProperty.Register(
            nameof(ComandoAccion),
            typeof(ICommand),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SlotAccionProperty =
        DependencyProperty.Register(
            nameof(SlotAccion),
            typeof(object),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(null));

    /// <summary>
    /// Starts as Collapsed to match Mensaje's empty default, because the callback only runs on a
    /// change and never for the default value.
    /// </summary>
    public static readonly DependencyProperty VisibilidadMensajeProperty =
        DependencyProperty.Register(
            nameof(VisibilidadMensaje),
            typeof(Visibility),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    public static readonly DependencyProperty VisibilidadBotonProperty =
        DependencyProperty.Register(
            nameof(VisibilidadBoton),
            typeof(Visibility),
            typeof(PanelVacioGalneRen),
            new PropertyMetadata(Visibility.Collapsed));

    public string Titulo
    {
        get => (string)GetValue(TituloProperty);
        set => SetValue(TituloProperty, value);
    }

    public string Mensaje
    {
        get => (string)GetValue(MensajeProperty);
        set => SetValue(MensajeProperty, value);
    }

    public SymbolRegular Icono
    {
        get => (SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    public string TextoAccion
    {
        get => (string)GetValue(TextoAccionProperty);
        set => SetValue(TextoAccionProperty, value);
    }

    public SymbolRegular IconoAccion
    {
        get => (SymbolRegular)GetValue(IconoAccionProperty);
        set => SetValue(IconoAccionProperty, value);
    }

    public ICommand? ComandoAccion
    {
        get => (ICommand?)GetValue(ComandoAccionProperty);
        set => SetValue(ComandoAccionProperty, value);
    }

    public object? SlotAccion
    {
        get => (object?)GetValue(SlotAccionProperty);
        set => SetValue(SlotAccionProperty, value);
    }

    /// <summary>
    /// Public so it can be set directly, but the next change to Mensaje overwrites it.
    /// </summary>
    public Visibility VisibilidadMensaje
    {
        get => (Visibility)GetValue(VisibilidadMensajeProperty);
        set => SetValue(VisibilidadMensajeProperty, value);
    }

    public Visibility VisibilidadBoton
    {
        get => (Visibility)GetValue(VisibilidadBotonProperty);
        set => SetValue(VisibilidadBotonProperty, value);
    }

    /// <summary>
    /// If Mensaje is set to null, the type check fails and the visibility stays as it was. Any
    /// string, blank or not, is turned into Collapsed or Visible.
    /// </summary>
    private static void OnMensajeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PanelVacioGalneRen panel && e.NewValue is string mensaje)
        {
            panel.VisibilidadMensaje = string.IsNullOrWhiteSpace(mensaje) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// Works the same way for the action button: text such as "Agregar" shows it, and "" or "   "
    /// hides it.
    /// </summary>
    private static void OnTextoAccionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PanelVacioGalneRen panel && e.NewValue is string texto)
        {
            panel.VisibilidadBoton = string.IsNullOrWhiteSpace(texto) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public PanelVacioGalneRen()
    {
        InitializeComponent();
    }
}
