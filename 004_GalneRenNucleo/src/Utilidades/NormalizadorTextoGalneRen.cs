/*
 * Builds a search key from free text by trimming it, collapsing each run of whitespace into one
 * space, upper-casing invariantly and mapping accented vowels, Ñ and Ç to plain letters. For
 * example, "  café  con\tleche " becomes "CAFE CON LECHE".
 */
using System.Text;

namespace GalneRen.Nucleo.Utilidades;

public static class NormalizadorTextoGalneRen
{
    /// <summary>
    /// Normaliza texto para búsquedas locales.
    /// Quita espacios excesivos, convierte a mayúsculas y elimina acentos comunes.
    /// </summary>
    public static string NormalizarParaBusqueda(string? texto)
    {
        if (string.IsNullOrWhiteSpace(texto))
        {
            return string.Empty;
        }

        var resultado = new StringBuilder(texto.Length);
        // Set after a space is written, so the rest of a whitespace run is skipped; trimming first
        // means the key never starts or ends with a space.
        var ultimoFueEspacio = false;

        var entrada = texto.Trim();
        for (var i = 0; i < entrada.Length; i++)
        {
            var caracter = entrada[i];
            if (char.IsWhiteSpace(caracter))
            {
                if (!ultimoFueEspacio)
                {
                    resultado.Append(' ');
                    ultimoFueEspacio = true;
                }

                continue;
            }

            ultimoFueEspacio = false;
            var mayuscula = char.ToUpperInvariant(caracter);
            var sinAcento = SeparaVocalesParaEliminarAcento(mayuscula);
            resultado.Append(sinAcento);
        }

        return resultado.ToString();
    }

    private static char SeparaVocalesParaEliminarAcento(char caracter)
    {
        // Characters outside this table, including other letters with marks, pass through
        // unchanged.
        return char.ToUpperInvariant(caracter) switch
        {
            'À' or 'Á' or 'Â' or 'Ã' or 'Ä' or 'Å' => 'A',
            'È' or 'É' or 'Ê' or 'Ë' => 'E',
            'Ì' or 'Í' or 'Î' or 'Ï' => 'I',
            'Ò' or 'Ó' or 'Ô' or 'Õ' or 'Ö' => 'O',
            'Ù' or 'Ú' or 'Û' or 'Ü' => 'U',
            'Ñ' => 'N',
            'Ç' => 'C',
            var alterno => alterno,
        };
    }
}
