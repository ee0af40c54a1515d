/*
 * Parses Mettler-Toledo style replies after stripping control characters. Status prefixes for
 * overload, underload and busy become failures. Otherwise the first signed number, with a dot or
 * comma decimal, is returned in the frame's own unit, with negatives clamped to zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula.Adaptadores;

/// <summary>
/// Adaptador para básculas Mettler-Toledo / Bizerba que soportan el protocolo continuo SI/CS.
/// Trama SI típica: <c>SI +    30,500 kg</c> o <c>SI -    12,255 kg</c>.
/// </summary>
public sealed class AdaptadorMettler : IAdaptadorBascula
{
    private static readonly Regex RegexMettler = new(
        @"([+-]?\s*\d+(?:[.,]\d+)?)",
        RegexOptions.Compiled);

    /// <inheritdoc />
    public MarcaBascula Marca => MarcaBascula.Mettler;

    /// <inheritdoc />
    public string ComandoPeticion => "S\r\n";

    /// <inheritdoc />
    public ResultadoOperacion<decimal> ParsearTrama(string? trama)
    {
        if (string.IsNullOrWhiteSpace(trama))
            return ResultadoOperacion<decimal>.Falla("No se recibió respuesta de la báscula Mettler-Toledo", "DATOS_INVALIDOS");

        var limpio = trama
            .Replace("\r", "")
            .Replace("\n", "")
            .Replace("\0", "")
            .Replace("\x02", "")
            .Replace("\x03", "")
            .Trim();

        // Status checks run before number extraction, so a status reply is never read as a weight.
        // "S +" at the start or "S+" anywhere means overload, and "S -" or "S-" means underload.
        if (limpio.StartsWith("S +") || limpio.Contains("S+"))
        {
            return ResultadoOperacion<decimal>.Falla("Báscula Mettler-Toledo reporta sobrecarga", "DATOS_INVALIDOS");
        }

        if (limpio.StartsWith("S -") || limpio.Contains("S-"))
        {
            return ResultadoOperacion<decimal>.Falla("Báscula Mettler-Toledo reporta peso por debajo de cero / descalibración", "DATOS_INVALIDOS");
        }

        // An "S I" prefix is treated as busy or not executable and fails before any number is
        // read.
        if (limpio.StartsWith("S I"))
        {
            return ResultadoOperacion<decimal>.Falla("Báscula Mettler-Toledo ocupada o comando no ejecutable en este momento", "DATOS_INVALIDOS");
        }

        var match = RegexMettler.Match(limpio);
        // Spaces between sign and digits are removed; a comma decimal like "30,500" is read
        // as a dot decimal.
        if (match.Success && decimal.TryParse(match.Value.Replace(" ", "").Replace(",", "."), NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
        {
            // For "SI +    30,500 kg" the match "+    30,500" becomes "+30.500", giving 30.5. "SI
            // -   12,255 kg" parses to -12.255 and is returned as 0.
            return ResultadoOperacion<decimal>.Exito(Math.Max(0m, valor), "Peso leído correctamente (Mettler-Toledo)");
        }

        return ResultadoOperacion<decimal>.Falla($"Trama no válida para báscula Mettler-Toledo: '{limpio}'", "DATOS_INVALIDOS");
    }
}
