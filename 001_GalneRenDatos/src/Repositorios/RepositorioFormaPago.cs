/*
 * Stores and reads a business's payment-method catalog in the catalogo_formas_pago table through
 * Dapper, opening a fresh connection from IConexionBD in each method and disposing it when the
 * method ends. Deletion is soft: it stamps eliminado_en, and each read, the update and the key
 * check skip rows where that column is set. Seeding writes a fixed set of six default methods only
 * for a business with no live rows. Inserts and updates take their values from a
 * FormaPagoPersonalizada, and the key lookups normalize the key they are given before comparing.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios
{
    public class RepositorioFormaPago : IRepositorioFormaPago
    {
        /// <summary>
        /// Connection factory shared by all methods; each call asks it for a new open connection
        /// rather than holding one.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioFormaPago(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        public async Task SembrarFormasPagoPredeterminadasAsync(string negocioId)
        {
            // Seeding runs only when the business has no live payment methods; once any exist,
            // even only custom ones, the defaults are not added.
            using var conexion = await _conexion.AbrirConexionAsync();

            // Verificar si ya existen formas de pago para este negocio
            var totalFormas = await conexion.ExecuteScalarAsync<int>("SELECT COUNT(1) FROM catalogo_formas_pago WHERE negocio_id = @NegocioId AND eliminado_en IS NULL;", new { NegocioId = negocioId });

            // Rows marked deleted are not counted, so a business whose methods were all
            // soft-deleted is seeded again.
            if (totalFormas > 0) return;

            // The two transfer-style entries start inactive (activo 0), and only the last one has
            // esSistema 0. The nested datos tuple carries the ordering, flags and terminal fields
            // that are read through fp.datos below.
            var predeterminadas = new[] {
                (clave: "efectivo", nombre: "Efectivo", icono: "Money24", atajo: "F1", permiteCambio: 1, requiereReferencia: 0, esCredito: 0, datos: (orden: 1, activo: 1, esSistema: 1, claveSat: "01", requiereTerminal: 0, proveedorTerminal: "predeterminado")),
                (clave: "tarjeta_debito", nombre: "Tarjeta de Débito", icono: "Payment24", atajo: "F2", permiteCambio: 0, requiereReferencia: 1, esCredito: 0, datos: (orden: 2, activo: 1, esSistema: 1, claveSat: "28", requiereTerminal: 1, proveedorTerminal: "predeterminado")),
                (clave: "tarjeta_credito", nombre: "Tarjeta de Crédito", icono: "Payment24", atajo: "F3", permiteCambio: 0, requiereReferencia: 1, esCredito: 0, datos: (orden: 3, activo: 1, esSistema: 1, claveSat: "04", requiereTerminal: 1, proveedorTerminal: "predeterminado")),
                (clave: "credito", nombre: "Crédito Cliente", icono: "PersonMoney24", atajo: "F4", permiteCambio: 0, requiereReferencia: 0, esCredito: 1, datos: (orden: 4, activo: 1, esSistema: 1, claveSat: "99", requiereTerminal: 0, proveedorTerminal: "predeterminado")),
                (clave: "transferencia", nombre: "Transferencia SPEI", icono: "Receipt24", atajo: (string?)null, permiteCambio: 0, requiereReferencia: 1, esCredito: 0, datos: (orden: 5, activo: 0, esSistema: 1, claveSat: "03", requiereTerminal: 0, proveedorTerminal: "predeterminado")),
                (clave: "vales", nombre: "Vales de Despensa", icono: "Tag24", atajo: (string?)null, permiteCambio: 0, requiereReferencia: 1, esCredito: 0, datos: (orden: 6, activo: 0, esSistema: 0, claveSat: "08", requiereTerminal: 0, proveedorTerminal: "predeterminado"))
            };

            // Taken once so all six seeded rows share the same creado_en.
            var ahoraUtc = DateTime.UtcNow;

            foreach (var fp in predeterminadas)
            {
                // UPDATE OR INSERT with MATCHING (negocio_id, clave) updates a row that already
                // has this business and key instead of adding a second one. Such a row can only be
                // soft-deleted, because the count above was zero; it gets a new forma_pago_id, and
                // it stays deleted because eliminado_en is not among the written columns.
                var sql = @"
            UPDATE OR INSERT INTO catalogo_formas_pago (
                forma_pago_id, negocio_id, clave, nombre, icono, clave_sat, atajo_teclado,
                permite_cambio, requiere_referencia, requiere_terminal, proveedor_terminal, es_credito, orden, activo, es_sistema, creado_en
            ) VALUES (
                @Id, @NegocioId, @Clave, @Nombre, @Icono, @ClaveSat, @AtajoTeclado,
                @PermiteCambio, @RequiereReferencia, @RequiereTerminal, @ProveedorTerminal, @EsCredito, @Orden, @Activo, @EsSistema, @CreadoEn
            )
            MATCHING (negocio_id, clave);";

                // "N" formats the Guid as 32 hex digits without hyphens. Each row is written by
                // its own statement, so rows written before a failing one remain and the count
                // check makes later calls return early.
                var objeto = new
                {
                    Id = Guid.NewGuid().ToString("N"),
                    NegocioId = negocioId,
                    Clave = fp.clave,
                    Nombre = fp.nombre,
                    Icono = fp.icono,
                    ClaveSat = fp.datos.claveSat,
                    AtajoTeclado = fp.atajo,
                    PermiteCambio = fp.permiteCambio,
                    RequiereReferencia = fp.requiereReferencia,
                    RequiereTerminal = fp.datos.requiereTerminal,
                    ProveedorTerminal = fp.datos.proveedorTerminal,
                    EsCredito = fp.esCredito,
                    Orden = fp.datos.orden,
                    Activo = fp.datos.activo,
                    EsSistema = fp.datos.esSistema,
                    CreadoEn = ahoraUtc
                };

                await conexion.ExecuteAsync(sql, objeto);
            }
        }

        /// <summary>
        /// Returns live rows for the business sorted by orden and then by nombre. With soloActivas
        /// set, rows with activo 0 are also dropped, so the two inactive seeded defaults would not
        /// appear.
        /// </summary>
        public async Task<IEnumerable<FormaPagoPersonalizada>> ListarFormasPagoAsync(string negocioId, bool soloActivas = false)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // Only one of two fixed strings is interpolated into the SQL; the caller's value never
            // enters the query text.
            var filtroActivas = soloActivas ? "AND activo = 1" : string.Empty;
            // COALESCE supplies 0 and 'predeterminado' when the terminal columns are NULL, so
            // those properties always get a value. The other columns are aliased to match the
            // entity's property names for Dapper mapping.
            var sql = $@"
            SELECT forma_pago_id AS FormaPagoId,
                   negocio_id AS NegocioId,
                   clave AS Clave,
                   nombre AS Nombre,
                   icono AS Icono,
                   clave_sat AS ClaveSat,
                   atajo_teclado AS AtajoTeclado,
                   permite_cambio AS PermiteCambio,
                   requiere_referencia AS RequiereReferencia,
                   COALESCE(requiere_terminal, 0) AS RequiereTerminal,
                   COALESCE(proveedor_terminal, 'predeterminado') AS ProveedorTerminal,
                   es_credito AS EsCredito,
                   orden AS Orden,
                   activo AS Activo,
                   es_sistema AS EsSistema,
                   creado_en AS CreadoEn,
                   modificado_en AS ModificadoEn,
                   eliminado_en AS EliminadoEn
            FROM catalogo_formas_pago
            WHERE negocio_id = @NegocioId AND eliminado_en IS NULL {filtroActivas}
            ORDER BY orden ASC, nombre ASC;";

            return await conexion.QueryAsync<FormaPagoPersonalizada>(sql, new { NegocioId = negocioId });
        }

        /// <summary>
        /// Returns null when the id is unknown or the row is soft-deleted.
        /// </summary>
        public async Task<FormaPagoPersonalizada?> ObtenerPorIdAsync(string formaPagoId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            return await conexion.QueryFirstOrDefaultAsync<FormaPagoPersonalizada>(@"
            SELECT forma_pago_id AS FormaPagoId,
                   negocio_id AS NegocioId,
                   clave AS Clave,
                   nombre AS Nombre,
                   icono AS Icono,
                   clave_sat AS ClaveSat,
                   atajo_teclado AS AtajoTeclado,
                   permite_cambio AS PermiteCambio,
                   requiere_referencia AS RequiereReferencia,
                   COALESCE(requiere_terminal, 0) AS RequiereTerminal,
                   COALESCE(proveedor_terminal, 'predeterminado') AS ProveedorTerminal,
                   es_credito AS EsCredito,
                   orden AS Orden,
                   activo AS Activo,
                   es_sistema AS EsSistema,
                   creado_en AS CreadoEn,
                   modificado_en AS ModificadoEn,
                   eliminado_en AS EliminadoEn
            FROM catalogo_formas_pago
            WHERE forma_pago_id = @FormaPagoId AND eliminado_en IS NULL;",
                new { FormaPagoId = formaPagoId });
        }

        /// <summary>
        /// The key is trimmed and lower-cased before comparing, so " Efectivo " looks up
        /// "efectivo". A null key becomes a null parameter, which matches no row, and the method
        /// returns null.
        /// </summary>
        public async Task<FormaPagoPersonalizada?> ObtenerPorClaveAsync(string negocioId, string clave)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            return await conexion.QueryFirstOrDefaultAsync<FormaPagoPersonalizada>(@"
            SELECT forma_pago_id AS FormaPagoId,
                   negocio_id AS NegocioId,
                   clave AS Clave,
                   nombre AS Nombre,
                   icono AS Icono,
                   clave_sat AS ClaveSat,
                   atajo_teclado AS AtajoTeclado,
                   permite_cambio AS PermiteCambio,
                   requiere_referencia AS RequiereReferencia,
                   COALESCE(requiere_terminal, 0) AS RequiereTerminal,
                   COALESCE(proveedor_terminal, 'predeterminado') AS ProveedorTerminal,
                   es_credito AS EsCredito,
                   orden AS Orden,
                   activo AS Activo,
                   es_sistema AS EsSistema,
                   creado_en AS CreadoEn,
                   modificado_en AS ModificadoEn,
                   eliminado_en AS EliminadoEn
            FROM catalogo_formas_pago
            WHERE negocio_id = @NegocioId 
              AND clave = @Clave
              AND eliminado_en IS NULL;",
                new { NegocioId = negocioId, Clave = clave?.Trim().ToLowerInvariant() });
        }

        /// <summary>
        /// Mutates the passed object: it fills in FormaPagoId when that is null or empty and always
        /// overwrites CreadoEn. The returned id is the one written. The key is stored as given, so
        /// it must already be trimmed and lower-case for ObtenerPorClaveAsync and ExisteClaveAsync,
        /// which normalize their argument, to find it.
        /// </summary>
        public async Task<string> GuardarFormaPagoAsync(FormaPagoPersonalizada formaPago)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            if (string.IsNullOrEmpty(formaPago.FormaPagoId))
            {
                formaPago.FormaPagoId = Guid.NewGuid().ToString("N");
            }
            formaPago.CreadoEn = DateTime.UtcNow;

            // A plain INSERT without the MATCHING clause used in seeding. Existence checks such as
            // ExisteClaveAsync are the caller's job before this is called.
            await conexion.ExecuteAsync(@"
            INSERT INTO catalogo_formas_pago (
                forma_pago_id, negocio_id, clave, nombre, icono, clave_sat, atajo_teclado,
                permite_cambio, requiere_referencia, requiere_terminal, proveedor_terminal, es_credito, orden, activo, es_sistema, creado_en
            ) VALUES (
                @FormaPagoId, @NegocioId, @Clave, @Nombre, @Icono, @ClaveSat, @AtajoTeclado,
                @PermiteCambio, @RequiereReferencia, @RequiereTerminal, @ProveedorTerminal, @EsCredito, @Orden, @Activo, @EsSistema, @CreadoEn
            );",
                formaPago
            );

            return formaPago.FormaPagoId;
        }

        /// <summary>
        /// Updates the editable columns of a live row. negocio_id, es_sistema and creado_en are not
        /// in the SET list and keep their stored values. The method sets ModificadoEn on the passed
        /// object before writing it.
        /// </summary>
        public async Task<bool> ActualizarFormaPagoAsync(FormaPagoPersonalizada formaPago)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            formaPago.ModificadoEn = DateTime.UtcNow;

            var filasAfectadas = await conexion.ExecuteAsync(@"
            UPDATE catalogo_formas_pago
            SET clave = @Clave,
                nombre = @Nombre,
                icono = @Icono,
                clave_sat = @ClaveSat,
                atajo_teclado = @AtajoTeclado,
                permite_cambio = @PermiteCambio,
                requiere_referencia = @RequiereReferencia,
                requiere_terminal = @RequiereTerminal,
                proveedor_terminal = @ProveedorTerminal,
                es_credito = @EsCredito,
                orden = @Orden,
                activo = @Activo,
                modificado_en = @ModificadoEn
            WHERE forma_pago_id = @FormaPagoId AND eliminado_en IS NULL;",
                formaPago
            );

            // False when no live row has this id, including a soft-deleted one.
            return filasAfectadas > 0;
        }

        /// <summary>
        /// Soft delete: the row keeps its data but gets eliminado_en and activo 0, which hides it
        /// from every read here.
        /// </summary>
        public async Task<bool> EliminarFormaPagoAsync(string formaPagoId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // The WHERE clause does not exclude rows already deleted, so repeating the call still
            // matches, replaces the timestamp and returns true.
            var filasAfectadas = await conexion.ExecuteAsync(@"
            UPDATE catalogo_formas_pago
            SET eliminado_en = @EliminadoEn, activo = 0
            WHERE forma_pago_id = @FormaPagoId;",
                new { FormaPagoId = formaPagoId, EliminadoEn = DateTime.UtcNow }
            );

            return filasAfectadas > 0;
        }

        /// <summary>
        /// Tells whether a live row in the business already uses the normalized key. excluirId
        /// leaves one row out of the count; for example, renaming row A to "vales" while only A has
        /// that key counts 0 and returns false. With a null excluirId, all live rows are counted.
        /// </summary>
        public async Task<bool> ExisteClaveAsync(string clave, string negocioId, string? excluirId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var total = await conexion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM catalogo_formas_pago
            WHERE negocio_id = @NegocioId
              AND clave = @Clave
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR forma_pago_id != @ExcluirId);",
                new { Clave = clave?.Trim().ToLowerInvariant(), NegocioId = negocioId, ExcluirId = excluirId }
            );

            return total > 0;
        }
    }
}
