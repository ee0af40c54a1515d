/*
 * Groups the export constants into three nested classes: CSV quoting characters, user-facing
 * result messages, and error codes. The codes alias CodigosError values, so they always equal
 * whatever that class defines.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Constantes;

/// <summary>Caracteres, textos y códigos de ServicioExportacionExcel.</summary>
public static class ConstantesExportacion
{
    public static class Caracteres
    {
        public const string ValorComillas = "\"";
        /// <summary>
        /// A doubled quote is the CSV escape for a quote inside a quoted field: a"b is written as
        /// "a""b".
        /// </summary>
        public const string ValorComillasDobles = "\"\"";
        public const string ValorSeparadorCsv = ",";
    }

    public static class Comun
    {
        public const string DatosRequeridos = "No hay datos para exportar.";
        public const string ExportacionExitosa = "Archivo exportado correctamente.";
        /// <summary>
        /// Ends in a colon and a space, so the failure detail can be appended directly after it.
        /// </summary>
        public const string ErrorExportacion = "No se pudo exportar el archivo: ";
    }

    public static class Codigos
    {
        public const string Validacion = CodigosError.DatosInvalidos;
        public const string Excepcion = CodigosError.ErrorInterno;
    }
}
