/*
 * Stores promotions, their rules and the branches they apply to, and reports the sales where
 * promotions were applied, using Dapper over connections obtained from IConexionBD. Listing reads
 * the promotion rows first, then loads rules and branch ids for all of them with two IN queries
 * and attaches each group by promotion id; the single-id lookup does the same with per-id queries.
 * Save, update and delete each run in one transaction, so the header row and its child rows commit
 * or roll back together, and update replaces the children by deleting and reinserting them. Nested
 * row DTOs receive raw columns, and static mappers turn loosely typed flag and numeric columns
 * into domain values with fixed defaults. The three report methods log any exception and return an
 * empty or partly filled result instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Serilog;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Holds no state besides the connection source; every method opens its own connection and
    /// disposes it through using before returning, so instances can be shared between callers.
    /// </summary>
    public class RepositorioPromociones : IRepositorioPromociones
    {
        /// <summary>
        /// Supplies connections and the engine type read by ObtenerMovimientosKardexAsync to pick
        /// the row-limit syntax.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioPromociones(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Runs up to three queries on one connection: promotion headers, then rules, then branch
        /// links for the returned ids. Results are ordered by prioridad ascending, then by newest
        /// fecha_inicio, and keep that order after the children are attached.
        /// </summary>
        public async Task<List<Promocion>> ListarPromocionesAsync(string negocioId, bool soloActivas = false)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            // Only constant fragments are spliced into the SQL; the business id travels as a
            // parameter. Example: negocioId "N1" with soloActivas true gives "WHERE negocio_id =
            // @NegocioId AND activo = 1 "; a blank negocioId with soloActivas false gives "", so
            // promotions of every business are returned.
            string filtro = !string.IsNullOrWhiteSpace(negocioId)
                ? "WHERE negocio_id = @NegocioId " + (soloActivas ? "AND activo = 1 " : "")
                : (soloActivas ? "WHERE activo = 1 " : "");

            // The {0} slot receives the filter through string.Format; the statement has no other
            // braces, so Format has nothing else to substitute. Each alias matches a
            // DtoPromocionFilaSql property so Dapper maps by name.
            const string sqlPromos = @"
            SELECT 
                promocion_id          AS PromocionId,
                negocio_id            AS NegocioId,
                nombre                AS Nombre,
                descripcion           AS Descripcion,
                tipo_promocion        AS TipoPromocion,
                fecha_inicio          AS FechaInicio,
                fecha_fin             AS FechaFin,
                dias_semana           AS DiasSemana,
                prioridad             AS Prioridad,
                activo                AS Activo,
                limite_usos_ticket    AS LimiteUsosPorTicket,
                no_acumulable_mayoreo AS NoAcumulableMayoreo,
                acumulable_oferta     AS AcumulableOferta,
                acumulable_lista_asignada AS AcumulableListaAsignada,
                acumulable_mayoreo    AS AcumulableMayoreo,
                permitir_bajo_costo   AS PermitirBajoCosto,
                creado_en             AS CreadoEn,
                modificado_en         AS ModificadoEn
            FROM ventas_promociones
            {0}
            ORDER BY prioridad ASC, fecha_inicio DESC;";

            // The NegocioId parameter is sent even when the filter text does not use it; a null id
            // is sent as an empty string.
            var filasSql = (await conexion.QueryAsync<DtoPromocionFilaSql>(string.Format(sqlPromos, filtro), new { NegocioId = negocioId ?? string.Empty })).ToList();
            var resultado = filasSql.Select(MapearPromocion).ToList();

            // Returning here skips the child queries, so Dapper is never asked to expand an empty
            // IN list.
            if (resultado.Count == 0) return resultado;

            // MapearPromocion turns a null id into "", so this drops rows without a usable id
            // before they reach the IN lists.
            var promoIds = resultado.Select(p => p.PromocionId).Where(id => !string.IsNullOrEmpty(id)).ToList();
            if (promoIds.Count > 0)
            {
                const string sqlReglas = @"
                SELECT 
                    regla_id            AS ReglaId,
                    promocion_id        AS PromocionId,
                    producto_id         AS ProductoId,
                    categoria_id        AS CategoriaId,
                    marca_id            AS MarcaId,
                    cantidad_disparador AS CantidadDisparador,
                    cantidad_beneficio  AS CantidadBeneficio,
                    valor_descuento     AS ValorDescuento,
                    grupo_combinacion   AS GrupoCombinacion,
                    es_obligatorio      AS EsObligatorio,
                    creado_en           AS CreadoEn
                FROM ventas_promociones_reglas
                WHERE promocion_id IN @PromoIds;";

                // Dapper expands @PromoIds into one parameter per id, so the statement grows with
                // the number of promotions listed.
                var reglasSql = (await conexion.QueryAsync<DtoReglaPromocionFilaSql>(sqlReglas, new { PromoIds = promoIds })).ToList();
                var reglas = reglasSql.Select(MapearRegla).ToList();
                // MapearRegla maps a null promotion id to "", so no group key is null and
                // ToDictionary receives only non-null keys.
                var dicReglas = reglas.GroupBy(r => r.PromocionId).ToDictionary(g => g.Key, g => g.ToList());

                const string sqlSucursales = @"
                SELECT promocion_id AS PromocionId, sucursal_id AS SucursalId
                FROM ventas_promociones_sucursales
                WHERE promocion_id IN @PromoIds;";

                var sucursalesSql = (await conexion.QueryAsync<DtoSucursalPromocionFilaSql>(sqlSucursales, new { PromoIds = promoIds })).ToList();
                // Rows with an empty promotion or branch id are dropped; a branch repeated for the
                // same promotion stays repeated in the list.
                var dicSucursales = sucursalesSql
                    .Where(x => !string.IsNullOrEmpty(x.PromocionId) && !string.IsNullOrEmpty(x.SucursalId))
                    .Select(x => new { x.PromocionId, x.SucursalId })
                    .GroupBy(x => x.PromocionId)
                    .ToDictionary(g => g.Key, g => g.Select(x => x.SucursalId).ToList());

                // Promotions with no rules or no branch rows keep whatever Reglas and
                // SucursalesIds the entity holds by default.
                foreach (var p in resultado)
                {
                    if (dicReglas.TryGetValue(p.PromocionId, out var rs)) p.Reglas = rs;
                    if (dicSucursales.TryGetValue(p.PromocionId, out var ss)) p.SucursalesIds = ss;
                }
            }

            return resultado;
        }

        /// <summary>
        /// Loads only active promotions through ListarPromocionesAsync and then filters in memory
        /// with EstaVigente, which receives the current time and the optional branch id unchanged,
        /// null included.
        /// </summary>
        public async Task<List<Promocion>> ObtenerPromocionesVigentesAsync(string negocioId, string sucursalId = null)
        {
            var todas = await ListarPromocionesAsync(negocioId, soloActivas: true);
            // Local wall-clock time is what EstaVigente receives for its date and weekday checks.
            var ahora = DateTime.Now;

            return todas.Where(p => p.EstaVigente(ahora, sucursalId)).ToList();
        }

        /// <summary>
        /// Returns null when no header row matches; otherwise Reglas and SucursalesIds are always
        /// replaced, with empty lists when no child rows exist.
        /// </summary>
        public async Task<Promocion> ObtenerPromocionPorIdAsync(string promocionId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            const string sqlPromo = @"
            SELECT 
                promocion_id          AS PromocionId,
                negocio_id            AS NegocioId,
                nombre                AS Nombre,
                descripcion           AS Descripcion,
                tipo_promocion        AS TipoPromocion,
                fecha_inicio          AS FechaInicio,
                fecha_fin             AS FechaFin,
                dias_semana           AS DiasSemana,
                prioridad             AS Prioridad,
                activo                AS Activo,
                limite_usos_ticket    AS LimiteUsosPorTicket,
                no_acumulable_mayoreo AS NoAcumulableMayoreo,
                acumulable_oferta     AS AcumulableOferta,
                acumulable_lista_asignada AS AcumulableListaAsignada,
                acumulable_mayoreo    AS AcumulableMayoreo,
                permitir_bajo_costo   AS PermitirBajoCosto,
                creado_en             AS CreadoEn,
                modificado_en         AS ModificadoEn
            FROM ventas_promociones
            WHERE promocion_id = @PromocionId;";

            var promoSql = await conexion.QueryFirstOrDefaultAsync<DtoPromocionFilaSql>(sqlPromo, new { PromocionId = promocionId });
            // Stopping here avoids querying child tables for an id that has no header.
            if (promoSql == null) return null;

            var promo = MapearPromocion(promoSql);

            const string sqlReglas = @"
            SELECT 
                regla_id            AS ReglaId,
                promocion_id        AS PromocionId,
                producto_id         AS ProductoId,
                categoria_id        AS CategoriaId,
                marca_id            AS MarcaId,
                cantidad_disparador AS CantidadDisparador,
                cantidad_beneficio  AS CantidadBeneficio,
                valor_descuento     AS ValorDescuento,
                grupo_combinacion   AS GrupoCombinacion,
                es_obligatorio      AS EsObligatorio,
                creado_en           AS CreadoEn
            FROM ventas_promociones_reglas
            WHERE promocion_id = @PromocionId;";

            var reglasSql = (await conexion.QueryAsync<DtoReglaPromocionFilaSql>(sqlReglas, new { PromocionId = promocionId })).ToList();
            promo.Reglas = reglasSql.Select(MapearRegla).ToList();

            const string sqlSucursales = @"
            SELECT promocion_id AS PromocionId, sucursal_id AS SucursalId FROM ventas_promociones_sucursales WHERE promocion_id = @PromocionId;";
            var sucursales = (await conexion.QueryAsync<DtoSucursalPromocionFilaSql>(sqlSucursales, new { PromocionId = promocionId })).ToList();
            // Empty branch ids are skipped, matching the filtering done when listing.
            promo.SucursalesIds = sucursales.Select(r => r.SucursalId).Where(s => !string.IsNullOrEmpty(s)).ToList();

            return promo;
        }

        /// <summary>
        /// Inserts the header, then one row per rule and one per branch, all in one transaction,
        /// and returns the promotion id after commit. The passed object is modified: missing
        /// promotion and rule ids are generated, and each rule gets the promotion id and the insert
        /// time. On any exception the transaction is rolled back and the exception rethrown, but
        /// ids already written to the objects stay on them.
        /// </summary>
        public async Task<string> GuardarPromocionAsync(Promocion promocion)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = await conexion.BeginTransactionAsync();

            try
            {
                if (string.IsNullOrEmpty(promocion.PromocionId))
                {
                    // Format "N" yields 32 hexadecimal digits without hyphens.
                    promocion.PromocionId = Guid.NewGuid().ToString("N");
                }

                // One UTC timestamp is shared by the header's creado_en and every rule's CreadoEn
                // in this save.
                var ahora = DateTime.UtcNow;

                const string sqlInsert = @"
                INSERT INTO ventas_promociones (
                    promocion_id, negocio_id, nombre, descripcion, tipo_promocion,
                    fecha_inicio, fecha_fin, dias_semana, prioridad, activo,
                    limite_usos_ticket, no_acumulable_mayoreo,
                    acumulable_oferta, acumulable_lista_asignada, acumulable_mayoreo, permitir_bajo_costo,
                    creado_en
                ) VALUES (
                    @PromocionId, @NegocioId, @Nombre, @Descripcion, @TipoPromocionStr,
                    @FechaInicio, @FechaFin, @DiasSemana, @Prioridad, @Activo,
                    @LimiteUsosPorTicket, @NoAcumulableMayoreo,
                    @AcumulableOferta, @AcumulableListaAsignada, @AcumulableMayoreo, @PermitirBajoCosto,
                    @CreadoEn
                );";

                // Booleans are written as 1 or 0, and the type as its enum name, which
                // MapearPromocion parses back case-insensitively. Dates pass through
                // NormalizarAnio, so a default date is stored as today and a year below 100 is
                // moved forward by 2000 years.
                await conexion.ExecuteAsync(sqlInsert, new
                {
                    PromocionId = promocion.PromocionId,
                    NegocioId = promocion.NegocioId,
                    Nombre = promocion.Nombre,
                    Descripcion = promocion.Descripcion,
                    TipoPromocionStr = promocion.TipoPromocion.ToString(),
                    FechaInicio = NormalizarAnio(promocion.FechaInicio),
                    FechaFin = NormalizarAnio(promocion.FechaFin),
                    DiasSemana = promocion.DiasSemana,
                    Prioridad = promocion.Prioridad,
                    Activo = promocion.Activo ? 1 : 0,
                    LimiteUsosPorTicket = promocion.LimiteUsosPorTicket,
                    NoAcumulableMayoreo = promocion.NoAcumulableMayoreo ? 1 : 0,
                    AcumulableOferta = promocion.AcumulableOferta ? 1 : 0,
                    AcumulableListaAsignada = promocion.AcumulableListaAsignada ? 1 : 0,
                    AcumulableMayoreo = promocion.AcumulableMayoreo ? 1 : 0,
                    PermitirBajoCosto = promocion.PermitirBajoCosto ? 1 : 0,
                    CreadoEn = ahora
                }, tx);

                // Reglas and SucursalesIds must be non-null; a null list throws inside the try, so
                // the transaction rolls back.
                if (promocion.Reglas.Count > 0)
                {
                    foreach (var regla in promocion.Reglas)
                    {
                        if (string.IsNullOrEmpty(regla.ReglaId)) regla.ReglaId = Guid.NewGuid().ToString("N");
                        regla.PromocionId = promocion.PromocionId;
                        regla.CreadoEn = ahora;

                        const string sqlReglaInsert = @"
                        INSERT INTO ventas_promociones_reglas (
                            regla_id, promocion_id, producto_id, categoria_id, marca_id,
                            cantidad_disparador, cantidad_beneficio, valor_descuento,
                            grupo_combinacion, es_obligatorio, creado_en
                        ) VALUES (
                            @ReglaId, @PromocionId, @ProductoId, @CategoriaId, @MarcaId,
                            @CantidadDisparador, @CantidadBeneficio, @ValorDescuento,
                            @GrupoCombinacion, @EsObligatorio, @CreadoEn
                        );";

                        // The rule object itself is the parameter source; Dapper binds its
                        // properties to the @ names, so a renamed property stops matching its
                        // column.
                        await conexion.ExecuteAsync(sqlReglaInsert, regla, tx);
                    }
                }

                if (promocion.SucursalesIds.Count > 0)
                {
                    foreach (var sucursalId in promocion.SucursalesIds)
                    {
                        const string sqlSucursalInsert = @"
                        INSERT INTO ventas_promociones_sucursales (promocion_id, sucursal_id)
                        VALUES (@PromocionId, @SucursalId);";
                        // One insert per branch id, in list order, all inside the same
                        // transaction.
                        await conexion.ExecuteAsync(sqlSucursalInsert, new { PromocionId = promocion.PromocionId, SucursalId = sucursalId }, tx);
                    }
                }

                await tx.CommitAsync();
                return promocion.PromocionId;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Updates the header and then replaces all rules and branch links inside one transaction.
        /// negocio_id and creado_en are not changed by the update. The result is true when the
        /// header UPDATE affected at least one row.
        /// </summary>
        public async Task<bool> ActualizarPromocionAsync(Promocion promocion)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = await conexion.BeginTransactionAsync();

            try
            {
                var ahora = DateTime.UtcNow;

                const string sqlUpdate = @"
                UPDATE ventas_promociones SET
                    nombre = @Nombre,
                    descripcion = @Descripcion,
                    tipo_promocion = @TipoPromocionStr,
                    fecha_inicio = @FechaInicio,
                    fecha_fin = @FechaFin,
                    dias_semana = @DiasSemana,
                    prioridad = @Prioridad,
                    activo = @Activo,
                    limite_usos_ticket = @LimiteUsosPorTicket,
                    no_acumulable_mayoreo = @NoAcumulableMayoreo,
                    acumulable_oferta = @AcumulableOferta,
                    acumulable_lista_asignada = @AcumulableListaAsignada,
                    acumulable_mayoreo = @AcumulableMayoreo,
                    permitir_bajo_costo = @PermitirBajoCosto,
                    modificado_en = @ModificadoEn
                WHERE promocion_id = @PromocionId;";

                int filas = await conexion.ExecuteAsync(sqlUpdate, new
                {
                    PromocionId = promocion.PromocionId,
                    Nombre = promocion.Nombre,
                    Descripcion = promocion.Descripcion,
                    TipoPromocionStr = promocion.TipoPromocion.ToString(),
                    FechaInicio = NormalizarAnio(promocion.FechaInicio),
                    FechaFin = NormalizarAnio(promocion.FechaFin),
                    DiasSemana = promocion.DiasSemana,
                    Prioridad = promocion.Prioridad,
                    Activo = promocion.Activo ? 1 : 0,
                    LimiteUsosPorTicket = promocion.LimiteUsosPorTicket,
                    NoAcumulableMayoreo = promocion.NoAcumulableMayoreo ? 1 : 0,
                    AcumulableOferta = promocion.AcumulableOferta ? 1 : 0,
                    AcumulableListaAsignada = promocion.AcumulableListaAsignada ? 1 : 0,
                    AcumulableMayoreo = promocion.AcumulableMayoreo ? 1 : 0,
                    PermitirBajoCosto = promocion.PermitirBajoCosto ? 1 : 0,
                    ModificadoEn = ahora
                }, tx);

                // Deleting before reinserting means rules removed from the list disappear from the
                // table, while rules that keep their ReglaId are written again with the same id.
                const string sqlDeleteReglas = @"DELETE FROM ventas_promociones_reglas WHERE promocion_id = @PromocionId;";
                await conexion.ExecuteAsync(sqlDeleteReglas, new { PromocionId = promocion.PromocionId }, tx);

                if (promocion.Reglas.Count > 0)
                {
                    foreach (var regla in promocion.Reglas)
                    {
                        if (string.IsNullOrEmpty(regla.ReglaId)) regla.ReglaId = Guid.NewGuid().ToString("N");
                        regla.PromocionId = promocion.PromocionId;
                        // Reinserted rules take the update time as CreadoEn, so their original
                        // creation times are not kept.
                        regla.CreadoEn = ahora;

                        const string sqlReglaInsert = @"
                        INSERT INTO ventas_promociones_reglas (
                            regla_id, promocion_id, producto_id, categoria_id, marca_id,
                            cantidad_disparador, cantidad_beneficio, valor_descuento,
                            grupo_combinacion, es_obligatorio, creado_en
                        ) VALUES (
                            @ReglaId, @PromocionId, @ProductoId, @CategoriaId, @MarcaId,
                            @CantidadDisparador, @CantidadBeneficio, @ValorDescuento,
                            @GrupoCombinacion, @EsObligatorio, @CreadoEn
                        );";
                        await conexion.ExecuteAsync(sqlReglaInsert, regla, tx);
                    }
                }

                // Branch links are replaced the same way: delete all, then insert the current
                // list.
                const string sqlDeleteSucursales = @"DELETE FROM ventas_promociones_sucursales WHERE promocion_id = @PromocionId;";
                await conexion.ExecuteAsync(sqlDeleteSucursales, new { PromocionId = promocion.PromocionId }, tx);

                if (promocion.SucursalesIds.Count > 0)
                {
                    foreach (var sucursalId in promocion.SucursalesIds)
                    {
                        const string sqlSucursalInsert = @"
                        INSERT INTO ventas_promociones_sucursales (promocion_id, sucursal_id)
                        VALUES (@PromocionId, @SucursalId);";
                        await conexion.ExecuteAsync(sqlSucursalInsert, new { PromocionId = promocion.PromocionId, SucursalId = sucursalId }, tx);
                    }
                }

                await tx.CommitAsync();
                return filas > 0;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// A single UPDATE with no transaction; it also stamps modificado_en in UTC. Returns false
        /// when no promotion has the id.
        /// </summary>
        public async Task<bool> CambiarEstadoAsync(string promocionId, bool activo)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            UPDATE ventas_promociones SET
                activo = @Activo,
                modificado_en = @ModificadoEn
            WHERE promocion_id = @PromocionId;";

            int filas = await conexion.ExecuteAsync(sql, new
            {
                PromocionId = promocionId,
                Activo = activo ? 1 : 0,
                ModificadoEn = DateTime.UtcNow
            });

            return filas > 0;
        }

        /// <summary>
        /// Deletes branch links and rules before the header, all in one transaction; the result
        /// reflects only the header delete, so an unknown id returns false even though the child
        /// deletes ran.
        /// </summary>
        public async Task<bool> EliminarPromocionAsync(string promocionId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = await conexion.BeginTransactionAsync();

            try
            {
                const string sqlDeleteSucursales = @"DELETE FROM ventas_promociones_sucursales WHERE promocion_id = @PromocionId;";
                await conexion.ExecuteAsync(sqlDeleteSucursales, new { PromocionId = promocionId }, tx);

                const string sqlDeleteReglas = @"DELETE FROM ventas_promociones_reglas WHERE promocion_id = @PromocionId;";
                await conexion.ExecuteAsync(sqlDeleteReglas, new { PromocionId = promocionId }, tx);

                const string sqlDeletePromocion = @"DELETE FROM ventas_promociones WHERE promocion_id = @PromocionId;";
                int filas = await conexion.ExecuteAsync(sqlDeletePromocion, new { PromocionId = promocionId }, tx);

                await tx.CommitAsync();
                return filas > 0;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Checks whether another promotion of the same business already uses the name, ignoring
        /// case and surrounding spaces; pass the id of the promotion being edited so it does not
        /// count against itself. A blank name or business id returns false without querying.
        /// </summary>
        public async Task<bool> ExisteNombreAsync(string nombre, string negocioId, string promocionIdExcluir = null)
        {
            if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(nombre)) return false;

            using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT COUNT(1) FROM ventas_promociones
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(nombre)) = @Nombre
              AND (@ExcluirId IS NULL OR promocion_id != @ExcluirId);";

            int count = await conexion.ExecuteScalarAsync<int>(sql, new
            {
                NegocioId = negocioId,
                Nombre = nombre.Trim().ToLowerInvariant(),
                ExcluirId = string.IsNullOrWhiteSpace(promocionIdExcluir) ? null : promocionIdExcluir
            });

            return count > 0;
        }

        // --- Mapeos y utilidades Dapper ---

        private static DateTime ParsearFecha(object valor, DateTime fallback)
        {
            if (valor == null || valor is DBNull) return fallback;
            if (valor is DateTime dt) return NormalizarAnio(dt);

            string s = valor.ToString()?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(s)) return fallback;

            if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var res1))
                return NormalizarAnio(res1);
            if (DateTime.TryParse(s, CultureInfo.CurrentCulture, DateTimeStyles.None, out var res2))
                return NormalizarAnio(res2);
            if (DateTime.TryParse(s, out var res3))
                return NormalizarAnio(res3);

            return fallback;
        }

        /// <summary>
        /// Replaces the default DateTime with today's date and moves a year below 100 forward by
        /// 2000 years; for example year 25 becomes 2025, keeping month, day and time. Other dates
        /// are returned unchanged.
        /// </summary>
        private static DateTime NormalizarAnio(DateTime dt)
        {
            if (dt == default)
            {
                return DateTime.Today;
            }
            if (dt.Year < 100)
            {
                return dt.AddYears(2000);
            }
            return dt;
        }

        /// <summary>
        /// Lee un campo de la fila de resultados de forma segura y tolerante a mayúsculas/snake_case.
        /// </summary>
        private static object LeerCampo(object row, string nombreCampo)
        {
            if (row == null) return null;

            if (row is IDictionary<string, object> dict)
            {
                if (dict.TryGetValue(nombreCampo, out var val)) return val;
                foreach (var kvp in dict)
                {
                    if (string.Equals(kvp.Key, nombreCampo, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(kvp.Key.Replace("_", ""), nombreCampo.Replace("_", ""), StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Value;
                    }
                }
                return null;
            }
            else
            {
                // Es un objeto dinámico o POCO Dapper
                var prop = row.GetType().GetProperty(nombreCampo, System.Reflection.BindingFlags.IgnoreCase | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                return prop?.GetValue(row);
            }
        }

        /// <summary>
        /// Turns aggregate and amount columns of any numeric runtime type into decimal. Text is
        /// parsed with NumberStyles.Any, first in the invariant culture and then in the current
        /// one, so "1,234.50" gives 1234.50. Null, DBNull, blank or unparseable input gives 0.
        /// </summary>
        private static decimal AConvertirDecimal(object val)
        {
            if (val == null || val is DBNull) return 0m;
            if (val is decimal d) return d;
            if (val is System.Numerics.BigInteger bi) return (decimal)bi;
            if (val is int i) return i;
            if (val is long l) return l;
            // Casting a double or float outside decimal's range throws OverflowException.
            if (val is double db) return (decimal)db;
            if (val is float f) return (decimal)f;
            if (val is short sh) return sh;
            
            var s = val.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0m;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var res1)) return res1;
            if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.CurrentCulture, out var res2)) return res2;
            return 0m;
        }

        /// <summary>
        /// A long is narrowed with a plain cast, which in the default unchecked context wraps
        /// values beyond int range, whereas the BigInteger cast throws OverflowException for them.
        /// Text like "3.0" parses to 3 under NumberStyles.Any, while "3.5" or other unparseable
        /// text gives 0.
        /// </summary>
        private static int AConvertirInt(object val)
        {
            if (val == null || val is DBNull) return 0;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            if (val is short sh) return sh;

            var s = val.ToString();
            if (string.IsNullOrWhiteSpace(s)) return 0;
            if (int.TryParse(s, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var res)) return res;
            return 0;
        }

        /// <summary>
        /// EsObligatorio starts as true and stays true when the column is null or unreadable. An
        /// integer reads true only when it equals 1, so 2 gives false; text such as "False" is read
        /// by bool.TryParse.
        /// </summary>
        private static ReglaPromocion MapearRegla(DtoReglaPromocionFilaSql row)
        {
            bool esObligatorio = true;
            if (row.EsObligatorio != null)
            {
                if (row.EsObligatorio is bool b) esObligatorio = b;
                else if (int.TryParse(row.EsObligatorio.ToString(), out var i)) esObligatorio = i == 1;
                else if (bool.TryParse(row.EsObligatorio.ToString(), out var b2)) esObligatorio = b2;
            }

            return new ReglaPromocion
            {
                ReglaId = row.ReglaId ?? string.Empty,
                PromocionId = row.PromocionId ?? string.Empty,
                ProductoId = row.ProductoId,
                CategoriaId = row.CategoriaId,
                MarcaId = row.MarcaId,
                CantidadDisparador = row.CantidadDisparador,
                CantidadBeneficio = row.CantidadBeneficio,
                ValorDescuento = row.ValorDescuento,
                GrupoCombinacion = row.GrupoCombinacion,
                EsObligatorio = esObligatorio,
                CreadoEn = row.CreadoEn
            };
        }

        /// <summary>
        /// Builds the domain promotion with defaults for missing or out-of-range values. A type
        /// name that does not parse leaves the enum's default value, since the TryParse result is
        /// not checked. Activo and NoAcumulableMayoreo read true when null or unreadable; integers
        /// count as true only when equal to 1.
        /// </summary>
        private static Promocion MapearPromocion(DtoPromocionFilaSql row)
        {
            Enum.TryParse<TipoPromocion>(row.TipoPromocion, true, out var tipo);

            bool activo = true;
            if (row.Activo != null)
            {
                if (row.Activo is bool b) activo = b;
                else if (int.TryParse(row.Activo.ToString(), out var ia)) activo = ia == 1;
                else if (bool.TryParse(row.Activo.ToString(), out var ba)) activo = ba;
            }

            bool noAcumulableMayoreo = true;
            if (row.NoAcumulableMayoreo != null)
            {
                if (row.NoAcumulableMayoreo is bool b) noAcumulableMayoreo = b;
                else if (int.TryParse(row.NoAcumulableMayoreo.ToString(), out var i2)) noAcumulableMayoreo = i2 == 1;
                else if (bool.TryParse(row.NoAcumulableMayoreo.ToString(), out var b2)) noAcumulableMayoreo = b2;
            }

            bool acumulableOferta = ConvertirABool(row.AcumulableOferta, false);
            bool acumulableListaAsignada = ConvertirABool(row.AcumulableListaAsignada, false);
            // When acumulable_mayoreo is null or unreadable, the inverse of no_acumulable_mayoreo
            // is used. Example: acumulable_mayoreo null and no_acumulable_mayoreo 0 gives
            // AcumulableMayoreo true.
            bool acumulableMayoreo = ConvertirABool(row.AcumulableMayoreo, !noAcumulableMayoreo);
            bool permitirBajoCosto = ConvertirABool(row.PermitirBajoCosto, false);

            return new Promocion
            {
                PromocionId = row.PromocionId ?? string.Empty,
                NegocioId = row.NegocioId ?? string.Empty,
                Nombre = row.Nombre ?? string.Empty,
                Descripcion = row.Descripcion,
                TipoPromocion = tipo,
                FechaInicio = row.FechaInicio,
                FechaFin = row.FechaFin,
                DiasSemana = string.IsNullOrWhiteSpace(row.DiasSemana) ? "1,2,3,4,5,6,7" : row.DiasSemana,
                Prioridad = row.Prioridad <= 0 ? 1 : row.Prioridad,
                Activo = activo,
                LimiteUsosPorTicket = Math.Max(0, row.LimiteUsosPorTicket),
                AcumulableOferta = acumulableOferta,
                AcumulableListaAsignada = acumulableListaAsignada,
                AcumulableMayoreo = acumulableMayoreo,
                PermitirBajoCosto = permitirBajoCosto,
                NoAcumulableMayoreo = !acumulableMayoreo,
                CreadoEn = row.CreadoEn,
                ModificadoEn = row.ModificadoEn
            };
        }

        /// <summary>
        /// Compared in the report queries against LOWER(t.estado), so a ticket is excluded only
        /// when its lowered state equals one of these strings exactly.
        /// </summary>
        private static readonly string _estadoCancelado = EstadoTicket.Cancelado.ObtenerDescripcion();
        private static readonly string _estadoAnulado = EstadoTicket.Anulado.ObtenerDescripcion();

        /// <summary>
        /// Reads a loosely typed flag: a bool is returned as is, text or numbers parsing to an
        /// integer are true only for 1, and "true"/"False" style text goes through bool.TryParse.
        /// Null, DBNull (whose text is empty) and anything else return porDefecto.
        /// </summary>
        internal static bool ConvertirABool(object? valor, bool porDefecto = false)
        {
            if (valor == null) return porDefecto;
            if (valor is bool b) return b;
            if (int.TryParse(valor.ToString(), out var i)) return i == 1;
            if (bool.TryParse(valor.ToString(), out var r)) return r;
            return porDefecto;
        }

        /// <summary>
        /// Totals the sales of one promotion over tickets that are neither cancelled, voided nor
        /// soft-deleted. TotalVecesAplicada counts distinct tickets, not lines. On any exception
        /// the error is logged and the summary is returned with whatever was filled before the
        /// failure.
        /// </summary>
        public async Task<DtoResumenKardexPromocion> ObtenerResumenKardexAsync(string promocionId)
        {
            var resumen = new DtoResumenKardexPromocion { PromocionId = promocionId };
            try
            {
                using var conexion = await _conexion.AbrirConexionAsync();
                
                const string sqlNombre = "SELECT nombre FROM ventas_promociones WHERE promocion_id = @promocionId;";
                string? nombre = await conexion.ExecuteScalarAsync<string>(sqlNombre, new { promocionId });
                // An unknown id yields the placeholder name, and the totals query still runs and
                // leaves zero totals.
                resumen.NombrePromocion = nombre ?? "Promoción";

                const string sqlResumen = @"
                SELECT 
                    COUNT(DISTINCT a.ticket_id) AS TotalVeces,
                    COALESCE(SUM(a.cantidad_vendida), 0) AS TotalUnidades,
                    COALESCE(SUM(a.descuento_otorgado), 0) AS TotalDescuentoCentavos,
                    COALESCE(SUM(a.total_linea), 0) AS TotalVentaCentavos
                FROM ventas_promociones_aplicadas a
                INNER JOIN ventas_tickets t ON t.ticket_id = a.ticket_id
                WHERE a.promocion_id = @promocionId
                  AND LOWER(t.estado) NOT IN (@estadoCancelado, @estadoAnulado)
                  AND t.eliminado_en IS NULL;";

                var dto = await conexion.QueryFirstOrDefaultAsync<DtoResumenPromocionFilaSql>(sqlResumen, new { promocionId, estadoCancelado = _estadoCancelado, estadoAnulado = _estadoAnulado });

                // The aggregate has no GROUP BY, so it returns one row even with no matches, and
                // COALESCE turns the empty sums into 0.
                if (dto != null)
                {
                    resumen.TotalVecesAplicada = AConvertirInt(dto.TotalVeces);
                    resumen.TotalUnidadesVendidas = AConvertirDecimal(dto.TotalUnidades);
                    
                    decimal desc = AConvertirDecimal(dto.TotalDescuentoCentavos);
                    decimal venta = AConvertirDecimal(dto.TotalVentaCentavos);

                    // Amounts are stored in cents; for example 12345 becomes 123.45.
                    resumen.TotalDescuentoOtorgado = desc / 100m;
                    resumen.TotalVentaGenerada = venta / 100m;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ERROR] Error al obtener resumen de ventas para promoción {PromocionId}", promocionId);
            }

            return resumen;
        }

        /// <summary>
        /// Returns at most limite application lines for one promotion, newest first, over tickets
        /// that are neither cancelled, voided nor soft-deleted. The LEFT JOIN keeps lines whose
        /// user is missing and names the seller 'Cajero'. Errors are logged and whatever was
        /// collected so far is returned.
        /// </summary>
        public async Task<List<DtoMovimientoKardexPromocion>> ObtenerMovimientosKardexAsync(string promocionId, int limite = 100)
        {
            var lista = new List<DtoMovimientoKardexPromocion>();
            try
            {
                using var conexion = await _conexion.AbrirConexionAsync();
                
                // The engine is read from the connection source, not from the open connection.
                // Firebird limits rows with FIRST after SELECT; the other branch puts LIMIT after
                // ORDER BY.
                string sql = _conexion.Motor == TipoMotorBd.Firebird 
                    ? @"SELECT FIRST @limite 
                        a.aplicacion_id AS AplicacionId, a.promocion_id AS PromocionId, a.ticket_id AS TicketId, a.folio_ticket AS FolioTicket,
                        a.nombre_promocion AS NombrePromocion, a.regla_snapshot AS ReglaSnapshot, a.producto_id AS ProductoId,
                        a.nombre_producto AS NombreProducto, a.cantidad_vendida AS CantidadVendida, a.descuento_otorgado AS DescuentoOtorgado, a.total_linea AS TotalLinea,
                        a.sucursal_id AS SucursalId, a.usuario_id AS UsuarioId, a.creado_en AS CreadoEn,
                        COALESCE(u.nombre, 'Cajero') AS NombreVendedor
                    FROM ventas_promociones_aplicadas a
                    INNER JOIN ventas_tickets t ON t.ticket_id = a.ticket_id
                    LEFT JOIN auth_usuarios u ON u.usuario_id = a.usuario_id
                    WHERE a.promocion_id = @promocionId
                      AND LOWER(t.estado) NOT IN (@estadoCancelado, @estadoAnulado)
                      AND t.eliminado_en IS NULL
                    ORDER BY a.creado_en DESC;"
                    : @"SELECT 
                        a.aplicacion_id AS AplicacionId, a.promocion_id AS PromocionId, a.ticket_id AS TicketId, a.folio_ticket AS FolioTicket,
                        a.nombre_promocion AS NombrePromocion, a.regla_snapshot AS ReglaSnapshot, a.producto_id AS ProductoId,
                        a.nombre_producto AS NombreProducto, a.cantidad_vendida AS CantidadVendida, a.descuento_otorgado AS DescuentoOtorgado, a.total_linea AS TotalLinea,
                        a.sucursal_id AS SucursalId, a.usuario_id AS UsuarioId, a.creado_en AS CreadoEn,
                        COALESCE(u.nombre, 'Cajero') AS NombreVendedor
                    FROM ventas_promociones_aplicadas a
                    INNER JOIN ventas_tickets t ON t.ticket_id = a.ticket_id
                    LEFT JOIN auth_usuarios u ON u.usuario_id = a.usuario_id
                    WHERE a.promocion_id = @promocionId
                      AND LOWER(t.estado) NOT IN (@estadoCancelado, @estadoAnulado)
                      AND t.eliminado_en IS NULL
                    ORDER BY a.creado_en DESC
                    LIMIT @limite;";

                var filas = await conexion.QueryAsync<DtoMovimientoKardexPromocionFilaSql>(sql, new { promocionId, limite, estadoCancelado = _estadoCancelado, estadoAnulado = _estadoAnulado });

                foreach (var row in filas)
                {
                    decimal desc = AConvertirDecimal(row.DescuentoOtorgado);
                    decimal venta = AConvertirDecimal(row.TotalLinea);

                    lista.Add(new DtoMovimientoKardexPromocion
                    {
                        KardexId = string.IsNullOrEmpty(row.AplicacionId) ? row.KardexId ?? string.Empty : row.AplicacionId,
                        PromocionId = row.PromocionId ?? string.Empty,
                        NombrePromocion = row.NombrePromocion ?? "Promoción",
                        ReglaSnapshot = row.ReglaSnapshot ?? string.Empty,
                        TicketId = row.TicketId ?? string.Empty,
                        FolioTicket = row.FolioTicket ?? string.Empty,
                        ProductoId = row.ProductoId,
                        NombreProducto = row.NombreProducto ?? "Producto",
                        CantidadVendida = row.CantidadVendida,
                        DescuentoOtorgado = desc / 100m,
                        TotalLinea = venta / 100m,
                        SucursalId = row.SucursalId ?? string.Empty,
                        UsuarioId = row.UsuarioId,
                        NombreVendedor = row.NombreVendedor ?? "Cajero",
                        CreadoEn = row.CreadoEn
                    });
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ERROR] Error al obtener movimientos de ventas para promoción {PromocionId}", promocionId);
            }

            return lista;
        }

        /// <summary>
        /// Counts distinct valid tickets per promotion for one business. Promotions never applied
        /// are absent from the dictionary rather than present with 0. Errors are logged and the
        /// dictionary built so far is returned.
        /// </summary>
        public async Task<Dictionary<string, int>> ObtenerConteoUsosPromocionesAsync(string negocioId)
        {
            var dic = new Dictionary<string, int>();
            try
            {
                using var conexion = await _conexion.AbrirConexionAsync();
                
                const string sql = @"
                SELECT k.promocion_id AS PromocionId, COUNT(DISTINCT k.ticket_id) AS Conteo
                FROM ventas_promociones_aplicadas k
                INNER JOIN ventas_promociones p ON p.promocion_id = k.promocion_id
                INNER JOIN ventas_tickets t ON t.ticket_id = k.ticket_id
                WHERE p.negocio_id = @negocioId
                  AND LOWER(t.estado) NOT IN (@estadoCancelado, @estadoAnulado)
                  AND t.eliminado_en IS NULL
                GROUP BY k.promocion_id;";

                var filas = await conexion.QueryAsync<DtoConteoPromocionFilaSql>(sql, new { negocioId, estadoCancelado = _estadoCancelado, estadoAnulado = _estadoAnulado });

                foreach (var row in filas)
                {
                    string pId = row.PromocionId;
                    int tot = AConvertirInt(row.Conteo);
                    if (!string.IsNullOrEmpty(pId))
                    {
                        // Assigning by index means a repeated id overwrites the earlier count
                        // instead of throwing.
                        dic[pId] = tot;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[ERROR] Error al consultar conteo de usos de promociones para negocio {NegocioId}", negocioId);
            }

            return dic;
        }

        /// <summary>
        /// Dapper target for ventas_promociones rows. Flag columns are typed object because they
        /// can arrive as bool, integer or text, and the mappers convert them; initializers supply
        /// the values left when Dapper assigns nothing to a property.
        /// </summary>
        private sealed class DtoPromocionFilaSql
        {
            public string PromocionId { get; set; } = string.Empty;
            public string NegocioId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public string? Descripcion { get; set; }
            public string TipoPromocion { get; set; } = "NxM";
            public DateTime FechaInicio { get; set; }
            public DateTime FechaFin { get; set; }
            public string DiasSemana { get; set; } = "1,2,3,4,5,6,7";
            public int Prioridad { get; set; } = 1;
            public object Activo { get; set; }
            public int LimiteUsosPorTicket { get; set; }
            public object NoAcumulableMayoreo { get; set; }
            public object AcumulableOferta { get; set; }
            public object AcumulableListaAsignada { get; set; }
            public object AcumulableMayoreo { get; set; }
            public object PermitirBajoCosto { get; set; }
            public DateTime CreadoEn { get; set; }
            public DateTime? ModificadoEn { get; set; }
        }

        /// <summary>
        /// Dapper target for rule rows; EsObligatorio is object for the same reason as the
        /// promotion flags and is read in MapearRegla.
        /// </summary>
        private sealed class DtoReglaPromocionFilaSql
        {
            public string ReglaId { get; set; } = string.Empty;
            public string PromocionId { get; set; } = string.Empty;
            public string? ProductoId { get; set; }
            public string? CategoriaId { get; set; }
            public string? MarcaId { get; set; }
            public decimal CantidadDisparador { get; set; } = 1m;
            public decimal? CantidadBeneficio { get; set; }
            public decimal? ValorDescuento { get; set; }
            public string? GrupoCombinacion { get; set; }
            public object EsObligatorio { get; set; }
            public DateTime CreadoEn { get; set; }
        }

        /// <summary>
        /// One promotion-to-branch link row, used by both the list and the single-id lookups.
        /// </summary>
        private sealed class DtoSucursalPromocionFilaSql
        {
            public string PromocionId { get; set; } = string.Empty;
            public string SucursalId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Dapper target for the movement query; the amounts are object so AConvertirDecimal can
        /// accept whatever numeric type the provider returns. No column in that query is aliased
        /// KardexId.
        /// </summary>
        private sealed class DtoMovimientoKardexPromocionFilaSql
        {
            public string? AplicacionId { get; set; }
            public string? KardexId { get; set; }
            public string? PromocionId { get; set; }
            public string? TicketId { get; set; }
            public string? FolioTicket { get; set; }
            public string? NombrePromocion { get; set; }
            public string? ReglaSnapshot { get; set; }
            public string? ProductoId { get; set; }
            public string? NombreProducto { get; set; }
            public decimal CantidadVendida { get; set; } = 1m;
            public object? DescuentoOtorgado { get; set; }
            public object? TotalLinea { get; set; }
            public string? SucursalId { get; set; }
            public string? UsuarioId { get; set; }
            public string? NombreVendedor { get; set; }
            public DateTime CreadoEn { get; set; }
        }

        /// <summary>
        /// Conteo is object because COUNT can come back as different integer types; AConvertirInt
        /// reads it.
        /// </summary>
        private sealed class DtoConteoPromocionFilaSql
        {
            public string PromocionId { get; set; } = string.Empty;
            public object Conteo { get; set; }
        }

        /// <summary>
        /// The four aggregates are object and go through AConvertirInt and AConvertirDecimal, which
        /// accept any of the numeric types they check.
        /// </summary>
        private sealed class DtoResumenPromocionFilaSql
        {
            public object TotalVeces { get; set; }
            public object TotalUnidades { get; set; }
            public object TotalDescuentoCentavos { get; set; }
            public object TotalVentaCentavos { get; set; }
        }
    }
}
