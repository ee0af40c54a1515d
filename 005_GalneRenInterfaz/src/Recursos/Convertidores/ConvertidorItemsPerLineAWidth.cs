using System;
using System.Globalization;
using System.Windows.Data;

namespace GalneRen.Interfaz.Recursos.Convertidores
{
    /// <summary>
    /// Cards per line → width of one card. The width is the narrowest catalogue width at which
    /// VistaCobro picks that many columns (Catalogo_SizeChanged: 6 from 1150, 5 from 920, 4 from
    /// 680, 3 from 460, otherwise 2) split between them, less the card's right margin, so a full
    /// line always fits.
    /// </summary>
    public class ConvertidorItemsPerLineAWidth : IValueConverter
    {
        private const double MargenDerechoTarjeta = 4;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            int columnas;
            try
            {
                columnas = Math.Max(1, System.Convert.ToInt32(value, CultureInfo.InvariantCulture));
            }
            catch
            {
                columnas = 2;
            }

            double anchoLinea = columnas switch
            {
                >= 6 => 1150,
                5 => 920,
                4 => 680,
                _ => 460
            };
            return Math.Floor(anchoLinea / columnas) - MargenDerechoTarjeta;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
