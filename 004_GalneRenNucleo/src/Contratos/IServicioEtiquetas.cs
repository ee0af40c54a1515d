/*
 * Declares label output for DtoEtiquetaProducto items. Printing and PDF export are asynchronous
 * and take whole sequences, while the PNG preview is synchronous and renders a single label to
 * bytes.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos
{
    public interface IServicioEtiquetas
    {
        Task<ResultadoOperacion<bool>> ImprimirEtiquetasAsync(IEnumerable<DtoEtiquetaProducto> etiquetas, string? nombreImpresora = null, bool cortarEntreEtiquetas = false);
        ResultadoOperacion<byte[]> GenerarVistaPreviaPng(DtoEtiquetaProducto etiqueta, int dpi = 300);
        IEnumerable<string> ObtenerImpresorasInstaladas();
        string? ObtenerImpresoraPredeterminada();
        Task<ResultadoOperacion<string>> ExportarEtiquetasPdfAsync(IEnumerable<DtoEtiquetaProducto> etiquetas, string rutaArchivoPdf);
    }
}
