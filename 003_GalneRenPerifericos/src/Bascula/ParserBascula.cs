using System.Globalization;
using System.Text.RegularExpressions;

namespace GalneRen.Perifericos.Bascula;

/// <summary>
/// Parseador genérico de tramas seriales de básculas.
/// Extrae el valor numérico de peso ignorando comas, unidades (kg, g, lb, Kg)
/// y caracteres de signo positivo/negativo.
/// </summary>
public static class ParserBascula
{
    /// <summary>
    /// Takes the first number with an optional sign and decimal point; a comma decimal such as
    /// "1,5" yields only 1.
    /// </summary>
    private static readonly Regex RegexPeso = new(
        @"([+-]?\d+\.?\d*)",
        RegexOptions.Compiled);

    /// <summary>
    /// Intenta extraer el peso de la trama cruda serial de la báscula.
    /// </summary>
    /// <param name="trama">Cadena recibida por serial COM.</param>
    /// <param name="peso">Peso parseado como decimal (kg).</param>
    /// <returns>True si se encontró exitosamente un valor numérico; False en caso contrario.</returns>
    public static bool IntentarParsearPeso(string? trama, out decimal peso)
    {
        // peso stays 0 on every false return, so callers must check the result rather than the
        // value.
        peso = 0m;
        if (string.IsNullOrWhiteSpace(trama))
            return false;

        // Limpiamos caracteres de control (STX, ETX, CR, LF, NUL)
        var tramaLimpia = trama
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace("\0", "")
            .Replace("\x02", "")
            .Replace("\x03", "")
            .Trim();

        // The first match always parses, so in practice only the first number in the frame is
        // used.
        var matches = RegexPeso.Matches(tramaLimpia);
        foreach (Match match in matches)
        {
            if (decimal.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
            {
                // Los valores negativos se limitan a cero
                peso = Math.Max(0m, valor);
                return true;
            }
        }

        return false;
    }
}
