/*
 * Converts between whole centavos and decimal pesos, reads centavo values of loosely typed
 * database results, and formats pesos as currency text in one fixed culture. Centavos become pesos
 * by exact decimal division by 100; pesos become centavos by multiplying by 100 and rounding, so
 * 12.50m and 1250 round-trip.
 */
using System.Globalization;

namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// Conversión entre centavos y pesos y formato de visualización de moneda.
/// </summary>
public static class ManejadorMonedaGalneRen
{
    /// <summary>
    /// Resolved once when the type is first used, from a configured culture code, so every
    /// formatting call shares the same culture.
    /// </summary>
    private static readonly CultureInfo MexicoCulture = CultureInfo.GetCultureInfo(Constantes.ManejadorMonedaGalneRenConstantes.CulturaPredeterminadaCodigo);

    /// <summary>Prefijo del folio interno de una transacción de servicios electrónicos.</summary>
    public const string FolioServiciosElectronicos_PrefijoInterno = "SE-";

    public static decimal ACantidadPesos(this int centavos) => centavos / 100m;

    public static decimal ACantidadPesos(this long centavos) => centavos / 100m;

    /// <summary>Convierte un valor de BD en centavos a pesos.</summary>
    public static decimal CentavosAPesos(object? valorCentavos)
    {
        // A missing database value reads as zero pesos instead of failing.
        if (valorCentavos is null or DBNull)
        {
            return 0m;
        }

        if (valorCentavos is int intValor)
        {
            return intValor / 100m;
        }

        if (valorCentavos is long longValor)
        {
            return longValor / 100m;
        }

        if (valorCentavos is decimal decimalValor)
        {
            return decimalValor / 100m;
        }

        if (valorCentavos is double doubleValor)
        {
            // Casting to decimal before dividing keeps the result in decimal arithmetic.
            return (decimal)doubleValor / 100m;
        }

        if (valorCentavos is float floatValor)
        {
            return (decimal)floatValor / 100m;
        }

        if (valorCentavos is short shortValor)
        {
            return shortValor / 100m;
        }

        // Any other type, such as a string column, is read from its text: invariant culture first,
        // then the current culture, so "1250" gives 12.50. Text that parses in neither returns 0
        // instead of throwing.
        var cadena = valorCentavos.ToString()?.Trim();
        if (string.IsNullOrWhiteSpace(cadena))
        {
            return 0m;
        }

        if (decimal.TryParse(cadena, NumberStyles.Any, CultureInfo.InvariantCulture, out var dec))
        {
            return dec / 100m;
        }

        if (decimal.TryParse(cadena, NumberStyles.Any, CultureInfo.CurrentCulture, out var dec2))
        {
            return dec2 / 100m;
        }

        return 0m;
    }

    /// <summary>
    /// Midpoints round away from zero: 12.345m becomes 1234.5 and then 1235 centavos, and -0.005m
    /// becomes -1.
    /// </summary>
    public static int APrecioCentavos(this decimal pesos) => (int)Math.Round(pesos * 100m, MidpointRounding.AwayFromZero);

    public static long APrecioCentavosLong(this decimal pesos) => (long)Math.Round(pesos * 100m, MidpointRounding.AwayFromZero);

    public static string AFormatoMoneda(this decimal pesos) => pesos.ToString(Constantes.ManejadorMonedaGalneRenConstantes.FormatoMonedaSimple, MexicoCulture);

    public static string CentavosAFormatoMoneda(this int centavos) => (centavos / 100m).ToString(Constantes.ManejadorMonedaGalneRenConstantes.FormatoMonedaSimple, MexicoCulture);
}
