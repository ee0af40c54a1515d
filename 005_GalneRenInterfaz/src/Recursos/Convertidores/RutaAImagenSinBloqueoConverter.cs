using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace GalneRen.Interfaz.Recursos.Convertidores
{
    /// <summary>
    /// IValueConverter para cargar una imagen desde una ruta de archivo
    /// sin bloquear el archivo, usando BitmapCacheOption.OnLoad.
    /// </summary>
    public class RutaAImagenSinBloqueoConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, blank or missing paths yield null, so nothing is shown.
            if (value is string rutaArchivo && !string.IsNullOrWhiteSpace(rutaArchivo) && File.Exists(rutaArchivo))
            {
                try
                {
                    // Read all bytes to avoid locking
                    byte[] imageBytes = File.ReadAllBytes(rutaArchivo);

                    BitmapImage bitmap = new BitmapImage();
                    using (System.IO.MemoryStream stream = new System.IO.MemoryStream(imageBytes))
                    {
                        bitmap.BeginInit();
                        bitmap.CacheOption = BitmapCacheOption.OnLoad; // Load image into memory and close stream
                        
                        // Aplicar DecodePixelWidth si se proporciona como parámetro (ej. para miniaturas)
                        if (parameter is int width && width > 0)
                        {
                            // Only the width is set, so the decoder keeps the aspect ratio; a
                            // value of 0 or less leaves full size.
                            bitmap.DecodePixelWidth = width;
                        }
                        else if (parameter is string sWidth && int.TryParse(sWidth, out int parsedWidth) && parsedWidth > 0)
                        {
                            bitmap.DecodePixelWidth = parsedWidth;
                        }

                        // OnLoad decodes the whole image during EndInit, so the stream can be
                        // disposed right after; without it the bitmap would read from a closed
                        // stream later.
                        bitmap.StreamSource = stream;
                        bitmap.EndInit();
                    }
                    // Freezing must follow EndInit; a frozen bitmap can be used from threads other
                    // than the one that created it.
                    bitmap.Freeze(); // Hacerlo inmutable para mejor rendimiento y evitar problemas de hilos
                    return bitmap;
                }
                catch
                {
                    // Unreadable or corrupt files show no image instead of breaking the binding.
                    return null;
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Binding is one-way only.
            throw new NotSupportedException();
        }
    }
}
