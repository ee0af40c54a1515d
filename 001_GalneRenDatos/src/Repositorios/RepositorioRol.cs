/*
 * Reads and writes roles, permissions and role-permission links with Dapper, over connections
 * supplied by IConexionBD; each method opens its own connection and disposes it on return. Role
 * reads skip soft-deleted rows, where eliminado_en is set. They also count the users tied to a
 * role, either through rol_id or through the text column rol matching the role key. Every write
 * that touches more than one row runs in a single transaction that is rolled back on failure:
 * create, update, soft delete with user reassignment, and seeding of the four default roles for a
 * business. Caller-supplied permission keys are resolved to permiso_id inside that same
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Repositorio de acceso a datos para la gestión de roles y permisos (RBAC) de GalneRen.
    /// </summary>
    public class RepositorioRol : IRepositorioRol
    {
        /// <summary>
        /// Connection source shared by all methods; no connection or transaction is kept between
        /// calls.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioRol(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Obtiene todos los roles activos del sistema, incluyendo la cantidad de usuarios asignados.
        /// </summary>
        public async Task<IEnumerable<Rol>> ListarRolesAsync(string? negocioId = null)
        {
            // The query runs on this connection with no transaction, and await using disposes it
            // when the method returns.
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            // The correlated subquery counts a user once even when both rol_id and the text key
            // match, because COUNT works on rows. Ordering by es_sistema DESC lists system roles
            // before custom ones, each group sorted by name.
            const string sql = @"
            SELECT 
                r.rol_id        AS RolId,
                r.negocio_id    AS NegocioId,
                r.clave         AS Clave,
                r.nombre        AS Nombre,
                r.descripcion   AS Descripcion,
                r.es_sistema    AS EsSistema,
                r.activo        AS Activo,
                r.creado_en     AS CreadoEn,
                r.modificado_en AS ModificadoEn,
                r.eliminado_en  AS EliminadoEn,
                (SELECT COUNT(1) 
                 FROM auth_usuarios u 
                 WHERE (u.rol_id = r.rol_id OR u.rol = r.clave) 
                   AND u.eliminado_en IS NULL) AS CantidadUsuarios
            FROM auth_roles r
            WHERE r.eliminado_en IS NULL
              AND (@negocioId IS NULL OR r.negocio_id = @negocioId)
            ORDER BY r.es_sistema DESC, r.nombre ASC;";

            // Dapper maps the columns to Rol through the AS aliases. With negocioId null, the
            // "@negocioId IS NULL" branch is true and roles of every business are returned.
            return await conexion.QueryAsync<Rol>(sql, new { negocioId });
        }

        /// <summary>
        /// Obtiene los detalles de un rol específico por su ID.
        /// </summary>
        public async Task<Rol?> ObtenerRolPorIdAsync(string rolId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            const string sql = @"
            SELECT 
                r.rol_id        AS RolId,
                r.negocio_id    AS NegocioId,
                r.clave         AS Clave,
                r.nombre        AS Nombre,
                r.descripcion   AS Descripcion,
                r.es_sistema    AS EsSistema,
                r.activo        AS Activo,
                r.creado_en     AS CreadoEn,
                r.modificado_en AS ModificadoEn,
                r.eliminado_en  AS EliminadoEn,
                (SELECT COUNT(1) 
                 FROM auth_usuarios u 
                 WHERE (u.rol_id = r.rol_id OR u.rol = r.clave) 
                   AND u.eliminado_en IS NULL) AS CantidadUsuarios
            FROM auth_roles r
            WHERE r.rol_id = @rolId AND r.eliminado_en IS NULL;";

            // Returns null when the id does not exist or the role is soft-deleted, since
            // QueryFirstOrDefault yields the default for zero rows.
            return await conexion.QueryFirstOrDefaultAsync<Rol>(sql, new { rolId });
        }

        /// <summary>
        /// Obtiene los detalles de un rol por su clave única (ej: "cajero", "admin", "gerente").
        /// </summary>
        public async Task<Rol?> ObtenerRolPorClaveAsync(string clave, string? negocioId = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            // Role keys are only matched together with a business, so the same key can exist in
            // several businesses.
            const string sql = @"
            SELECT 
                r.rol_id        AS RolId,
                r.negocio_id    AS NegocioId,
                r.clave         AS Clave,
                r.nombre        AS Nombre,
                r.descripcion   AS Descripcion,
                r.es_sistema    AS EsSistema,
                r.activo        AS Activo,
                r.creado_en     AS CreadoEn,
                r.modificado_en AS ModificadoEn,
                r.eliminado_en  AS EliminadoEn,
                (SELECT COUNT(1) 
                 FROM auth_usuarios u 
                 WHERE (u.rol_id = r.rol_id OR u.rol = r.clave) 
                   AND u.eliminado_en IS NULL) AS CantidadUsuarios
            FROM auth_roles r
            WHERE r.clave = @clave 
              AND (@negocioId IS NULL OR r.negocio_id = @negocioId)
              AND r.eliminado_en IS NULL;";

            // With negocioId null, the first matching row across all businesses is returned, and
            // no ORDER BY fixes which one.
            return await conexion.QueryFirstOrDefaultAsync<Rol>(sql, new { clave, negocioId });
        }

        /// <summary>
        /// Lista todos los permisos (claves y descripción) disponibles en el sistema GalneRen.
        /// </summary>
        public async Task<IEnumerable<Permiso>> ListarPermisosDelSistemaAsync()
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            // The catalogue is not filtered by business or deletion; every row of auth_permisos
            // comes back, grouped by module and then by key.
            const string sql = @"
            SELECT 
                permiso_id  AS PermisoId,
                modulo      AS Modulo,
                clave       AS Clave,
                nombre      AS Nombre,
                descripcion AS Descripcion
            FROM auth_permisos
            ORDER BY modulo ASC, clave ASC;";

            return await conexion.QueryAsync<Permiso>(sql);
        }

        /// <summary>
        /// Obtiene las claves de permisos asociadas a un rol específico por su ID.
        /// </summary>
        public async Task<IEnumerable<string>> ObtenerClavesPermisosPorRolAsync(string rolId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            const string sql = @"
            SELECT p.clave
            FROM auth_roles_permisos rp
            INNER JOIN auth_permisos p ON p.permiso_id = rp.permiso_id
            WHERE rp.rol_id = @rolId;";

            // The result is empty when the role has no links. Role deletion is not checked, so the
            // links of a soft-deleted role would still be listed if any remained.
            return await conexion.QueryAsync<string>(sql, new { rolId });
        }

        /// <summary>
        /// Obtiene las claves de permisos asociadas a un rol específico por su clave (ej: "cajero").
        /// </summary>
        public async Task<IEnumerable<string>> ObtenerClavesPermisosPorRolClaveAsync(string claveRol, string? negocioId = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            
            // Unlike the query by id, this one joins auth_roles, so links of soft-deleted roles
            // are excluded.
            const string sql = @"
            SELECT p.clave
            FROM auth_roles_permisos rp
            INNER JOIN auth_permisos p ON p.permiso_id = rp.permiso_id
            INNER JOIN auth_roles r ON r.rol_id = rp.rol_id
            WHERE r.clave = @claveRol
              AND (@negocioId IS NULL OR r.negocio_id = @negocioId)
              AND r.eliminado_en IS NULL;";

            // With negocioId null, every business holding a role with this key contributes, so the
            // sequence can mix keys from several roles and repeat them.
            return await conexion.QueryAsync<string>(sql, new { claveRol, negocioId });
        }

        /// <summary>
        /// Crea un nuevo rol y vincula sus permisos de manera atómica en una transacción.
        /// </summary>
        public async Task<string> GuardarRolAsync(Rol rol, IEnumerable<string> clavesPermisos)
        {
            // Generar ID y fecha de creación
            if (string.IsNullOrWhiteSpace(rol.RolId))
            {
                // The "D" format gives the 36-character hyphenated GUID. A caller-supplied RolId
                // is kept unchanged.
                rol.RolId = Guid.NewGuid().ToString("D");
            }
            if (string.IsNullOrWhiteSpace(rol.Clave))
            {
                // Derives a key from the name when none is given. For example, " Jefe de Almacén "
                // trims and lowercases to "jefe de almacén", becomes "jefe_de_almacén", and ends
                // as "jefe_de_almacen" after the accent replacements. Rol.Nombre must not be null
                // here.
                rol.Clave = rol.Nombre.Trim().ToLowerInvariant().Replace(" ", "_")
                       .Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u").Replace("ñ", "n");
            }

            var ahoraUtc = DateTime.UtcNow;
            // The same timestamp is written to the role row and to each of its permission links,
            // and the entity reflects it after the call.
            rol.CreadoEn = ahoraUtc;

            await using var conexion = await _conexion.AbrirConexionAsync();
            // Everything from here to Commit is atomic: a failed link insert also undoes the role
            // insert.
            using var tx = conexion.BeginTransaction();

            try
            {
                const string sqlInsertRol = @"
                INSERT INTO auth_roles (
                    rol_id, negocio_id, clave, nombre, descripcion, es_sistema, activo, creado_en
                ) VALUES (
                    @RolId, @NegocioId, @Clave, @Nombre, @Descripcion, @EsSistema, @Activo, @CreadoEn
                );";

                // Boolean flags are written as 1 or 0 instead of relying on provider conversion.
                // ModificadoEn and EliminadoEn are not inserted.
                await conexion.ExecuteAsync(sqlInsertRol, new
                {
                    rol.RolId,
                    rol.NegocioId,
                    rol.Clave,
                    rol.Nombre,
                    rol.Descripcion,
                    EsSistema = rol.EsSistema ? 1 : 0,
                    Activo = rol.Activo ? 1 : 0,
                    CreadoEn = ahoraUtc
                }, transaction: tx);

                // Guardar permisos
                var distinctos = clavesPermisos?.Distinct().ToList() ?? new List<string>();
                // A null clavesPermisos becomes an empty list, which creates the role with no
                // permissions. Distinct keeps a key repeated by the caller from producing two
                // identical links.
                if (distinctos.Count > 0)
                {
                    foreach (var clave in distinctos)
                    {
                        const string sqlGetPermisoId = "SELECT permiso_id FROM auth_permisos WHERE clave = @clave;";
                        // Each key costs one lookup round trip. The lookup runs inside the
                        // transaction because commands on a connection with an open transaction
                        // must be enlisted in it.
                        var permisoId = await conexion.QueryFirstOrDefaultAsync<string>(sqlGetPermisoId, new { clave }, transaction: tx);
                        // Keys with no matching permission are skipped silently rather than
                        // failing the save.
                        if (!string.IsNullOrEmpty(permisoId))
                        {
                            const string sqlInsertLink = @"
                    INSERT INTO auth_roles_permisos (rol_id, permiso_id, creado_en)
                    VALUES (@rolId, @permisoId, @creadoEn);";

                            await conexion.ExecuteAsync(sqlInsertLink, new
                            {
                                rolId = rol.RolId,
                                permisoId = permisoId,
                                creadoEn = ahoraUtc
                            }, transaction: tx);
                        }
                    }
                }

                tx.Commit();
                // Returns either the generated id or the one the caller supplied.
                return rol.RolId;
            }
            catch
            {
                // Rolls back and rethrows the original exception, so the caller sees the database
                // error and nothing is persisted.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Actualiza los campos generales de un rol y reemplaza su lista de permisos de manera atómica.
        /// </summary>
        public async Task<bool> ActualizarRolAsync(Rol rol, IEnumerable<string> clavesPermisos)
        {
            // One timestamp serves as modificado_en on the role and creado_en on the recreated
            // links.
            var ahoraUtc = DateTime.UtcNow;

            await using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = conexion.BeginTransaction();

            try
            {
                // Actualizar cabecera del rol
                const string sqlUpdateRol = @"
                UPDATE auth_roles
                SET nombre = @Nombre,
                    descripcion = @Descripcion,
                    activo = @Activo,
                    modificado_en = @ModificadoEn
                WHERE rol_id = @RolId AND eliminado_en IS NULL;";

                // Only nombre, descripcion and activo change; clave, es_sistema and negocio_id are
                // not touched. Soft-deleted roles match no row.
                var filas = await conexion.ExecuteAsync(sqlUpdateRol, new
                {
                    rol.Nombre,
                    rol.Descripcion,
                    Activo = rol.Activo ? 1 : 0,
                    ModificadoEn = ahoraUtc,
                    rol.RolId
                }, transaction: tx);

                // Si el rol no se encontró, revertimos
                if (filas == 0)
                {
                    // Ends the transaction before returning false, so no link is deleted for a
                    // missing or deleted role.
                    tx.Rollback();
                    return false;
                }

                // Eliminar permisos viejos
                const string sqlDeleteOldLinks = "DELETE FROM auth_roles_permisos WHERE rol_id = @rolId;";
                // Links are replaced wholesale: all old ones are removed first, so an empty or
                // null clavesPermisos leaves the role with no permissions.
                await conexion.ExecuteAsync(sqlDeleteOldLinks, new { rolId = rol.RolId }, transaction: tx);

                // Insertar permisos nuevos
                var distinctos = clavesPermisos?.Distinct().ToList() ?? new List<string>();
                if (distinctos.Count > 0)
                {
                    foreach (var clave in distinctos)
                    {
                        const string sqlGetPermisoId = "SELECT permiso_id FROM auth_permisos WHERE clave = @clave;";
                        // Same key-to-id resolution as in GuardarRolAsync; unknown keys are
                        // dropped without error.
                        var permisoId = await conexion.QueryFirstOrDefaultAsync<string>(sqlGetPermisoId, new { clave }, transaction: tx);
                        if (!string.IsNullOrEmpty(permisoId))
                        {
                            const string sqlInsertLink = @"
                    INSERT INTO auth_roles_permisos (rol_id, permiso_id, creado_en)
                    VALUES (@rolId, @permisoId, @creadoEn);";

                            await conexion.ExecuteAsync(sqlInsertLink, new
                            {
                                rolId = rol.RolId,
                                permisoId = permisoId,
                                creadoEn = ahoraUtc
                            }, transaction: tx);
                        }
                    }
                }

                tx.Commit();
                // True means the role row was found and updated, even if none of the keys resolved
                // to a permission.
                return true;
            }
            catch
            {
                // Any failure undoes both the header update and the link replacement, then
                // rethrows.
                tx.Rollback();
                throw;
            }
        }

        /// <summary>
        /// Elimina lógicamente un rol, reasignando de manera atómica a sus usuarios a otro rol seleccionado.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> EliminarRolAsync(string rolId, string rolIdReasignacion)
        {
            // Ids are compared without regard to case, so "ABC" and "abc" count as the same role
            // and are rejected before any database access.
            if (string.Equals(rolId, rolIdReasignacion, StringComparison.OrdinalIgnoreCase))
            {
                return ResultadoOperacion<bool>.Falla("El rol de reasignación debe ser diferente al rol que se desea eliminar.", "ROL_REASIGNACION_INVALIDO");
            }

            // This connection is only used for the transaction below. The two ObtenerRolPorIdAsync
            // calls open connections of their own, so the validations read data outside the
            // transaction.
            await using var conexion = await _conexion.AbrirConexionAsync();

            var rolAEliminar = await ObtenerRolPorIdAsync(rolId);
            if (rolAEliminar == null)
            {
                return ResultadoOperacion<bool>.Falla("El rol a eliminar no existe.", "ROL_NO_ENCONTRADO");
            }

            // System roles, such as those created by SembrarRolesPredeterminadosAsync with
            // es_sistema = 1, are refused here; a system role can still serve as the destination.
            if (rolAEliminar.EsSistema)
            {
                return ResultadoOperacion<bool>.Falla("Los roles del sistema son esenciales para la operación y no pueden ser eliminados.", "ROL_SISTEMA_PROTEGIDO");
            }

            var rolDestino = await ObtenerRolPorIdAsync(rolIdReasignacion);
            // The destination must exist, must not be soft-deleted and must be active, so
            // reassigned users never land on a disabled role.
            if (rolDestino == null || !rolDestino.Activo)
            {
                return ResultadoOperacion<bool>.Falla("El rol de reasignación seleccionado no es válido o está inactivo.", "ROL_DESTINO_INVALIDO");
            }

            // Reassignment, link removal and soft delete are committed together, so users are
            // never left pointing at a deleted role.
            using var tx = conexion.BeginTransaction();

            try
            {
                var ahoraUtc = DateTime.UtcNow;

                // 1. Reasignar usuarios asignados al rol que se elimina (actualizando tanto rol_id como la clave 'rol' de texto)
                const string sqlReasignar = @"
                UPDATE auth_usuarios
                SET rol_id = @rolDestinoId,
                    rol = @claveDestino,
                    modificado_en = @ahora
                WHERE (rol_id = @rolId OR (rol = @claveAntigua AND (@negocioId IS NULL OR negocio_id = @negocioId)))
                  AND eliminado_en IS NULL;";

                // Users are matched by rol_id or by the text key. Key matches are limited to the
                // deleted role's business, or span all businesses when that role has a null
                // NegocioId. Both rol_id and rol are rewritten, so the user count of the deleted
                // role drops to zero.
                await conexion.ExecuteAsync(sqlReasignar, new
                {
                    rolDestinoId = rolDestino.RolId,
                    claveDestino = rolDestino.Clave,
                    ahora = ahoraUtc,
                    rolId = rolAEliminar.RolId,
                    claveAntigua = rolAEliminar.Clave,
                    negocioId = rolAEliminar.NegocioId
                }, transaction: tx);

                // 2. Limpiar permisos del rol eliminado
                const string sqlDeletePermisos = "DELETE FROM auth_roles_permisos WHERE rol_id = @rolId;";
                // Removes the link rows outright; the role row itself is only marked deleted in
                // the next step.
                await conexion.ExecuteAsync(sqlDeletePermisos, new { rolId = rolAEliminar.RolId }, transaction: tx);

                // 3. Desactivar y marcar eliminado el rol
                const string sqlSoftDeleteRol = @"
                UPDATE auth_roles
                SET eliminado_en = @ahora,
                    activo = 0
                WHERE rol_id = @rolId;";

                // The row stays in auth_roles with eliminado_en set and activo = 0, which hides it
                // from every read in this repository.
                await conexion.ExecuteAsync(sqlSoftDeleteRol, new
                {
                    ahora = ahoraUtc,
                    rolId = rolAEliminar.RolId
                }, transaction: tx);

                tx.Commit();
                // Success and failure come back as ResultadoOperacion values instead of
                // exceptions; the message names both roles.
                return ResultadoOperacion<bool>.Exito(true, $"El rol '{rolAEliminar.Nombre}' fue eliminado y sus usuarios reasignados a '{rolDestino.Nombre}'.");
            }
            catch (Exception ex)
            {
                // The exception is not rethrown. Its message is placed in the failure result with
                // code ERROR_ELIMINAR_ROL.
                tx.Rollback();
                return ResultadoOperacion<bool>.Falla("Error al eliminar el rol: " + ex.Message, "ERROR_ELIMINAR_ROL");
            }
        }

        /// <summary>
        /// Asegura la existencia de los roles predeterminados y sus permisos base para nuevos negocios.
        /// </summary>
        public async Task SembrarRolesPredeterminadosAsync(string negocioId)
        {
            // A null, empty or whitespace business id makes this a silent no-op.
            if (string.IsNullOrWhiteSpace(negocioId))
                return;

            await using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = conexion.BeginTransaction();

            try
            {
                var ahoraUtc = DateTime.UtcNow;
                // Recortamos el ID del negocio para no exceder el límite de 36 caracteres de la tabla auth_roles (VARCHAR 36)
                string negocioPrefix = negocioId.Length > 20 ? negocioId.Substring(0, 20) : negocioId;

                var rolesDefinir = new[]
                {
                    (Clave: "superadmin", Nombre: "Super Administrador", Descripcion: "Acceso total sin restricciones a todos los módulos", TodosLosPermisos: true, Modulos: (string[]?)null, Claves: (string[]?)null),
                    (Clave: "admin", Nombre: "Administrador", Descripcion: "Gestión integral del negocio y operaciones", TodosLosPermisos: true, Modulos: (string[]?)null, Claves: (string[]?)null),
                    (Clave: "inventarista", Nombre: "Encargado de Inventario", Descripcion: "Control de existencias, compras, traspasos y catálogo de productos", TodosLosPermisos: false, Modulos: new[] { "inventario", "catalogo", "compras", "traspasos" }, Claves: (string[]?)null),
                    (Clave: "cajero", Nombre: "Cajero", Descripcion: "Operación de punto de venta, cobro y cortes básicos", TodosLosPermisos: false, Modulos: (string[]?)null, Claves: new[]
                    {
                        "ventas.cobrar",
                        "ventas.aplicar_descuento",
                        "ventas.reimprimir_ticket",
                        "ventas.ventas_espera",
                        "caja.abrir_turno",
                        "caja.cerrar_turno",
                        "caja.movimiento_efectivo",
                        "caja.abrir_cajon_manual",
                        "clientes.cobrar_abono"
                    })
                };

                foreach (var r in rolesDefinir)
                {
                    const string sqlFindRol = @"
                SELECT rol_id FROM auth_roles 
                WHERE negocio_id = @negocioId AND clave = @clave AND eliminado_en IS NULL;";

                    // Looks the role up by business and key, ignoring soft-deleted rows, so
                    // seeding can run again without creating duplicates.
                    var rolIdExistente = await conexion.ExecuteScalarAsync<string>(sqlFindRol, new { negocioId, clave = r.Clave }, transaction: tx);

                    string rolId;
                    if (string.IsNullOrEmpty(rolIdExistente))
                    {
                        // Asegurar que el rolId generado no supere 36 caracteres
                        rolId = negocioPrefix + "-" + r.Clave;
                        if (rolId.Length > 36)
                        {
                            // The "N" format is 32 hex characters without hyphens, which stays
                            // under the 36-character limit.
                            rolId = Guid.NewGuid().ToString("N"); // GUID sin guiones si el ID compuesto es demasiado largo
                        }

                        const string sqlInsert = @"
                    INSERT INTO auth_roles (
                        rol_id, negocio_id, clave, nombre, descripcion, es_sistema, activo, creado_en
                    ) VALUES (
                        @rolId, @negocioId, @clave, @nombre, @descripcion, 1, 1, @ahoraUtc
                    );";

                        // Seeded roles are created as system roles and active; the full negocioId
                        // is stored even when the id uses only the prefix.
                        await conexion.ExecuteAsync(sqlInsert, new
                        {
                            rolId = rolId,
                            negocioId = negocioId,
                            clave = r.Clave,
                            nombre = r.Nombre,
                            descripcion = r.Descripcion,
                            ahoraUtc = ahoraUtc
                        }, transaction: tx);
                    }
                    else
                    {
                        // Name and description of an existing role are left as they are; only
                        // missing permission links are added below.
                        rolId = rolIdExistente;
                    }

                    // Asignar todos los permisos si es superadmin/admin en lote
                    if (r.TodosLosPermisos)
                    {
                        // The NOT EXISTS guard makes the insert idempotent: each run links only
                        // permissions not yet linked, such as ones added to auth_permisos since
                        // the last seeding.
                        const string sqlLinkAll = @"
                INSERT INTO auth_roles_permisos (rol_id, permiso_id, creado_en)
                SELECT @rolId, p.permiso_id, @ahoraUtc
                FROM auth_permisos p
                WHERE NOT EXISTS (
                    SELECT 1 FROM auth_roles_permisos rp 
                    WHERE rp.rol_id = @rolId AND rp.permiso_id = p.permiso_id
                );";

                        await conexion.ExecuteAsync(sqlLinkAll, new { rolId = rolId, ahoraUtc = ahoraUtc }, transaction: tx);
                    }
                    else if (r.Modulos != null)
                    {
                        // Asignar por módulos en lote
                        const string sqlLinkModulos = @"
                INSERT INTO auth_roles_permisos (rol_id, permiso_id, creado_en)
                SELECT @rolId, p.permiso_id, @ahoraUtc
                FROM auth_permisos p
                WHERE p.modulo IN @modulos
                  AND NOT EXISTS (
                      SELECT 1 FROM auth_roles_permisos rp 
                      WHERE rp.rol_id = @rolId AND rp.permiso_id = p.permiso_id
                  );";

                        // Dapper expands the modulos array into an IN list, one parameter per
                        // element.
                        await conexion.ExecuteAsync(sqlLinkModulos, new
                        {
                            rolId = rolId,
                            modulos = r.Modulos,
                            ahoraUtc = ahoraUtc
                        }, transaction: tx);
                    }
                    else if (r.Claves != null)
                    {
                        // Asignar por claves específicas en lote
                        const string sqlLinkClaves = @"
                INSERT INTO auth_roles_permisos (rol_id, permiso_id, creado_en)
                SELECT @rolId, p.permiso_id, @ahoraUtc
                FROM auth_permisos p
                WHERE p.clave IN @claves
                  AND NOT EXISTS (
                      SELECT 1 FROM auth_roles_permisos rp 
                      WHERE rp.rol_id = @rolId AND rp.permiso_id = p.permiso_id
                  );";

                        // Listed keys not present in auth_permisos produce no row, so they are
                        // skipped without error.
                        await conexion.ExecuteAsync(sqlLinkClaves, new
                        {
                            rolId = rolId,
                            claves = r.Claves,
                            ahoraUtc = ahoraUtc
                        }, transaction: tx);
                    }
                }

                // Vincular usuarios existentes al rol correspondiente mediante su columna texto 'rol' si aún no tienen rol_id
                const string sqlMigrarUsuariosExistentes = @"
                UPDATE auth_usuarios u
                SET u.rol_id = (
                    SELECT FIRST 1 r.rol_id 
                    FROM auth_roles r 
                    WHERE r.negocio_id = u.negocio_id AND r.clave = u.rol
                )
                WHERE u.negocio_id = @negocioId AND u.rol_id IS NULL;";

                // Runs after the role loop, so users whose text key is one of the four seeded keys
                // can already find their role.
                await conexion.ExecuteAsync(sqlMigrarUsuariosExistentes, new { negocioId = negocioId }, transaction: tx);

                tx.Commit();
            }
            catch
            {
                // Rolls back every role and link created in this call and rethrows the original
                // exception.
                tx.Rollback();
                throw;
            }
        }
    }
}
