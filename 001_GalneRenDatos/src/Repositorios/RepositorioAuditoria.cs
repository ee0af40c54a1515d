/*
 * Writes the audit trail to auth_auditoria, opens and closes sessions in auth_sesiones, and reads
 * back filtered security events. Each method opens its own connection through the injected factory
 * and catches every exception, logging it instead of throwing, so a database failure never reaches
 * the caller. Session SQL is chosen from the factory's engine: on Firebird the activa and
 * ip_maquina columns are not written. The event query builds its WHERE clause from only the
 * filters that are set and returns an empty list on error.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Implementación de acceso a datos para registros de auditoría.
/// </summary>
public class RepositorioAuditoria : IRepositorioAuditoria
{
    /// <summary>
    /// Shared connection factory; its Motor property also selects the SQL variant used for
    /// sessions.
    /// </summary>
    private readonly IConexionBD _conexion;
    private readonly ILogger<RepositorioAuditoria> _logger;

    public RepositorioAuditoria(IConexionBD conexion, ILogger<RepositorioAuditoria> logger)
    {
        _conexion = conexion;
        _logger = logger;
    }

    /// <summary>
    /// A failed insert is only logged, so the caller cannot tell whether the event was stored.
    /// </summary>
    public async Task RegistrarEventoAsync(string usuarioId, string accion, string entidad, string entidadId, string detalle, string? ipMaquina = null)
    {
        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var auditoriaId = Guid.NewGuid().ToString("N");
            var ahora = DateTime.UtcNow;

            const string sql = @"
                INSERT INTO auth_auditoria (
                    auditoria_id, usuario_id, accion, entidad, entidad_id, detalle, ip_maquina, ocurrido_en
                ) VALUES (
                    @AuditoriaId, @UsuarioId, @Accion, @Entidad, @EntidadId, @Detalle, @IpMaquina, @OcurridoEn
                );";

            var param = new DynamicParameters();
            param.Add("AuditoriaId", auditoriaId);
            param.Add("UsuarioId", usuarioId);
            param.Add("Accion", accion);
            param.Add("Entidad", entidad);
            param.Add("EntidadId", entidadId);
            param.Add("Detalle", detalle);
            // When no address is given, the local machine name is recorded instead.
            param.Add("IpMaquina", ipMaquina ?? Environment.MachineName);
            param.Add("OcurridoEn", ahora);

            await conexion.ExecuteAsync(sql, param);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al registrar evento de auditoría '{Accion}' para usuario '{UsuarioId}'", accion, usuarioId);
        }
    }

    /// <summary>
    /// The session id is created before the try block, so it is returned even when the insert fails
    /// and the row may not exist.
    /// </summary>
    public async Task<string> RegistrarInicioSesionAsync(string usuarioId, string cajaId, string? ipMaquina = null)
    {
        var sesionId = Guid.NewGuid().ToString("N");

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            var ahora = DateTime.UtcNow;

            // The Firebird statement writes four columns; IpMaquina is still sent in the
            // parameters but goes unused there.
            var sqlCol = _conexion.Motor == GalneRen.Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird
                ? "INSERT INTO auth_sesiones (sesion_id, usuario_id, caja_id, iniciada_en)\r\n                    VALUES (@SesionId, @UsuarioId, @CajaId, @IniciadaEn);"
                : "INSERT INTO auth_sesiones (sesion_id, usuario_id, caja_id, activa, ip_maquina, iniciada_en)\r\n                    VALUES (@SesionId, @UsuarioId, @CajaId, 1, @IpMaquina, @IniciadaEn);";

            await conexion.ExecuteAsync(sqlCol, new
            {
                SesionId = sesionId,
                UsuarioId = usuarioId,
                CajaId = cajaId,
                IpMaquina = ipMaquina ?? Environment.MachineName,
                IniciadaEn = ahora
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al registrar inicio de sesión en auth_sesiones para usuario '{UsuarioId}'", usuarioId);
        }

        return sesionId;
    }

    public async Task RegistrarCierreSesionAsync(string sesionId)
    {
        // A blank id ends the call with no database access.
        if (string.IsNullOrWhiteSpace(sesionId)) return;

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            var ahora = DateTime.UtcNow;

            // On Firebird only cerrada_en is set; elsewhere activa is also cleared to 0.
            var sqlCol = _conexion.Motor == GalneRen.Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird
                ? "UPDATE auth_sesiones SET cerrada_en = @CerradaEn WHERE sesion_id = @SesionId;"
                : "UPDATE auth_sesiones SET cerrada_en = @CerradaEn, activa = 0 WHERE sesion_id = @SesionId;";

            await conexion.ExecuteAsync(sqlCol, new { SesionId = sesionId, CerradaEn = ahora });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al registrar cierre de sesión en auth_sesiones para sesionId '{SesionId}'", sesionId);
        }
    }

    public async Task<IReadOnlyList<GalneRen.Nucleo.Dominio.DTOs.DtoEventoAuditoriaSeguridad>> ObtenerEventosSeguridadAsync(GalneRen.Nucleo.Dominio.DTOs.DtoFiltroAuditoriaSeguridad filtro)
    {
        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // WHERE 1=1 lets each optional filter below start with AND, whichever of them are
            // present.
            var sql = @"
                SELECT 
                    a.auditoria_id   AS AuditoriaId,
                    a.usuario_id     AS UsuarioId,
                    COALESCE(u.nombre, 'Sistema') AS UsuarioNombre,
                    a.accion         AS Accion,
                    a.entidad        AS Entidad,
                    a.entidad_id     AS EntidadId,
                    a.detalle        AS Detalle,
                    a.ip_maquina     AS IpMaquina,
                    a.ocurrido_en    AS OcurridoEn
                FROM auth_auditoria a
                LEFT JOIN auth_usuarios u ON a.usuario_id = u.usuario_id
                WHERE 1=1 ";

            if (filtro.FechaInicioUtc.HasValue)
            {
                sql += " AND a.ocurrido_en >= @FechaInicioUtc ";
            }
            if (filtro.FechaFinUtc.HasValue)
            {
                sql += " AND a.ocurrido_en <= @FechaFinUtc ";
            }
            if (!string.IsNullOrWhiteSpace(filtro.UsuarioId))
            {
                sql += " AND a.usuario_id = @UsuarioId ";
            }
            if (!string.IsNullOrWhiteSpace(filtro.Accion) && !filtro.Accion.Equals("todos", StringComparison.OrdinalIgnoreCase))
            {
                var filt = filtro.Accion.Trim().ToLowerInvariant();
                // Synonymous action names are grouped, so " Venta_Cancelada " becomes
                // "venta_cancelada" and matches all three cancellation spellings.
                if (filt == "cancelacion_ticket" || filt == "venta_cancelada" || filt == "ticket_cancelado")
                {
                    sql += " AND a.accion IN ('cancelacion_ticket', 'venta_cancelada', 'ticket_cancelado') ";
                }
                else if (filt == "devolucion_venta" || filt == "ventas_devolucion_registrada")
                {
                    sql += " AND a.accion IN ('devolucion_venta', 'ventas_devolucion_registrada') ";
                }
                else
                {
                    // The parameter is trimmed and lowercased, so only stored actions written in
                    // lowercase match here.
                    sql += " AND a.accion = @Accion ";
                }
            }
            if (!string.IsNullOrWhiteSpace(filtro.TextoBusqueda))
            {
                // COALESCE turns missing columns or users without a row into empty text, so the
                // LIKE tests run on text rather than null.
                sql += @" AND (
                    LOWER(COALESCE(u.nombre, '')) LIKE @BusquedaPatron OR
                    LOWER(COALESCE(a.accion, '')) LIKE @BusquedaPatron OR
                    LOWER(COALESCE(a.entidad, '')) LIKE @BusquedaPatron OR
                    LOWER(COALESCE(a.entidad_id, '')) LIKE @BusquedaPatron OR
                    LOWER(COALESCE(a.detalle, '')) LIKE @BusquedaPatron OR
                    LOWER(COALESCE(a.ip_maquina, '')) LIKE @BusquedaPatron
                ) ";
            }

            // Newest events come first, and ROWS caps the result at filtro.Limite rows.
            sql += " ORDER BY a.ocurrido_en DESC ROWS @Limite;";

            // For " Juan " the pattern is "%juan%", which matches the lowercased columns anywhere
            // in their text.
            var busquedaPatron = string.IsNullOrWhiteSpace(filtro.TextoBusqueda) ? null : "%" + filtro.TextoBusqueda.Trim().ToLowerInvariant() + "%";

            var resultados = await conexion.QueryAsync<GalneRen.Nucleo.Dominio.DTOs.DtoEventoAuditoriaSeguridad>(
                sql,
                new
                {
                    filtro.FechaInicioUtc,
                    filtro.FechaFinUtc,
                    filtro.UsuarioId,
                    Accion = filtro.Accion?.Trim().ToLowerInvariant(),
                    BusquedaPatron = busquedaPatron,
                    filtro.Limite
                });

            return resultados.ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al consultar bitacora de auditoria de seguridad");
            // On any error the caller gets an empty list, the same as when no event matches.
            return Array.Empty<GalneRen.Nucleo.Dominio.DTOs.DtoEventoAuditoriaSeguridad>();
        }
    }
}
