/*
 * Collects the string keys used for cloud sync: destination, plan and add-on names, module
 * identifiers, error codes and user messages. Some keys share a value. ModuloDefault is bound to
 * DestinoNube, and AddonSincNube is also "nube", so all three compare equal as strings. Code that
 * tells them apart must rely on context, not value.
 */
namespace GalneRen.Nucleo.Contratos;

/// <summary>Destinos, módulos, planes, códigos y mensajes de la sincronización con la nube.</summary>
public static class ConstantesSync
{
    public const string DestinoNube = "nube";
    /// <summary>
    /// Defined through DestinoNube, so renaming the destination also changes the default module.
    /// </summary>
    public const string ModuloDefault = DestinoNube;
    public const string PlanStarter = "starter";
    public const string AddonSinc = "sync";
    public const string AddonSincNube = "nube";

    /// <summary>
    /// Module keys are lowercase snake_case, and each detail module adds a suffix to its header
    /// key, as in caja_movimientos and caja_movimientos_detalle.
    /// </summary>
    public const string ModuloVentasCabecera = "ventas_tickets";
    public const string ModuloVentasDetalle = "ventas_detalles";
    public const string ModuloCajasMovimiento = "caja_movimientos";
    public const string ModuloCajasMovimientoDetalle = "caja_movimientos_detalle";
    public const string ModuloComprasRecepcion = "compras_recepcion";

    /// <summary>
    /// Every error code carries the SYNC_ prefix in uppercase, which keeps codes distinct from the
    /// lowercase module keys above.
    /// </summary>
    public const string CodigoErrorEnvioLote = "SYNC_ENVIO_LOTE";
    public const string CodigoErrorInterno = "SYNC_ERROR_INTERNO";
    public const string CodigoSinConexionNube = "SYNC_SIN_CONEXION";
    public const string CodigoModuloInvalido = "SYNC_MODULO_INVALIDO";
    public const string CodigoModuloNoHabilitado = "SYNC_MODULO_NO_HABILITADO";
    public const string CodigoPlanInvalido = "SYNC_PLAN_INVALIDO";
    public const string CodigoPlanNoEncontrado = "SYNC_PLAN_NO_ENCONTRADO";

    public const string MensajeSincronizacionOmitida = "Sincronización omitida: la nube no está habilitada.";
    public const string MensajeSincronizacionSinCambios = "No hay cambios por sincronizar.";
    public const string MensajeSinConexionNube = "Sin conexión con la nube.";
    /// <summary>
    /// Unlike MensajeErrorSincronizacionNube, this text has no closing period.
    /// </summary>
    public const string MensajeErrorSincronizacion = "Error al sincronizar con la nube";
    public const string MensajeErrorSincronizacionNube = "Error inesperado en la sincronización con la nube.";
    public const string MensajeErrorAlSincronizar = "Error al sincronizar; se reintentará.";
    public const string MensajeListoParaSincronizar = "Listo para sincronizar.";
    public const string MensajeSinEventosLote = "No hay eventos en el lote.";
    public const string MensajeTodoSincronizado = "Todo sincronizado.";
    public const string MensajeModuloInvalido = "El módulo indicado no es válido.";
    public const string MensajePlanInvalido = "El plan indicado no es válido.";
}
