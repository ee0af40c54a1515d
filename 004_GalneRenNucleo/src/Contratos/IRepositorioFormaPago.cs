using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para operaciones de persistencia de formas de pago personalizables.
/// Define la interfaz CRUD y consultas esenciales para gestionar medios de pago
/// adicionales por negocio.
/// </summary>
public interface IRepositorioFormaPago
{
    /// <summary>
    /// Inicializa las formas de pago base del negocio si aún no existen.
    /// </summary>
    Task SembrarFormasPagoPredeterminadasAsync(string negocioId);

    /// <summary>
    /// Obtiene todas las formas de pago de un negocio.
    /// Útil para administración UI para listar todas (activas e inactivas).
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <param name="soloActivas">Si true, retorna solo formas de pago con Activo=1.</param>
    /// <returns>Lista de formas de pago del negocio.</returns>
    Task<IEnumerable<FormaPagoPersonalizada>> ListarFormasPagoAsync(string negocioId, bool soloActivas = false);

    /// <summary>
    /// Obtiene una forma de pago por su identificador único.
    /// </summary>
    /// <param name="formaPagoId">Identificador de la forma de pago.</param>
    /// <returns>Entidad de forma de pago o null si no existe.</returns>
    Task<FormaPagoPersonalizada?> ObtenerPorIdAsync(string formaPagoId);

    /// <summary>
    /// Obtiene una forma de pago por su clave única en el negocio.
    /// Útil para búsquedas rápidas por identificador legible.
    /// </summary>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <param name="clave">Clave única de la forma de pago.</param>
    /// <returns>Entidad de forma de pago o null si no existe.</returns>
    Task<FormaPagoPersonalizada?> ObtenerPorClaveAsync(string negocioId, string clave);

    /// <summary>
    /// Crea una nueva forma de pago personalizada en el negocio.
    /// </summary>
    /// <param name="formaPago">Entidad de forma de pago a persistir.</param>
    /// <returns>Identificador único asignado a la nueva forma de pago.</returns>
    Task<string> GuardarFormaPagoAsync(FormaPagoPersonalizada formaPago);

    /// <summary>
    /// Actualiza los datos de una forma de pago personalizada.
    /// Permite cambiar nombre, comisión, designación sugerida o estado activo.
    /// </summary>
    /// <param name="formaPago">Entidad de forma de pago con cambios.</param>
    /// <returns>True si la actualización fue exitosa.</returns>
    Task<bool> ActualizarFormaPagoAsync(FormaPagoPersonalizada formaPago);

    /// <summary>
    /// Elimina una forma de pago personalizada del negocio.
    /// </summary>
    /// <param name="formaPagoId">Identificador de la forma de pago a eliminar.</param>
    /// <returns>True si la eliminación fue exitosa.</returns>
    Task<bool> EliminarFormaPagoAsync(string formaPagoId);

    /// <summary>
    /// Verifica si existe una forma de pago con la clave indicada en el negocio.
    /// </summary>
    /// <param name="clave">Clave única a verificar.</param>
    /// <param name="negocioId">Identificador del negocio.</param>
    /// <param name="excluirId">Identificador a excluir de la búsqueda (útil para actualización).</param>
    /// <returns>True si la clave existe.</returns>
    Task<bool> ExisteClaveAsync(string clave, string negocioId, string? excluirId = null);
}
