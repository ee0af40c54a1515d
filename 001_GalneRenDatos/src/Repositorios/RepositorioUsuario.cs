/*
 * Reads and writes users in auth_usuarios through Dapper, opening a fresh connection from the
 * injected IConexionBD in each public method. It keeps the user's single sucursal_id column in
 * step with the branch list stored in auth_usuario_sucursales. The four queries that return users
 * pass their rows to one of two hydration helpers. These replace SucursalesIds, SucursalId and
 * SucursalNombre with what the link table holds, or fall back to the single column when it has
 * none. The insert and the general update first reconcile SucursalId with SucursalesIds and may
 * look up RolId from the role key. They then write the user row and rewrite the link rows with the
 * same UTC timestamp.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Dapper;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Repositorio de usuarios del módulo de autenticación.
    /// </summary>
    public class RepositorioUsuario : IRepositorioUsuario
    {
        /// <summary>
        /// Supplies open connections and exposes Motor, which picks the username and password
        /// column expressions in some queries; each method disposes its connection at the end
        /// through await using.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioUsuario(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Obtiene un usuario por su ID único.
        /// </summary>
        public async Task<Usuario?> ObtenerPorIdAsync(string usuarioId)
        {
            // The connection stays open until the method returns, because the hydration step below
            // reuses it.
            await using var conexion = await _conexion.AbrirConexionAsync();

            // This query uses fixed text and coalesces the two password columns on every engine.
            // The LEFT JOIN keeps users whose branch is null or missing, labelling them with the
            // global-access text. Soft-deleted rows are excluded, so a deleted user's id yields
            // null, while inactive users (activo 0) are still returned.
            const string sql = @"
            SELECT 
                u.usuario_id    AS UsuarioId,
                u.negocio_id    AS NegocioId,
                u.sucursal_id   AS SucursalId,
                u.rol_id        AS RolId,
                COALESCE(s.nombre, 'Todas (Acceso Global)') AS SucursalNombre,
                u.nombre        AS Nombre,
                u.username      AS Username,
                COALESCE(u.password_hash, u.hash_password) AS PasswordHash,
                u.pin_hash      AS PinHash,
                u.rol           AS Rol,
                u.activo        AS Activo,
                u.creado_en     AS CreadoEn,
                u.modificado_en AS ModificadoEn,
                u.eliminado_en  AS EliminadoEn
            FROM auth_usuarios u
            LEFT JOIN config_sucursales s ON s.sucursal_id = u.sucursal_id
            WHERE u.usuario_id = @usuarioId AND u.eliminado_en IS NULL;";

            // Dapper maps each column to the Usuario property of the same alias name and returns
            // null when no row matches.
            var usuario = await conexion.QueryFirstOrDefaultAsync<Usuario>(sql, new { usuarioId });
            if (usuario != null)
            {
                // Hydration can overwrite the SucursalId and SucursalNombre that came from the
                // join above with values from the link table.
                await HidratarSucursalesUsuarioAsync(conexion, usuario);
            }
            return usuario;
        }

        /// <summary>
        /// Obtiene un usuario por su nombre de usuario (case-insensitive).
        /// Con tolerancia hacia el legado 'nombre_usuario' para bases antiguas.
        /// </summary>
        public async Task<Usuario?> ObtenerPorUsernameAsync(string username, string? negocioId = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // On Firebird the hash comes from password_hash and falls back to hash_password when
            // the first is null; other engines read only password_hash.
            string colPass = _conexion.Motor == TipoMotorBd.Firebird
                ? "COALESCE(u.password_hash, u.hash_password)"
                : "u.password_hash";

            // The same expression is used in the WHERE clause, so on Firebird a user whose
            // username is null can still be found through nombre_usuario.
            string colUser = _conexion.Motor == TipoMotorBd.Firebird 
                ? "COALESCE(u.username, u.nombre_usuario)" 
                : "u.username";

            // Interpolation only inserts the fixed column expressions chosen above, and the values
            // travel as parameters. Example on Firebird: username null and nombre_usuario 'Ana'
            // give LOWER(...) = 'ana', which matches an input of ' ANA '. A null negocioId
            // searches every business, and the query has no ORDER BY, so which duplicate name
            // comes back is not fixed.
            string sql = $@"
            SELECT 
                u.usuario_id    AS UsuarioId,
                u.negocio_id    AS NegocioId,
                u.sucursal_id   AS SucursalId,
                u.rol_id        AS RolId,
                COALESCE(s.nombre, 'Todas (Acceso Global)') AS SucursalNombre,
                u.nombre        AS Nombre,
                {colUser}  AS Username,
                {colPass} AS PasswordHash,
                u.pin_hash      AS PinHash,
                u.rol           AS Rol,
                u.activo        AS Activo,
                u.creado_en     AS CreadoEn,
                u.modificado_en AS ModificadoEn,
                u.eliminado_en  AS EliminadoEn
            FROM auth_usuarios u
            LEFT JOIN config_sucursales s ON s.sucursal_id = u.sucursal_id
            WHERE LOWER({colUser}) = @username 
              AND (@negocioId IS NULL OR u.negocio_id = @negocioId)
              AND u.eliminado_en IS NULL;";

            // The login name is trimmed and lower-cased and compared with the lower-cased stored
            // name, so the comparison ignores case. A null username stays null and
            // matches no row.
            var usuario = await conexion.QueryFirstOrDefaultAsync<Usuario>(sql, new { username = username?.Trim().ToLowerInvariant(), negocioId });
            if (usuario != null)
            {
                // Hydration fills the branch list from the link table, as in the lookup by id.
                await HidratarSucursalesUsuarioAsync(conexion, usuario);
            }
            return usuario;
        }

        /// <summary>
        /// Lista todos los usuarios activos y no eliminados del sistema.
        /// </summary>
        public async Task<IEnumerable<Usuario>> ListarUsuariosActivosAsync(string? negocioId = null)
        {
            // The whole body is guarded. Any failure while opening, querying or hydrating is
            // logged as a warning and turned into an empty sequence, so an empty result also
            // stands for a failed read.
            try
            {
                await using var conexion = await _conexion.AbrirConexionAsync();

                // Like the login lookup, Firebird coalesces the username and password pairs here,
                // while other engines read only the main columns.
                string colUser = _conexion.Motor == TipoMotorBd.Firebird 
                    ? "COALESCE(u.username, u.nombre_usuario)" 
                    : "u.username";
                
                string colPass = _conexion.Motor == TipoMotorBd.Firebird 
                    ? "COALESCE(u.password_hash, u.hash_password)" 
                    : "u.password_hash";

                string sql = $@"
                SELECT 
                    u.usuario_id    AS UsuarioId,
                    u.negocio_id    AS NegocioId,
                    u.sucursal_id   AS SucursalId,
                    u.rol_id        AS RolId,
                    COALESCE(s.nombre, 'Todas (Acceso Global)') AS SucursalNombre,
                    u.nombre        AS Nombre,
                    {colUser}  AS Username,
                    {colPass} AS PasswordHash,
                    u.pin_hash      AS PinHash,
                    u.rol           AS Rol,
                    u.activo        AS Activo,
                    u.creado_en     AS CreadoEn,
                    u.modificado_en AS ModificadoEn,
                    u.eliminado_en  AS EliminadoEn
                FROM auth_usuarios u
                LEFT JOIN config_sucursales s ON s.sucursal_id = u.sucursal_id
                WHERE u.activo = 1 
                  AND (@negocioId IS NULL OR u.negocio_id = @negocioId)
                  AND u.eliminado_en IS NULL
                ORDER BY u.nombre ASC;";

                var usuarios = await conexion.QueryAsync<Usuario>(sql, new { negocioId });
                // The rows are materialized so that hydration changes the same Usuario instances
                // that are returned.
                var lista = usuarios.ToList();

                // Hidratar conjunto de sucursales asignadas masivo
                await HidratarSucursalesUsuariosAsync(conexion, lista);

                return lista;
            }
            catch (Exception ex)
            {
                // This warning uses Serilog's static logger, not an injected one.
                Serilog.Log.Warning(ex, "No se pudieron listar los usuarios activos. Posible desconexión o contingencia offline.");
                return Enumerable.Empty<Usuario>();
            }
        }

        /// <summary>
        /// Guarda un nuevo usuario y devuelve el UsuarioId generado.
        /// </summary>
        public async Task<string> GuardarUsuarioAsync(Usuario usuario)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // A caller-supplied id is kept. Otherwise a GUID in "N" format is used, which is 32
            // hex digits without hyphens.
            if (string.IsNullOrEmpty(usuario.UsuarioId))
            {
                usuario.UsuarioId = Guid.NewGuid().ToString("N");
            }

            // Mantener sincronía entre SucursalId y SucursalesIds
            if (usuario.SucursalesIds != null && usuario.SucursalesIds.Count > 0)
            {
                // The first list entry becomes the primary branch. Example: SucursalesIds
                // ["B","A"] with SucursalId "A" stores sucursal_id "B". Without a list, a set
                // SucursalId becomes a one-item list. With neither, the user is stored with a null
                // branch, which reads show as global access.
                usuario.SucursalId = usuario.SucursalesIds[0];
            }
            else if (!string.IsNullOrEmpty(usuario.SucursalId))
            {
                usuario.SucursalesIds = new List<string> { usuario.SucursalId };
            }
            else
            {
                // Both are reset so the link step below deletes and adds nothing, leaving no
                // branch rows.
                usuario.SucursalId = null;
                usuario.SucursalesIds = new List<string>();
            }

            // Sincronizar RolId desde cadena si falta
            if (string.IsNullOrWhiteSpace(usuario.RolId) && !string.IsNullOrWhiteSpace(usuario.Rol))
            {
                // The trimmed, lower-cased Rol is matched against auth_roles.clave within the
                // user's business, or across all businesses when NegocioId is null. No match
                // yields null, and any error is swallowed, so the insert still runs without RolId.
                try
                {
                    usuario.RolId = await conexion.ExecuteScalarAsync<string?>(
                        "SELECT FIRST 1 rol_id FROM auth_roles WHERE clave = @clave AND (@negocioId IS NULL OR negocio_id = @negocioId) AND eliminado_en IS NULL;",
                        new { clave = usuario.Rol.Trim().ToLowerInvariant(), negocioId = usuario.NegocioId }
                    );
                }
                catch { }
            }

            // One UTC instant is used both as creado_en and as asignado_en of the link rows.
            var ahora = DateTime.UtcNow;

            // Username and PasswordHash each fill both columns of their pair, so code reading
            // either column sees the same value. The insert does not set modificado_en or
            // eliminado_en.
            const string sql = @"
            INSERT INTO auth_usuarios (
                usuario_id, negocio_id, sucursal_id, rol_id, nombre, username, nombre_usuario, password_hash, hash_password,
                pin_hash, rol, activo, creado_en
            ) VALUES (
                @UsuarioId, @NegocioId, @SucursalId, @RolId, @Nombre, @Username, @Username, @PasswordHash, @PasswordHash,
                @PinHash, @Rol, @Activo, @ahora
            );";

            // Dapper binds the anonymous object's properties to parameters by name, so the local
            // ahora feeds @ahora.
            await conexion.ExecuteAsync(sql, new
            {
                usuario.UsuarioId,
                usuario.NegocioId,
                usuario.SucursalId,
                usuario.RolId,
                usuario.Nombre,
                usuario.Username,
                usuario.PasswordHash,
                usuario.PinHash,
                usuario.Rol,
                usuario.Activo,
                ahora
            });

            // Guardar sucursales adicionales de acceso
            await GuardarSucursalesUsuarioInternoAsync(conexion, usuario.UsuarioId, usuario.SucursalesIds, ahora);

            // The helper swallows its own errors, so the id is returned whether or not the branch
            // rows were stored.
            return usuario.UsuarioId;
        }

        /// <summary>
        /// Actualiza los datos generales del usuario.
        /// </summary>
        public async Task<bool> ActualizarUsuarioAsync(Usuario usuario)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // This single timestamp feeds modificado_en and the asignado_en of the rewritten link
            // rows.
            var ahora = DateTime.UtcNow;

            // Sincronizar SucursalId
            if (usuario.SucursalesIds != null && usuario.SucursalesIds.Count > 0)
            {
                // Unlike the insert, an empty list here is an explicit clear: SucursalId becomes
                // null.
                usuario.SucursalId = usuario.SucursalesIds[0];
            }
            else if (usuario.SucursalesIds != null && usuario.SucursalesIds.Count == 0)
            {
                // With a null list and a set SucursalId, the list is rebuilt from that column. If
                // both are null, nothing changes, and the link step deletes the rows without
                // adding any.
                usuario.SucursalId = null;
            }
            else if (!string.IsNullOrEmpty(usuario.SucursalId))
            {
                usuario.SucursalesIds = new List<string> { usuario.SucursalId };
            }

            // Sincronizar RolId desde cadena si falta
            if (string.IsNullOrWhiteSpace(usuario.RolId) && !string.IsNullOrWhiteSpace(usuario.Rol))
            {
                // Failures in either lookup are swallowed and RolId stays empty for the update.
                try
                {
                    // The edit form leaves NegocioId empty; the user's stored business scopes the key then.
                    var negocioId = string.IsNullOrWhiteSpace(usuario.NegocioId)
                        ? await conexion.ExecuteScalarAsync<string?>("SELECT negocio_id FROM auth_usuarios WHERE usuario_id = @UsuarioId;", new { usuario.UsuarioId })
                        : usuario.NegocioId;
                    // The key is compared trimmed and lower-cased, as in the insert. If the stored
                    // business is also null, the match is made across all businesses.
                    usuario.RolId = await conexion.ExecuteScalarAsync<string?>(
                        "SELECT FIRST 1 rol_id FROM auth_roles WHERE clave = @clave AND (@negocioId IS NULL OR negocio_id = @negocioId) AND eliminado_en IS NULL;",
                        new { clave = usuario.Rol.Trim().ToLowerInvariant(), negocioId }
                    );
                }
                catch { }
            }

            // The update does not touch negocio_id, creado_en or eliminado_en, and it has no
            // eliminado_en filter. Whatever the object holds, including null, replaces both
            // password columns and pin_hash.
            const string sql = @"
            UPDATE auth_usuarios SET
                sucursal_id = @SucursalId,
                rol_id = @RolId,
                nombre = @Nombre,
                username = @Username,
                nombre_usuario = @Username,
                password_hash = @PasswordHash,
                hash_password = @PasswordHash,
                pin_hash = @PinHash,
                rol = @Rol,
                activo = @Activo,
                modificado_en = @ahora
            WHERE usuario_id = @UsuarioId;";

            // The result counts rows matched by usuario_id.
            int filas = await conexion.ExecuteAsync(sql, new
            {
                usuario.SucursalId,
                usuario.RolId,
                usuario.Nombre,
                usuario.Username,
                usuario.PasswordHash,
                usuario.PinHash,
                usuario.Rol,
                usuario.Activo,
                usuario.UsuarioId,
                ahora
            });

            // Guardar sucursales adicionales de acceso
            await GuardarSucursalesUsuarioInternoAsync(conexion, usuario.UsuarioId, usuario.SucursalesIds, ahora);

            // Only the user row decides the result; the link rows for this id were rewritten even
            // when filas is 0.
            return filas > 0;
        }

        /// <summary>
        /// Verifica si existe al menos un usuario registrado en el sistema.
        /// </summary>
        public async Task<bool> ExisteAlgunUsuarioAsync(string? negocioId = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // Inactive users that are not soft-deleted are counted too, and a null negocioId
            // counts users across all businesses.
            const string sql = "SELECT COUNT(1) FROM auth_usuarios WHERE eliminado_en IS NULL AND (@negocioId IS NULL OR negocio_id = @negocioId);";
            int count = await conexion.ExecuteScalarAsync<int>(sql, new { negocioId });
            return count > 0;
        }

        /// <summary>
        /// Lista todos los usuarios registrados (incluyendo inactivos) para administración.
        /// </summary>
        public async Task<IEnumerable<Usuario>> ListarTodosLosUsuariosAsync(string? negocioId = null, bool incluirInactivos = false)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // Only the username column depends on the engine here; the password columns are
            // coalesced on every engine.
            string colUser = _conexion.Motor == TipoMotorBd.Firebird
                ? "COALESCE(u.username, u.nombre_usuario)"
                : "u.username";

            // With incluirInactivos set, every row of the business comes back, soft-deleted ones
            // included. Otherwise only active, non-deleted rows come back. Active users sort
            // first, then by name.
            string sql = $@"
            SELECT 
                u.usuario_id    AS UsuarioId,
                u.negocio_id    AS NegocioId,
                u.sucursal_id   AS SucursalId,
                u.rol_id        AS RolId,
                COALESCE(s.nombre, 'Todas (Acceso Global)') AS SucursalNombre,
                u.nombre        AS Nombre,
                {colUser}  AS Username,
                COALESCE(u.password_hash, u.hash_password) AS PasswordHash,
                u.pin_hash      AS PinHash,
                u.rol           AS Rol,
                u.activo        AS Activo,
                u.creado_en     AS CreadoEn,
                u.modificado_en AS ModificadoEn,
                u.eliminado_en  AS EliminadoEn
            FROM auth_usuarios u
            LEFT JOIN config_sucursales s ON s.sucursal_id = u.sucursal_id
            WHERE (@incluirInactivos = 1 OR (u.activo = 1 AND u.eliminado_en IS NULL))
              AND (@negocioId IS NULL OR u.negocio_id = @negocioId)
            ORDER BY u.activo DESC, u.nombre ASC;";

            // The flag is sent as 1 or 0 because the SQL compares it with the integer literal 1.
            var usuarios = await conexion.QueryAsync<Usuario>(sql, new { negocioId, incluirInactivos = incluirInactivos ? 1 : 0 });
            var lista = usuarios.ToList();

            // Hidratar conjunto de sucursales asignadas masivo
            await HidratarSucursalesUsuariosAsync(conexion, lista);

            return lista;
        }

        /// <summary>
        /// Desactiva a un usuario marcándolo como eliminado (borrado lógico).
        /// </summary>
        public async Task<bool> EliminarUsuarioAsync(string usuarioId)
        {
            // Both activo and eliminado_en are set, removing the user from reads that filter on
            // either. The link rows and modificado_en are left as they were.
            await using var conexion = await _conexion.AbrirConexionAsync();

            var ahora = DateTime.UtcNow;

            const string sql = @"
            UPDATE auth_usuarios SET
                activo = 0,
                eliminado_en = @ahora
            WHERE usuario_id = @usuarioId;";

            // There is no check for an earlier deletion, so a repeated call moves eliminado_en
            // forward and still reports true.
            int filas = await conexion.ExecuteAsync(sql, new { usuarioId, ahora });

            return filas > 0;
        }

        /// <summary>
        /// Verifica si un usuario tiene algún turno de caja abierto actualmente.
        /// </summary>
        public async Task<bool> UsuarioTieneTurnoAbiertoAsync(string usuarioId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            // Only rows whose estado is exactly 'abierto' are counted.
            const string sql = @"SELECT COUNT(1) FROM caja_turnos WHERE usuario_id = @usuarioId AND estado = 'abierto';";
            int count = await conexion.ExecuteScalarAsync<int>(sql, new { usuarioId });
            return count > 0;
        }

        /// <summary>
        /// Reactiva un usuario previamente desactivado/eliminado, restaurando su activo a 1.
        /// </summary>
        public async Task<GalneRen.Nucleo.Resultados.ResultadoOperacion<bool>> ReactivarUsuarioAsync(string usuarioId)
        {
            // Errors come back inside ResultadoOperacion instead of being thrown. A missing id
            // gives REGISTRO_NO_ENCONTRADO, and an exception gives BASE_DATOS_NO_DISPONIBLE with
            // its message.
            try
            {
                await using var conexion = await _conexion.AbrirConexionAsync();
                var ahora = DateTime.UtcNow;

                // Clearing eliminado_en as well as setting activo puts the user back into every
                // read of this class.
                const string sql = @"
                UPDATE auth_usuarios SET
                    activo = 1,
                    eliminado_en = NULL,
                    modificado_en = @ahora
                WHERE usuario_id = @usuarioId;";

                int filas = await conexion.ExecuteAsync(sql, new { usuarioId, ahora });

                if (filas > 0)
                {
                    return GalneRen.Nucleo.Resultados.ResultadoOperacion<bool>.Exito(true, "Usuario reactivado exitosamente.");
                }
                else
                {
                    return GalneRen.Nucleo.Resultados.ResultadoOperacion<bool>.Falla("No se encontró el usuario para reactivar.", "REGISTRO_NO_ENCONTRADO");
                }
            }
            catch (Exception ex)
            {
                return GalneRen.Nucleo.Resultados.ResultadoOperacion<bool>.Falla($"Error al reactivar el usuario: {ex.Message}", "BASE_DATOS_NO_DISPONIBLE");
            }
        }

        /// <summary>
        /// Actualiza la contraseña y PIN de un usuario.
        /// </summary>
        public async Task<bool> CambiarCredencialesAsync(string usuarioId, string passwordHash, string pinHash)
        {
            // Both password columns receive the same hash, and soft-deleted users are updated too
            // because the WHERE clause matches only on usuario_id.
            await using var conexion = await _conexion.AbrirConexionAsync();

            var ahora = DateTime.UtcNow;

            const string sql = @"
            UPDATE auth_usuarios SET
                password_hash = @passwordHash,
                hash_password = @passwordHash,
                pin_hash = @pinHash,
                modificado_en = @ahora
            WHERE usuario_id = @usuarioId;";

            int filas = await conexion.ExecuteAsync(sql, new { usuarioId, passwordHash, pinHash, ahora });

            return filas > 0;
        }

        // ==========================================
        // MÉTODOS DE SUCURSALES ADICIONALES DE ACCESO
        // ==========================================
        public async Task<List<string>> ObtenerSucursalesIdsPorUsuarioAsync(string usuarioId)
        {
            // The connection is opened outside the try, so a failure to connect propagates, while
            // a failing query returns an empty list. The ids are raw, with no join to
            // config_sucursales.
            await using var conexion = await _conexion.AbrirConexionAsync();
            try
            {
                const string sql = "SELECT sucursal_id FROM auth_usuario_sucursales WHERE usuario_id = @usuarioId;";
                var ids = await conexion.QueryAsync<string>(sql, new { usuarioId });
                return ids.ToList();
            }
            catch
            {
                // Tabla inexistente en bases de datos legadas
                return new List<string>();
            }
        }

        /// <summary>
        /// This public entry point uses its own connection and the current UTC time for
        /// asignado_en.
        /// </summary>
        public async Task GuardarSucursalesUsuarioAsync(string usuarioId, IEnumerable<string> sucursalesIds)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            await GuardarSucursalesUsuarioInternoAsync(conexion, usuarioId, sucursalesIds, DateTime.UtcNow);
        }

        /// <summary>
        /// Replaces the whole set: it deletes all rows of the user, then inserts each distinct
        /// non-blank id. Example: [" A", "", "A", "B"] inserts " A", "A" and "B", because the
        /// filter drops only blank entries and Distinct compares exact, case-sensitive strings. The
        /// statements run one at a time with no transaction here, so after an error the rows
        /// already changed stay changed.
        /// </summary>
        private static async Task GuardarSucursalesUsuarioInternoAsync(System.Data.Common.DbConnection conexion, string usuarioId, IEnumerable<string> sucursalesIds, DateTime ahora)
        {
            try
            {
                // The delete runs first so that removed branches disappear; a null list leaves the
                // user with no rows.
                await conexion.ExecuteAsync("DELETE FROM auth_usuario_sucursales WHERE usuario_id = @usuarioId;", new { usuarioId });

                if (sucursalesIds != null)
                {
                    foreach (var sucursalId in sucursalesIds.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct())
                    {
                        const string sqlInsertSuc = @"
                    INSERT INTO auth_usuario_sucursales (usuario_id, sucursal_id, asignado_en)
                    VALUES (@usuarioId, @sucursalId, @ahora);";
                        
                        await conexion.ExecuteAsync(sqlInsertSuc, new { usuarioId, sucursalId, ahora });
                    }
                }
            }
            catch
            {
                // Omitir para bases de datos viejas que no tengan esta tabla
            }
        }

        /// <summary>
        /// The INNER JOIN drops link rows whose branch has no config_sucursales row. With rows, the
        /// first one becomes SucursalId, and the names form SucursalNombre. Example: (B1, "Centro")
        /// and (B2, "Norte") give "Centro, Norte" and B1, in whatever order the unordered query
        /// returns.
        /// </summary>
        private static async Task HidratarSucursalesUsuarioAsync(System.Data.Common.DbConnection conexion, Usuario usuario)
        {
            try
            {
                const string sql = @"
                SELECT aus.sucursal_id AS SucursalId, s.nombre AS Nombre
                FROM auth_usuario_sucursales aus
                INNER JOIN config_sucursales s ON s.sucursal_id = aus.sucursal_id
                WHERE aus.usuario_id = @usuarioId;";

                var filas = (await conexion.QueryAsync<DtoUsuarioSucursalRow>(sql, new { usuarioId = usuario.UsuarioId })).ToList();
                if (filas.Count > 0)
                {
                    usuario.SucursalesIds = filas.Select(f => f.SucursalId).ToList();
                    if (filas.Count == 1)
                    {
                        usuario.SucursalNombre = filas[0].Nombre;
                        usuario.SucursalId = filas[0].SucursalId;
                    }
                    else
                    {
                        usuario.SucursalNombre = string.Join(", ", filas.Select(f => f.Nombre));
                        usuario.SucursalId = filas[0].SucursalId;
                    }
                }
                else
                {
                    // With no link rows, the single column stays authoritative, and the name from
                    // the caller's LEFT JOIN is kept.
                    if (!string.IsNullOrEmpty(usuario.SucursalId))
                    {
                        usuario.SucursalesIds = new List<string> { usuario.SucursalId };
                    }
                    else
                    {
                        usuario.SucursalesIds = new List<string>();
                        // This text matches the COALESCE fallback in the SELECT queries, so global
                        // access reads the same from both paths.
                        usuario.SucursalNombre = "Todas (Acceso Global)";
                        usuario.SucursalId = null;
                    }
                }
            }
            catch
            {
                // When the link query fails, for instance because the table is missing, the list
                // is filled from the column only if it is still empty.
                if (!string.IsNullOrEmpty(usuario.SucursalId) && usuario.SucursalesIds.Count == 0)
                {
                    usuario.SucursalesIds = new List<string> { usuario.SucursalId };
                }
            }
        }

        /// <summary>
        /// Batch form of the single-user hydration. It reads the whole link table once, with no
        /// filter by user or business, and groups the rows in memory instead of querying once per
        /// user. An empty input returns before any query is sent.
        /// </summary>
        private static async Task HidratarSucursalesUsuariosAsync(System.Data.Common.DbConnection conexion, IEnumerable<Usuario> usuarios)
        {
            var listaUsuarios = usuarios.ToList();
            if (listaUsuarios.Count == 0) return;

            try
            {
                const string sql = @"
                SELECT aus.usuario_id AS UsuarioId, aus.sucursal_id AS SucursalId, s.nombre AS Nombre
                FROM auth_usuario_sucursales aus
                INNER JOIN config_sucursales s ON s.sucursal_id = aus.sucursal_id;";

                var filas = (await conexion.QueryAsync<DtoUsuarioSucursalRow>(sql)).ToList();
                // GroupBy yields one group per user id, so ToDictionary cannot meet a duplicate
                // key. Within a group, rows keep the order in which the query returned them.
                var diccionarioPermisos = filas.GroupBy(a => a.UsuarioId)
                                               .ToDictionary(g => g.Key, g => g.ToList());

                foreach (var usuario in listaUsuarios)
                {
                    // A user with no group falls through to the column-based rules below, which
                    // match the single-user helper.
                    if (diccionarioPermisos.TryGetValue(usuario.UsuarioId, out var permisos) && permisos.Count > 0)
                    {
                        usuario.SucursalesIds = permisos.Select(s => s.SucursalId).ToList();
                        if (permisos.Count == 1)
                        {
                            usuario.SucursalNombre = permisos[0].Nombre;
                            usuario.SucursalId = permisos[0].SucursalId;
                        }
                        else
                        {
                            usuario.SucursalNombre = string.Join(", ", permisos.Select(s => s.Nombre));
                            usuario.SucursalId = permisos[0].SucursalId;
                        }
                    }
                    else if (!string.IsNullOrEmpty(usuario.SucursalId))
                    {
                        usuario.SucursalesIds = new List<string> { usuario.SucursalId };
                    }
                    else
                    {
                        usuario.SucursalesIds = new List<string>();
                        usuario.SucursalNombre = "Todas (Acceso Global)";
                        usuario.SucursalId = null;
                    }
                }
            }
            catch
            {
                // Omitir si la tabla no existe
                foreach (var usuario in listaUsuarios)
                {
                    // The fallback matches the single-user helper: a non-empty branch list is left
                    // unchanged.
                    if (!string.IsNullOrEmpty(usuario.SucursalId) && usuario.SucursalesIds.Count == 0)
                    {
                        usuario.SucursalesIds = new List<string> { usuario.SucursalId };
                    }
                }
            }
        }

        /// <summary>
        /// Row shape for both hydration queries, mapped by alias. In the single-user query
        /// UsuarioId is not selected and keeps its empty default.
        /// </summary>
        private class DtoUsuarioSucursalRow
        {
            public string UsuarioId { get; set; } = string.Empty;
            public string SucursalId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
        }
    }
}
