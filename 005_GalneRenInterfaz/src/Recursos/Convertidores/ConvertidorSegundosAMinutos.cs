/*
 * Formats a duration given in seconds as minutes and two-digit seconds, in one direction only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace GalneRen.Interfaz.Recursos.Convertidores
{
    /// <summary>
    /// Seconds → "m:ss" (e.g. 125 → "2:05"); values that are not a number give an empty text.
    /// </summary>
    public class ConvertidorSegundosAMinutos : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return string.Empty;
            double segundos;
            try
            {
                // Numbers and numeric text are read with the invariant culture, and anything that
                // fails to convert shows as empty text.
                segundos = System.Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return string.Empty;
            }

            // Negative input becomes 0:00, and minutes do not wrap at the hour: 3725 →
            // TotalMinutes 62.08 → "62:05".
            var tiempo = TimeSpan.FromSeconds(Math.Max(0, segundos));
            return $"{(int)tiempo.TotalMinutes}:{tiempo.Seconds:00}";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
