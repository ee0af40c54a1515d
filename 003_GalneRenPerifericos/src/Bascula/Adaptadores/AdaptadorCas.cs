/*
 * Turns a raw CAS frame into a weight in kilograms. Control characters are stripped, and an "OL"
 * overload marker becomes a failure. The third comma-separated field, or the whole text, is
 * searched for the first signed number. A trailing gram unit divides that number by 1000, and
 * negatives are clamped to zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula.Adaptadores;

/// <summary>
/// Adaptador serial de trama estándar stream continuo de básculas serie BI, EC y 120 iTec de CAS.
/// Estructura base: <c>[CR][NN][EC][________+011.535kg][CR][LF]</c> o <c>[CR][NN][OL]</c> en sobrecarga.
/// </summary>
public sealed class AdaptadorCas : IAdaptadorBascula
{
    /// <summary>
    /// The unit is optional, so the first signed number matches even without "kg". Whitespace
    /// between the sign and the digits is captured and removed before parsing.
    /// </summary>
    private static readonly Regex RegexCas = new(
        @"([+-]?\s*\d+(?:\.\d+)?)\s*(?:kg|g|lb)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <inheritdoc />
    public MarcaBascula Marca => MarcaBascula.Cas;

    /// <inheritdoc />
    public string ComandoPeticion => "W\r\n";

    /// <inheritdoc />
    public ResultadoOperacion<decimal> ParsearTrama(string? trama)
    {
        if (string.IsNullOrWhiteSpace(trama))
            return ResultadoOperacion<decimal>.Falla("No se recibió respuesta de la báscula CAS", "DATOS_INVALIDOS");

        var limpio = trama
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace("\0", "")
            .Replace("\x02", "")
            .Replace("\x03", "")
            .Trim();

        // En sobrecarga, CAS retorna "OL"
        if (limpio.Contains("OL", StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoOperacion<decimal>.Falla("Báscula CAS reporta sobrecarga (OL)", "DATOS_INVALIDOS");
        }

        // Extraer datos delimitados por comas: N, S, +00000.500kg
        var partes = limpio.Split(',');
        // With "N, S, +00000.500kg" the field " +00000.500kg" is used and yields 0.500. Frames
        // with fewer than three fields fall back to the whole cleaned text.
        var pesoCrudo = partes.Length >= 3 ? partes[2] : limpio;

        var match = RegexCas.Match(pesoCrudo);
        if (match.Success && decimal.TryParse(match.Groups[1].Value.Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
        {
            // This checks the end of the whole cleaned frame, so "+500g" becomes 0.5, while "kg"
            // and "lb" values pass through unchanged.
            if (limpio.EndsWith("g", StringComparison.OrdinalIgnoreCase) && !limpio.EndsWith("kg", StringComparison.OrdinalIgnoreCase))
            {
                valor /= 1000m;
            }
            return ResultadoOperacion<decimal>.Exito(Math.Max(0m, valor), "Peso leído correctamente (CAS)");
        }

        return ResultadoOperacion<decimal>.Falla($"Trama no válida para báscula CAS: '{limpio}'", "DATOS_INVALIDOS");
    }
}
