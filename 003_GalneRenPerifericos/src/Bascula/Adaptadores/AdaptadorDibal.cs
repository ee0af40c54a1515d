/*
 * Reads a Dibal frame after stripping control characters, including 0x05. The first signed number,
 * optionally after "$", is parsed with a dot decimal. Whole numbers of 100 or more are taken as
 * grams, and negatives become zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula.Adaptadores;

/// <summary>
/// Adaptador serial de trama estándar de básculas Dibal (ej: Antares y Klassic).
/// Trama esperada formato: <c>[STX]$  00.000 kg</c>.
/// </summary>
public sealed class AdaptadorDibal : IAdaptadorBascula
{
    private static readonly Regex RegexDibal = new(
        @"\$?\s*([+-]?\s*\d+(?:\.\d+)?)",
        RegexOptions.Compiled);

    /// <inheritdoc />
    public MarcaBascula Marca => MarcaBascula.Dibal;

    /// <inheritdoc />
    public string ComandoPeticion => "$\r\n";

    /// <inheritdoc />
    public ResultadoOperacion<decimal> ParsearTrama(string? trama)
    {
        if (string.IsNullOrWhiteSpace(trama))
            return ResultadoOperacion<decimal>.Falla("No se recibió respuesta de la báscula Dibal", "DATOS_INVALIDOS");

        var limpio = trama
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace("\0", "")
            .Replace("\x02", "")
            .Replace("\x03", "")
            .Replace("\x05", "")
            .Trim();

        var match = RegexDibal.Match(limpio);
        if (match.Success)
        {
            var valorStr = match.Groups[1].Value.Replace(" ", "");
            if (decimal.TryParse(valorStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
            {
                // A whole number of 100 or more is read as grams: "1250" gives 1.25, while "99"
                // stays 99 and "12.500" stays 12.5.
                if (!valorStr.Contains('.') && valor >= 100)
                {
                    valor /= 1000m;
                }
                // A negative reading such as "-500" skips the gram rule because it is below 100,
                // and it is returned as 0.
                return ResultadoOperacion<decimal>.Exito(Math.Max(0m, valor), "Peso leído correctamente (Dibal)");
            }
        }

        return ResultadoOperacion<decimal>.Falla($"Trama no válida para báscula Dibal: '{limpio}'", "DATOS_INVALIDOS");
    }
}
