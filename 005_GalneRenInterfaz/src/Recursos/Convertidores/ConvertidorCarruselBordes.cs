using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;

namespace GalneRen.Interfaz.Recursos.Convertidores
{
    /// <summary>
    /// Position number of a line (1, 2, 3…) for the "#" column of the ticket list: the first value
    /// is the line, and the line's index is looked up in the first list found among the other
    /// values. With no such list (or a single value) the text is empty.
    /// </summary>
    public class ConvertidorCarruselBordes : IValueConverter, IMultiValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return string.Empty;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) return string.Empty;
            var elemento = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] is IList lista && values[i] is not string)
                {
                    int indice = lista.IndexOf(elemento);
                    if (indice >= 0) return (indice + 1).ToString(culture);
                }
            }
            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
