/*
 * Reads and writes supplier rows in compras_proveedores through Dapper, scoped by business where
 * the query filters on negocio_id and treating rows with eliminado_en set as deleted. Each method
 * opens its own connection from the shared IConexionBD and disposes it when the method returns, so
 * calls carry no state between them. On a Firebird engine, inserts and successful updates also
 * upsert a matching row into catalogo_proveedores. The count and existence checks let callers test
 * for links and duplicates before saving or deleting.
 */
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Implements IRepositorioProveedor with hand-written SQL that maps snake_case columns to the
    /// entity properties through AS aliases.
    /// </summary>
    public class RepositorioProveedor : IRepositorioProveedor
    {
        /// <summary>
        /// Source of connections and of the engine type that decides whether the catalog table is
        /// kept in step.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioProveedor(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Lists active suppliers of one business ordered by razon_social; soft-deleted rows are
        /// left out, and an unknown business gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<Proveedor>> ListarProveedoresAsync(string negocioId)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();
            return await transaccion.QueryAsync<Proveedor>(@"
            SELECT proveedor_id AS ProveedorId, negocio_id AS NegocioId, rfc, razon_social AS RazonSocial,
                   nombre_contacto AS NombreContacto, telefono, email, direccion, dias_credito AS DiasCredito,
                   activo, creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM compras_proveedores
            WHERE negocio_id = @NegocioId AND eliminado_en IS NULL
            ORDER BY razon_social ASC;", new { NegocioId = negocioId });
        }

        /// <summary>
        /// Looks up by id alone, with no business filter, and yields null when the id is missing or
        /// the row is soft-deleted.
        /// </summary>
        public async Task<Proveedor?> ObtenerProveedorPorIdAsync(string proveedorId)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();
            return await transaccion.QueryFirstOrDefaultAsync<Proveedor>(@"
            SELECT proveedor_id AS ProveedorId, negocio_id AS NegocioId, rfc, razon_social AS RazonSocial,
                   nombre_contacto AS NombreContacto, telefono, email, direccion, dias_credito AS DiasCredito,
                   activo, creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM compras_proveedores
            WHERE proveedor_id = @ProveedorId AND eliminado_en IS NULL;", new { ProveedorId = proveedorId });
        }

        public async Task<string> GuardarProveedorAsync(Proveedor proveedor)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();

            // Only a null or empty id gets a new one, so a caller-supplied id is inserted as
            // given.
            if (string.IsNullOrEmpty(proveedor.ProveedorId))
            {
                // Format "N" gives 32 hex digits with no hyphens; the generated id is written back
                // into the passed object as well as returned.
                proveedor.ProveedorId = Guid.NewGuid().ToString("N");
            }

            // Overwrites any CreadoEn the caller set; ModificadoEn and EliminadoEn are not in the
            // insert, so they are left to the database.
            proveedor.CreadoEn = DateTime.UtcNow;

            await transaccion.ExecuteAsync(@"
            INSERT INTO compras_proveedores (
                proveedor_id, negocio_id, rfc, razon_social, nombre_contacto, telefono,
                email, direccion, dias_credito, activo, creado_en
            ) VALUES (
                @ProveedorId, @NegocioId, @Rfc, @RazonSocial, @NombreContacto, @Telefono,
                @Email, @Direccion, @DiasCredito, @Activo, @CreadoEn
            );", proveedor);

            // UPDATE OR INSERT ... MATCHING is Firebird syntax, so this sync runs only on that
            // engine; the catalog's nombre column receives RazonSocial.
            if (_conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird)
            {
                await transaccion.ExecuteAsync(@"
                UPDATE OR INSERT INTO catalogo_proveedores (proveedor_id, negocio_id, nombre, rfc, telefono, email, direccion)
                VALUES (@ProveedorId, @NegocioId, @RazonSocial, @Rfc, @Telefono, @Email, @Direccion)
                MATCHING (proveedor_id);", proveedor);
            }

            return proveedor.ProveedorId;
        }

        public async Task<bool> ActualizarProveedorAsync(Proveedor proveedor)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();

            // Set before the UPDATE so the same value is sent to the database, and it stays on the
            // object even when no row matches.
            proveedor.ModificadoEn = DateTime.UtcNow;

            // negocio_id is not in the SET list, so an update cannot move a supplier to another
            // business; soft-deleted rows are not touched.
            int filas = await transaccion.ExecuteAsync(@"
            UPDATE compras_proveedores
            SET rfc = @Rfc,
                razon_social = @RazonSocial,
                nombre_contacto = @NombreContacto,
                telefono = @Telefono,
                email = @Email,
                direccion = @Direccion,
                dias_credito = @DiasCredito,
                activo = @Activo,
                modificado_en = @ModificadoEn
            WHERE proveedor_id = @ProveedorId AND eliminado_en IS NULL;", proveedor);

            // The catalog is synced only when a live row was really updated, so an unknown or
            // deleted id does not create a catalog entry.
            if (filas > 0 && _conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird)
            {
                await transaccion.ExecuteAsync(@"
                UPDATE OR INSERT INTO catalogo_proveedores (proveedor_id, negocio_id, nombre, rfc, telefono, email, direccion)
                VALUES (@ProveedorId, @NegocioId, @RazonSocial, @Rfc, @Telefono, @Email, @Direccion)
                MATCHING (proveedor_id);", proveedor);
            }

            return filas > 0;
        }

        public async Task<bool> EliminarProveedorAsync(string proveedorId)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();

            // The WHERE has no eliminado_en filter, so a row already marked deleted matches again,
            // gets a new eliminado_en and still returns true.
            int filas = await transaccion.ExecuteAsync(@"
            UPDATE compras_proveedores
            SET eliminado_en = @EliminadoEn, activo = 0
            WHERE proveedor_id = @ProveedorId;", new
            {
                ProveedorId = proveedorId,
                EliminadoEn = DateTime.UtcNow
            });

            return filas > 0;
        }

        public async Task<IEnumerable<Proveedor>> BuscarProveedoresAsync(string termino, string negocioId)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();

            // ROWS 50 is Firebird syntax that caps the result at the first 50 suppliers by
            // razon_social.
            string sql = @"
            SELECT proveedor_id AS ProveedorId, negocio_id AS NegocioId, rfc, razon_social AS RazonSocial,
                   nombre_contacto AS NombreContacto, telefono, email, direccion, dias_credito AS DiasCredito,
                   activo, creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM compras_proveedores
            WHERE negocio_id = @NegocioId
              AND eliminado_en IS NULL
              AND (razon_social LIKE @Termino OR rfc LIKE @Termino OR nombre_contacto LIKE @Termino OR telefono LIKE @Termino)
            ORDER BY razon_social ASC
            ROWS 50;";

            // The term is wrapped as a contains pattern, e.g. "ab" becomes "%ab%" and matches
            // "Tabasco"; a null term becomes "%%", which matches any non-null value in the four
            // columns.
            return await transaccion.QueryAsync<Proveedor>(sql, new
            {
                NegocioId = negocioId,
                Termino = $"%{termino}%"
            });
        }

        /// <summary>
        /// Verifica si un proveedor tiene productos asociados.
        /// </summary>
        public async Task<int> ContarProductosPorProveedorAsync(string proveedorId)
        {
            // Returns the number of live products pointing at the supplier rather than a flag, so
            // callers compare it with zero themselves.
            await using var transaccion = await _conexion.AbrirConexionAsync();
            return await transaccion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM catalogo_productos
            WHERE proveedor_id = @proveedorId AND eliminado_en IS NULL;", new { proveedorId });
        }

        /// <summary>
        /// Verifica si un proveedor tiene órdenes de compra asociadas.
        /// </summary>
        public async Task<int> ContarComprasPorProveedorAsync(string proveedorId)
        {
            // Same pattern as the product count, but against purchase orders; soft-deleted orders
            // are not counted.
            await using var transaccion = await _conexion.AbrirConexionAsync();
            return await transaccion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM compras_ordenes
            WHERE proveedor_id = @proveedorId AND eliminado_en IS NULL;", new { proveedorId });
        }

        /// <summary>
        /// Verifica si ya existe un proveedor con la misma razón social en el negocio.
        /// </summary>
        public async Task<bool> ExisteRazonSocialAsync(string razonSocial, string negocioId, string? proveedorIdExcluir = null)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();
            // Both sides are trimmed and lowercased, so " ACME " matches a stored "acme"; a null
            // name sends NULL, which never compares equal, giving false.
            int count = await transaccion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM compras_proveedores
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(razon_social)) = @RazonSocial
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR proveedor_id != @ExcluirId);",
                new { NegocioId = negocioId, RazonSocial = razonSocial?.Trim().ToLowerInvariant(), ExcluirId = string.IsNullOrWhiteSpace(proveedorIdExcluir) ? null : proveedorIdExcluir });
            return count > 0;
        }

        /// <summary>
        /// Verifica si ya existe un proveedor con el mismo RFC en el negocio.
        /// </summary>
        public async Task<bool> ExisteRfcAsync(string rfc, string negocioId, string? proveedorIdExcluir = null)
        {
            await using var transaccion = await _conexion.AbrirConexionAsync();
            // Suppliers with no RFC are skipped, so several suppliers may share an empty RFC
            // without being flagged as duplicates.
            int count = await transaccion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM compras_proveedores
            WHERE negocio_id = @NegocioId
              AND rfc IS NOT NULL
              AND LOWER(TRIM(rfc)) = @Rfc
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR proveedor_id != @ExcluirId);",
                new { NegocioId = negocioId, Rfc = rfc?.Trim().ToLowerInvariant(), ExcluirId = string.IsNullOrWhiteSpace(proveedorIdExcluir) ? null : proveedorIdExcluir });
            return count > 0;
        }
    }
}
