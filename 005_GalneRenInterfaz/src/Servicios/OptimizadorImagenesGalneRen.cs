using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace GalneRen.Interfaz.Servicios;

/// <summary>
/// Servicio responsable de comprimir y escalar imágenes para el módulo de catálogo (WPF).
/// Escala a un máximo de 600px por defecto y comprime como JPEG.
/// </summary>
public static class OptimizadorImagenesGalneRen
{
    /// <summary>
    /// Optimiza una imagen local: la escala a un máximo de <paramref name="maxDimension"/> px
    /// y la exporta como JPEG con la calidad indicada.
    /// </summary>
    public static byte[] OptimizarParaCatalogo(string rutaOrigen, int maxDimension = 600, int calidadJpeg = 82)
    {
        // BitmapCacheOption.OnLoad decodes all pixels before the stream is disposed at the end of
        // the method, so the frames stay usable after the file is closed.
        using var fs = File.OpenRead(rutaOrigen);
        var decoder = BitmapDecoder.Create(fs, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // A file with no decodable frames is returned as its original bytes, unscaled and not
        // re-encoded as JPEG.
        if (decoder.Frames.Count == 0) return File.ReadAllBytes(rutaOrigen);

        var frame = decoder.Frames[0];
        int ancho = frame.PixelWidth;
        int alto = frame.PixelHeight;

        // Calcular escala conservando la relación de aspecto
        BitmapSource fuente = frame;
        // Images already within the limit on both sides keep their size but are still re-encoded
        // as JPEG.
        if (ancho > maxDimension || alto > maxDimension)
        {
            // The smaller ratio makes the longer side land on the limit. For example, 1200x800
            // with a limit of 600 gives min(0.5, 0.75) = 0.5, so the result is 600x400.
            double escala = Math.Min((double)maxDimension / ancho, (double)maxDimension / alto);
            var transform = new ScaleTransform(escala, escala);
            fuente = new TransformedBitmap(frame, transform);
        }

        var encoder = new JpegBitmapEncoder { QualityLevel = calidadJpeg };
        encoder.Frames.Add(BitmapFrame.Create(fuente));

        using var ms = new MemoryStream();
        encoder.Save(ms);
        return ms.ToArray();
    }
}
