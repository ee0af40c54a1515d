/*
 * Declares asynchronous management of composite products. It covers reading a parent's composition
 * structure and fixed inputs, validating a component selection, and maintaining reusable option
 * groups and their elements. It also covers saving a parent's recipe as a whole, flagging a
 * product as composite, and reporting where groups and products are used.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

public interface IServicioProductoCompuesto
{
    // Jerarquía Completa de Composición
    Task<ResultadoOperacion<DtoEstructuraCompuesto>> ObtenerEstructuraCompuestoAsync(string productoPadreId);
    Task<ResultadoOperacion<List<DtoComponenteSeleccionado>>> ObtenerInsumosFijosAsync(string productoPadreId);
    Task<ResultadoOperacion<bool>> ValidarSeleccionCompuestoAsync(string productoPadreId, IEnumerable<DtoComponenteSeleccionado> seleccionados);
    
    // Grupos y Opciones Reutilizables
    Task<ResultadoOperacion<List<GrupoOpcion>>> ListarGruposOpcionesAsync(string negocioId);
    Task<ResultadoOperacion<List<ElementoGrupoOpcion>>> ListarElementosPorGrupoAsync(string grupoId);
    Task<ResultadoOperacion<string>> GuardarGrupoOpcionAsync(GrupoOpcion grupo);
    Task<ResultadoOperacion<bool>> EliminarGrupoOpcionAsync(string grupoId);
    Task<ResultadoOperacion<bool>> AgregarElementoAGrupoAsync(ElementoGrupoOpcion elemento);
    Task<ResultadoOperacion<bool>> EliminarElementoDeGrupoAsync(string elementoId);
    /// <summary>
    /// Takes the whole element sequence for one group, whereas AgregarElementoAGrupoAsync and
    /// EliminarElementoDeGrupoAsync each act on a single element.
    /// </summary>
    Task<ResultadoOperacion<bool>> SincronizarElementosDeGrupoAsync(string grupoId, IEnumerable<ElementoGrupoOpcion> elementos);
    
    // Artículos Compuestos y su Receta
    Task<ResultadoOperacion<List<ComponenteReceta>>> ObtenerRecetaPorProductoAsync(string productoPadreId);
    /// <summary>
    /// Receives the complete component list for a parent in one call. Recipes have no
    /// single-component add or remove in this contract.
    /// </summary>
    Task<ResultadoOperacion<bool>> GuardarRecetaCompletaAsync(string productoPadreId, IEnumerable<ComponenteReceta> componentes);
    Task<ResultadoOperacion<bool>> MarcarProductoComoCompuestoAsync(string productoId, bool esCompuesto);

    // Consultas de dependencias de grupos
    Task<ResultadoOperacion<List<string>>> ObtenerNombresRecetasQueUsanGrupoAsync(string grupoId);
    /// <summary>
    /// Both dependency queries return plain string lists rather than entities.
    /// </summary>
    Task<ResultadoOperacion<List<string>>> ObtenerUsoDeProductoEnRecetasYGruposAsync(string productoId);
}
