using System.Globalization;
using System.Text;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Perifericos.Impresora;

/// <summary>
/// Constructor fluido de comandos ESC/POS para impresoras térmicas de tickets.
/// El texto se codifica en la página de códigos PC858 (ESC t 19), que incluye acentos, ¡, ¿ y Ñ.
/// El número de columnas es el valor del ancho de papel (Mm58 = 32, Mm80 = 48).
/// </summary>
public sealed class GeneradorEscPos
{
    private const byte ESC = 0x1B;
    private const byte GS = 0x1D;
    private const byte LF = 0x0A;

    /// <summary>Número de la tabla PC858 en el comando ESC t de las impresoras ESC/POS.</summary>
    private const byte TablaPc858 = 19;

    private static readonly Encoding Codificacion = CrearCodificacion();

    private readonly List<byte> _bytes = new();
    private readonly AnchoPapelImpresora _anchoPapel;
    private readonly int _columnas;
    private bool _tamanoDoble;

    public GeneradorEscPos(AnchoPapelImpresora anchoPapel)
    {
        _anchoPapel = anchoPapel;
        _columnas = (int)anchoPapel > 0 ? (int)anchoPapel : 48;
        Inicializar();
    }

    /// <summary>Columnas disponibles con el tamaño de letra actual (la mitad en tamaño doble).</summary>
    private int ColumnasActuales => _tamanoDoble ? _columnas / 2 : _columnas;

    /// <summary>ESC @ (reinicio) y selección de la página de códigos PC858.</summary>
    public GeneradorEscPos Inicializar()
    {
        _tamanoDoble = false;
        Agregar(ESC, (byte)'@');
        Agregar(ESC, (byte)'t', TablaPc858);
        return this;
    }

    public GeneradorEscPos AlinearIzquierda() => Alinear(0);
    public GeneradorEscPos AlinearCentro() => Alinear(1);
    public GeneradorEscPos AlinearDerecha() => Alinear(2);

    private GeneradorEscPos Alinear(byte modo)
    {
        Agregar(ESC, (byte)'a', modo);
        return this;
    }

    public GeneradorEscPos Negrita(bool activar)
    {
        Agregar(ESC, (byte)'E', activar ? (byte)1 : (byte)0);
        return this;
    }

    /// <summary>GS ! con doble ancho y doble alto.</summary>
    public GeneradorEscPos TamanoDoble(bool activar)
    {
        _tamanoDoble = activar;
        Agregar(GS, (byte)'!', activar ? (byte)0x11 : (byte)0x00);
        return this;
    }

    public GeneradorEscPos Linea(string? texto)
    {
        AgregarTexto(texto ?? string.Empty);
        _bytes.Add(LF);
        return this;
    }

    /// <summary>Una línea completa del carácter dado, al ancho del papel.</summary>
    public GeneradorEscPos Separador(char caracter)
    {
        return Linea(new string(caracter, ColumnasActuales));
    }

    /// <summary>
    /// Texto a la izquierda y valor alineado a la derecha en la misma línea. Si no caben juntos,
    /// el texto va en su propia línea y el valor en la siguiente, alineado a la derecha.
    /// </summary>
    public GeneradorEscPos FilaDosColumnas(string? izquierda, string? derecha)
    {
        izquierda ??= string.Empty;
        derecha ??= string.Empty;
        int ancho = ColumnasActuales;

        if (izquierda.Length + derecha.Length + 1 <= ancho)
        {
            return Linea(izquierda + new string(' ', ancho - izquierda.Length - derecha.Length) + derecha);
        }

        Linea(izquierda);
        return Linea(derecha.Length < ancho ? derecha.PadLeft(ancho) : derecha);
    }

    /// <summary>Encabezado de las columnas de partidas (cantidad, descripción, precio, importe).</summary>
    public GeneradorEscPos EncabezadoColumnasPartidas()
    {
        if (EsPapelAngosto)
        {
            return FilaDosColumnas("CANT DESCRIPCION", "IMPORTE");
        }

        return Linea(FormatearFilaAncha("CANT", "DESCRIPCION", "P.UNIT", "IMPORTE"));
    }

    /// <summary>
    /// Renglón de partida. En 80 mm: cantidad, descripción, precio unitario e importe en una línea,
    /// y el resto de la descripción en líneas siguientes. En 58 mm: cantidad y descripción en una
    /// línea y "precio x cantidad" con el importe en la siguiente.
    /// </summary>
    public GeneradorEscPos FilaItemTicket(decimal cantidad, string? nombre, decimal precioUnitario, decimal importe)
    {
        string cant = cantidad.ToString("0.###", CultureInfo.InvariantCulture);
        string descripcion = (nombre ?? string.Empty).Trim();
        string precio = FormatearMonto(precioUnitario);
        string total = FormatearMonto(importe);

        if (EsPapelAngosto)
        {
            string prefijo = cant.PadRight(5);
            foreach (var tramo in PartirTexto(descripcion, ColumnasActuales - prefijo.Length))
            {
                Linea(prefijo + tramo);
                prefijo = new string(' ', prefijo.Length);
            }
            return FilaDosColumnas($"     {cant} x {precio}", total);
        }

        var tramos = PartirTexto(descripcion, AnchoDescripcionAncha);
        Linea(FormatearFilaAncha(cant, tramos[0], precio, total));
        for (int i = 1; i < tramos.Count; i++)
        {
            Linea(new string(' ', 6) + tramos[i]);
        }
        return this;
    }

    /// <summary>ESC d n: avanza n líneas.</summary>
    public GeneradorEscPos AlimentarLineas(int lineas)
    {
        if (lineas > 0)
        {
            Agregar(ESC, (byte)'d', (byte)Math.Min(lineas, 255));
        }
        return this;
    }

    /// <summary>GS V 66 0: avanza hasta la cuchilla y hace corte parcial.</summary>
    public GeneradorEscPos CortarPapel()
    {
        Agregar(GS, (byte)'V', 66, 0);
        return this;
    }

    /// <summary>
    /// Código de barras CODE128 (juego B) con el texto legible debajo. <paramref name="altura"/> en
    /// puntos (1–255).
    /// </summary>
    public GeneradorEscPos CodigoBarras(string? datos, int altura)
    {
        if (string.IsNullOrWhiteSpace(datos)) return this;

        var contenido = Encoding.ASCII.GetBytes("{B" + datos.Trim());
        if (contenido.Length > 255) return Linea(datos);

        Agregar(GS, (byte)'h', (byte)Math.Clamp(altura, 1, 255));
        Agregar(GS, (byte)'w', 2);
        Agregar(GS, (byte)'H', 2);
        Agregar(GS, (byte)'k', 73, (byte)contenido.Length);
        _bytes.AddRange(contenido);
        _bytes.Add(LF);
        return this;
    }

    /// <summary>
    /// Imprime una imagen (logotipo) como mapa de bits en blanco y negro (GS v 0), reducida al ancho
    /// imprimible. La imagen se lee con System.Drawing, que solo funciona en Windows: si el archivo
    /// no se puede leer, el ticket se imprime sin imagen.
    /// </summary>
    public GeneradorEscPos ImprimirImagen(string? ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta) || !File.Exists(ruta)) return this;

        try
        {
            _bytes.AddRange(ConstruirRasterImagen(ruta, _anchoPapel == AnchoPapelImpresora.Mm58 ? 384 : 576));
            _bytes.Add(LF);
        }
        catch (Exception)
        {
            // Sin imagen: el texto del ticket sigue imprimiéndose.
        }
        return this;
    }

    public byte[] ObtenerBytes() => _bytes.ToArray();

    // ── Apoyo ──

    private bool EsPapelAngosto => _columnas <= 32;

    /// <summary>Columnas de la descripción en papel ancho: el resto tras cantidad (6), precio (10) e importe (10).</summary>
    private int AnchoDescripcionAncha => Math.Max(8, _columnas - 26);

    private string FormatearFilaAncha(string cantidad, string descripcion, string precio, string importe)
    {
        string desc = descripcion.Length > AnchoDescripcionAncha ? descripcion[..AnchoDescripcionAncha] : descripcion;
        return cantidad.PadRight(6) + desc.PadRight(AnchoDescripcionAncha) + precio.PadLeft(10) + importe.PadLeft(10);
    }

    private static string FormatearMonto(decimal monto) => monto.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>Parte el texto en tramos del ancho dado, cortando en espacios cuando se puede.</summary>
    private static List<string> PartirTexto(string texto, int ancho)
    {
        var tramos = new List<string>();
        ancho = Math.Max(1, ancho);
        string resto = texto;
        while (resto.Length > ancho)
        {
            int corte = resto.LastIndexOf(' ', ancho);
            if (corte <= 0) corte = ancho;
            tramos.Add(resto[..corte].TrimEnd());
            resto = resto[corte..].TrimStart();
        }
        tramos.Add(resto);
        return tramos;
    }

    private void AgregarTexto(string texto)
    {
        _bytes.AddRange(Codificacion.GetBytes(texto));
    }

    private void Agregar(params byte[] bytes) => _bytes.AddRange(bytes);

    private static Encoding CrearCodificacion()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Los caracteres fuera de la tabla se imprimen como '?'.
        return Encoding.GetEncoding(858, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback);
    }

    private static byte[] ConstruirRasterImagen(string ruta, int anchoMaximoPuntos)
    {
        using var original = new System.Drawing.Bitmap(ruta);
        int ancho = Math.Min(original.Width, anchoMaximoPuntos);
        int alto = Math.Max(1, (int)Math.Round(original.Height * (ancho / (double)original.Width)));
        using var imagen = new System.Drawing.Bitmap(original, new System.Drawing.Size(ancho, alto));

        int bytesPorFila = (ancho + 7) / 8;
        var raster = new List<byte>(8 + bytesPorFila * alto)
        {
            GS, (byte)'v', (byte)'0', 0,
            (byte)(bytesPorFila & 0xFF), (byte)(bytesPorFila >> 8),
            (byte)(alto & 0xFF), (byte)(alto >> 8)
        };

        for (int y = 0; y < alto; y++)
        {
            for (int xb = 0; xb < bytesPorFila; xb++)
            {
                byte b = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int x = xb * 8 + bit;
                    if (x >= ancho) break;
                    var c = imagen.GetPixel(x, y);
                    // Los píxeles transparentes cuentan como papel en blanco.
                    double luz = c.A < 128 ? 255 : (0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
                    if (luz < 128) b |= (byte)(0x80 >> bit);
                }
                raster.Add(b);
            }
        }
        return raster.ToArray();
    }
}
