using System;
using System.Text.RegularExpressions;
using System.Globalization;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula.Adaptadores;

/// <summary>
/// Adaptador para básculas Ohaus Ranger, Adventurer y Scout.
/// Usa el comando IP para solicitar el peso.
/// </summary>
public sealed class AdaptadorOhaus : IAdaptadorBascula
{
    public MarcaBascula Marca => MarcaBascula.Ohaus;
    
    private static readonly Regex RegexOhaus = new(
        @"([+-]?\s*\d+(?:\.\d+)?)\s*(?:kg|g|lb)?",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public string ComandoPeticion => "IP\r\n";

    public ResultadoOperacion<decimal> ParsearTrama(string trama)
    {
        if (string.IsNullOrWhiteSpace(trama))
            return ResultadoOperacion<decimal>.Falla("No se recibió respuesta de la báscula Ohaus", "DATOS_INVALIDOS");

        // Framing bytes, line ends and NULs are stripped before matching so that the '?' test and
        // the unit suffix checks see only the payload.
        var textoLimpio = trama.Replace("\r", "").Replace("\n", "").Replace("\0", "").Replace("\u0002", "").Replace("\u0003", "").Trim();

        // Si la báscula está inestable o el comando es inválido, reporta '?'
        if (textoLimpio == "?" || textoLimpio.StartsWith("?"))
            return ResultadoOperacion<decimal>.Falla("Báscula Ohaus reporta lectura inestable o comando inválido", "DATOS_INVALIDOS");

        var match = RegexOhaus.Match(textoLimpio);
        // The sign may be separated from the digits by spaces. Those spaces are removed before
        // parsing, with the invariant culture so '.' is always the decimal point: "- 1.5" parses
        // as -1.5.
        if (match.Success && decimal.TryParse(match.Groups[1].Value.Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var peso))
        {
            // Convertir libras a kilos si la unidad es lb
            if (textoLimpio.EndsWith("lb", StringComparison.OrdinalIgnoreCase))
            {
                // This is the exact pound-to-kilogram factor, rounded to grams. For example, 2.5
                // lb gives 1.133980925, which becomes 1.134 kg.
                peso = decimal.Round(peso * 0.45359237m, 3);
            }
            // Convertir gramos a kilos si la unidad es g (y no kg)
            else if (textoLimpio.EndsWith("g", StringComparison.OrdinalIgnoreCase) && !textoLimpio.EndsWith("kg", StringComparison.OrdinalIgnoreCase))
            {
                // This branch is reached only when the text ends in "g" but not "kg". For example,
                // 1250 g gives 1.25 kg. A reply with no unit is taken as kilograms.
                peso = peso / 1000m;
            }

            // A negative reading, such as after tare, is reported as zero.
            return ResultadoOperacion<decimal>.Exito(Math.Max(0, peso), "Peso leído correctamente (Ohaus)");
        }

        return ResultadoOperacion<decimal>.Falla($"Trama no válida para báscula Ohaus: '{textoLimpio}'", "DATOS_INVALIDOS");
    }
}
