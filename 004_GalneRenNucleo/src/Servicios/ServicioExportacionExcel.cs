/*
 * Turns a sequence of objects into CSV text and writes it to disk as UTF-8 with a byte-order mark.
 * The column map's keys form the header row, and its value selectors produce one row per item.
 * Every header and cell passes through EscaparCsv, and any failure comes back as a failed
 * ResultadoOperacion rather than an exception.
 */
using System.Text;
using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Servicio de exportación a formato CSV compatible con Excel.
/// Genera archivos con codificación UTF-8 BOM para compatibilidad.
/// </summary>
public class ServicioExportacionExcel : IServicioExportacion
{
    /// <summary>
    /// Exporta una colección de objetos a archivo CSV.
    /// </summary>
    public async Task<ResultadoOperacion<string>> ExportarAExcelCsvAsync<T>(
        IEnumerable<T> datos,
        string rutaArchivo,
        Dictionary<string, Func<T, object>> columnas)
    {
        try
        {
            // Only datos is checked here; a null columnas throws at the header step and is
            // reported through the catch below with the exception code.
            if (datos == null)
            {
                return ResultadoOperacion<string>.Falla(
                    ConstantesExportacion.Comun.DatosRequeridos,
                    ConstantesExportacion.Codigos.Validacion);
            }

            var sb = new StringBuilder();

            // Encabezados
            var encabezados = columnas.Keys.Select(k => EscaparCsv(k!));
            sb.AppendLine(string.Join(ConstantesExportacion.Caracteres.ValorSeparadorCsv, encabezados));

            // Registros
            foreach (var item in datos)
            {
                var valores = new List<string>();
                // Headers and cells both enumerate the same unchanged dictionary, so each cell
                // lands under its own header.
                foreach (var columna in columnas)
                {
                    object? valor = null;
                    // A selector that throws leaves valor null, so that cell becomes empty instead
                    // of aborting the whole export.
                    try { valor = columna.Value(item); } catch { }
                    valores.Add(EscaparCsv(valor?.ToString() ?? string.Empty));
                }
                sb.AppendLine(string.Join(ConstantesExportacion.Caracteres.ValorSeparadorCsv, valores));
            }

            // Escribir con BOM UTF-8
            var encoding = new UTF8Encoding(true); // true = incluir BOM
            // Overwrites any existing file at the path; I/O errors such as an invalid or
            // inaccessible path fall to the catch below.
            await File.WriteAllTextAsync(rutaArchivo, sb.ToString(), encoding);

            return ResultadoOperacion<string>.Exito(
                rutaArchivo,
                ConstantesExportacion.Comun.ExportacionExitosa);
        }
        catch (Exception ex)
        {
            // The exception message is appended to the error text so the caller sees the
            // underlying cause.
            return ResultadoOperacion<string>.Falla(
                ConstantesExportacion.Comun.ErrorExportacion + ex.Message,
                ConstantesExportacion.Codigos.Excepcion);
        }
    }

    /// <summary>
    /// Escapa un valor para CSV (maneja comas, comillas y saltos de línea).
    /// </summary>
    private static string EscaparCsv(string valor)
    {
        // Null or empty input returns ValorComillasDobles on its own, without further wrapping.
        if (string.IsNullOrEmpty(valor))
            return ConstantesExportacion.Caracteres.ValorComillasDobles;

        if (valor.Contains(',') ||
            valor.Contains('"') ||
            valor.Contains('\n') ||
            valor.Contains('\r'))
        {
            // Values containing a comma, quote, CR or LF have each ValorComillas replaced by
            // ValorComillasDobles before being wrapped in ValorComillas.
            return ConstantesExportacion.Caracteres.ValorComillas + valor.Replace(ConstantesExportacion.Caracteres.ValorComillas, ConstantesExportacion.Caracteres.ValorComillasDobles) + ConstantesExportacion.Caracteres.ValorComillas;
        }

        // Every other value is wrapped in ValorComillas without any replacement.
        return ConstantesExportacion.Caracteres.ValorComillas + valor + ConstantesExportacion.Caracteres.ValorComillas;
    }
}
