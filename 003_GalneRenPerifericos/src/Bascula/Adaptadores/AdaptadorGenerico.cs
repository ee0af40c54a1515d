/*
 * Fallback parser for brands without a dedicated adapter. It takes the first signed number in the
 * frame, with a dot decimal and no unit handling, and clamps negatives to zero.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula.Adaptadores;

/// <summary>
/// Adaptador genérico para parsear tramas simples y numéricas.
/// Soporta prefijos "W", "+", "-" y secuencias numéricas sin parpadear.
/// </summary>
public sealed class AdaptadorGenerico : IAdaptadorBascula
{
    /// <summary>
    /// The sign must touch the digits: in "W - 5" the minus is skipped and 5 is returned.
    /// </summary>
    private static readonly Regex RegexNumero = new(@"([+-]?\d+(?:\.\d+)?)", RegexOptions.Compiled);

    /// <inheritdoc />
    public MarcaBascula Marca => MarcaBascula.Generica;

    /// <inheritdoc />
    public string ComandoPeticion => "P\r\n";

    /// <inheritdoc />
    public ResultadoOperacion<decimal> ParsearTrama(string? trama)
    {
        if (string.IsNullOrWhiteSpace(trama))
            return ResultadoOperacion<decimal>.Falla("No se recibió respuesta de la báscula genérica", "DATOS_INVALIDOS");

        // CR and LF become spaces rather than being removed, so "12\r\n34" stays two numbers and
        // yields 12 instead of 1234.
        var limpio = trama
            .Replace("\r", " ")
            .Replace("\n", " ")
            .Replace("\0", "")
            .Replace("\x02", "")
            .Replace("\x03", "")
            .Trim();

        var match = RegexNumero.Match(limpio);
        if (match.Success && decimal.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var valor))
        {
            return ResultadoOperacion<decimal>.Exito(Math.Max(0m, valor), "Peso leído correctamente (Genérica)");
        }

        return ResultadoOperacion<decimal>.Falla($"Trama no reconocida por el adaptador genérico: '{limpio}'", "DATOS_INVALIDOS");
    }
}
