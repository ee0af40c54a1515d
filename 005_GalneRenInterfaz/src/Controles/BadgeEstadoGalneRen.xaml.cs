/*
 * Renders a status badge whose whole look is rebuilt in one pass, rerun on every property change
 * and on Loaded. The pass reduces Estado (bool, enum or any object) to a trimmed lowercase key. It
 * takes the shown text from Texto or that key, and a color category from Variante or by
 * classifying the key. It then fills the text, background, border, icon and dot from that
 * category's brushes. The brushes come from resources named after the category when all three
 * exist, and otherwise from fixed colors built in code.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalneRen.Interfaz.Controles;

public partial class BadgeEstadoGalneRen : UserControl
{
    /// <summary>
    /// Loaded reruns the update because TryFindResource searches up the element tree, so resources
    /// defined by ancestors are found only once the badge is attached.
    /// </summary>
    public BadgeEstadoGalneRen()
    {
        InitializeComponent();
        Loaded += (_, _) => ActualizarEstiloVisual();
    }

    // Estado semántico del badge. Valor de entrada flexible (enum, bool o string).
    public static readonly DependencyProperty EstadoProperty =
        DependencyProperty.Register(nameof(Estado), typeof(object), typeof(BadgeEstadoGalneRen),
            new PropertyMetadata(null, OnVisualPropertyChanged));

    /// <summary>
    /// Shown instead of the text derived from Estado; it is also the classification key when Estado
    /// gives no key.
    /// </summary>
    public static readonly DependencyProperty TextoProperty =
        DependencyProperty.Register(nameof(Texto), typeof(string), typeof(BadgeEstadoGalneRen),
            new PropertyMetadata(null, OnVisualPropertyChanged));

    /// <summary>
    /// Empty hides the icon; any other symbol is shown in the category's text brush.
    /// </summary>
    public static readonly DependencyProperty IconoProperty =
        DependencyProperty.Register(nameof(Icono), typeof(Wpf.Ui.Controls.SymbolRegular), typeof(BadgeEstadoGalneRen),
            new PropertyMetadata(Wpf.Ui.Controls.SymbolRegular.Empty, OnVisualPropertyChanged));

    public static readonly DependencyProperty MostrarPuntoProperty =
        DependencyProperty.Register(nameof(MostrarPunto), typeof(bool), typeof(BadgeEstadoGalneRen),
            new PropertyMetadata(false, OnVisualPropertyChanged));

    /// <summary>
    /// When set, it bypasses classification; the value is trimmed and lowercased, and anything
    /// outside the known categories gets the neutral look.
    /// </summary>
    public static readonly DependencyProperty VarianteProperty =
        DependencyProperty.Register(nameof(Variante), typeof(string), typeof(BadgeEstadoGalneRen),
            new PropertyMetadata(null, OnVisualPropertyChanged));

    public object Estado
    {
        get => GetValue(EstadoProperty);
        set => SetValue(EstadoProperty, value);
    }

    public string? Texto
    {
        get => (string?)GetValue(TextoProperty);
        set => SetValue(TextoProperty, value);
    }

    public Wpf.Ui.Controls.SymbolRegular Icono
    {
        get => (Wpf.Ui.Controls.SymbolRegular)GetValue(IconoProperty);
        set => SetValue(IconoProperty, value);
    }

    public bool MostrarPunto
    {
        get => (bool)GetValue(MostrarPuntoProperty);
        set => SetValue(MostrarPuntoProperty, value);
    }

    /// <summary>
    /// Variante semántica opcional (exito, peligro, advertencia, info, primario, purpura, cyan, neutro).
    /// </summary>
    public string? Variante
    {
        get => (string?)GetValue(VarianteProperty);
        set => SetValue(VarianteProperty, value);
    }

    private static void OnVisualPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is BadgeEstadoGalneRen badge)
        {
            badge.ActualizarEstiloVisual();
        }
    }

    private void ActualizarEstiloVisual()
    {
        // 1. Normalizar el estado de entrada a una clave semántica. Soporta Bool, Enums (con soporte para [Description]) y Strings.
        string estadoKey = "";
        // Examples: true gives "activo"; an enum value marked [Description("En espera")] gives "en
        // espera"; the string " 0 " gives "inactivo"; null leaves the key empty.
        if (Estado is bool b)
        {
            estadoKey = b ? "activo" : "inactivo";
        }
        else if (Estado is Enum enumVal)
        {
            var type = enumVal.GetType();
            var name = enumVal.ToString();
            // For a combined flags value or an undefined number, the name matches no declared
            // member, so the name itself becomes the key.
            var member = type.GetMember(name).FirstOrDefault();
            var descripcionAttr = member?.GetCustomAttributes(typeof(DescriptionAttribute), false).FirstOrDefault() as DescriptionAttribute;

            estadoKey = (descripcionAttr?.Description ?? name).Trim().ToLowerInvariant();
        }
        else if (Estado != null)
        {
            // Covers any other object through ToString; text or numeric forms of booleans map to
            // the same keys a bool would.
            estadoKey = Estado.ToString()?.Trim().ToLowerInvariant() ?? "";
            if (estadoKey == "true" || estadoKey == "1") estadoKey = "activo";
            else if (estadoKey == "false" || estadoKey == "0") estadoKey = "inactivo";
        }

        // 2. Determinar el texto a mostrar.
        string textoMostrado;
        if (!string.IsNullOrWhiteSpace(Texto))
        {
            textoMostrado = Texto!;
        }
        else if (!string.IsNullOrEmpty(estadoKey))
        {
            // A few keys get fixed text with accents. Any other key has its underscores turned
            // into spaces and only its first letter capitalised, e.g. "en_transito" shows as "En
            // transito"; the key is non-empty here, so indexing [0] is safe.
            if (estadoKey == "recarga_movil")
                textoMostrado = "Recarga Móvil";
            else if (estadoKey == "pago_servicio")
                textoMostrado = "Pago de Servicio";
            else if (estadoKey == "pin_digital")
                textoMostrado = "Pin Digital";
            else if (estadoKey == "devolucion_parcial")
                textoMostrado = "Devolución Parcial";
            else
                textoMostrado = char.ToUpperInvariant(estadoKey.Replace('_', ' ')[0]) + estadoKey.Replace('_', ' ')[1..];
        }
        else
        {
            // Reached when Texto is blank and Estado is null or trims to nothing.
            textoMostrado = "—";
        }
        TxtEstado.Text = textoMostrado;

        // 3. Determinar la variante semántica para colores.
        string varianteFinal;
        if (!string.IsNullOrWhiteSpace(Variante))
        {
            varianteFinal = Variante!.Trim().ToLowerInvariant();
        }
        else
        {
            // Estado's key takes precedence over Texto for coloring, even when Texto was
            // displayed; e.g. Estado true with Texto "Pausado" shows "Pausado" but gets the exito
            // colors.
            string lookupKey = !string.IsNullOrEmpty(estadoKey) ? estadoKey : (!string.IsNullOrEmpty(Texto) ? Texto!.Trim().ToLowerInvariant() : "");
            varianteFinal = ClasificarSemantica(lookupKey);
        }

        // 4. Aplicar los pinceles de la variante determinada.
        var (colorTexto, colorFondo, colorBorde) = ObtenerPincelesSemanticos(varianteFinal);

        TxtEstado.Foreground = colorTexto;
        BordeBadge.Background = colorFondo;
        BordeBadge.BorderBrush = colorBorde;

        // 5. Aplicar íconos y puntos indicadores.
        if (Icono != Wpf.Ui.Controls.SymbolRegular.Empty)
        {
            IconoBadge.Symbol = Icono;
            IconoBadge.Foreground = colorTexto;
            IconoBadge.Visibility = Visibility.Visible;
        }
        else
        {
            IconoBadge.Visibility = Visibility.Collapsed;
        }

        if (MostrarPunto)
        {
            PuntoIndicador.Fill = colorTexto;
            PuntoIndicador.Visibility = Visibility.Visible;
        }
        else
        {
            PuntoIndicador.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Matching is exact and case-sensitive, so callers pass trimmed, lowercased keys; underscore
    /// and spaced forms of a status are listed separately because nothing is normalised here.
    /// </summary>
    private static string ClasificarSemantica(string valor)
    {
        // Statuses positivos / Completados / Activos
        string[] posStatus = new[] {
            "activo", "activa", "cobrado", "cobrada", "completada", "completado", "recibido", "recibida",
            "entregado", "entregada", "ok", "exito", "éxito", "pagado", "pagada", "óptimo", "optimo",
            "stock óptimo", "al corriente", "sin saldo", "conectado", "conectada", "operativo", "operativa",
            "vigente", "campaña activa", "campana activa", "predeterminado", "predeterminada", "aprobado", "aprobada",
            "principal", "exacto", "cuadrada", "cuadrado"
        };

        // Statuses negativos / Alertas / Agotados
        string[] negStatus = new[] {
            "cancelado", "cancelada", "devuelto", "devuelta", "error", "inactivo", "inactiva", "eliminado",
            "eliminada", "vencida", "vencido", "suspendida", "suspendido", "agotado", "agotada", "sin stock",
            "límite agotado", "limite agotado", "desconectado", "desconectada", "bloqueado", "bloqueada",
            "rechazado", "rechazada", "fallido", "fallida", "pausada", "pausado", "faltante"
        };

        // Statuses pendientes / avisos / en proceso
        string[] warnStatus = new[] {
            "devolucion_parcial", "devolución parcial", "devolucion parcial", "pendiente", "borrador",
            "parcial", "en_espera", "en espera", "espera", "en_transito", "en transito", "entransito",
            "tránsito", "transito", "proceso", "en proceso", "stock bajo", "bajo", "reorden",
            "con saldo pendiente", "saldo pendiente", "por vencer", "ciegas", "auditoría a ciegas",
            "auditoria a ciegas", "simulado", "advertencia", "sobrante"
        };

        // Considerados informativos
        string[] infoStatus = new[] {
            "programado", "programada", "abierto", "abierta", "sincronizado", "sincronizada", "enviado",
            "enviada", "local", "sistema", "rol del sistema", "cajero", "caja", "sucursal", "terminal",
            "info", "información", "recarga", "recarga_movil", "recarga móvil", "recargas", "corte x",
            "corte x (parcial)", "cortex", "corte parcial"
        };

        // Prioritarios / Principales / Destacados
        string[] primaryStatus = new[] {
            "destacado", "destacada", "favorito", "favorita", "premium", "personalizado", "personalizada",
            "rol personalizado", "superadmin", "raiz del sistema", "raíz del sistema", "propietario",
            "servicio", "pago_servicio", "pago de servicio", "servicios", "caja principal", "servidor",
            "servidor_administrativo", "servidor administrativo"
        };

        // Directivos / Gerenciales / Cierres
        string[] magentaStatus = new[] {
            "admin", "administrador", "administradora", "supervisor", "supervisora", "gerente", "especial",
            "promocion", "promoción", "pin", "pin_digital", "pines", "tarjetas de regalo", "corte z",
            "corte z (cierre)", "cortez", "cierre de turno", "cierre", "corte final", "final"
        };

        // Especial para Inventarios o Almacenes
        string[] cyanStatus = new[] {
            "inventarista", "inventario", "almacen", "almacén", "bodega"
        };

        // The lists are checked in this order and the first match wins; a value found in none of
        // them, including the empty key, ends as neutro.
        if (posStatus.Contains(valor)) return "exito";
        if (negStatus.Contains(valor)) return "peligro";
        if (warnStatus.Contains(valor)) return "advertencia";
        if (infoStatus.Contains(valor)) return "info";
        if (primaryStatus.Contains(valor)) return "primario";
        if (magentaStatus.Contains(valor)) return "purpura";
        if (cyanStatus.Contains(valor)) return "cyan";

        return "neutro";
    }

    /// <summary>
    /// Unknown categories, including unexpected Variante values, get the neutral prefix and color.
    /// For exito the keys are BadgeExitoTextoBrush, BadgeExitoFondoBrush and BadgeExitoBordeBrush,
    /// and a set missing any one of them is dropped in favour of the fallback.
    /// </summary>
    private (Brush Foreground, Brush Background, Brush Border) ObtenerPincelesSemanticos(string categoria)
    {
        // Mapear la categoría semántica al prefijo de los recursos de pinceles.
        string estilo = categoria switch
        {
            "exito" => "BadgeExito",
            "peligro" => "BadgePeligro",
            "advertencia" => "BadgeAdvertencia",
            "info" => "BadgeInfo",
            "primario" => "BadgePrimario",
            "purpura" => "BadgePurpura",
            "cyan" => "BadgeCyan",
            _ => "BadgeNeutro"
        };

        // Los pinceles se buscan con la nomenclatura {BadgeEstilo}TextoBrush, {BadgeEstilo}FondoBrush y {BadgeEstilo}BordeBrush.
        var texto = TryFindResource(estilo + "TextoBrush") as Brush;
        var fondo = TryFindResource(estilo + "FondoBrush") as Brush;
        var borde = TryFindResource(estilo + "BordeBrush") as Brush;

        // Si los pinceles están declarados en los diccionarios de recursos, se usan. Sino, usamos el fallback por color HEX directo.
        if (texto != null && fondo != null && borde != null)
        {
            return (texto, fondo, borde);
        }

        // Colores HEX de respaldo por categoría.
        Color colorTexto = categoria switch
        {
            "exito" => Color.FromRgb(0x10, 0xb9, 0x81),     // #10b981 Emerald-500
            "peligro" => Color.FromRgb(0xef, 0x44, 0x44),    // #ef4444 Red-500
            "advertencia" => Color.FromRgb(0xf5, 0x9e, 0x0b),// #f59e0b Amber-500
            "info" => Color.FromRgb(0x3b, 0x82, 0xf6),       // #3b82f6 Blue-500
            "primario" => Color.FromRgb(0xff, 0x6b, 0x00),   // #ff6b00 Orange-GalneRen
            "purpura" => Color.FromRgb(0x8b, 0x5c, 0xf6),    // #8b5cf6 Violet-500
            "cyan" => Color.FromRgb(0x06, 0xb6, 0xd4),       // #06b6d4 Cyan-500
            _ => Color.FromRgb(0xa1, 0xa1, 0xaa)             // #a1a1aa Zinc-400 Neutral
        };

        // Frozen brushes are immutable, so WPF can share them without tracking changes.
        var pincelTexto = new SolidColorBrush(colorTexto);
        pincelTexto.Freeze();

        // Background and border reuse the text color's RGB at alpha 0x1F (31 of 255, about 12%)
        // and 0x42 (66 of 255, about 26%), giving each category one hue in three strengths.
        var pincelFondo = new SolidColorBrush(Color.FromArgb(0x1F, colorTexto.R, colorTexto.G, colorTexto.B));
        pincelFondo.Freeze();

        var pincelBorde = new SolidColorBrush(Color.FromArgb(0x42, colorTexto.R, colorTexto.G, colorTexto.B));
        pincelBorde.Freeze();

        return (pincelTexto, pincelFondo, pincelBorde);
    }
}
