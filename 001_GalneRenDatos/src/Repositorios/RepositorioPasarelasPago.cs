/*
 * Stores and reads payment gateway settings in the config_pasarelas_pago table through Dapper, one
 * row per account with its provider, branch, flags and credentials JSON. Every method opens its
 * own connection from the injected IConexionBD and disposes it when done, so no connection or
 * state is kept between calls. Reads load rows into the private DtoFilaPasarelaSql, whose property
 * names match the SQL aliases, and MapearEntidad turns each row into a PasarelaPagoConfiguracion.
 * Writes run inside a transaction that is committed after the statement succeeds. GuardarAsync
 * chooses between UPDATE and INSERT by first counting rows with the same id.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Datos.Repositorios
{
    public class RepositorioPasarelasPago : IRepositorioPasarelasPago
    {
        private readonly IConexionBD _conexion;

        public RepositorioPasarelasPago(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Returns the business's rows across all branches, ordered by account name, or an empty
        /// list for an unknown negocioId. ToList materializes the result, so the caller gets a
        /// finished collection after the connection is disposed.
        /// </summary>
        public async Task<IEnumerable<PasarelaPagoConfiguracion>> ListarPorNegocioAsync(string negocioId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var resultados = await conexion.QueryAsync<DtoFilaPasarelaSql>(@"
            SELECT 
                pasarela_id        AS PasarelaId,
                negocio_id         AS NegocioId,
                sucursal_id        AS SucursalId,
                proveedor          AS ProveedorTexto,
                nombre_cuenta      AS NombreCuenta,
                activo             AS Activo,
                modo_pruebas       AS ModoPruebas,
                credenciales_json  AS CredencialesJson,
                creado_en          AS CreadoEn,
                modificado_en      AS ModificadoEn
            FROM config_pasarelas_pago
            WHERE negocio_id = @negocioId
            ORDER BY nombre_cuenta ASC;",
                new { negocioId });

            return resultados.Select(MapearEntidad).ToList();
        }

        /// <summary>
        /// Returns null when no row has this id.
        /// </summary>
        public async Task<PasarelaPagoConfiguracion?> ObtenerPorIdAsync(string pasarelaId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var fila = await conexion.QueryFirstOrDefaultAsync<DtoFilaPasarelaSql>(@"
            SELECT 
                pasarela_id        AS PasarelaId,
                negocio_id         AS NegocioId,
                sucursal_id        AS SucursalId,
                proveedor          AS ProveedorTexto,
                nombre_cuenta      AS NombreCuenta,
                activo             AS Activo,
                modo_pruebas       AS ModoPruebas,
                credenciales_json  AS CredencialesJson,
                creado_en          AS CreadoEn,
                modificado_en      AS ModificadoEn
            FROM config_pasarelas_pago
            WHERE pasarela_id = @pasarelaId;",
                new { pasarelaId });

            return fila != null ? MapearEntidad(fila) : null;
        }

        /// <summary>
        /// Picks one provider's configuration and prefers a branch-specific row over the
        /// business-wide one. The argument is trimmed and lowercased before the query, so a padded
        /// or mixed-case argument still matches a lowercase stored value. With sucursalId given,
        /// rows for that branch and rows with a null branch qualify. NULLS LAST puts the branch row
        /// first, and ROWS 1 keeps only that row. Example: with sucursalId "S2" and rows for "S2"
        /// and for null, the "S2" row is returned; if only the null row exists, that row is
        /// returned. With sucursalId null, every branch qualifies and the lowest sucursal_id wins.
        /// </summary>
        public async Task<PasarelaPagoConfiguracion?> ObtenerPorProveedorAsync(string negocioId, string? sucursalId, string proveedor)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var fila = await conexion.QueryFirstOrDefaultAsync<DtoFilaPasarelaSql>(@"
            SELECT 
                pasarela_id        AS PasarelaId,
                negocio_id         AS NegocioId,
                sucursal_id        AS SucursalId,
                proveedor          AS ProveedorTexto,
                nombre_cuenta      AS NombreCuenta,
                activo             AS Activo,
                modo_pruebas       AS ModoPruebas,
                credenciales_json  AS CredencialesJson,
                creado_en          AS CreadoEn,
                modificado_en      AS ModificadoEn
            FROM config_pasarelas_pago
            WHERE negocio_id = @negocioId
              AND proveedor = @proveedor
              AND (@sucursalId IS NULL OR sucursal_id = @sucursalId OR sucursal_id IS NULL)
            ORDER BY sucursal_id NULLS LAST ROWS 1;",
                new 
                { 
                    negocioId, 
                    sucursalId, 
                    proveedor = proveedor?.Trim().ToLowerInvariant() 
                });

            return fila != null ? MapearEntidad(fila) : null;
        }

        /// <summary>
        /// Inserts or updates by id and returns the id. It changes the passed entity: a blank
        /// PasarelaId gets a new Guid in the 32-hex-digit "N" form, ModificadoEn is always set to
        /// the current UTC time, and CreadoEn is set only while still default, so an existing
        /// creation time is kept.
        /// </summary>
        public async Task<string> GuardarAsync(PasarelaPagoConfiguracion pasarela)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            await using var tx = await conexion.BeginTransactionAsync();

            if (string.IsNullOrWhiteSpace(pasarela.PasarelaId))
            {
                pasarela.PasarelaId = Guid.NewGuid().ToString("N");
            }

            pasarela.ModificadoEn = DateTime.UtcNow;
            if (pasarela.CreadoEn == default)
            {
                pasarela.CreadoEn = DateTime.UtcNow;
            }

            // The count runs on the transaction, so the existence check and the write that follows
            // share one transactional view.
            var existe = await conexion.ExecuteScalarAsync<int>(@"SELECT COUNT(1) FROM config_pasarelas_pago WHERE pasarela_id = @PasarelaId;", 
                new { PasarelaId = pasarela.PasarelaId }, tx);

            if (existe > 0)
            {
                // An update changes only the name, the flags, the credentials and the modification
                // time. The business, branch, provider and CreadoEn of an existing row stay as
                // stored, whatever the entity holds.
                const string sqlUpdate = @"
                UPDATE config_pasarelas_pago
                SET nombre_cuenta = @NombreCuenta,
                    activo = @Activo,
                    modo_pruebas = @ModoPruebas,
                    credenciales_json = @CredencialesJson,
                    modificado_en = @ModificadoEn
                WHERE pasarela_id = @PasarelaId;";

                // Booleans are sent as 1 or 0 to match the integer columns that MapearEntidad
                // reads back. DbString sets the credentials parameter's size to the text's length,
                // and a null value gets length 0.
                await conexion.ExecuteAsync(sqlUpdate, new
                {
                    pasarela.NombreCuenta,
                    Activo = pasarela.Activo ? 1 : 0,
                    ModoPruebas = pasarela.ModoPruebas ? 1 : 0,
                    CredencialesJson = new DbString { Value = pasarela.CredencialesJson, Length = pasarela.CredencialesJson?.Length ?? 0 },
                    pasarela.ModificadoEn,
                    pasarela.PasarelaId
                }, tx);
            }
            else
            {
                const string sqlInsert = @"
                INSERT INTO config_pasarelas_pago (
                    pasarela_id, negocio_id, sucursal_id, proveedor, nombre_cuenta,
                    activo, modo_pruebas, credenciales_json, creado_en, modificado_en
                ) VALUES (
                    @PasarelaId, @NegocioId, @SucursalId, @Proveedor, @NombreCuenta,
                    @Activo, @ModoPruebas, @CredencialesJson, @CreadoEn, @ModificadoEn
                );";

                // The provider column is written from ProveedorClave, while reads derive the enum
                // Proveedor from the same column in MapearEntidad.
                await conexion.ExecuteAsync(sqlInsert, new
                {
                    pasarela.PasarelaId,
                    pasarela.NegocioId,
                    pasarela.SucursalId,
                    Proveedor = pasarela.ProveedorClave,
                    pasarela.NombreCuenta,
                    Activo = pasarela.Activo ? 1 : 0,
                    ModoPruebas = pasarela.ModoPruebas ? 1 : 0,
                    CredencialesJson = new DbString { Value = pasarela.CredencialesJson, Length = pasarela.CredencialesJson?.Length ?? 0 },
                    pasarela.CreadoEn,
                    pasarela.ModificadoEn
                }, tx);
            }

            // If any statement throws before this commit, the transaction is disposed uncommitted
            // and the write does not persist.
            await tx.CommitAsync();
            // The null-forgiving operator rests on the assignment at the top, which fills a blank
            // id.
            return pasarela.PasarelaId!;
        }

        /// <summary>
        /// Returns true if a row was removed and false if the id did not exist.
        /// </summary>
        public async Task<bool> EliminarAsync(string pasarelaId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            await using var tx = await conexion.BeginTransactionAsync();

            var filas = await conexion.ExecuteAsync(
                "DELETE FROM config_pasarelas_pago WHERE pasarela_id = @pasarelaId;",
                new { pasarelaId }, tx);

            await tx.CommitAsync();
            return filas > 0;
        }

        /// <summary>
        /// Returns true when at least one row was deleted.
        /// </summary>
        public async Task<bool> EliminarPorProveedorAsync(string negocioId, string? sucursalId, string proveedor)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            await using var tx = await conexion.BeginTransactionAsync();

            // With a branch given, this deletes only that branch's row for the provider. With
            // sucursalId null, it deletes the provider's rows in every branch.
            // The proveedor value is compared exactly as passed.
            var filas = await conexion.ExecuteAsync(@"
            DELETE FROM config_pasarelas_pago 
            WHERE negocio_id = @negocioId 
              AND proveedor = @proveedor
              AND (@sucursalId IS NULL OR sucursal_id = @sucursalId);",
                new { negocioId, sucursalId, proveedor }, tx);

            await tx.CommitAsync();
            return filas > 0;
        }

        /// <summary>
        /// The provider text is trimmed and lowercased before the switch, so " Clip " maps to Clip,
        /// while any other text, or null, maps to Ninguno. Activo and ModoPruebas become true only
        /// for exactly 1, so a stored 2 reads as false.
        /// </summary>
        private static PasarelaPagoConfiguracion MapearEntidad(DtoFilaPasarelaSql fila)
        {
            var proveedor = fila.ProveedorTexto?.Trim().ToLowerInvariant() switch
            {
                "mercado_pago" => ProveedorTerminalPago.MercadoPago,
                "clip" => ProveedorTerminalPago.Clip,
                "getnet" => ProveedorTerminalPago.Getnet,
                _ => ProveedorTerminalPago.Ninguno
            };

            return new PasarelaPagoConfiguracion
            {
                PasarelaId = fila.PasarelaId,
                NegocioId = fila.NegocioId,
                SucursalId = fila.SucursalId,
                Proveedor = proveedor,
                NombreCuenta = fila.NombreCuenta,
                Activo = fila.Activo == 1,
                ModoPruebas = fila.ModoPruebas == 1,
                CredencialesJson = fila.CredencialesJson,
                CreadoEn = fila.CreadoEn,
                ModificadoEn = fila.ModificadoEn
            };
        }

        /// <summary>
        /// Dapper fills these properties by matching the SQL column aliases, so renaming one means
        /// changing the alias in all three SELECTs. The flags stay ints here and become booleans in
        /// MapearEntidad.
        /// </summary>
        private sealed class DtoFilaPasarelaSql
        {
            public string PasarelaId { get; set; } = string.Empty;

            public string NegocioId { get; set; } = string.Empty;

            public string? SucursalId { get; set; }

            public string ProveedorTexto { get; set; } = string.Empty;

            public string NombreCuenta { get; set; } = string.Empty;

            public int Activo { get; set; }

            public int ModoPruebas { get; set; }

            public string CredencialesJson { get; set; } = string.Empty;

            public DateTime CreadoEn { get; set; }

            /// <summary>
            /// The only nullable timestamp: a row without a modification time reads as null.
            /// </summary>
            public DateTime? ModificadoEn { get; set; }
        }
    }
}
