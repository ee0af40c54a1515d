/*
 * Stores and reads the attendance data kept in Firebird tables: the time-clock device settings,
 * the punch records, and the links between clock user ids and employees. Each method opens its own
 * connection through IConexionBD and runs Dapper statements on it. It wraps the outcome in
 * ResultadoOperacion, and any exception is logged and returned as a Falla with code ERROR_INTERNO
 * instead of being thrown. The batch save and the link save each run their statements in one
 * transaction, so a failure leaves none of their rows behind. Links reach punches in two ways: the
 * batch save fills a missing employee id from the link table, and saving a link back-fills stored
 * punches that had no owner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Datos.Repositorios
{
    public class RepositorioAsistencia : IRepositorioAsistencia
    {
        /// <summary>
        /// Source of connections. Each method asks it for a fresh open connection and disposes that
        /// connection before returning.
        /// </summary>
        private readonly IConexionBD _conexion;
        private readonly ILogger<RepositorioAsistencia> _logger;

        public RepositorioAsistencia(IConexionBD conexion, ILogger<RepositorioAsistencia> logger)
        {
            _conexion = conexion;
            _logger = logger;
        }

        /// <summary>
        /// Treats the oldest row by creado_en as the principal device. With an empty table it
        /// returns Exito with a null value rather than a failure. A NULL tolerance is read as 10
        /// minutes.
        /// </summary>
        public async Task<ResultadoOperacion<DtoDispositivoChecador>> ObtenerDispositivoPrincipalAsync()
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();
                const string sql = @"
                SELECT FIRST 1 
                    id AS Id,
                    nombre AS Nombre,
                    ip AS Ip,
                    puerto AS Puerto,
                    password AS Password,
                    modelo AS Modelo,
                    hora_entrada AS HoraEntradaEsperada,
                    COALESCE(tolerancia_minutos, 10) AS ToleranciaMinutos,
                    ultima_sincronizacion AS UltimaSincronizacionUtc,
                    activo AS Activo,
                    creado_en AS CreadoEnUtc
                FROM asis_dispositivos
                ORDER BY creado_en ASC;";
                DtoDispositivoChecador? dispositivo = await conexion.QueryFirstOrDefaultAsync<DtoDispositivoChecador>(sql);
                if (dispositivo != null)
                {
                    // These fallbacks change only the returned object, never the stored row. A
                    // port of 0 or below, such as -1, becomes 5010, and a blank address gets a
                    // fixed default.
                    if (dispositivo.Puerto <= 0)
                        dispositivo.Puerto = 5010;
                    if (string.IsNullOrWhiteSpace(dispositivo.Ip))
                        dispositivo.Ip = "192.168.1.100";
                }
                return ResultadoOperacion<DtoDispositivoChecador>.Exito(dispositivo, "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al consultar el dispositivo checador principal");
                return ResultadoOperacion<DtoDispositivoChecador>.Falla("Error al consultar el checador: " + ex.Message, "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Upsert keyed on dto.Id: an existing id updates the row, and any other id inserts a new
        /// one. The value returned is the same dto instance, which after an insert carries the
        /// generated id if one was needed.
        /// </summary>
        public async Task<ResultadoOperacion<DtoDispositivoChecador>> GuardarDispositivoPrincipalAsync(DtoDispositivoChecador dto)
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();

                // Verificar si ya existe un registro
                const string sqlCheck = "SELECT FIRST 1 id FROM asis_dispositivos WHERE id = @Id;";
                string? existeId = await conexion.ExecuteScalarAsync<string>(sqlCheck, new { dto.Id });

                // A null or empty dto.Id matches no row, so it always falls through to the insert
                // branch and gets a new id.
                if (!string.IsNullOrEmpty(existeId))
                {
                    // Actualizar
                    const string sqlUpdate = @"
                    UPDATE asis_dispositivos
                    SET nombre = @Nombre,
                        ip = @Ip,
                        puerto = @Puerto,
                        password = @Password,
                        modelo = @Modelo,
                        hora_entrada = @HoraEntradaEsperada,
                        tolerancia_minutos = @ToleranciaMinutos,
                        activo = @Activo
                    WHERE id = @Id;";
                    // The update leaves creado_en and ultima_sincronizacion untouched. A negative
                    // tolerance is stored as 10; zero is kept and means no grace period.
                    await conexion.ExecuteAsync(sqlUpdate, new
                    {
                        dto.Nombre,
                        dto.Ip,
                        dto.Puerto,
                        dto.Password,
                        dto.Modelo,
                        dto.HoraEntradaEsperada,
                        ToleranciaMinutos = dto.ToleranciaMinutos >= 0 ? dto.ToleranciaMinutos : 10,
                        Activo = dto.Activo ? 1 : 0,
                        dto.Id
                    });
                }
                else
                {
                    // Insertar con ID generado o pasado
                    if (string.IsNullOrWhiteSpace(dto.Id))
                        dto.Id = Guid.NewGuid().ToString("N");

                    // creado_en is written here from the current UTC time. ultima_sincronizacion
                    // is not written and is only set later by ActualizarUltimaSincronizacionAsync.
                    const string sqlInsert = @"
                    INSERT INTO asis_dispositivos (
                        id, nombre, ip, puerto, password, modelo, hora_entrada, tolerancia_minutos, activo, creado_en
                    ) VALUES (
                        @Id, @Nombre, @Ip, @Puerto, @Password, @Modelo, @HoraEntradaEsperada, @ToleranciaMinutos, @Activo, @CreadoEn
                    );";
                    await conexion.ExecuteAsync(sqlInsert, new
                    {
                        dto.Id,
                        dto.Nombre,
                        dto.Ip,
                        dto.Puerto,
                        dto.Password,
                        dto.Modelo,
                        dto.HoraEntradaEsperada,
                        ToleranciaMinutos = dto.ToleranciaMinutos >= 0 ? dto.ToleranciaMinutos : 10,
                        Activo = dto.Activo ? 1 : 0,
                        CreadoEn = DateTime.UtcNow
                    });
                }

                return ResultadoOperacion<DtoDispositivoChecador>.Exito(dto, "Dispositivo checador guardado exitosamente.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al guardar el dispositivo checador");
                return ResultadoOperacion<DtoDispositivoChecador>.Falla("Error al guardar el dispositivo checador: " + ex.Message, "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Stores a batch of punches inside one transaction and returns how many rows were actually
        /// added, not how many were passed in. For example, 5 punches of which 2 already exist
        /// return 3. An empty batch returns 0.
        /// </summary>
        public async Task<ResultadoOperacion<int>> GuardarMarcajesLoteAsync(IEnumerable<DtoMarcajeChecador> marcajes)
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();
                // If any statement throws, the transaction is disposed without being committed, so
                // the batch is all or nothing.
                await using System.Data.Common.DbTransaction transaccion = conexion.BeginTransaction();

                // Cargar vínculos de empleados
                IEnumerable<(string EmpleadoId, long ChecadorUserId)> vinculosRaw = await conexion.QueryAsync<(string EmpleadoId, long ChecadorUserId)>(
                    "SELECT empleado_id, checador_user_id FROM asis_empleados_vinculos;",
                    transaction: transaccion);

                // Keyed by clock user id. GuardarVinculoEmpleadoAsync keeps those ids unique; a
                // repeated id here would make ToDictionary throw and fail the whole batch.
                Dictionary<long, string> vinculos = vinculosRaw.ToDictionary(v => v.ChecadorUserId, v => v.EmpleadoId);

                int insertados = 0;
                // Read once before the loop, so every punch of one batch gets the same
                // sincronizado_en value.
                DateTime ahoraUtc = DateTime.UtcNow;

                foreach (DtoMarcajeChecador marcaje in marcajes)
                {
                    // An employee id given on the punch wins, and the link table is consulted only
                    // when it is null or empty. With no link, the punch is stored without an owner
                    // until a later link back-fills it.
                    string? finalEmpleadoId = marcaje.EmpleadoId;

                    // Si no viene mapeado, buscar en vínculos
                    if (string.IsNullOrEmpty(finalEmpleadoId) && vinculos.TryGetValue(marcaje.ChecadorUserId, out string? vinculado))
                    {
                        finalEmpleadoId = vinculado;
                    }

                    // Insertar solo si no existe la combinación de ChecadorUserId y FechaHora (evita duplicados)
                    const string sqlInsert = @"
                INSERT INTO asis_marcajes (
                    id, dispositivo_id, checador_user_id, empleado_id, nombre_empleado,
                    ocurrido_en, tipo_codigo, tipo_etiqueta, verifica_codigo,
                    metodo_verificacion, abre_puerta, codigo_trabajo, sincronizado_en
                )
                SELECT 
                    @Id, @DispositivoId, @ChecadorUserId, @EmpleadoId, @NombreEmpleado,
                    @OcurridoEn, @TipoCodigo, @TipoEtiqueta, @VerificaCodigo,
                    @MetodoVerificacion, @AbrePuerta, @CodigoTrabajo, @SincronizadoEn
                FROM RDB$DATABASE
                WHERE NOT EXISTS (
                    SELECT 1 FROM asis_marcajes 
                    WHERE checador_user_id = @ChecadorUserId AND ocurrido_en = @OcurridoEn
                );";

                    // The SELECT from RDB$DATABASE, Firebird's one-row system table, yields a row
                    // only when NOT EXISTS holds, so filas is 1 for a new punch and 0 for a repeat
                    // of the same user and instant. Earlier inserts are visible inside the same
                    // transaction, so two equal punches in one batch are also stored only once.
                    int filas = await conexion.ExecuteAsync(sqlInsert, new
                    {
                        Id = string.IsNullOrWhiteSpace(marcaje.Id) ? Guid.NewGuid().ToString("N") : marcaje.Id,
                        marcaje.DispositivoId,
                        ChecadorUserId = marcaje.ChecadorUserId,
                        EmpleadoId = finalEmpleadoId,
                        NombreEmpleado = marcaje.NombreEmpleado ?? string.Empty,
                        OcurridoEn = marcaje.FechaHoraUtc,
                        TipoCodigo = marcaje.TipoCodigo,
                        TipoEtiqueta = marcaje.TipoEtiqueta ?? "ENTRADA",
                        VerificaCodigo = marcaje.VerificaCodigo,
                        MetodoVerificacion = marcaje.MetodoVerificacion ?? string.Empty,
                        AbrePuerta = marcaje.AbrePuerta ? 1 : 0,
                        CodigoTrabajo = marcaje.CodigoTrabajo,
                        SincronizadoEn = ahoraUtc
                    },
                    transaction: transaccion);

                    insertados += filas;
                }

                // Commits only after every punch has been processed.
                await transaccion.CommitAsync();
                return ResultadoOperacion<int>.Exito(insertados, $"Se sincronizaron {insertados} registros nuevos.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al guardar marcajes en lote");
                return ResultadoOperacion<int>.Falla("Error al registrar marcajes en la base de datos: " + ex.Message, "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Returns punches whose time falls in the inclusive range from fechaInicioUtc to
        /// fechaFinUtc, newest first. A blank empleadoId adds no filter, so punches without an
        /// owner are included; otherwise only punches owned by that employee are returned.
        /// </summary>
        public async Task<ResultadoOperacion<List<DtoMarcajeChecador>>> ObtenerMarcajesFiltradosAsync(DateTime fechaInicioUtc, DateTime fechaFinUtc, string? empleadoId = null)
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();
                // The name shown prefers the current name in auth_usuarios, then the name stored
                // with the punch, then an empty string. The LEFT JOIN keeps punches with no
                // matching user.
                string sql = @"
                SELECT 
                    m.id AS Id,
                    m.dispositivo_id AS DispositivoId,
                    m.checador_user_id AS ChecadorUserId,
                    m.empleado_id AS EmpleadoId,
                    COALESCE(u.nombre, m.nombre_empleado, '') AS NombreEmpleado,
                    m.ocurrido_en AS FechaHoraUtc,
                    m.tipo_codigo AS TipoCodigo,
                    m.tipo_etiqueta AS TipoEtiqueta,
                    m.verifica_codigo AS VerificaCodigo,
                    m.metodo_verificacion AS MetodoVerificacion,
                    CASE WHEN m.abre_puerta = 1 THEN 1 ELSE 0 END AS AbrePuerta,
                    m.codigo_trabajo AS CodigoTrabajo,
                    m.sincronizado_en AS SincronizadoEnUtc
                FROM asis_marcajes m
                LEFT JOIN auth_usuarios u ON u.usuario_id = m.empleado_id
                WHERE m.ocurrido_en >= @InicioUtc AND m.ocurrido_en <= @FinUtc ";
                // Values are bound as parameters, and only the fixed AND clause is appended to the
                // SQL text. It must be added before ORDER BY.
                DynamicParameters parametros = new DynamicParameters();
                parametros.Add("InicioUtc", fechaInicioUtc);
                parametros.Add("FinUtc", fechaFinUtc);

                if (!string.IsNullOrWhiteSpace(empleadoId))
                {
                    sql += " AND m.empleado_id = @EmpleadoId ";
                    parametros.Add("EmpleadoId", empleadoId);
                }

                sql += " ORDER BY m.ocurrido_en DESC;";

                IEnumerable<DtoMarcajeChecador> resultados = await conexion.QueryAsync<DtoMarcajeChecador>(sql, parametros);
                return ResultadoOperacion<List<DtoMarcajeChecador>>.Exito(resultados.ToList(), "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al consultar marcajes filtrados");
                return ResultadoOperacion<List<DtoMarcajeChecador>>.Falla("Error al consultar registros de asistencia: " + ex.Message, "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// The INNER JOIN drops links whose employee id has no row in auth_usuarios, and results
        /// are sorted by employee name.
        /// </summary>
        public async Task<ResultadoOperacion<List<DtoEmpleadoVinculoChecador>>> ObtenerVinculosEmpleadosAsync()
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();
                const string sql = @"
                SELECT 
                    v.id AS Id,
                    v.empleado_id AS EmpleadoId,
                    u.nombre AS NombreEmpleado,
                    v.checador_user_id AS ChecadorUserId,
                    v.creado_en AS CreadoEnUtc
                FROM asis_empleados_vinculos v
                INNER JOIN auth_usuarios u ON u.usuario_id = v.empleado_id
                ORDER BY u.nombre ASC;";
                IEnumerable<DtoEmpleadoVinculoChecador> res = await conexion.QueryAsync<DtoEmpleadoVinculoChecador>(sql);
                return ResultadoOperacion<List<DtoEmpleadoVinculoChecador>>.Exito(res.ToList(), "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al obtener vínculos de empleados");
                return ResultadoOperacion<List<DtoEmpleadoVinculoChecador>>.Falla("Error al obtener vínculos de empleados: " + ex.Message, "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Makes the link one-to-one and back-fills unowned punches, all in one transaction, so a
        /// failure keeps the previous links.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> GuardarVinculoEmpleadoAsync(string empleadoId, long checadorUserId)
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();
                await using System.Data.Common.DbTransaction transaccion = conexion.BeginTransaction();

                // Borrar vínculo previo de ese empleado o de ese ID de checador (evitar duplicados)
                const string sqlDelete = @"
                DELETE FROM asis_empleados_vinculos 
                WHERE empleado_id = @EmpleadoId OR checador_user_id = @ChecadorUserId;";
                // Removes both this employee's old link and any other employee's link to the same
                // clock id. For example, with A-7 and B-9 stored, saving (A, 9) deletes both rows,
                // inserts A-9 and leaves B unlinked.
                await conexion.ExecuteAsync(sqlDelete, new { EmpleadoId = empleadoId, ChecadorUserId = checadorUserId }, transaccion);

                // Insertar el nuevo vínculo
                const string sqlInsert = @"
                INSERT INTO asis_empleados_vinculos (
                    id, empleado_id, checador_user_id, creado_en
                ) VALUES (
                    @Id, @EmpleadoId, @ChecadorUserId, @CreadoEn
                );";
                await conexion.ExecuteAsync(sqlInsert, new
                {
                    Id = Guid.NewGuid().ToString("N"),
                    EmpleadoId = empleadoId,
                    ChecadorUserId = checadorUserId,
                    CreadoEn = DateTime.UtcNow
                }, transaccion);

                // Actualizar historial de marcajes sin dueño
                const string sqlUpdateMarcajes = @"
                UPDATE asis_marcajes
                SET empleado_id = @EmpleadoId
                WHERE checador_user_id = @ChecadorUserId AND (empleado_id IS NULL OR empleado_id = '');";
                // Only punches for this clock id with a NULL or empty owner are claimed. Punches
                // already assigned to another employee keep their owner.
                await conexion.ExecuteAsync(sqlUpdateMarcajes, new { EmpleadoId = empleadoId, ChecadorUserId = checadorUserId }, transaccion);

                await transaccion.CommitAsync();
                return ResultadoOperacion<bool>.Exito(true, "Vínculo guardado correctamente.");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al vincular empleado {EmpleadoId} con UserID {ChecadorUserId}", empleadoId, checadorUserId);
                return ResultadoOperacion<bool>.Falla("Error al vincular empleado: " + ex.Message, "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Sets only ultima_sincronizacion. An unknown dispositivoId updates zero rows and still
        /// returns Exito(true).
        /// </summary>
        public async Task<ResultadoOperacion<bool>> ActualizarUltimaSincronizacionAsync(string dispositivoId, DateTime fechaUtc)
        {
            try
            {
                await using System.Data.Common.DbConnection conexion = await _conexion.AbrirConexionAsync();
                const string sql = @"
                UPDATE asis_dispositivos 
                SET ultima_sincronizacion = @FechaUtc 
                WHERE id = @DispositivoId;";
                await conexion.ExecuteAsync(sql, new { DispositivoId = dispositivoId, FechaUtc = fechaUtc });
                return ResultadoOperacion<bool>.Exito(true, "");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "[Asistencia] Error al actualizar fecha de sincronización de {DispositivoId}", dispositivoId);
                return ResultadoOperacion<bool>.Falla("Error al actualizar sincronización: " + ex.Message, "ERROR_INTERNO");
            }
        }
    }
}
