// Stand-in for the WPF-UI library (Wpf.Ui): SymbolIcon shows its Symbol as a glyph from a plain font (no icon font
// ships here), or the first letter of the symbol's name when no glyph fits.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// WPF-UI's SymbolIcon also has a Filled property that switches to the filled icon set. This stub
/// has only Symbol, so a filled icon cannot be requested.
/// </summary>
public class SymbolIcon : FrameworkElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new FrameworkPropertyMetadata(SymbolRegular.Empty, (d, _) => ((SymbolIcon)d).ActualizarGlifo()));

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(typeof(SymbolIcon));

    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(typeof(SymbolIcon));

    // Name stem (the symbol's name without its size) → glyph. The first stem the name starts with wins.
    private static readonly (string Raiz, string Glifo)[] Glifos =
    {
        ("Add", "+"), ("Alert", "⚠"), ("Warning", "⚠"), ("ErrorCircle", "⊗"), ("Info", "ⓘ"), ("QuestionCircle", "?"),
        ("Checkmark", "✓"), ("Dismiss", "✕"), ("ChevronLeft", "‹"), ("ChevronRight", "›"), ("ChevronDown", "⌄"),
        ("Search", "⌕"), ("Delete", "🗑"), ("Calendar", "📅"), ("Arrow", "⟳"), ("Cloud", "☁"), ("WeatherSunny", "☀"),
        ("WeatherMoon", "☾"), ("Star", "★"), ("Person", "👤"), ("People", "👥"), ("Lock", "🔒"), ("Link", "🔗"),
        ("Globe", "🌐"), ("Money", "$"), ("Payment", "$"), ("Wallet", "$"), ("Print", "🖶"), ("Settings", "⚙"),
        ("Wrench", "🔧"), ("Play", "▶"), ("Pause", "⏸"), ("Keyboard", "⌨"), ("Key", "🔑"), ("Eye", "👁"),
        ("Filter", "⧩"), ("History", "⏱"), ("Clock", "⏱"), ("Tag", "🏷"), ("Box", "▣"), ("Cube", "▣"),
        ("Shield", "🛡"), ("Phone", "☎"), ("Edit", "✎"), ("Reply", "↩"), ("ReceiptUndo", "↩"), ("Receipt", "🧾"),
        ("Document", "📄"), ("Book", "📖"), ("Cart", "🛒"), ("Scales", "⚖"), ("MoreHorizontal", "⋯"),
        ("Sparkle", "✨"), ("Flash", "⚡"), ("Heart", "♥"), ("Gift", "🎁"), ("Food", "🍴"), ("Drink", "☕"),
    };

    private readonly TextBlock _texto = new()
    {
        FontFamily = new FontFamily("Segoe UI Symbol, Segoe UI Emoji, Segoe UI"),
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
        TextAlignment = TextAlignment.Center,
    };

    public SymbolIcon()
    {
        AddVisualChild(_texto);
        ActualizarGlifo();
    }

    public SymbolIcon(SymbolRegular symbol) : this()
    {
        Symbol = symbol;
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _texto;

    protected override Size MeasureOverride(Size availableSize)
    {
        _texto.Measure(availableSize);
        return _texto.DesiredSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _texto.Arrange(new Rect(finalSize));
        return finalSize;
    }

    private void ActualizarGlifo()
    {
        if (Symbol == SymbolRegular.Empty)
        {
            _texto.Text = string.Empty;
            return;
        }

        string nombre = Symbol.ToString().TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        foreach (var (raiz, glifo) in Glifos)
        {
            if (nombre.StartsWith(raiz, StringComparison.Ordinal))
            {
                _texto.Text = glifo;
                return;
            }
        }
        _texto.Text = nombre.Length > 0 ? nombre[..1] : string.Empty;
    }
}
