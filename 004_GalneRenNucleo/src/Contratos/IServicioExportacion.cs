/*
 * Declares a generic CSV export whose columns are key-to-selector functions over each item.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioExportacion
{
    Task<ResultadoOperacion<string>> ExportarAExcelCsvAsync<T>(IEnumerable<T> datos, string rutaArchivo, Dictionary<string, Func<T, object>> columnas);
}
