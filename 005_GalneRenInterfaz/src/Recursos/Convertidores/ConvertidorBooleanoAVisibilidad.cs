using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalneRen.Interfaz.Recursos.Convertidores
{
    /// <summary>
    /// true → Visible, false → Collapsed; ConverterParameter "Invertir" swaps them. Bound to a bool
    /// target (IsEnabled) it gives the bool itself, inverted the same way.
    /// </summary>
    public class ConvertidorBooleanoAVisibilidad : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool valor = value is bool b && b;
            if (EsInvertir(parameter)) valor = !valor;

            if (targetType == typeof(bool) || targetType == typeof(bool?))
                return valor;
            return valor ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool valor = value is Visibility v ? v == Visibility.Visible : value is bool b && b;
            return EsInvertir(parameter) ? !valor : valor;
        }

        internal static bool EsInvertir(object parameter) =>
            string.Equals(parameter as string, "Invertir", StringComparison.OrdinalIgnoreCase);
    }
}
