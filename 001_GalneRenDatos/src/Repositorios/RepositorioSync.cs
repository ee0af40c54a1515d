/*
 * Manages the sync_pendientes queue: it reads events waiting to be sent to a destination, marks
 * them sent, counts failures and retries, and purges old sent rows. A row stays pending while its
 * attempt count is below its own max_intentos. Each failure adds one attempt and can move the row
 * to fallido. A failed row comes back only when ReintentarEventosFallidosAsync resets it. Every
 * method opens its own connection and runs one statement through Dapper.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Datos.Repositorios;

public class RepositorioSync : IRepositorioSync
{
    /// <summary>
    /// Source of a fresh connection for each call; each method disposes its connection through
    /// await using when it finishes.
    /// </summary>
    private readonly IConexionBD _conexion;

    public RepositorioSync(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <inheritdoc/>
    public async Task<IEnumerable<EventoSync>> ObtenerEventosPendientesAsync(int limite = 50, string destino = "nube")
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // Returns only rows for the given destination that are still pending and have attempts
        // left, oldest first, capped at limite rows; with the defaults that is up to 50 rows for
        // nube.
        const string sql = @"
            SELECT 
                evento_id     AS EventoId,
                tipo_evento   AS TipoEvento,
                entidad       AS Entidad,
                entidad_id    AS EntidadId,
                payload       AS Payload,
                destino       AS Destino,
                intentos      AS Intentos,
                max_intentos  AS MaxIntentos,
                estado        AS Estado,
                error_mensaje AS ErrorMensaje,
                creado_en     AS CreadoEn,
                enviado_en    AS EnviadoEn
            FROM sync_pendientes
            WHERE destino = @destino AND estado = 'pendiente' AND intentos < max_intentos
            ORDER BY creado_en ASC
            ROWS @limite;";

        return await conexion.QueryAsync<EventoSync>(sql, new { limite, destino });
    }

    /// <inheritdoc/>
    public async Task MarcarEventoComoEnviadoAsync(string eventoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        const string sql = @"
            UPDATE sync_pendientes
            SET estado = 'enviado',
                enviado_en = @EnviadoEn
            WHERE evento_id = @eventoId;";

        await conexion.ExecuteAsync(sql, new { eventoId, EnviadoEn = DateTime.UtcNow });
    }

    /// <inheritdoc/>
    public async Task MarcarEventosComoEnviadosAsync(IEnumerable<string> eventoIds)
    {
        // Materializes the ids once, so the empty check and the query parameter see the same
        // items; an empty input returns before any connection is opened.
        var ids = eventoIds.ToList();
        if (ids.Count == 0) return;

        await using var conexion = await _conexion.AbrirConexionAsync();
        
        const string sql = @"
            UPDATE sync_pendientes
            SET estado = 'enviado',
                enviado_en = @EnviadoEn
            WHERE evento_id IN @ids;";

        // Dapper expands IN @ids into one parameter per id, and every matched row gets the same
        // sent timestamp.
        await conexion.ExecuteAsync(sql, new { ids, EnviadoEn = DateTime.UtcNow });
    }

    /// <inheritdoc/>
    public async Task RegistrarFalloEventoAsync(string eventoId, string error)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // The CASE compares the incremented count to the limit: with max_intentos 3 and intentos
        // 2, the row ends with 3 attempts and state fallido, so the pending queries no longer
        // return it.
        const string sql = @"
            UPDATE sync_pendientes
            SET intentos = intentos + 1,
                error_mensaje = @error,
                estado = CASE WHEN intentos + 1 >= max_intentos THEN 'fallido' ELSE 'pendiente' END
            WHERE evento_id = @eventoId;";

        // A null error is passed with length 0 instead of reading Length from null.
        await conexion.ExecuteAsync(sql, new { eventoId, error = new DbString { Value = error, Length = error?.Length ?? 0 } });
    }

    /// <inheritdoc/>
    public async Task<int> ContarEventosPendientesAsync(string destino = "nube")
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        const string sql = @"
            SELECT COUNT(*)
            FROM sync_pendientes
            WHERE destino = @destino AND estado = 'pendiente' AND intentos < max_intentos;";

        return await conexion.ExecuteScalarAsync<int>(sql, new { destino });
    }

    /// <inheritdoc/>
    public async Task<int> PurgarEventosCompletadosAsync(int diasRetencion = 30)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // Math.Abs makes the sign irrelevant, so 30 and -30 both remove sent rows whose enviado_en
        // is more than thirty days before now in UTC.
        var cotaFechaUtc = DateTime.UtcNow.AddDays(-Math.Abs(diasRetencion));

        const string sql = @"
            DELETE FROM sync_pendientes 
            WHERE estado IN ('completado', 'enviado') 
              AND enviado_en < @cotaFechaUtc;";

        return await conexion.ExecuteAsync(sql, new { cotaFechaUtc });
    }

    /// <inheritdoc/>
    public async Task<int> ReintentarEventosFallidosAsync(string? destino = null)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // Resets failed rows to zero attempts with no error, so they show up again in the pending
        // queries; a null destino matches every destination.
        const string sql = @"
            UPDATE sync_pendientes 
            SET estado = 'pendiente',
                intentos = 0,
                error_mensaje = NULL
            WHERE estado = 'fallido' 
              AND (@destino IS NULL OR destino = @destino);";

        return await conexion.ExecuteAsync(sql, new { destino });
    }

    /// <inheritdoc/>
    public async Task<int> ContarEventosFallidosAsync(string? destino = null)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // Uses the same null-means-all filter as the retry method, so this count equals the rows a
        // retry with the same destino would reset.
        const string sql = @"
            SELECT COUNT(*) 
            FROM sync_pendientes 
            WHERE estado = 'fallido' 
              AND (@destino IS NULL OR destino = @destino);";

        return await conexion.ExecuteScalarAsync<int>(sql, new { destino });
    }
}
