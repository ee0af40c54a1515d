/*
 * Reads and writes per-business key/value preferences in the config_preferencias table, with an
 * in-memory cache in front. The cache is static, so all instances in the process share it, and its
 * keys have the form "negocioId:clave". Single reads fill the cache on a miss, module reads fill
 * it for every returned row, and writes update or remove entries. A null value means the row is
 * deleted. Each method opens its own connection.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Dapper;
using GalneRen.Nucleo.Contratos;

namespace GalneRen.Datos.Repositorios
{
    public class RepositorioPreferencias : IRepositorioPreferencias
    {
        /// <summary>
        /// Entries can hold null when ObtenerTodasPorModuloAsync writes them, and
        /// ObtenerPreferenciaAsync returns a cached null without querying. Because of
        /// OrdinalIgnoreCase, "N1:Tema" and "n1:tema" share one entry.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string?> _cache = new(StringComparer.OrdinalIgnoreCase);

        private readonly IConexionBD _conexion;

        public RepositorioPreferencias(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// A cache hit returns at once. On a miss the value is queried and cached only when not
        /// null, so a key absent from the table is queried again on every call.
        /// </summary>
        public async Task<string?> ObtenerPreferenciaAsync(string negocioId, string clave)
        {
            var cacheKey = $"{negocioId}:{clave}";
            if (_cache.TryGetValue(cacheKey, out var cached))
                return cached;

            await using var conexion = await _conexion.AbrirConexionAsync();

            var valor = await conexion.QueryFirstOrDefaultAsync<string?>(
                @"SELECT valor FROM config_preferencias WHERE negocio_id = @negocioId AND clave = @clave ROWS 1;",
                new { negocioId, clave });

            if (valor != null) _cache[cacheKey] = valor;
            return valor;
        }

        /// <summary>
        /// The cache changes before any database call. The count and the write are separate
        /// statements with no transaction. Null deletes the row; otherwise an existing row is
        /// updated with a fresh actualizado_en, or a new row is inserted.
        /// </summary>
        public async Task GuardarPreferenciaAsync(string negocioId, string clave, string? valor)
        {
            if (valor == null)
                _cache.TryRemove($"{negocioId}:{clave}", out _);
            else
                _cache[$"{negocioId}:{clave}"] = valor;

            await using var conexion = await _conexion.AbrirConexionAsync();

            var existe = await conexion.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM config_preferencias WHERE negocio_id = @negocioId AND clave = @clave;",
                new { negocioId, clave });

            if (valor == null)
            {
                await conexion.ExecuteAsync(
                    "DELETE FROM config_preferencias WHERE negocio_id = @negocioId AND clave = @clave;",
                    new { negocioId, clave });
            }
            else if (existe > 0)
            {
                await conexion.ExecuteAsync(
                    "UPDATE config_preferencias SET valor = @valor, actualizado_en = CURRENT_TIMESTAMP WHERE negocio_id = @negocioId AND clave = @clave;",
                    new { negocioId, clave, valor = new DbString { Value = valor, Length = valor.Length } });
            }
            else
            {
                await conexion.ExecuteAsync(
                    "INSERT INTO config_preferencias (negocio_id, clave, valor) VALUES (@negocioId, @clave, @valor);",
                    new { negocioId, clave, valor = new DbString { Value = valor, Length = valor.Length } });
            }
        }

        public async Task GuardarPreferenciasLoteAsync(string negocioId, IDictionary<string, string?> preferencias)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // All writes share one transaction, so the database applies the whole batch or none of
            // it. The cache is updated only after the commit succeeds. An empty
            // dictionary commits an empty transaction.
            await using var transaccion = await conexion.BeginTransactionAsync();

            // For each key this makes the same three-way choice as GuardarPreferenciaAsync.
            // Example: {"a": "1", "b": null} upserts a and deletes b, and after the commit caches
            // a and removes b.
            foreach (var kvp in preferencias)
            {
                var clave = kvp.Key;
                var valor = kvp.Value;

                var existe = await conexion.ExecuteScalarAsync<int>(@"
                        SELECT COUNT(1) 
                        FROM config_preferencias 
                        WHERE negocio_id = @negocioId AND clave = @clave;",
                    new { negocioId, clave }, transaccion);

                if (valor == null)
                {
                    await conexion.ExecuteAsync(
                        @"DELETE FROM config_preferencias WHERE negocio_id = @negocioId AND clave = @clave;",
                        new { negocioId, clave }, transaccion);
                }
                else if (existe > 0)
                {
                    await conexion.ExecuteAsync(@"
                            UPDATE config_preferencias
                            SET valor = @valor,
                                actualizado_en = CURRENT_TIMESTAMP
                            WHERE negocio_id = @negocioId AND clave = @clave;",
                        new { negocioId, clave, valor = new DbString { Value = valor, Length = valor.Length } }, transaccion);
                }
                else
                {
                    await conexion.ExecuteAsync(@"
                            INSERT INTO config_preferencias (negocio_id, clave, valor)
                            VALUES (@negocioId, @clave, @valor);",
                        new { negocioId, clave, valor = new DbString { Value = valor, Length = valor.Length } }, transaccion);
                }
            }

            await transaccion.CommitAsync();

            foreach (var kvp in preferencias)
            {
                if (kvp.Value == null)
                    _cache.TryRemove($"{negocioId}:{kvp.Key}", out _);
                else
                    _cache[$"{negocioId}:{kvp.Key}"] = kvp.Value;
            }
        }

        /// <summary>
        /// The prefix becomes a LIKE pattern with a trailing %, so "ventas." matches "ventas.x",
        /// and a % or _ inside the prefix acts as a wildcard. Dapper fills the tuple by column
        /// position, clave then valor. ToDictionary throws if two rows share a clave. Every
        /// returned entry, nulls included, overwrites its cache entry.
        /// </summary>
        public async Task<Dictionary<string, string?>> ObtenerTodasPorModuloAsync(string negocioId, string prefijoModulo)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var filas = await conexion.QueryAsync<(string Clave, string? Valor)>(
                "SELECT clave, valor FROM config_preferencias WHERE negocio_id = @negocioId AND clave LIKE @patron;",
                new { negocioId, patron = prefijoModulo + "%" });

            var dict = filas.ToDictionary(r => r.Clave, r => r.Valor);
            foreach (var kvp in dict)
                _cache[$"{negocioId}:{kvp.Key}"] = kvp.Value;

            return dict;
        }
    }
}
