using System.Data.Common;
using Dapper;

namespace GalneRen.Datos.Helpers;

/// <summary>
/// Helper centralizado del patrón "insertar en sync_pendientes para que el
/// SyncEngine lo lleve a la nube". Reduce el boilerplate duplicado en los
/// repositorios (cancelación, entradas, etc.) y garantiza consistencia con
/// el contrato esperado por TipoEntidadSync / TipoEventoSync.
/// </summary>
public static class HelperSyncPendientes
{
    /// <summary>
    /// Every event starts at 0 attempts with a limit of 5 and estado 'pendiente'. These values are
    /// fixed in the SQL, not passed as parameters.
    /// </summary>
    private const string SqlInsertSync = @"
        INSERT INTO sync_pendientes (
            evento_id, tipo_evento, entidad, entidad_id, payload,
            destino, intentos, max_intentos, estado, creado_en
        ) VALUES (
            @eventoId, @tipoEvento, @entidad, @entidadId,
            @payload, @destino, 0, 5, 'pendiente', @creadoEn
        );";

    /// <summary>
    /// Inserta un evento pendiente en la tabla <c>sync_pendientes</c>. La fila queda
    /// con <c>estado='pendiente', intentos=0, max_intentos=5</c> y siendo recogida en
    /// el siguiente ciclo del SyncEngine.
    /// </summary>
    /// <param name="conexion">Conexión ya abierta a la BD local del POS.</param>
    /// <param name="tx">Transacción en curso (puede ser null si no la hay).</param>
    /// <param name="tipoEvento">String del EF: "CANCELACION_VENTA", "ENTRADA_INVENTARIO".</param>
    /// <param name="entidad">Tabla lógica destino en la nube: "cancelacion", "entrada_inventario".</param>
    /// <param name="entidadId">Id del registro origen (folio_cancelacion, entrada_id...).</param>
    /// <param name="payloadJson">JSON serializado del evento que viajará a /sync/eventos-lote.</param>
    /// <param name="destino">RUTA_MATRIZ o RUTA_SUCURSAL.</param>
    /// <param name="eventoId">
    /// GUID estable del evento (formato "N", 32 chars). Si es null, se genera.
    /// </param>
    public static async Task EncolarEventoAsync(
        DbConnection conexion,
        DbTransaction? tx,
        string tipoEvento,
        string entidad,
        string entidadId,
        string payloadJson,
        string destino,
        DateTime? creadoEn = null,
        string? eventoId = null)
    {
        // Passing tx lets the event commit or roll back together with the caller's writes. Without
        // it, an event could be queued for a change that was rolled back.
        await conexion.ExecuteAsync(
            SqlInsertSync,
            new
            {
                eventoId = eventoId ?? Guid.NewGuid().ToString("N"),
                tipoEvento,
                entidad,
                entidadId,
                // An explicit length: Dapper sizes a string over 4000 characters as -1, which FirebirdClient rejects.
                payload = new DbString { Value = payloadJson, Length = payloadJson?.Length ?? 0 },
                destino,
                creadoEn = creadoEn ?? DateTime.UtcNow,
            }, tx);
    }
}
