using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Motor de precios.
///
/// Convierte tarifas de la matriz (ListaPrecio × MontoCentavos) en precios de venta
/// finales aplicando descuentos de cliente, promociones y otras reglas. No calcula
/// impuestos ni edita tarifas (eso le corresponde a otros servicios).
///
/// Pensado para que cualquier capa resuelva precios con una sola dependencia y sin
/// duplicar reglas entre ViewModels, reportes y componentes de UI.
/// </summary>
public interface IServicioMotorPrecios
{
    /// <summary>
    /// Resuelve un precio individual para un producto y contexto de venta dado.
    /// </summary>
    /// <param name="productoId">Producto a resolver.</param>
    /// <param name="sucursalId">Sucursal donde se realiza la operación.</param>
    /// <param name="clienteId">Cliente opcional para aplicar descuentos comerciales.</param>
    /// <param name="cantidad">Cantidad opcional.</param>
    Task<ResultadoOperacion<DtoResolucionPrecio>> ResolverPrecioAsync(
        string productoId,
        string sucursalId,
        string? clienteId = null,
        decimal cantidad = 1);

    /// <summary>
    /// Resuelve precios para múltiples productos en lote. Más eficiente que llamar
    /// a <see cref="ResolverPrecioAsync"/> en bucle (cachea contexto una sola vez).
    /// </summary>
    Task<ResultadoOperacion<Dictionary<string, DtoResolucionPrecio>>> ResolverPreciosLoteAsync(
        IEnumerable<string> productosIds,
        string sucursalId,
        string? clienteId = null);

    /// <summary>Lista las listas de precio activas disponibles para el negocio dado.</summary>
    Task<ResultadoOperacion<List<ListaPrecio>>> ListarListasDisponiblesAsync(string negocioId);

    /// <summary>Devuelve los precios configurados por producto en cada lista de precio.</summary>
    Task<ResultadoOperacion<List<ListaPrecioDetalle>>> ObtenerTarifasProductoAsync(string productoId);

    /// <summary>
    /// Guarda en lote los precios por lista de un producto. Crea o actualiza
    /// <see cref="ListaPrecioDetalle"/> solo para los MontoCentavos proporcionados.
    /// Las tarifas no incluidas en el diccionario no se modifican (ni se eliminan).
    /// </summary>
    /// <param name="productoId">Producto al que se asignan las tarifas.</param>
    /// <param name="preciosPorListaCentavos">
    /// Diccionario donde la clave es el ListaPrecioId y el valor el precio en
    /// centavos que se debe registrar para esa lista. Los valores no positivos se ignoran.
    /// </param>
    Task<ResultadoOperacion<bool>> GuardarTarifasProductoAsync(
        string productoId,
        Dictionary<string, int> preciosPorListaCentavos);

    /// <summary>Invalida cualquier cache interno. Útil después de cambios masivos en catálogo.</summary>
    void InvalidarCache();
}
