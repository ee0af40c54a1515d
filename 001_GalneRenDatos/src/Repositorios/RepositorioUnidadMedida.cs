/*
 * Stores and reads a business's units of measure in the catalogo_unidades_medida table through
 * Dapper, with one repository method per operation. Each public method opens its own connection
 * from the injected IConexionBD and disposes it when done, so no state is shared between calls
 * beyond that factory. Writes fill in the same defaults that reads apply with COALESCE: clave_sat
 * H87, categoria conteo, es_referencia_base 0 and factor 1.0. Deletion is a soft delete through
 * eliminado_en, and most queries hide those rows. Seeding inserts a fixed set of units for a
 * business and refreshes the ones that were never edited.
 */
using FirebirdSql.Data.FirebirdClient;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalneRen.Datos.Repositorios
{
    public class RepositorioUnidadMedida : IRepositorioUnidadMedida
    {
        /// <summary>
        /// Connection factory only; every method calls AbrirConexionAsync on it and disposes what
        /// it returns.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioUnidadMedida(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Any exception from seeding is logged as a warning and swallowed, so the caller never
        /// learns that seeding failed.
        /// </summary>
        public async Task SembrarUnidadesPredeterminadasAsync(string negocioId)
        {
            try
            {
                await SembrarUnidadesPredeterminadasInternoAsync(negocioId);
            }
            catch (Exception ex)
            {
                // Best-effort: no romper el flujo si falla la siembra.
                Log.Warning(ex, "[AVISO] No se pudieron sembrar las unidades de medida predeterminadas del negocio {NegocioId}", negocioId);
            }
        }

        /// <summary>
        /// No transaction wraps the loop, so units written before a failure stay in place. Running
        /// it again is harmless: existing claves are updated instead of inserted again.
        /// </summary>
        private async Task SembrarUnidadesPredeterminadasInternoAsync(string negocioId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // Unidades predefinidas del sistema
            var unidades = new[]
            {
                // (clave, nombre, decimales, sat, categoria, es_referencia, factor)
                ("pza", "Pieza", 0, "H87", "conteo", 1, 1.0m),
                ("kg",  "Kilogramo", 1, "KGM", "peso", 1, 1.0m),
                ("gr",  "Gramo", 1, "GRM", "peso", 0, 0.001m),
                ("lt",  "Litro", 1, "LTR", "volumen", 1, 1.0m),
                ("ml",  "Mililitro", 1, "MLT", "volumen", 0, 0.001m),
                ("mtr", "Metro", 1, "MTR", "longitud", 1, 1.0m),
                ("cm",  "Centímetro", 1, "CMT", "longitud", 0, 0.01m),
                ("lb",  "Libra", 1, "LBR", "peso", 0, 0.453592m),
                ("oz",  "Onza", 1, "ONZ", "peso", 0, 0.02835m),
                ("gal", "Galón", 1, "GLL", "volumen", 0, 3.785412m),
                ("cja", "Caja", 0, "XBX", "conteo", 0, 1.0m),
                ("pqt", "Paquete", 0, "XPK", "conteo", 0, 1.0m),
                ("doc", "Docena", 0, "DZN", "conteo", 0, 12.0m),
                ("srv", "Servicio", 0, "E48", "conteo", 0, 1.0m),
                ("bola", "Bola", 0, "H87", "conteo", 0, 1.0m),
                ("vaso", "Vaso", 0, "H87", "conteo", 0, 1.0m),
                ("porc", "Porción", 0, "H87", "conteo", 0, 1.0m)
            };

            // Every unit inserted in one run gets this same creation timestamp.
            var ahoraUtc = DateTime.UtcNow;

            foreach (var (clave, nombre, dec, sat, cat, esBase, factor) in unidades)
            {
                // The count does not filter on eliminado_en, so a soft-deleted default unit counts
                // as existing and is not recreated. Instead it falls into the update branch, which
                // skips it.
                var existe = await conexion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(*) 
            FROM catalogo_unidades_medida 
            WHERE negocio_id = @NegocioId AND clave = @Clave;",
                    new { NegocioId = negocioId, Clave = clave?.Trim().ToLowerInvariant() });

                if (existe == 0)
                {
                    await conexion.ExecuteAsync(@"
            INSERT INTO catalogo_unidades_medida (
                unidad_id, negocio_id, clave, nombre, permite_decimales, clave_sat,
                categoria, es_referencia_base, factor_conversion, activo, creado_en
            ) VALUES (
                @Id, @NegocioId, @Clave, @Nombre, @Decimales, @ClaveSat,
                @Categoria, @EsReferenciaBase, @FactorConversion, 1, @CreadoEn
            );",
                        new
                        {
                            Id = Guid.NewGuid().ToString("N"),
                            NegocioId = negocioId,
                            Clave = clave,
                            Nombre = nombre,
                            Decimales = dec,
                            ClaveSat = sat,
                            Categoria = cat,
                            EsReferenciaBase = esBase,
                            FactorConversion = factor,
                            CreadoEn = ahoraUtc
                        });
                }
                else
                {
                    // Actualizar unidades existentes que no hayan sido modificadas
                    await conexion.ExecuteAsync(@"
            UPDATE catalogo_unidades_medida
            SET categoria = @Categoria, es_referencia_base = @EsReferenciaBase, factor_conversion = @FactorConversion
            WHERE negocio_id = @NegocioId AND clave = @Clave
              AND eliminado_en IS NULL AND modificado_en IS NULL;",
                        new
                        {
                            NegocioId = negocioId,
                            Clave = clave?.Trim().ToLowerInvariant(),
                            Categoria = cat,
                            EsReferenciaBase = esBase,
                            FactorConversion = factor
                        });
                }
            }
        }
        /// <summary>
        /// Returns inactive units too, since only soft-deleted rows are filtered out. The results
        /// are sorted by name.
        /// </summary>
        public async Task<IEnumerable<UnidadMedida>> ListarUnidadesAsync(string negocioId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The COALESCE defaults match the ones used on write, so older rows with null columns
            // still map to usable values.
            const string sql = @"
            SELECT unidad_id AS UnidadId, negocio_id AS NegocioId,
                   clave AS Clave, nombre AS Nombre,
                   permite_decimales AS PermiteDecimales,
                   COALESCE(clave_sat, 'H87') AS ClaveSat,
                   COALESCE(categoria, 'conteo') AS Categoria,
                   COALESCE(es_referencia_base, 0) AS EsReferenciaBase,
                   COALESCE(factor_conversion, 1.0) AS FactorConversion,
                   activo AS Activo,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM catalogo_unidades_medida
            WHERE negocio_id = @NegocioId AND eliminado_en IS NULL
            ORDER BY nombre ASC;";

            return await conexion.QueryAsync<UnidadMedida>(sql, new { NegocioId = negocioId });
        }

        /// <summary>
        /// A soft-deleted unit yields null, the same as an unknown id. The lookup is not limited to
        /// one business.
        /// </summary>
        public async Task<UnidadMedida?> ObtenerUnidadPorIdAsync(string unidadId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            SELECT unidad_id AS UnidadId, negocio_id AS NegocioId,
                   clave AS Clave, nombre AS Nombre,
                   permite_decimales AS PermiteDecimales,
                   COALESCE(clave_sat, 'H87') AS ClaveSat,
                   COALESCE(categoria, 'conteo') AS Categoria,
                   COALESCE(es_referencia_base, 0) AS EsReferenciaBase,
                   COALESCE(factor_conversion, 1.0) AS FactorConversion,
                   activo AS Activo,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM catalogo_unidades_medida
            WHERE unidad_id = @UnidadId AND eliminado_en IS NULL;";

            return await conexion.QueryFirstOrDefaultAsync<UnidadMedida>(sql, new { UnidadId = unidadId });
        }

        /// <summary>
        /// Categories are compared case-insensitively, and only active, non-deleted units are
        /// returned. With factor descending, peso lists kg (1.0), lb (0.453592), oz (0.02835) and
        /// then gr (0.001). Units with the same factor, such as pza, cja and srv, are then ordered
        /// by name.
        /// </summary>
        public async Task<IEnumerable<UnidadMedida>> ListarPorCategoriaAsync(string negocioId, string categoria)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            SELECT unidad_id AS UnidadId, negocio_id AS NegocioId,
                   clave AS Clave, nombre AS Nombre,
                   permite_decimales AS PermiteDecimales,
                   COALESCE(clave_sat, 'H87') AS ClaveSat,
                   COALESCE(categoria, 'conteo') AS Categoria,
                   COALESCE(es_referencia_base, 0) AS EsReferenciaBase,
                   COALESCE(factor_conversion, 1.0) AS FactorConversion,
                   activo AS Activo,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM catalogo_unidades_medida
            WHERE negocio_id = @NegocioId 
              AND LOWER(categoria) = LOWER(@Categoria)
              AND activo = 1 
              AND eliminado_en IS NULL
            ORDER BY factor_conversion DESC, nombre ASC;";

            return await conexion.QueryAsync<UnidadMedida>(sql, new { NegocioId = negocioId, Categoria = categoria });
        }

        /// <summary>
        /// Always inserts and never upserts. An empty UnidadId is replaced on the passed object
        /// itself, so the caller sees the new id both on the object and in the return value.
        /// </summary>
        public async Task<string> GuardarUnidadAsync(UnidadMedida unidad)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            if (string.IsNullOrEmpty(unidad.UnidadId))
            {
                unidad.UnidadId = Guid.NewGuid().ToString("N");
            }

            const string sql = @"
            INSERT INTO catalogo_unidades_medida (
                unidad_id, negocio_id, clave, nombre, permite_decimales, clave_sat,
                categoria, es_referencia_base, factor_conversion, activo, creado_en
            ) VALUES (
                @UnidadId, @NegocioId, @Clave, @Nombre, @PermiteDecimales, @ClaveSat,
                @Categoria, @EsReferenciaBase, @FactorConversion, @Activo, @CreadoEn
            );";

            // The input is normalised before writing. For example, a ClaveSat of " kgm " becomes
            // "KGM", a blank Categoria becomes "conteo", and a factor of 0 or -2 becomes 1.0.
            // Clave and Nombre are written as given.
            await conexion.ExecuteAsync(sql, new
            {
                unidad.UnidadId,
                unidad.NegocioId,
                unidad.Clave,
                unidad.Nombre,
                unidad.PermiteDecimales,
                ClaveSat = string.IsNullOrWhiteSpace(unidad.ClaveSat) ? "H87" : unidad.ClaveSat.Trim().ToUpperInvariant(),
                Categoria = string.IsNullOrWhiteSpace(unidad.Categoria) ? "conteo" : unidad.Categoria.Trim().ToLowerInvariant(),
                EsReferenciaBase = unidad.EsReferenciaBase ? 1 : 0,
                FactorConversion = unidad.FactorConversion <= 0 ? 1.0m : unidad.FactorConversion,
                unidad.Activo,
                CreadoEn = DateTime.UtcNow
            });
            return unidad.UnidadId;
        }

        /// <summary>
        /// Every editable column is overwritten, and modificado_en is set. That timestamp stops
        /// later seeding runs from resetting this unit.
        /// </summary>
        public async Task<bool> ActualizarUnidadAsync(UnidadMedida unidad)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            UPDATE catalogo_unidades_medida
            SET clave = @Clave, nombre = @Nombre, permite_decimales = @PermiteDecimales,
                clave_sat = @ClaveSat, categoria = @Categoria, es_referencia_base = @EsReferenciaBase,
                factor_conversion = @FactorConversion, activo = @Activo, modificado_en = @ModificadoEn
            WHERE unidad_id = @UnidadId AND eliminado_en IS NULL;";

            // The same normalisation as GuardarUnidadAsync is applied, so both paths store
            // identical forms for the same input.
            var affected = await conexion.ExecuteAsync(sql, new
            {
                unidad.Clave,
                unidad.Nombre,
                unidad.PermiteDecimales,
                ClaveSat = string.IsNullOrWhiteSpace(unidad.ClaveSat) ? "H87" : unidad.ClaveSat.Trim().ToUpperInvariant(),
                Categoria = string.IsNullOrWhiteSpace(unidad.Categoria) ? "conteo" : unidad.Categoria.Trim().ToLowerInvariant(),
                EsReferenciaBase = unidad.EsReferenciaBase ? 1 : 0,
                FactorConversion = unidad.FactorConversion <= 0 ? 1.0m : unidad.FactorConversion,
                unidad.Activo,
                ModificadoEn = DateTime.UtcNow,
                unidad.UnidadId
            });
            // False when the id does not exist or the unit is already soft-deleted.
            return affected > 0;
        }

        /// <summary>
        /// Soft delete: the row stays in the table with activo cleared. Because there is no
        /// eliminado_en filter, calling it again on a deleted unit still returns true and moves the
        /// timestamp forward.
        /// </summary>
        public async Task<bool> EliminarUnidadAsync(string unidadId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            UPDATE catalogo_unidades_medida
            SET eliminado_en = @EliminadoEn, activo = 0
            WHERE unidad_id = @UnidadId;";

            var affected = await conexion.ExecuteAsync(sql, new
            {
                UnidadId = unidadId,
                EliminadoEn = DateTime.UtcNow
            });
            return affected > 0;
        }

        /// <summary>
        /// Checks for a case- and whitespace-insensitive clave among the business's non-deleted
        /// units. Passing the unit's own id as unidadIdExcluir lets an edit keep its current clave.
        /// For example, " KG " matches a stored "kg" unless that row is the excluded one.
        /// </summary>
        public async Task<bool> ExisteClaveAsync(string clave, string negocioId, string? unidadIdExcluir = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            SELECT COUNT(1) FROM catalogo_unidades_medida
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(clave)) = @Clave
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR unidad_id != @ExcluirId);";

            // A blank or whitespace exclusion id becomes null, which turns the exclusion clause
            // off so that every row counts.
            var count = await conexion.ExecuteScalarAsync<int>(sql, new
            {
                NegocioId = negocioId,
                Clave = clave?.Trim().ToLowerInvariant(),
                ExcluirId = string.IsNullOrWhiteSpace(unidadIdExcluir) ? null : unidadIdExcluir
            });
            return count > 0;
        }

        /// <summary>
        /// The same pattern as ExisteClaveAsync, applied to the unit name: trimmed and lowercased
        /// on both sides, with the same optional self-exclusion for edits.
        /// </summary>
        public async Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? unidadIdExcluir = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            SELECT COUNT(1) FROM catalogo_unidades_medida
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(nombre)) = @Nombre
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR unidad_id != @ExcluirId);";

            var count = await conexion.ExecuteScalarAsync<int>(sql, new
            {
                NegocioId = negocioId,
                Nombre = nombre?.Trim().ToLowerInvariant(),
                ExcluirId = string.IsNullOrWhiteSpace(unidadIdExcluir) ? null : unidadIdExcluir
            });
            return count > 0;
        }

        /// <summary>
        /// Counts non-deleted rows in catalogo_productos that point at this unit. Soft-deleted
        /// products are not included.
        /// </summary>
        public async Task<int> ContarProductosPorUnidadAsync(string unidadId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            const string sql = @"
            SELECT COUNT(1) FROM catalogo_productos
            WHERE unidad_id = @unidadId AND eliminado_en IS NULL;";

            return await conexion.ExecuteScalarAsync<int>(sql, new { unidadId });
        }
    }
}
