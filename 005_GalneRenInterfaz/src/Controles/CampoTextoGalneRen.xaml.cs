using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GalneRen.Interfaz.Controles;

/// <summary>
/// Campo de texto GalneRen: etiqueta opcional, texto de ayuda y una caja de texto interna.
/// Texto y Text son el mismo valor (Text sirve a los enlaces escritos con el nombre de WPF), y
/// ValorDecimal lo lee y escribe como número en la cultura actual.
/// </summary>
public partial class CampoTextoGalneRen : UserControl
{
    public static readonly DependencyProperty TextoProperty =
        DependencyProperty.Register(
            nameof(Texto),
            typeof(string),
            typeof(CampoTextoGalneRen),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextoChanged));

    public static readonly DependencyProperty TextProperty =
        DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(CampoTextoGalneRen),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged));

    public static readonly DependencyProperty ValorDecimalProperty =
        DependencyProperty.Register(
            nameof(ValorDecimal),
            typeof(decimal),
            typeof(CampoTextoGalneRen),
            new FrameworkPropertyMetadata(
                0m,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnValorDecimalChanged));

    public static readonly DependencyProperty LabelTextoProperty =
        DependencyProperty.Register(
            nameof(LabelTexto),
            typeof(string),
            typeof(CampoTextoGalneRen),
            new PropertyMetadata(string.Empty, OnLabelTextoChanged));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(
            nameof(Placeholder),
            typeof(string),
            typeof(CampoTextoGalneRen),
            new PropertyMetadata(string.Empty));

    private bool _sincronizando;

    /// <summary>Se reenvía el TextChanged de la caja interna, con este control como emisor.</summary>
    public event TextChangedEventHandler? TextChanged;

    /// <summary>PreviewKeyDown de la caja interna (antes de que escriba la tecla).</summary>
    public event KeyEventHandler? PreviewKeyDownInterno;

    /// <summary>KeyDown de la caja interna (teclas que la caja no consumió).</summary>
    public event KeyEventHandler? KeyDownInterno;

    public CampoTextoGalneRen()
    {
        InitializeComponent();
        ActualizarPlaceholder();
    }

    public string Texto
    {
        get => (string)GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    public decimal ValorDecimal
    {
        get => (decimal)GetValue(ValorDecimalProperty);
        set => SetValue(ValorDecimalProperty, value);
    }

    public string LabelTexto
    {
        get => (string)GetValue(LabelTextoProperty);
        set => SetValue(LabelTextoProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    /// <summary>The focus goes to the inner text box, since the frame itself takes no focus.</summary>
    public new bool Focus() => TextoInterno.Focus();

    public new bool IsFocused => TextoInterno.IsFocused;

    public void SelectAll() => TextoInterno.SelectAll();

    public void SeleccionarTodo() => TextoInterno.SelectAll();

    public void Clear() => Texto = string.Empty;

    /// <summary>The inner text box, for callers that place the caret themselves.</summary>
    public TextBox TextBoxInterno => TextoInterno;

    private static void OnTextoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CampoTextoGalneRen campo) return;
        var texto = e.NewValue as string ?? string.Empty;
        if (campo.Text != texto) campo.Text = texto;

        // The number follows the text only when the text reads as one; other text leaves it as is.
        if (!campo._sincronizando && decimal.TryParse(texto, NumberStyles.Number, CultureInfo.CurrentCulture, out var valor))
        {
            campo._sincronizando = true;
            try { campo.ValorDecimal = valor; }
            finally { campo._sincronizando = false; }
        }
        campo.ActualizarPlaceholder();
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CampoTextoGalneRen campo)
        {
            var texto = e.NewValue as string ?? string.Empty;
            if (campo.Texto != texto) campo.Texto = texto;
        }
    }

    private static void OnValorDecimalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not CampoTextoGalneRen campo || campo._sincronizando) return;
        campo._sincronizando = true;
        try { campo.Texto = ((decimal)e.NewValue).ToString(CultureInfo.CurrentCulture); }
        finally { campo._sincronizando = false; }
    }

    private static void OnLabelTextoChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is CampoTextoGalneRen campo)
        {
            campo.TxtEtiqueta.Visibility = string.IsNullOrWhiteSpace(e.NewValue as string)
                ? Visibility.Collapsed
                : Visibility.Visible;
        }
    }

    private void ActualizarPlaceholder()
    {
        if (TxtPlaceholder != null)
        {
            TxtPlaceholder.Visibility = string.IsNullOrEmpty(Texto) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void TextoInterno_TextChanged(object sender, TextChangedEventArgs e)
    {
        TextChanged?.Invoke(this, e);
    }

    private void TextoInterno_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        PreviewKeyDownInterno?.Invoke(this, e);
    }

    private void TextoInterno_KeyDown(object sender, KeyEventArgs e)
    {
        KeyDownInterno?.Invoke(this, e);
    }
}
