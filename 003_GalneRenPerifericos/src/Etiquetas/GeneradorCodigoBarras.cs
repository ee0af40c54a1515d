using System.Drawing;
using ZXing;
using ZXing.Common;

namespace GalneRen.Perifericos.Etiquetas;

/// <summary>
/// Dibuja códigos de barras lineales en etiquetas. La codificación de barras la hace ZXing.Net:
/// EAN-13, UPC-A o EAN-8 cuando el dato es numérico con dígito verificador válido, y CODE128 para
/// cualquier otro texto (claves internas, ids de producto).
/// </summary>
public static class GeneradorCodigoBarras
{
    /// <summary>
    /// Dibuja el código ajustado al rectángulo (x, y, ancho, alto) en píxeles del dispositivo. Con
    /// <paramref name="incluirTextoNumerico"/> la parte inferior lleva el dato legible.
    /// </summary>
    public static void DibujarEnGraphics(Graphics g, string datos, float x, float y, float ancho, float alto, bool incluirTextoNumerico, int dpi)
    {
        if (g == null || string.IsNullOrWhiteSpace(datos) || ancho <= 0 || alto <= 0) return;

        string dato = datos.Trim();
        var matriz = Codificar(dato);
        if (matriz == null || matriz.Width == 0) return;

        float altoTexto = 0f;
        Font? fuente = null;
        if (incluirTextoNumerico)
        {
            // Tamaño de letra pensado para 203 dpi; a más resolución crece en proporción.
            float puntos = Math.Max(5f, Math.Min(8f, alto / Math.Max(1, dpi) * 72f * 0.22f));
            fuente = new Font("Arial", puntos, FontStyle.Regular, GraphicsUnit.Point);
            altoTexto = fuente.GetHeight(g);
        }

        try
        {
            float altoBarras = Math.Max(1f, alto - altoTexto);
            float modulo = ancho / matriz.Width;

            using (var pincel = new SolidBrush(Color.Black))
            {
                int inicio = -1;
                for (int i = 0; i <= matriz.Width; i++)
                {
                    bool oscuro = i < matriz.Width && matriz[i, 0];
                    if (oscuro && inicio < 0)
                    {
                        inicio = i;
                    }
                    else if (!oscuro && inicio >= 0)
                    {
                        g.FillRectangle(pincel, x + inicio * modulo, y, (i - inicio) * modulo, altoBarras);
                        inicio = -1;
                    }
                }

                if (fuente != null)
                {
                    using var formato = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Near };
                    g.DrawString(dato, fuente, pincel, new RectangleF(x, y + altoBarras, ancho, altoTexto), formato);
                }
            }
        }
        finally
        {
            fuente?.Dispose();
        }
    }

    private static BitMatrix? Codificar(string dato)
    {
        var opciones = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0 };
        var escritor = new MultiFormatWriter();

        var formato = FormatoNumerico(dato);
        if (formato != null)
        {
            try
            {
                return escritor.encode(dato, formato.Value, 0, 1, opciones);
            }
            catch (ArgumentException)
            {
                // Dígito verificador inválido u otro rechazo: se usa CODE128.
            }
        }

        return escritor.encode(dato, BarcodeFormat.CODE_128, 0, 1, opciones);
    }

    private static BarcodeFormat? FormatoNumerico(string dato)
    {
        if (!dato.All(char.IsAsciiDigit)) return null;
        return dato.Length switch
        {
            13 => BarcodeFormat.EAN_13,
            12 => BarcodeFormat.UPC_A,
            8 => BarcodeFormat.EAN_8,
            _ => null
        };
    }
}
