/*
 * Checks the help service: the module list, each module's rendered guide, the guide for two named
 * modules, the full-text search and the keyboard shortcuts. Each check reads from the same started
 * program, and no activation or login is needed first.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasAyuda
{
    [Fact]
    public async Task LaAyudaListaModulosMuestraGuiasBuscaYListaAtajos()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var ayuda = p.Obtener<IServicioAyuda>();

        var modulos = (await ayuda.ListarModulosAsync()).Datos!;
        // The module count is fixed at 16, so adding or removing a guide must change this number
        // too.
        Assert.Equal(16, modulos.Count);
        // Every module's guide is found and rendered from its own Markdown, not the fallback page.
        foreach (var modulo in modulos)
        {
            var guia = (await ayuda.ObtenerGuiaModuloAsync(modulo.Clave)).Datos!;
            Assert.Contains("doc-header-manual", guia.ContenidoHtml);
            Assert.NotEmpty(guia.Secciones);
        }

        // The cash-cut guide's Markdown must render headings and list items, and be split into
        // sections by heading.
        var cortes = (await ayuda.ObtenerGuiaModuloAsync("ManualCortes")).Datos!;
        Assert.Equal("Cortes de Caja", cortes.Titulo);
        Assert.Contains("<h2", cortes.ContenidoHtml);
        Assert.Contains("<li>", cortes.ContenidoHtml);
        Assert.Contains(cortes.Secciones, s => s.Titulo == "Corte Z" && s.Contenido.Contains("supervisor"));
        var pos = (await ayuda.ObtenerGuiaModuloAsync("ManualPuntoVenta")).Datos!;
        // The point-of-sale guide has exactly one frequently asked question.
        Assert.Single(pos.PreguntasFrecuentes);

        // A phrase found in the backup guide's local-backup section must show both the module and
        // the section it came from.
        var hallazgos = (await ayuda.BuscarEnGuiasAsync("copia preventiva")).Datos!;
        Assert.Contains(hallazgos, h => h.ModuloClave == "ManualBackupNube" && h.SeccionTitulo == "Respaldos locales");

        Assert.Contains((await ayuda.ObtenerAtajosTecladoAsync()).Datos!, a => a.Tecla == "F1");
        // The shortcut HTML marks keys with the kbd-badge class.
        Assert.Contains("kbd-badge", (await ayuda.ObtenerHtmlAtajosAsync()).Datos);
    }
}
