/*
 * Turns a Rhino scale's reply to ComandoPeticion into a weight, returned as-is in the frame's own
 * units, or into a DATOS_INVALIDOS failure when the reply is blank or holds no number.
 */
using System;
using System.Text.RegularExpressions;
using System.Globalization;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Perifericos.Bascula.Adaptadores;

/// <summary>
/// Adaptador para básculas Rhino.
/// Solicita el peso con el comando P.
/// </summary>
public sealed class AdaptadorRhino : IAdaptadorBascula
{
    public MarcaBascula Marca => MarcaBascula.Rhino;
    
    /// <summary>
    /// The pattern is unanchored, so the first signed number anywhere in the frame wins, and a
    /// space may sit between sign and digits.
    /// </summary>
    private static readonly Regex RegexRhino = new(
        @"([+-]?\s*\d+(?:\.\d+)?)",
        RegexOptions.Compiled);

    public string ComandoPeticion => "P\r\n";

    public ResultadoOperacion<decimal> ParsearTrama(string trama)
    {
        if (string.IsNullOrWhiteSpace(trama))
            return ResultadoOperacion<decimal>.Falla("No se recibió respuesta de la báscula Rhino", "DATOS_INVALIDOS");

        var textoLimpio = trama.Replace("\r", "").Replace("\n", "").Replace("\0", "").Replace("\u0002", "").Replace("\u0003", "").Trim();

        var match = RegexRhino.Match(textoLimpio);
        // Removing spaces lets "+ 12.50" parse as 12.50 in invariant culture.
        if (match.Success && decimal.TryParse(match.Value.Replace(" ", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var peso))
        {
            // Negative readings are clamped, so "-0.35" yields 0.
            return ResultadoOperacion<decimal>.Exito(Math.Max(0, peso), "Peso leído correctamente (Rhino)");
        }

        return ResultadoOperacion<decimal>.Falla($"Trama no válida para báscula Rhino: '{textoLimpio}'", "DATOS_INVALIDOS");
    }
}
