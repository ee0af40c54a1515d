/*
 * Maps a bound value to Visible or Collapsed by whether it holds anything, in one direction only,
 * using the same "Invertir" test as ConvertidorBooleanoAVisibilidad.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace GalneRen.Interfaz.Recursos.Convertidores
{
    /// <summary>
    /// null (or blank text) → Collapsed, anything else → Visible; ConverterParameter "Invertir" swaps them.
    /// </summary>
    public class ConvertidorObjetoNuloAVisibilidad : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only text is checked for content, so "   " gives Collapsed, while 0 or false are
            // non-null and give Visible.
            bool hayValor = value is string texto ? !string.IsNullOrWhiteSpace(texto) : value != null;
            if (ConvertidorBooleanoAVisibilidad.EsInvertir(parameter)) hayValor = !hayValor;
            return hayValor ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
