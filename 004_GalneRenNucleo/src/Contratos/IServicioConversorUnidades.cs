using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato centralizado para convertir cantidades entre unidades de medida.
/// Trabaja con el catálogo <see cref="UnidadMedida"/> y la tabla
/// <c>unidades_compatibilidad</c> para decidir si una conversión es viable.
/// </summary>
/// <remarks>
/// La conversión se realiza agrupando ambas unidades por su <c>UnidadBase</c>:
/// solo son compatibles si comparten la misma base (p. ej. "G") Y además
/// existe un registro en <c>unidades_compatibilidad</c> que confirma que son
/// intercambiables físicamente. Esto evita convertir gramos a litros aunque
/// los factores aritméticamente coincidan por casualidad.
/// </remarks>
public interface IServicioConversorUnidades
{
    /// <summary>
    /// Convierte una cantidad entre dos unidades. Si son la misma unidad, devuelve la cantidad sin cambios.
    /// Si no hay compatibilidad registrada o las bases difieren, devuelve Fail.
    /// </summary>
    /// <param name="cantidad">Cantidad en la unidad origen.</param>
    /// <param name="unidadOrigen">Unidad en la que se mide la cantidad actual.</param>
    /// <param name="unidadDestino">Unidad en la que se quiere expresar el resultado.</param>
    ResultadoOperacion<decimal> Convertir(
        decimal cantidad,
        UnidadMedida unidadOrigen,
        UnidadMedida unidadDestino);

    /// <summary>
    /// Convierte una cantidad expresada en su unidad de compra a su unidad base
    /// canónica (la unidad sobre la que se mantiene el inventario).
    /// </summary>
    /// <remarks>
    /// Atajo conveniente para el caso más frecuente al registrar compras:
    /// el usuario indica cantidad + unidad y se necesita saber cuánto inventario sumar.
    /// Equivale a <c>Convertir(cantidad, unidadOrigen, unidadOrigen.UnidadBase)</c>.
    /// </remarks>
    ResultadoOperacion<decimal> ConvertirHaciaBase(
        decimal cantidad,
        UnidadMedida unidadOrigen);

    /// <summary>
    /// Devuelve la lista de unidades que un insumo/venta puede usar:
    /// la suya propia + todas las unidades declaradas como compatibles en
    /// <c>unidades_compatibilidad</c>. Útil para alimentar dropdowns del POS y de recetas.
    /// </summary>
    /// <param name="unidadId">Unidad de referencia (suele ser la del producto/insumo).</param>
    /// <returns>Lista ordenada por <c>Orden</c> incluyendo la unidad de referencia al inicio.</returns>
    Task<ResultadoOperacion<IReadOnlyList<UnidadMedida>>> ListarUnidadesCompatiblesAsync(string unidadId);
}
