/*
 * Provides the in-memory product cache's lifetime and invalidation for the catalogue service, plus
 * a helper that turns free-form numeric text into a decimal. Any catalogue change notification
 * empties the whole cache rather than updating single entries. The parser applies several
 * substitutions and then uses the positions of the last comma and the last period to decide which
 * mark is decimal. It rewrites the text to match and parses it with the invariant culture,
 * returning zero for blank or unparsable input.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;

namespace GalneRen.Nucleo.Servicios;

// ---- Implementación: ServicioCatalogo. Caché en memoria de productos ----

public partial class ServicioCatalogo : IServicioCatalogo
{
    private static readonly TimeSpan VigenciaCache = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Drops every entry at once; nothing is invalidated selectively.
    /// </summary>
    private void LimpiarCache() => _cacheProductos.Clear();

    // A change notified by anyone (this service included) only drops the local cache; it does not
    // notify again, so there is no loop.
    private void AlModificarseCatalogo() => LimpiarCache();

    /// <summary>
    /// Never throws on bad text; blank or unparsable input yields 0.
    /// </summary>
    private static decimal ConvertirDecimal(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0m;
        string limpio = texto.Replace(wc.ym.Gh(), wc.ym.aR()).Replace(wc.ym.GI(), wc.ym.aR()).Replace(wc.ym.Gi(), wc.ym.aR()).Replace(wc.ym.GJ(), wc.ym.aR()).Trim();
        if (string.IsNullOrWhiteSpace(limpio)) return 0m;
        // LastIndexOf returns -1 when absent, hence the >= 0 tests below.
        int indiceComa = limpio.LastIndexOf(',');
        int indicePunto = limpio.LastIndexOf('.');
        if (indiceComa >= 0 && indicePunto >= 0)
        {
            // The mark that appears later is taken as decimal; in "1,234.56" the period (index 5)
            // follows the comma (index 1).
            if (indicePunto > indiceComa)
            {
                limpio = limpio.Replace(wc.ym.Ga(), wc.ym.aR());
            }
            else
            {
                limpio = limpio.Replace(wc.ym.ad(), wc.ym.aR()).Replace(wc.ym.Ga(), wc.ym.ad());
            }
        }
        else if (indiceComa >= 0)
        {
            // One or two digits after the last comma means it is treated as decimal; "12,5" gives
            // 4-1-2=1.
            if (limpio.Length - 1 - indiceComa <= 2)
            {
                limpio = limpio.Replace(wc.ym.Ga(), wc.ym.ad());
            }
            else if (limpio.Count(caracter => caracter == ',') > 1)
            {
                limpio = limpio.Replace(wc.ym.Ga(), wc.ym.aR());
            }
            else
            {
                limpio = limpio.Replace(wc.ym.Ga(), wc.ym.aR());
            }
        }
        else if (indicePunto >= 0)
        {
            // Several periods, or exactly three digits after a single one, mark thousands separators.
            if (limpio.Count(caracter => caracter == '.') > 1 || limpio.Length - 1 - indicePunto == 3)
            {
                // "1.234" has length 5 and a period at index 1, so 5-1-1=3 and it becomes "1234".
                limpio = limpio.Replace(".", string.Empty);
            }
        }
        // Under NumberStyles.Any, the invariant culture reads a period as the decimal point and a
        // comma as a group separator.
        if (decimal.TryParse(limpio, NumberStyles.Any, CultureInfo.InvariantCulture, out decimal valor))
        {
            return valor;
        }
        return 0m;
    }
}
