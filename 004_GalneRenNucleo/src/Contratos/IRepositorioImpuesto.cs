using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para operaciones de persistencia de Impuestos.
/// Define la interfaz CRUD y consultas esenciales para gestionar instancias de impuestos
/// del negocio.
/// </summary>
public interface IRepositorioImpuesto
{
    /// <summary>
    /// Obtiene todos los impuestos del negocio.
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <returns>Lista de impuestos del negocio.</returns>
    Task<IEnumerable<Impuesto>> ListarPorNegocioAsync(string negocioId);

    /// <summary>
    /// Obtiene un impuesto por su identificador único.
    /// </summary>
    /// <param name="impuestoId">Identificador del impuesto.</param>
    /// <returns>Entidad de impuesto o null si no existe.</returns>
    Task<Impuesto?> ObtenerPorIdAsync(string impuestoId);

    /// <summary>
    /// Obtiene el impuesto predeterminado del negocio.
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <returns>Entidad del impuesto predeterminado o null si no existe ninguno.</returns>
    Task<Impuesto?> ObtenerPredeterminadoAsync(string negocioId);

    /// <summary>
    /// Guarda una nueva instancia de impuesto.
    /// </summary>
    /// <param name="impuesto">Entidad de impuesto para guardar.</param>
    Task GuardarAsync(Impuesto impuesto);

    /// <summary>
    /// Modifica los datos de una instancia de impuesto.
    /// </summary>
    /// <param name="impuesto">Entidad de impuesto con cambios.</param>
    Task ActualizarAsync(Impuesto impuesto);

    /// <summary>
    /// Elimina una instancia de impuesto.
    /// </summary>
    /// <param name="impuestoId">Identificador del impuesto a eliminar.</param>
    Task EliminarAsync(string impuestoId);

    /// <summary>
    /// Obtiene el resumen de uso de un impuesto (productos que lo usan).
    /// </summary>
    /// <param name="impuestoId">Identificador del impuesto.</param>
    /// <returns>Resumen de uso del impuesto.</returns>
    Task<DtoUsoImpuesto> ObtenerResumenUsoAsync(string impuestoId);

    /// <summary>
    /// Obtiene el conteo de productos por impuesto del negocio.
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <returns>Diccionario con impuestoId como clave y cantidad de productos como valor.</returns>
    Task<Dictionary<string, int>> ObtenerConteoProductosPorImpuestoAsync(string negocioId);

    /// <summary>
    /// Reasigna todos los productos de un impuesto a otro.
    /// </summary>
    /// <param name="impuestoOrigenId">Impuesto origen.</param>
    /// <param name="impuestoDestinoId">Impuesto destino.</param>
    Task ReasignarProductosAsync(string impuestoOrigenId, string impuestoDestinoId);

    /// <summary>
    /// Cambia el estado activo/inactivo de un impuesto.
    /// </summary>
    /// <param name="impuestoId">Identificador del impuesto.</param>
    /// <param name="activo">True para activar, false para desactivar.</param>
    Task CambiarEstadoActivoAsync(string impuestoId, bool activo);
}
