using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Repositorio para configuración del negocio, sucursales y cajas.
/// Datos casi estáticos: se leen frecuentemente pero cambian pocas veces.
/// </summary>
public interface IRepositorioNegocio
{
    // ─── Negocio ───────────────────────────────────────────────────

    /// <summary>
    /// Obtiene la configuración del negocio por ID explícito.
    /// Si recibe null, resuelve el negocio activo y, como contingencia, intenta
    /// normalizar una configuración operativa del tenant actual sin volver al negocio legacy =1.
    /// </summary>
    /// <param name="negocioId">Identificador explícito del negocio o null para resolverlo dinámicamente.</param>
    Task<Negocio?> ObtenerNegocioAsync(string? negocioId = null);

    /// <summary>
    /// Lista todos los negocios activos. Normalmente solo existe uno.
    /// </summary>
    Task<IEnumerable<Negocio>> ListarNegociosAsync();

    /// <summary>
    /// Inserta un nuevo negocio y crea su sucursal principal inicial.
    /// </summary>
    Task<string> GuardarNegocioAsync(Negocio negocio);

    /// <summary>
    /// False means nothing was updated.
    /// </summary>
    Task<bool> ActualizarNegocioAsync(Negocio negocio);

    // ─── Sucursales ────────────────────────────────────────────────

    Task<IEnumerable<Sucursal>> ListarSucursalesAsync(string? negocioId = null, bool incluirInactivas = false);

    /// <summary>
    /// Obtiene la sucursal marcada como principal del negocio especificado.
    /// Si negocioId es null utiliza el contexto activo mediante NegocioIdEfectivo.
    /// Retorna null si no existe ninguna (no debería ocurrir tras el seed inicial).
    /// </summary>
    Task<Sucursal?> ObtenerSucursalPrincipalAsync(string? negocioId = null);

    /// <summary>
    /// Returns the new branch id; unlike CrearYAprovisionarSucursalAsync it copies no catalogues.
    /// </summary>
    Task<string> GuardarSucursalAsync(Sucursal sucursal);
    /// <summary>
    /// False means nothing was updated.
    /// </summary>
    Task<bool> ActualizarSucursalAsync(Sucursal sucursal);
    /// <summary>
    /// Prefer DesactivarSucursalAsync, which checks dependencies before acting.
    /// </summary>
    Task<bool> EliminarSucursalAsync(string sucursalId);
    /// <summary>Muestra si ya existe una sucursal con ese nombre exacto en el negocio indicado.</summary>
    Task<bool> ExisteNombreSucursalAsync(string nombre, string negocioId, string? sucursalIdExcluir = null);

    /// <summary>
    /// Branch prefixes must be unique inside the business; sucursalIdExcluir leaves out the branch
    /// being edited.
    /// </summary>
    Task<bool> ExistePrefijoSucursalAsync(string prefijo, string negocioId, string? sucursalIdExcluir = null);

    /// <summary>
    /// Registra sucursal nueva y migra catalogos base del negocio activo (productos, categorias, clientes y listas de precio).
    /// Incluye transaccion, deduplicacion de codigos de barras/SKU y replica de stock.
    /// </summary>
    Task<ResultadoOperacion<string>> CrearYAprovisionarSucursalAsync(
        Sucursal sucursal,
        string sucursalOrigenIdParaReplicar,
        bool crearCajaInicial = true);

    /// <summary>
    /// Runs the provisioning step for a branch that already exists, copying from the origin branch.
    /// </summary>
    Task<ResultadoOperacion<bool>> InicializarOperatividadNuevaSucursalAsync(
        string negocioId,
        string nuevaSucursalId,
        string sucursalOrigenIdParaReplicar,
        bool crearCajaInicial = true);

    /// <summary>
    /// True when the branch has operational records, which decides between deactivating and
    /// deleting.
    /// </summary>
    Task<bool> TieneMovimientosOperativosAsync(string sucursalId);

    /// <summary>
    /// Cuenta los registros del usuario en este dispositivo (ventas, corte de caja y
    /// traspasos). Alimenta el aviso que se muestra antes de terminar la sesion.
    /// </summary>
    Task<DtoConteoMovimientosLocales> ObtenerConteoMovimientosLocalesAsync();

    /// <summary>
    /// Indica si la sucursal puede darse de baja completamente del todo.
    /// Valida dependencias criticas (ventas, cortes, ordenes).
    /// </summary>
    Task<ResultadoOperacion<bool>> ValidarBajaSucursalAsync(string sucursalId);

    /// <summary>
    /// Desactiva una sucursal tras validar que puede darse de baja.
    /// Si tiene movimientos -> solo desactiva (Activa=0).
    /// Si no tiene movimientos -> desactiva Y elimina sus cajas.
    /// </summary>
    Task<ResultadoOperacion<bool>> DesactivarSucursalAsync(string sucursalId);

    /// <summary>
    /// Reactiva una sucursal previamente desactivada (Activa = 1).
    /// Las cajas vuelven a estar disponibles automáticamente.
    /// </summary>
    Task<ResultadoOperacion<bool>> ReactivarSucursalAsync(string sucursalId);

    /// <summary>
    /// Elimina una sucursal de forma definitiva de la base de datos (DELETE SQL real).
    /// Solo debería poder ejecutarse tras confirmar explícitamente al usuario que es irreversible.
    /// Antes reubica los movimientos durables (cortes, retiros, aportaciones, abastecimientos,
    /// recibos de compra y traspasos) a una sucursal sobreviviente para no violar las
    /// restricciones de integridad y mantener el acceso histórico.
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarSucursalDefinitivaAsync(string sucursalId);

    // ─── Cajas ─────────────────────────────────────────────────────

    Task<IEnumerable<Caja>> ListarCajasPorSucursalAsync(
        string? sucursalId = null, bool incluirInactivas = false);

    /// <summary>
    /// Returns null when no register has this id.
    /// </summary>
    Task<Caja?> ObtenerCajaPorIdAsync(string cajaId);
    /// <summary>
    /// Returns the id of the new register.
    /// </summary>
    Task<string> GuardarCajaAsync(Caja caja);
    /// <summary>
    /// False means nothing was updated.
    /// </summary>
    Task<bool> ActualizarCajaAsync(Caja caja);
    /// <summary>
    /// Check CajaTieneTurnoAbiertoAsync first so a register with an open shift is kept.
    /// </summary>
    Task<bool> EliminarCajaAsync(string cajaId);

    /// <summary>Reactiva una caja previamente desactivada.</summary>
    Task<ResultadoOperacion<bool>> ReactivarCajaAsync(string cajaId);

    /// <summary>Muestra si hay un turno abierto en la caja indicada.</summary>
    Task<bool> CajaTieneTurnoAbiertoAsync(string cajaId);
}
