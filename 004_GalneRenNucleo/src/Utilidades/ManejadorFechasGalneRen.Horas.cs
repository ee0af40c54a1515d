using System.Globalization;

namespace GalneRen.Nucleo.Utilidades;

public static partial class ManejadorFechasGalneRen
{
    /// <summary>
    /// Interpreta una hora escrita manualmente. Un entero de 0 a 23 se reconoce como la hora
    /// cerrada (8 → 08:00); después se prueban formatos exactos de hora y minutos, cualquier texto
    /// reconocible como fecha/hora y, si contiene ':', un <see cref="TimeSpan"/> directo.
    /// </summary>
    public static TimeSpan? ParsearHoraAmigable(string? entrada)
    {
        if (string.IsNullOrWhiteSpace(entrada))
        {
            return null;
        }

        var textoEntrada = entrada.Trim();

        // A bare number from 0 to 23 is taken as a whole hour ("8" → 08:00). This check runs
        // first, because TimeSpan parsing would read "8" as 8 days.
        if (int.TryParse(textoEntrada, out var soloHoras) && soloHoras >= 0 && soloHoras <= 23)
        {
            return new TimeSpan(soloHoras, 0, 0);
        }

        // The "tt" and "t" patterns have no meaning for TimeSpan, so inputs such as "8:30pm"
        // usually fail here and fall through to the DateTime parse below.
        if (TimeSpan.TryParseExact(textoEntrada, new[] { @"hh\:mm", @"h\:mm", @"hh\:mmtt", @"h\:mmtt", @"hh\:mmt", @"h\:mmt" }, CultureInfo.InvariantCulture, out var parsedHorasMinutos))
        {
            return parsedHorasMinutos;
        }

        // The current culture is tried first, so "8:30 PM" parses wherever the culture defines
        // AM/PM designators. Only the time of day is kept; any date part is dropped.
        if (DateTime.TryParse(textoEntrada, CultureInfo.CurrentCulture, DateTimeStyles.None, out var dtParsed) || DateTime.TryParse(textoEntrada, CultureInfo.InvariantCulture, DateTimeStyles.None, out dtParsed))
        {
            return dtParsed.TimeOfDay;
        }

        // The colon is required because without it TimeSpan.TryParse reads "30" as days. Any value
        // that parses here, for example "1.02:00", can exceed 24 hours.
        if (textoEntrada.Contains(':') && TimeSpan.TryParse(textoEntrada, out var directoTimeSpan))
        {
            return directoTimeSpan;
        }

        return null;
    }
}
