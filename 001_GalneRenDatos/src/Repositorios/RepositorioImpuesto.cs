/*
 * Reads and writes tax records in the Firebird table config_impuestos through Dapper, and each
 * public method opens its own connection from the injected IConexionBD and disposes it on exit.
 * The tax queries skip rows with eliminado_en set, so deletion stamps that column and leaves the
 * row in place. Inserts and updates copy the single Porcentaje value into both porcentaje and
 * tasa. The usage methods count how catalogo_productos rows point at a tax through their sale,
 * purchase and IEPS columns, pass the raw counts through AConvertirInt, and reassignment rewrites
 * those references inside one transaction.
 */
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Gestor analítico y CRUD integral del maestro de Impuestos Fiscales.
    /// Totalmente multi-tenant, alineado con la tabla config_impuestos de Firebird.
    /// </summary>
    public class RepositorioImpuesto : IRepositorioImpuesto
    {
        /// <summary>
        /// Connection factory only; no connection is kept open between calls.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioImpuesto(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        public async Task<IEnumerable<Impuesto>> ListarPorNegocioAsync(string negocioId)
        {
            // The default tax sorts first, then higher percentages, then name. For example, a
            // default 16% comes first, then 8%, then the 0% rows alphabetically.
            await using var conexion = await _conexion.AbrirConexionAsync();
            return await conexion.QueryAsync<Impuesto>(@"
            SELECT impuesto_id AS ImpuestoId, negocio_id AS NegocioId, nombre, codigo,
                   porcentaje, es_predeterminado AS EsPredeterminado, activo,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM config_impuestos
            WHERE negocio_id = @NegocioId AND eliminado_en IS NULL
            ORDER BY es_predeterminado DESC, porcentaje DESC, nombre ASC;", new { NegocioId = negocioId });
        }

        public async Task<Impuesto?> ObtenerPorIdAsync(string impuestoId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // Returns null both when the id does not exist and when the row is soft-deleted.
            return await conexion.QueryFirstOrDefaultAsync<Impuesto>(@"
            SELECT impuesto_id AS ImpuestoId, negocio_id AS NegocioId, nombre, codigo,
                   porcentaje, es_predeterminado AS EsPredeterminado, activo,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM config_impuestos
            WHERE impuesto_id = @ImpuestoId AND eliminado_en IS NULL;", new { ImpuestoId = impuestoId });
        }

        public async Task<Impuesto?> ObtenerPredeterminadoAsync(string negocioId)
        {
            // Only an active, non-deleted default qualifies, and null comes back when there is
            // none. The query has no ORDER BY, so if several rows qualify, the database decides
            // which one is returned.
            await using var conexion = await _conexion.AbrirConexionAsync();
            // Firebird no acepta LIMIT; se usa ROWS 1 para recuperar un solo registro
            return await conexion.QueryFirstOrDefaultAsync<Impuesto>(@"
            SELECT impuesto_id AS ImpuestoId, negocio_id AS NegocioId, nombre, codigo,
                   porcentaje, es_predeterminado AS EsPredeterminado, activo,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM config_impuestos
            WHERE negocio_id = @NegocioId AND es_predeterminado = 1 AND activo = 1 AND eliminado_en IS NULL
            ROWS 1;", new { NegocioId = negocioId });
        }

        public async Task GuardarAsync(Impuesto impuesto)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // A null or empty id gets a new GUID as 32 hex digits without dashes. It is written
            // back into the passed entity, so the caller can read the generated id after the call.
            // An id the caller already set is kept.
            if (string.IsNullOrEmpty(impuesto.ImpuestoId))
                impuesto.ImpuestoId = Guid.NewGuid().ToString("N");

            // Se llenan ambas columnas (porcentaje y tasa) para mantener consistencia horizontal
            await conexion.ExecuteAsync(@"
            INSERT INTO config_impuestos (impuesto_id, negocio_id, nombre, codigo, porcentaje, tasa, es_predeterminado, activo, creado_en)
            VALUES (@ImpuestoId, @NegocioId, @Nombre, @Codigo, @Porcentaje, @Porcentaje, @EsPredeterminado, @Activo, @CreadoEn);",
                new
                {
                    impuesto.ImpuestoId,
                    impuesto.NegocioId,
                    impuesto.Nombre,
                    impuesto.Codigo,
                    impuesto.Porcentaje,
                    impuesto.EsPredeterminado,
                    impuesto.Activo,
                    CreadoEn = DateTime.UtcNow
                });
        }

        public async Task ActualizarAsync(Impuesto impuesto)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The row is matched by impuesto_id alone. negocio_id and creado_en are left
            // unchanged. Rows with eliminado_en set are also updated.
            await conexion.ExecuteAsync(@"
            UPDATE config_impuestos
            SET nombre = @Nombre, codigo = @Codigo, porcentaje = @Porcentaje, tasa = @Porcentaje,
                es_predeterminado = @EsPredeterminado, activo = @Activo, modificado_en = @ModificadoEn
            WHERE impuesto_id = @ImpuestoId;",
                new
                {
                    impuesto.Nombre,
                    impuesto.Codigo,
                    impuesto.Porcentaje,
                    impuesto.EsPredeterminado,
                    impuesto.Activo,
                    impuesto.ImpuestoId,
                    ModificadoEn = DateTime.UtcNow
                });
        }

        public async Task EliminarAsync(string impuestoId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // Soft delete: the row stays and only disappears from the reads above. Products that
            // reference it are not touched here.
            await conexion.ExecuteAsync(@"
            UPDATE config_impuestos
            SET eliminado_en = @EliminadoEn
            WHERE impuesto_id = @ImpuestoId;", new { ImpuestoId = impuestoId, EliminadoEn = DateTime.UtcNow });
        }

        // ── TAREAS AVANZADAS DE REVISIÓN Y DEPENDENCIAS ──────────────────────────

        public async Task<GalneRen.Nucleo.Dominio.DTOs.DtoUsoImpuesto> ObtenerResumenUsoAsync(string impuestoId)
        {
            // One connection serves both queries. Each COUNT(CASE ... THEN 1 END) counts only
            // matching rows, because the CASE yields NULL otherwise. A product whose sale and
            // purchase columns both hold this tax adds 1 to EnVenta, 1 to EnCompra and 1 to
            // TotalProductos.
            await using var conexion = await _conexion.AbrirConexionAsync();

            // Clase interna para mapear la respuesta dinámica de Firebird
            var conteo = await conexion.QueryFirstOrDefaultAsync<DtoConteoUsoSql>(@"
            SELECT 
                COUNT(CASE WHEN p.impuesto_venta_id = @ImpuestoId THEN 1 END) AS EnVenta,
                COUNT(CASE WHEN p.impuesto_compra_id = @ImpuestoId THEN 1 END) AS EnCompra,
                COUNT(CASE WHEN p.impuesto_ieps_id = @ImpuestoId THEN 1 END) AS EnIeps,
                COUNT(DISTINCT p.producto_id) AS TotalProductos
            FROM catalogo_productos p
            WHERE (p.impuesto_venta_id = @ImpuestoId OR p.impuesto_compra_id = @ImpuestoId OR p.impuesto_ieps_id = @ImpuestoId)
              AND (p.eliminado_en IS NULL);", new { ImpuestoId = impuestoId });

            // Uso de helper privado para convertir de forma segura el BigInteger/Dynamic de Firebird a int
            int enVenta = AConvertirInt(conteo?.EnVenta);
            int enCompra = AConvertirInt(conteo?.EnCompra);
            int enIeps = AConvertirInt(conteo?.EnIeps);
            // If the query returns no row, the null-conditional passes null and every count
            // becomes 0.
            int total = AConvertirInt(conteo?.TotalProductos);

            // Se capturan los nombres de hasta 4 productos que usan el impuesto
            var ejemplos = new List<string>();
            // The name lookup is skipped when no product uses the tax, so the examples list stays
            // empty.
            if (total > 0)
            {
                // The first four names in alphabetical order, chosen by the same filter as the
                // counts.
                var nombresProductos = await conexion.QueryAsync<string>(@"
                SELECT FIRST 4 p.nombre
                FROM catalogo_productos p
                WHERE (p.impuesto_venta_id = @ImpuestoId OR p.impuesto_compra_id = @ImpuestoId OR p.impuesto_ieps_id = @ImpuestoId)
                  AND (p.eliminado_en IS NULL)
                ORDER BY p.nombre ASC;", new { ImpuestoId = impuestoId });

                // Blank names are dropped, so the list can hold fewer than four entries even when
                // total is four or more.
                ejemplos.AddRange(nombresProductos.Where(n => !string.IsNullOrWhiteSpace(n)));
            }

            return new GalneRen.Nucleo.Dominio.DTOs.DtoUsoImpuesto
            {
                ImpuestoId = impuestoId,
                TotalProductos = total,
                EnVenta = enVenta,
                EnCompra = enCompra,
                EnIeps = enIeps,
                EjemplosProductos = ejemplos
            };
        }

        public async Task<Dictionary<string, int>> ObtenerConteoProductosPorImpuestoAsync(string negocioId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // UNION ALL stacks one row per tax and product for each of the three columns.
            // COUNT(DISTINCT) then collapses a product that uses the same tax twice: P with sale
            // and purchase both T yields two rows, (T,P) and (T,P), and T counts 1. Taxes that no
            // product uses are absent from the result.
            var resultados = await conexion.QueryAsync<DtoConteoPorImpuestoSql>(@"
            SELECT impuesto_id AS ImpuestoId, COUNT(DISTINCT producto_id) AS Conteo
            FROM (
                SELECT p.impuesto_venta_id AS impuesto_id, p.producto_id
                FROM catalogo_productos p
                WHERE p.negocio_id = @NegocioId AND p.impuesto_venta_id IS NOT NULL AND p.eliminado_en IS NULL
                UNION ALL
                SELECT p.impuesto_compra_id AS impuesto_id, p.producto_id
                FROM catalogo_productos p
                WHERE p.negocio_id = @NegocioId AND p.impuesto_compra_id IS NOT NULL AND p.eliminado_en IS NULL
                UNION ALL
                SELECT p.impuesto_ieps_id AS impuesto_id, p.producto_id
                FROM catalogo_productos p
                WHERE p.negocio_id = @NegocioId AND p.impuesto_ieps_id IS NOT NULL AND p.eliminado_en IS NULL
            )
            GROUP BY impuesto_id;", new { NegocioId = negocioId });

            // Keys compare case-insensitively, so ids that differ only in case share one entry,
            // and the later value overwrites the earlier.
            var mapa = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in resultados)
            {
                // Rows with a blank id are skipped rather than stored under an empty key.
                if (!string.IsNullOrWhiteSpace(item.ImpuestoId))
                {
                    mapa[item.ImpuestoId] = AConvertirInt(item.Conteo);
                }
            }

            return mapa;
        }

        /// <summary>
        /// Sale and purchase references to the origin move to the destination, while IEPS
        /// references are set to NULL. The tax rows themselves are not modified.
        /// </summary>
        public async Task ReasignarProductosAsync(string impuestoOrigenId, string impuestoDestinoId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The transaction makes the three updates all-or-nothing. Each ExecuteAsync must
            // receive tx so that it runs inside it.
            await using var tx = await conexion.BeginTransactionAsync();

            try
            {
                // One timestamp is shared, so every product changed by this call gets the same
                // modificado_en.
                var ahora = DateTime.UtcNow;

                // 1. Reasignar las referencias de impuesto venta
                await conexion.ExecuteAsync(@"
                UPDATE catalogo_productos
                SET impuesto_venta_id = @DestinoId, modificado_en = @ModificadoEn
                WHERE impuesto_venta_id = @OrigenId;",
                    new { OrigenId = impuestoOrigenId, DestinoId = impuestoDestinoId, ModificadoEn = ahora }, transaction: tx);

                // 2. Reasignar las referencias de impuesto compra
                await conexion.ExecuteAsync(@"
                UPDATE catalogo_productos
                SET impuesto_compra_id = @DestinoId, modificado_en = @ModificadoEn
                WHERE impuesto_compra_id = @OrigenId;",
                    new { OrigenId = impuestoOrigenId, DestinoId = impuestoDestinoId, ModificadoEn = ahora }, transaction: tx);

                // 3. Limpiar las referencias de impuesto IEPS
                await conexion.ExecuteAsync(@"
                UPDATE catalogo_productos
                SET impuesto_ieps_id = NULL, modificado_en = @ModificadoEn
                WHERE impuesto_ieps_id = @OrigenId;",
                    new { OrigenId = impuestoOrigenId, ModificadoEn = ahora }, transaction: tx);

                await tx.CommitAsync();
            }
            catch
            {
                // Undoes any update that already ran, then rethrows the original exception to the
                // caller.
                await tx.RollbackAsync();
                throw;
            }
        }

        public async Task CambiarEstadoActivoAsync(string impuestoId, bool activo)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The bool is sent as 1 or 0 to match the numeric flag the reads filter on.
            // eliminado_en is not affected.
            await conexion.ExecuteAsync(@"
            UPDATE config_impuestos
            SET activo = @Activo, modificado_en = @ModificadoEn
            WHERE impuesto_id = @ImpuestoId;",
                new { ImpuestoId = impuestoId, Activo = activo ? 1 : 0, ModificadoEn = DateTime.UtcNow });
        }

        // ── HELPERS PRIVADOS LOCALES (TIPADO FIREBIRD C#) ───────────

        /// <summary>Clase mapeada para estabilizar el tipado dinámico de Dapper y Firebird en el conteo general de uso.</summary>
        private sealed class DtoConteoUsoSql
        {
            /// <summary>
            /// Typed as object so that whatever CLR type the provider returns for COUNT can be
            /// mapped and then converted by AConvertirInt.
            /// </summary>
            public object? EnVenta { get; set; }
            public object? EnCompra { get; set; }
            public object? EnIeps { get; set; }
            public object? TotalProductos { get; set; }
        }

        /// <summary>Clase mapeada para estabilizar el tipado dinámico en conteos masivos por catálogo.</summary>
        private sealed class DtoConteoPorImpuestoSql
        {
            /// <summary>
            /// Defaults to empty, which the dictionary loop treats as a row to skip.
            /// </summary>
            public string ImpuestoId { get; set; } = string.Empty;
            public object? Conteo { get; set; }
        }

        /// <summary>Convierte de forma segura cualquier valor devuelto por Firebird (BigInteger, Int64, decimal o DBNull) a entero nativo.</summary>
        private static int AConvertirInt(object? val)
        {
            // Null and DBNull both count as zero.
            if (val == null || val is DBNull) return 0;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            // Math.Round uses round-half-to-even by default, so 2.5 becomes 2 and 3.5 becomes 4.
            if (val is decimal d) return (int)Math.Round(d);
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            // Any other type falls through to parsing its string form: "12" gives 12, and text
            // that is not an integer gives 0.
            if (val is short s) return s;

            // Fallback de parseo protegido
            return int.TryParse(val.ToString(), out int parsed) ? parsed : 0;
        }
    }
}
