/*
 * Reads and writes the business, branch and cash-register (caja) configuration rows with Dapper,
 * opening a fresh connection from the injected IConexionBD in every public method. Several read
 * methods fall back to entities built from ConfiguracionConexionLocal when the database call
 * throws or, for the business and the main branch, finds nothing. This lets a terminal flagged
 * EsCajaAdicional keep working. The three update methods write the saved ids and names back into
 * that local configuration. Creating a branch inserts the row and provisions it through
 * AprovisionarOperatividadSucursalEnTransaccionAsync in one transaction. Removing one first passes
 * ValidarBajaSucursalAsync, then soft-deletes it or, when it has no operational history,
 * hard-deletes it.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Implements IRepositorioNegocio. The only field is the connection source, so nothing is carried
/// from one call to the next, and each method opens and disposes its own connection.
/// </summary>
public class RepositorioNegocio : IRepositorioNegocio
{
    /// <summary>
    /// Source of open connections. Each method awaits AbrirConexionAsync and disposes the result
    /// itself, either with using or in a finally block.
    /// </summary>
    private readonly IConexionBD _conexion;

    /// <summary>
    /// Only stores the connection source; no connection is opened here, so building the repository
    /// does not touch the database.
    /// </summary>
    public RepositorioNegocio(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Returns a business, trying in order: the row matching negocioId (or the local config's
    /// NegocioId when none is passed), then the newest non-deleted row, then, for an additional
    /// terminal, an entity built from local config, and otherwise null. Example: a saved id that no
    /// longer exists in config_negocios makes the first query return null. The second query then
    /// returns the most recently created row, whose logo path is resolved before it is returned.
    /// </summary>
    public async Task<GalneRen.Nucleo.Dominio.Entidades.Negocio?> ObtenerNegocioAsync(string? negocioId = null)
    {
        // Intentar obtener el NegocioId desde la configuración local si no se provee
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            // Config is consulted only when the caller gives no usable id, so a caller-supplied id
            // always takes precedence over the saved one.
            var config = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
            if (!string.IsNullOrWhiteSpace(config.NegocioId))
            {
                negocioId = config.NegocioId;
            }
        }

        // Primero intentar leer desde base de datos local
        try
        {
            // The using disposes this connection when the try block exits, so it is already closed
            // when the config fallback below runs.
            using var conexion = await _conexion.AbrirConexionAsync();
            // With negocioId null, the parameter test switches the id filter off, and ORDER BY
            // creado_en DESC with ROWS 1 returns the most recently created non-deleted business.
            var neg = await conexion.QueryFirstOrDefaultAsync<GalneRen.Nucleo.Dominio.Entidades.Negocio>(
                @"SELECT 
                    negocio_id    AS NegocioId,
                    nombre        AS Nombre,
                    rfc           AS Rfc,
                    razon_social  AS RazonSocial,
                    codigo_postal AS CodigoPostal,
                    regimen_fiscal AS RegimenFiscal,
                    telefono      AS Telefono,
                    logo_path     AS LogoPath,
                    moneda        AS Moneda,
                    zona_horaria  AS ZonaHoraria,
                    formato_fecha AS FormatoFecha,
                    activo        AS Activo,
                    creado_en     AS CreadoEn,
                    modificado_en AS ModificadoEn,
                    eliminado_en  AS EliminadoEn
                FROM config_negocios
                WHERE eliminado_en IS NULL
                  AND (@negocioId IS NULL OR negocio_id = @negocioId)
                ORDER BY creado_en DESC ROWS 1;",
                new { negocioId }
            );

            // A found row still passes through AsegurarLogoLocalAsync, which may repoint LogoPath
            // to a local copy, before it is returned.
            if (neg != null)
            {
                await AsegurarLogoLocalAsync(neg, conexion);
                return neg;
            }
            else if (!string.IsNullOrWhiteSpace(negocioId))
            {
                // Si el NegocioId local NO existe en la base local (por ejemplo, cambió de sucursal maestro),
                // obtener el primer negocio disponible en la base de datos local
                var negCualquiera = await conexion.QueryFirstOrDefaultAsync<GalneRen.Nucleo.Dominio.Entidades.Negocio>(
                    @"SELECT 
                        negocio_id    AS NegocioId,
                        nombre        AS Nombre,
                        rfc           AS Rfc,
                        razon_social  AS RazonSocial,
                        codigo_postal AS CodigoPostal,
                        regimen_fiscal AS RegimenFiscal,
                        telefono      AS Telefono,
                        logo_path     AS LogoPath,
                        moneda        AS Moneda,
                        zona_horaria  AS ZonaHoraria,
                        formato_fecha AS FormatoFecha,
                        activo        AS Activo,
                        creado_en     AS CreadoEn,
                        modificado_en AS ModificadoEn,
                        eliminado_en  AS EliminadoEn
                    FROM config_negocios
                    WHERE eliminado_en IS NULL
                    ORDER BY creado_en DESC ROWS 1;"
                );

                // Only reached when a specific id was requested and missing. With no id, the first
                // query had no filter at all, so repeating it unfiltered would give the same null.
                if (negCualquiera != null)
                {
                    await AsegurarLogoLocalAsync(negCualquiera, conexion);
                    return negCualquiera;
                }
            }
        }
        catch
        {
            // El fallback de persistencia local de configuración JSON se realiza de forma silenciosa
        }

        // Fallback: Si estamos en una caja adicional, construir entidad negocio con el NegocioId de la config local
        var confLocal = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
        // Reached after a database exception or when neither query found a row. Terminals that are
        // not additional get null below, and the caller must handle the missing business.
        if (confLocal.EsCajaAdicional)
        {
            // Stays null when the local image folder is missing, holds no image, or cannot be
            // read; the entity is still returned, just without a logo.
            string? logoAdicional = null;
            try
            {
                // This is the same folder where AsegurarLogoLocalAsync writes the decoded logo, so
                // a logo cached during an earlier successful database load can be shown offline.
                var dirLocalAdicional = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GalneRen", "Imagenes", "Negocio");
                
                if (System.IO.Directory.Exists(dirLocalAdicional))
                {
                    // Only these image extensions count, and they are compared without regard to
                    // case, so LOGO.PNG matches as well.
                    var extensiones = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
                    // The file with the latest last-write time wins. Example: with a.png written
                    // earlier and b.jpg written later, b.jpg becomes the logo path.
                    logoAdicional = System.IO.Directory.GetFiles(dirLocalAdicional)
                        .Where(f => extensiones.Contains(System.IO.Path.GetExtension(f)))
                        .OrderByDescending(f => System.IO.File.GetLastWriteTimeUtc(f))
                        .FirstOrDefault();
                }
            }
            catch { }

            // Fixed defaults fill the id and name when the config leaves them blank. Currency and
            // time zone are constants here, and fields such as Rfc or RazonSocial stay unset.
            return new GalneRen.Nucleo.Dominio.Entidades.Negocio
            {
                NegocioId = !string.IsNullOrWhiteSpace(confLocal.NegocioId) ? confLocal.NegocioId : "NEG01",
                Nombre = !string.IsNullOrWhiteSpace(confLocal.NegocioNombre) ? confLocal.NegocioNombre : "GalneRen",
                Moneda = "MXN",
                ZonaHoraria = "Central Standard Time",
                LogoPath = logoAdicional,
                Activo = true
            };
        }

        // Null results only for a terminal that is not EsCajaAdicional and got nothing usable from
        // the database.
        return null;
    }

    /// <summary>
    /// Lists every non-deleted business. Unlike ObtenerNegocioAsync, an exception propagates to the
    /// caller and no local-config fallback exists.
    /// </summary>
    public async Task<IEnumerable<GalneRen.Nucleo.Dominio.Entidades.Negocio>> ListarNegociosAsync()
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        // Ordered oldest first, whereas ObtenerNegocioAsync picks the newest row when it has no
        // id.
        return await conexion.QueryAsync<GalneRen.Nucleo.Dominio.Entidades.Negocio>(
            @"SELECT 
                negocio_id    AS NegocioId,
                nombre        AS Nombre,
                rfc           AS Rfc,
                razon_social  AS RazonSocial,
                codigo_postal AS CodigoPostal,
                regimen_fiscal AS RegimenFiscal,
                telefono      AS Telefono,
                logo_path     AS LogoPath,
                moneda        AS Moneda,
                zona_horaria  AS ZonaHoraria,
                formato_fecha AS FormatoFecha,
                activo        AS Activo,
                creado_en     AS CreadoEn,
                modificado_en AS ModificadoEn,
                eliminado_en  AS EliminadoEn
            FROM config_negocios
            WHERE eliminado_en IS NULL
            ORDER BY creado_en ASC;"
        );
    }

    /// <summary>
    /// Inserts a new business and returns its id. creado_en is stamped with the current UTC time
    /// rather than taken from the entity, and modificado_en and eliminado_en are not written.
    /// </summary>
    public async Task<string> GuardarNegocioAsync(GalneRen.Nucleo.Dominio.Entidades.Negocio negocio)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        // IsNullOrEmpty, not IsNullOrWhiteSpace: an id made only of spaces is kept and inserted as
        // is. Otherwise a 32-character hex Guid is generated and written back into the caller's
        // entity.
        if (string.IsNullOrEmpty(negocio.NegocioId))
            negocio.NegocioId = Guid.NewGuid().ToString("N");

        const string sql = @"
            INSERT INTO config_negocios (
                negocio_id, nombre, rfc, razon_social, codigo_postal, regimen_fiscal, telefono, logo_path,
                moneda, zona_horaria, formato_fecha, activo, creado_en
            ) VALUES (
                @NegocioId, @Nombre, @Rfc, @RazonSocial, @CodigoPostal, @RegimenFiscal, @Telefono, @LogoPath,
                @Moneda, @ZonaHoraria, @FormatoFecha, @Activo, @CreadoEn
            );";

        // The property names here become the @-parameter names Dapper binds, so renaming one
        // without changing the SQL breaks the insert.
        var parametros = new
        {
            negocio.NegocioId,
            negocio.Nombre,
            negocio.Rfc,
            negocio.RazonSocial,
            negocio.CodigoPostal,
            negocio.RegimenFiscal,
            negocio.Telefono,
            negocio.LogoPath,
            negocio.Moneda,
            negocio.ZonaHoraria,
            negocio.FormatoFecha,
            negocio.Activo,
            CreadoEn = DateTime.UtcNow
        };

        await conexion.ExecuteAsync(sql, parametros);
        return negocio.NegocioId;
    }

    /// <summary>
    /// Updates the editable columns of one business by id and reports whether any row changed;
    /// activo, creado_en and eliminado_en are left untouched. On success, this business's id and
    /// name go into the local configuration. After that, ObtenerNegocioAsync called without an
    /// argument, and the additional-terminal fallback, both resolve to it.
    /// </summary>
    public async Task<bool> ActualizarNegocioAsync(GalneRen.Nucleo.Dominio.Entidades.Negocio negocio)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        const string sql = @"
            UPDATE config_negocios SET
                nombre = @Nombre,
                rfc = @Rfc,
                razon_social = @RazonSocial,
                codigo_postal = @CodigoPostal,
                regimen_fiscal = @RegimenFiscal,
                telefono = @Telefono,
                logo_path = @LogoPath,
                moneda = @Moneda,
                zona_horaria = @ZonaHoraria,
                formato_fecha = @FormatoFecha,
                modificado_en = @ModificadoEn
            WHERE negocio_id = @NegocioId;";

        var parametros = new
        {
            negocio.Nombre,
            negocio.Rfc,
            negocio.RazonSocial,
            negocio.CodigoPostal,
            negocio.RegimenFiscal,
            negocio.Telefono,
            negocio.LogoPath,
            negocio.Moneda,
            negocio.ZonaHoraria,
            negocio.FormatoFecha,
            ModificadoEn = DateTime.UtcNow,
            negocio.NegocioId
        };

        // ExecuteAsync returns the affected row count. Zero means the id matched no row, and in
        // that case the local config is not changed.
        var filas = await conexion.ExecuteAsync(sql, parametros);

        if (filas > 0)
        {
            try
            {
                // Config failures are swallowed: the database update has already happened, and the
                // method still reports success.
                var config = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                config.NegocioId = negocio.NegocioId;
                config.NegocioNombre = negocio.Nombre;
                config.Guardar();
            }
            catch { }
        }

        return filas > 0;
    }

    /// <summary>
    /// Lists branches, optionally only those of one business, each with its caja count and an
    /// effective default price list. Any exception becomes an empty sequence, so a caller cannot
    /// tell a failure from having no branches.
    /// </summary>
    public async Task<IEnumerable<GalneRen.Nucleo.Dominio.Entidades.Sucursal>> ListarSucursalesAsync(string? negocioId = null, bool incluirInactivas = false)
    {
        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            // ListaPrecioDefaultId falls back, row by row, to an active predeterminada list of the
            // branch's business when the column is null. TotalCajas counts non-deleted cajas, or
            // every caja when incluirInactivas is set. With incluirInactivas off, only branches
            // that are both active and not deleted appear. The principal branch sorts first, then
            // active before inactive, then by name.
            var sql = @"
                SELECT 
                    s.sucursal_id   AS SucursalId,
                    s.negocio_id    AS NegocioId,
                    s.nombre        AS Nombre,
                    s.prefijo       AS Prefijo,
                    s.direccion     AS Direccion,
                    s.telefono      AS Telefono,
                    s.es_principal  AS EsPrincipal,
                    s.activo        AS Activo,
                    COALESCE(s.lista_precio_default_id, (SELECT FIRST 1 lp.lista_id FROM catalogo_listas_precios lp WHERE lp.negocio_id = s.negocio_id AND lp.es_predeterminada = 1 AND lp.activo = 1)) AS ListaPrecioDefaultId,
                    s.creado_en     AS CreadoEn,
                    s.modificado_en AS ModificadoEn,
                    s.eliminado_en  AS EliminadoEn,
                    (SELECT COUNT(1) FROM config_cajas c WHERE c.sucursal_id = s.sucursal_id AND (@incluirInactivas = 1 OR c.eliminado_en IS NULL)) AS TotalCajas
                FROM config_sucursales s
                WHERE (@incluirInactivas = 1 OR (s.activo = 1 AND s.eliminado_en IS NULL))
                  AND (@negocioId IS NULL OR s.negocio_id = @negocioId)
                ORDER BY s.es_principal DESC, s.activo DESC, s.nombre ASC;";

            // The bool is sent as 1 or 0 because the SQL compares @incluirInactivas = 1.
            return await conexion.QueryAsync<GalneRen.Nucleo.Dominio.Entidades.Sucursal>(sql, new { negocioId, incluirInactivas = incluirInactivas ? 1 : 0 });
        }
        catch
        {
            return Array.Empty<GalneRen.Nucleo.Dominio.Entidades.Sucursal>();
        }
    }

    /// <summary>
    /// Returns the non-deleted branch flagged es_principal, optionally within one business. When
    /// the query throws or finds nothing, an additional terminal gets a branch built from its local
    /// config, and any other terminal gets null.
    /// </summary>
    public async Task<GalneRen.Nucleo.Dominio.Entidades.Sucursal?> ObtenerSucursalPrincipalAsync(string? negocioId = null)
    {
        // Primero intentar leer desde base de datos local
        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            // Uses the same COALESCE as the listing, correlated through the table name because
            // this query has no alias. ROWS 1 returns a single row even if more than one branch is
            // flagged principal.
            var sqlFiltrado = @"
                SELECT 
                    sucursal_id   AS SucursalId,
                    negocio_id    AS NegocioId,
                    nombre        AS Nombre,
                    prefijo       AS Prefijo,
                    direccion     AS Direccion,
                    telefono      AS Telefono,
                    es_principal  AS EsPrincipal,
                    activo        AS Activo,
                    COALESCE(lista_precio_default_id, (SELECT FIRST 1 lp.lista_id FROM catalogo_listas_precios lp WHERE lp.negocio_id = config_sucursales.negocio_id AND lp.es_predeterminada = 1 AND lp.activo = 1)) AS ListaPrecioDefaultId,
                    creado_en     AS CreadoEn,
                    modificado_en AS ModificadoEn,
                    eliminado_en  AS EliminadoEn
                FROM config_sucursales
                WHERE es_principal = 1 
                  AND eliminado_en IS NULL
                  AND (@negocioId IS NULL OR negocio_id = @negocioId) ROWS 1;";

            var suc = await conexion.QueryFirstOrDefaultAsync<GalneRen.Nucleo.Dominio.Entidades.Sucursal>(sqlFiltrado, new { negocioId });
            // A null result falls through to the config fallback below. ObtenerCajaPorIdAsync is
            // different: it returns a null query result directly.
            if (suc != null)
                return suc;
        }
        catch
        {
            // El fallback de persistencia local de configuración JSON se realiza de forma silenciosa
        }

        // Fallback: Si estamos en una caja adicional, construir entidad sucursal con TerminalSucursalId
        var conf = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
        if (conf.EsCajaAdicional)
        {
            // The built branch is always principal and active, and its ids default to SUC01 and
            // NEG01 when the config leaves them blank.
            return new GalneRen.Nucleo.Dominio.Entidades.Sucursal
            {
                SucursalId = !string.IsNullOrWhiteSpace(conf.TerminalSucursalId) ? conf.TerminalSucursalId : "SUC01",
                NegocioId = !string.IsNullOrWhiteSpace(conf.NegocioId) ? conf.NegocioId : "NEG01",
                Nombre = !string.IsNullOrWhiteSpace(conf.TerminalSucursalNombre) ? conf.TerminalSucursalNombre : "Sucursal Principal",
                EsPrincipal = true,
                Activo = true
            };
        }

        return null;
    }

    /// <summary>
    /// Inserts a branch inside one transaction and returns its id; any failure rolls back and
    /// rethrows. Unlike CrearYAprovisionarSucursalAsync, it creates no caja, stock, prices or
    /// promotion links.
    /// </summary>
    public async Task<string> GuardarSucursalAsync(GalneRen.Nucleo.Dominio.Entidades.Sucursal sucursal)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        // The id is generated into the passed entity before any SQL runs, so the later statements
        // and the caller all see the same value.
        if (string.IsNullOrEmpty(sucursal.SucursalId))
            sucursal.SucursalId = Guid.NewGuid().ToString("N");

        // The transaction ties the principal reset to the insert: if the insert fails, the other
        // branches keep their es_principal flags.
        await using var tx = await conexion.BeginTransactionAsync();
        
        try
        {
            // Si se está marcando esta sucursal como principal, desmarcar otras del mismo negocio
            if (sucursal.EsPrincipal)
            {
                // Clears the flag on every branch of the business, and the insert that follows
                // then adds this one as the only principal. Dapper reads @NegocioId from the
                // entity's property.
                await conexion.ExecuteAsync(
                    "UPDATE config_sucursales SET es_principal = 0 WHERE negocio_id = @NegocioId;",
                    sucursal, tx);
            }

            // Asignar automáticamente la primera lista de precios general del negocio si es null o vacío
            if (string.IsNullOrWhiteSpace(sucursal.ListaPrecioDefaultId) && !string.IsNullOrWhiteSpace(sucursal.NegocioId))
            {
                // Takes the lowest orden among the business's active, non-deleted predeterminada
                // lists. The result is null when none exist, and the branch is then saved without
                // a default list.
                var listaDefaultId = await conexion.ExecuteScalarAsync<string?>(
                    @"
                    SELECT FIRST 1 lista_id 
                    FROM catalogo_listas_precios 
                    WHERE negocio_id = @NegocioId AND es_predeterminada = 1 AND activo = 1 AND eliminado_en IS NULL
                    ORDER BY orden ASC;",
                    new { NegocioId = sucursal.NegocioId }, tx);

                if (!string.IsNullOrWhiteSpace(listaDefaultId))
                {
                    // Assigned into the caller's entity, so after the call the entity shows the
                    // list that was stored.
                    sucursal.ListaPrecioDefaultId = listaDefaultId;
                }
            }

            const string sql = @"
                INSERT INTO config_sucursales (
                    sucursal_id, negocio_id, nombre, prefijo, direccion, telefono,
                    es_principal, activo, lista_precio_default_id, creado_en
                ) VALUES (
                    @SucursalId, @NegocioId, @Nombre, @Prefijo, @Direccion, @Telefono,
                    @EsPrincipal, @Activo, @ListaPrecioDefaultId, @ahora
                );";

            var ahora = DateTime.UtcNow;
            await conexion.ExecuteAsync(sql, new
            {
                sucursal.SucursalId,
                sucursal.NegocioId,
                sucursal.Nombre,
                sucursal.Prefijo,
                sucursal.Direccion,
                sucursal.Telefono,
                sucursal.EsPrincipal,
                sucursal.Activo,
                sucursal.ListaPrecioDefaultId,
                ahora
            }, tx);

            // Commit is the last step. An exception before it lands in the catch, which rolls back
            // and rethrows to the caller.
            await tx.CommitAsync();
            return sucursal.SucursalId;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Checks whether another non-deleted branch of the business already uses a name, ignoring case
    /// and surrounding spaces. A blank name or business id returns false without querying. Example:
    /// ' Centro ' is sent as 'centro' and matches a stored 'CENTRO '. sucursalIdExcluir leaves one
    /// branch out, so editing a branch does not collide with its own name.
    /// </summary>
    public async Task<bool> ExisteNombreSucursalAsync(string nombre, string? negocioId, string? sucursalIdExcluir = null)
    {
        if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(nombre))
            return false;

        using var conexion = await _conexion.AbrirConexionAsync();
        // A blank exclusion id is sent as null, so the @ExcluirId IS NULL test switches that
        // filter off.
        var count = await conexion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM config_sucursales
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(nombre)) = @Nombre
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR sucursal_id != @ExcluirId);",
            new
            {
                NegocioId = negocioId,
                Nombre = nombre.Trim().ToLowerInvariant(),
                ExcluirId = string.IsNullOrWhiteSpace(sucursalIdExcluir) ? null : sucursalIdExcluir
            });

        return count > 0;
    }

    /// <summary>
    /// Does the same check for branch prefixes, compared in upper case. The input also loses
    /// trailing hyphens, so ' ab- ' is sent as 'AB'. The stored value is only trimmed and
    /// upper-cased before the comparison.
    /// </summary>
    public async Task<bool> ExistePrefijoSucursalAsync(string prefijo, string? negocioId, string? sucursalIdExcluir = null)
    {
        if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(prefijo))
            return false;

        using var conexion = await _conexion.AbrirConexionAsync();
        var count = await conexion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(1) FROM config_sucursales
            WHERE negocio_id = @NegocioId
              AND UPPER(TRIM(prefijo)) = @Prefijo
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR sucursal_id != @ExcluirId);",
            new
            {
                NegocioId = negocioId,
                Prefijo = prefijo.Trim().TrimEnd('-').ToUpperInvariant(),
                ExcluirId = string.IsNullOrWhiteSpace(sucursalIdExcluir) ? null : sucursalIdExcluir
            });

        return count > 0;
    }

    /// <summary>
    /// Lists cajas with their branch name, optionally for one branch. If a branch id is given but
    /// no caja matches it, every caja passing the active filter is returned instead. Only an
    /// exception reaches the config fallback; an empty database result returns an empty array.
    /// </summary>
    public async Task<IEnumerable<GalneRen.Nucleo.Dominio.Entidades.Caja>> ListarCajasPorSucursalAsync(string? sucursalId = null, bool incluirInactivas = false)
    {
        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            // The two SQL texts differ only in the sucursal_id filter. The LEFT JOIN keeps cajas
            // whose branch row is missing and gives them an empty SucursalNombre.
            var sql = string.IsNullOrWhiteSpace(sucursalId)
                ? @"SELECT 
                        c.caja_id       AS CajaId,
                        c.sucursal_id   AS SucursalId,
                        COALESCE(s.nombre, '') AS SucursalNombre,
                        c.nombre        AS Nombre,
                        c.prefijo       AS Prefijo,
                        c.secuencial    AS Secuencial,
                        c.activo        AS Activo,
                        c.creado_en     AS CreadoEn,
                        c.modificado_en AS ModificadoEn,
                        c.eliminado_en  AS EliminadoEn
                    FROM config_cajas c
                    LEFT JOIN config_sucursales s ON s.sucursal_id = c.sucursal_id
                    WHERE (@incluirInactivas = 1 OR (c.activo = 1 AND c.eliminado_en IS NULL))
                    ORDER BY c.activo DESC, c.nombre ASC;"
                : @"SELECT 
                        c.caja_id       AS CajaId,
                        c.sucursal_id   AS SucursalId,
                        COALESCE(s.nombre, '') AS SucursalNombre,
                        c.nombre        AS Nombre,
                        c.prefijo       AS Prefijo,
                        c.secuencial    AS Secuencial,
                        c.activo        AS Activo,
                        c.creado_en     AS CreadoEn,
                        c.modificado_en AS ModificadoEn,
                        c.eliminado_en  AS EliminadoEn
                    FROM config_cajas c
                    LEFT JOIN config_sucursales s ON s.sucursal_id = c.sucursal_id
                    WHERE c.sucursal_id = @sucursalId
                      AND (@incluirInactivas = 1 OR (c.activo = 1 AND c.eliminado_en IS NULL))
                    ORDER BY c.activo DESC, c.nombre ASC;";

            // Materialised with ToList so Count can be checked without running the query a second
            // time.
            var resultado = (await conexion.QueryAsync<GalneRen.Nucleo.Dominio.Entidades.Caja>(sql, new { sucursalId, incluirInactivas = incluirInactivas ? 1 : 0 })).ToList();
            if (resultado.Count > 0)
                return resultado;

            // Example: asking for branch X when X has no cajas but two exist elsewhere returns
            // those two, each with its own SucursalId. Callers therefore cannot assume the result
            // belongs to X.
            if (!string.IsNullOrWhiteSpace(sucursalId))
            {
                // Fuzzy-match fallback: si no hay cajas para este ID exacto (por población colgante de import legado),
                // listar todas las cajas disponibles para el usuario/pruebas
                var todas = (await conexion.QueryAsync<GalneRen.Nucleo.Dominio.Entidades.Caja>(@"
                    SELECT 
                        c.caja_id       AS CajaId,
                        c.sucursal_id   AS SucursalId,
                        COALESCE(s.nombre, '') AS SucursalNombre,
                        c.nombre        AS Nombre,
                        c.prefijo       AS Prefijo,
                        c.secuencial    AS Secuencial,
                        c.activo        AS Activo,
                        c.creado_en     AS CreadoEn,
                        c.modificado_en AS ModificadoEn,
                        c.eliminado_en  AS EliminadoEn
                    FROM config_cajas c
                    LEFT JOIN config_sucursales s ON s.sucursal_id = c.sucursal_id
                    WHERE (@incluirInactivas = 1 OR (c.activo = 1 AND c.eliminado_en IS NULL))
                    ORDER BY c.activo DESC, c.nombre ASC;", new { incluirInactivas = incluirInactivas ? 1 : 0 })).ToList();

                if (todas.Count > 0)
                    return todas;
            }

            // Reached when the database answered but nothing matched: either no branch id was
            // given, or the unfiltered retry was empty too.
            return Array.Empty<GalneRen.Nucleo.Dominio.Entidades.Caja>();
        }
        catch
        {
            // El fallback de persistencia local de configuración JSON se realiza de forma silenciosa
        }

        // Fallback local en memoria
        var confFallback = ConfiguracionConexionLocal.Cargar();
        // The fallback needs both the additional-terminal flag and a stored caja id. The
        // sucursalId argument is not compared here.
        if (confFallback.EsCajaAdicional && !string.IsNullOrEmpty(confFallback.TerminalCajaId))
        {
            // Returns a single caja describing this terminal, with prefix C, marked active, and
            // empty strings for missing branch data.
            return new List<Caja>
            {
                new Caja
                {
                    CajaId = confFallback.TerminalCajaId,
                    SucursalId = confFallback.TerminalSucursalId ?? string.Empty,
                    SucursalNombre = confFallback.TerminalSucursalNombre ?? string.Empty,
                    Nombre = !string.IsNullOrWhiteSpace(confFallback.TerminalCajaNombre) ? confFallback.TerminalCajaNombre : "Caja",
                    Prefijo = "C",
                    Activo = true
                }
            };
        }

        return Array.Empty<GalneRen.Nucleo.Dominio.Entidades.Caja>();
    }

    /// <summary>
    /// Looks up one non-deleted caja by id, with its branch name. A successful query returns its
    /// result even when that result is null. The config-built caja is returned only when the
    /// database call throws, the terminal is additional, and the requested id equals the config
    /// caja id, ignoring case.
    /// </summary>
    public async Task<GalneRen.Nucleo.Dominio.Entidades.Caja?> ObtenerCajaPorIdAsync(string cajaId)
    {
        // Primero intentar leer desde base de datos local
        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            var caja = await conexion.QueryFirstOrDefaultAsync<GalneRen.Nucleo.Dominio.Entidades.Caja>(
                @"SELECT 
                    c.caja_id       AS CajaId,
                    c.sucursal_id   AS SucursalId,
                    COALESCE(s.nombre, '') AS SucursalNombre,
                    c.nombre        AS Nombre,
                    c.prefijo       AS Prefijo,
                    c.secuencial    AS Secuencial,
                    c.activo        AS Activo,
                    c.creado_en     AS CreadoEn,
                    c.modificado_en AS ModificadoEn,
                    c.eliminado_en  AS EliminadoEn
                FROM config_cajas c
                LEFT JOIN config_sucursales s ON s.sucursal_id = c.sucursal_id
                WHERE c.caja_id = @cajaId AND c.eliminado_en IS NULL;",
                new { cajaId });

            return caja;
        }
        catch
        {
            // El fallback de persistencia local de configuración JSON se realiza de forma silenciosa
        }

        // Fallback: Si estamos en una caja adicional, construir entidad caja con TerminalCajaId
        var conf = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
        if (conf.EsCajaAdicional && !string.IsNullOrEmpty(conf.TerminalCajaId) && string.Equals(conf.TerminalCajaId, cajaId, StringComparison.OrdinalIgnoreCase))
        {
            return new Caja
            {
                CajaId = conf.TerminalCajaId,
                SucursalId = conf.TerminalSucursalId ?? string.Empty,
                SucursalNombre = conf.TerminalSucursalNombre ?? string.Empty,
                Nombre = !string.IsNullOrWhiteSpace(conf.TerminalCajaNombre) ? conf.TerminalCajaNombre : "Caja",
                Prefijo = "C",
                Activo = true
            };
        }

        return null;
    }

    /// <summary>
    /// Inserts a caja with the given Secuencial and returns its id. An empty id is replaced by a
    /// 32-character hex Guid written back into the entity. It is a single insert, so no transaction
    /// is opened.
    /// </summary>
    public async Task<string> GuardarCajaAsync(GalneRen.Nucleo.Dominio.Entidades.Caja caja)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        if (string.IsNullOrEmpty(caja.CajaId))
            caja.CajaId = Guid.NewGuid().ToString("N");

        const string sql = @"
            INSERT INTO config_cajas (
                caja_id, sucursal_id, nombre, prefijo, secuencial, activo, creado_en
            ) VALUES (
                @CajaId, @SucursalId, @Nombre, @Prefijo, @Secuencial, @Activo, @ahora
            );";

        var ahora = DateTime.UtcNow;
        await conexion.ExecuteAsync(sql, new
        {
            caja.CajaId,
            caja.SucursalId,
            caja.Nombre,
            caja.Prefijo,
            caja.Secuencial,
            caja.Activo,
            ahora
        });

        return caja.CajaId;
    }

    /// <summary>
    /// Updates a branch's editable columns in one transaction and returns whether a row changed;
    /// negocio_id is not updated. When this branch is principal, the flag is first cleared on its
    /// siblings, and an empty default price list is filled the same way as in GuardarSucursalAsync.
    /// </summary>
    public async Task<bool> ActualizarSucursalAsync(GalneRen.Nucleo.Dominio.Entidades.Sucursal sucursal)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        await using var tx = await conexion.BeginTransactionAsync();

        try
        {
            if (sucursal.EsPrincipal)
            {
                // Excludes this branch's own id, so the following update, which sets es_principal
                // from the entity, leaves it as the one flagged branch.
                await conexion.ExecuteAsync(
                    "UPDATE config_sucursales SET es_principal = 0 WHERE sucursal_id != @SucursalId AND negocio_id = @NegocioId;",
                    sucursal, tx);
            }

            // Asignar automáticamente la primera lista de precios general del negocio si es null o vacío
            if (string.IsNullOrWhiteSpace(sucursal.ListaPrecioDefaultId) && !string.IsNullOrWhiteSpace(sucursal.NegocioId))
            {
                var listaDefaultId = await conexion.ExecuteScalarAsync<string?>(
                    @"
                    SELECT FIRST 1 lista_id 
                    FROM catalogo_listas_precios 
                    WHERE negocio_id = @NegocioId AND es_predeterminada = 1 AND activo = 1 AND eliminado_en IS NULL
                    ORDER BY orden ASC;",
                    new { NegocioId = sucursal.NegocioId }, tx);

                if (!string.IsNullOrWhiteSpace(listaDefaultId))
                {
                    sucursal.ListaPrecioDefaultId = listaDefaultId;
                }
            }

            var ahora = DateTime.UtcNow;
            var filas = await conexion.ExecuteAsync(
                @"
                UPDATE config_sucursales SET
                    nombre = @Nombre,
                    prefijo = @Prefijo,
                    direccion = @Direccion,
                    telefono = @Telefono,
                    es_principal = @EsPrincipal,
                    activo = @Activo,
                    lista_precio_default_id = @ListaPrecioDefaultId,
                    modificado_en = @ahora
                WHERE sucursal_id = @SucursalId;",
                new
                {
                    sucursal.Nombre,
                    sucursal.Prefijo,
                    sucursal.Direccion,
                    sucursal.Telefono,
                    sucursal.EsPrincipal,
                    sucursal.Activo,
                    sucursal.ListaPrecioDefaultId,
                    ahora,
                    sucursal.SucursalId,
                    sucursal.NegocioId
                }, tx);

            // Commit comes before the config sync, so the local file changes only after the
            // database change is durable, and a config failure cannot undo it.
            await tx.CommitAsync();

            if (filas > 0)
            {
                try
                {
                    var config = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                    if (string.Equals(config.TerminalSucursalId, sucursal.SucursalId, StringComparison.OrdinalIgnoreCase))
                    {
                        // Only the terminal whose stored TerminalSucursalId matches this branch,
                        // ignoring case, gets the new name; other terminals keep their config as
                        // it is.
                        config.TerminalSucursalNombre = sucursal.Nombre;
                        config.Guardar();
                    }
                }
                catch { }
            }

            return filas > 0;
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Soft-deletes through DesactivarSucursalAsync and keeps only the success flag, so the
    /// validation message is not passed on to the caller.
    /// </summary>
    public async Task<bool> EliminarSucursalAsync(string sucursalId)
    {
        var resultado = await DesactivarSucursalAsync(sucursalId);
        return resultado.EsExitoso;
    }

    /// <summary>
    /// Creates the branch row and provisions it in one transaction, so a failure in any
    /// provisioning step also removes the new row. Errors come back as a Falla result with code
    /// ERROR_INTERNO instead of being thrown. sucursalOrigenIdParaReplicar, when set, names the
    /// branch whose prices, price tiers and stock limits are copied.
    /// </summary>
    public async Task<ResultadoOperacion<string>> CrearYAprovisionarSucursalAsync(GalneRen.Nucleo.Dominio.Entidades.Sucursal sucursal, string? sucursalOrigenIdParaReplicar, bool crearCajaInicial = true)
    {
        // Declared outside try so the catch can roll back and the finally can dispose them, even
        // if opening the connection or beginning the transaction failed partway. Each is disposed
        // only if it was assigned.
        DbConnection? conexion = null;
        DbTransaction? tx = null;

        try
        {
            conexion = await _conexion.AbrirConexionAsync();
            tx = await conexion.BeginTransactionAsync();

            if (string.IsNullOrEmpty(sucursal.SucursalId))
                sucursal.SucursalId = Guid.NewGuid().ToString("N");

            // Si se marca como principal, actualizar las anteriores
            if (sucursal.EsPrincipal)
            {
                await conexion.ExecuteAsync(
                    "UPDATE config_sucursales SET es_principal = 0 WHERE negocio_id = @NegocioId;",
                    sucursal, tx);
            }

            // Asignar automáticamente la primera lista de precios general del negocio si es null o vacío
            if (string.IsNullOrWhiteSpace(sucursal.ListaPrecioDefaultId) && !string.IsNullOrWhiteSpace(sucursal.NegocioId))
            {
                var listaDefaultId = await conexion.ExecuteScalarAsync<string?>(
                    @"
                    SELECT FIRST 1 lista_id 
                    FROM catalogo_listas_precios 
                    WHERE negocio_id = @NegocioId AND es_predeterminada = 1 AND activo = 1 AND eliminado_en IS NULL
                    ORDER BY orden ASC;",
                    new { NegocioId = sucursal.NegocioId }, tx);

                if (!string.IsNullOrWhiteSpace(listaDefaultId))
                {
                    sucursal.ListaPrecioDefaultId = listaDefaultId;
                }
            }

            var ahora = DateTime.UtcNow;
            await conexion.ExecuteAsync(
                @"
                INSERT INTO config_sucursales (
                    sucursal_id, negocio_id, nombre, prefijo, direccion, telefono,
                    es_principal, activo, lista_precio_default_id, creado_en
                ) VALUES (
                    @SucursalId, @NegocioId, @Nombre, @Prefijo, @Direccion, @Telefono,
                    @EsPrincipal, @Activo, @ListaPrecioDefaultId, @ahora
                );",
                new
                {
                    sucursal.SucursalId,
                    sucursal.NegocioId,
                    sucursal.Nombre,
                    sucursal.Prefijo,
                    sucursal.Direccion,
                    sucursal.Telefono,
                    sucursal.EsPrincipal,
                    sucursal.Activo,
                    sucursal.ListaPrecioDefaultId,
                    ahora
                }, tx);

            // Passes the same timestamp used by the insert, so the branch row and every row
            // provisioned for it share one creation time. NegocioId is asserted non-null here.
            await AprovisionarOperatividadSucursalEnTransaccionAsync(
                conexion, 
                tx, 
                sucursal.NegocioId!, 
                sucursal.SucursalId, 
                sucursalOrigenIdParaReplicar, 
                crearCajaInicial, 
                ahora);

            await tx.CommitAsync();
            return ResultadoOperacion<string>.Exito(sucursal.SucursalId, "Sucursal creada y aprovisionada con éxito.");
        }
        catch (Exception ex)
        {
            if (tx != null)
            {
                // A failing rollback is ignored, so the message reported is the one from the
                // original error.
                try { await tx.RollbackAsync(); } catch { }
            }
            return ResultadoOperacion<string>.Falla($"Error al crear y aprovisionar la sucursal: {ex.Message}", "ERROR_INTERNO");
        }
        finally
        {
            // Disposal is done by hand instead of with using because the variables must stay
            // visible to the catch. The transaction is disposed before the connection.
            if (tx != null)
                await tx.DisposeAsync();
            if (conexion != null)
                await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// Runs only the provisioning steps for a branch that already exists, in its own transaction,
    /// and returns success or the error text instead of throwing. Each step first checks for
    /// existing rows, so running it again for the same branch adds only what is missing, and it
    /// does not replace a set default list or add a second caja.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> InicializarOperatividadNuevaSucursalAsync(string negocioId, string nuevaSucursalId, string? sucursalOrigenIdParaReplicar, bool crearCajaInicial = true)
    {
        DbConnection? conexion = null;
        DbTransaction? tx = null;

        try
        {
            conexion = await _conexion.AbrirConexionAsync();
            tx = await conexion.BeginTransactionAsync();

            var ahora = DateTime.UtcNow;
            await AprovisionarOperatividadSucursalEnTransaccionAsync(
                conexion, 
                tx, 
                negocioId, 
                nuevaSucursalId, 
                sucursalOrigenIdParaReplicar, 
                crearCajaInicial, 
                ahora);

            await tx.CommitAsync();
            return ResultadoOperacion<bool>.Exito(true, "Operatividad de la nueva sucursal inicializada con éxito.");
        }
        catch (Exception ex)
        {
            if (tx != null)
            {
                try { await tx.RollbackAsync(); } catch { }
            }
            return ResultadoOperacion<bool>.Falla($"Error al inicializar operatividad de la sucursal: {ex.Message}", "ERROR_INTERNO");
        }
        finally
        {
            if (tx != null)
                await tx.DisposeAsync();
            if (conexion != null)
                await conexion.DisposeAsync();
        }
    }

    /// <summary>
    /// Shared provisioning that runs on the caller's connection and transaction, so it commits or
    /// rolls back together with the caller's work. Step 1 fills a null or blank default price list
    /// with an active predeterminada list of the business, and leaves it null if none exists. Later
    /// steps add a first caja, copy or create stock and prices, make sure 'prod_comun' and its
    /// price exist, and link the business's active promotions.
    /// </summary>
    private static async Task AprovisionarOperatividadSucursalEnTransaccionAsync(
        DbConnection conexion,
        DbTransaction tx,
        string negocioId,
        string nuevaSucursalId,
        string? sucursalOrigenIdParaReplicar,
        bool crearCajaInicial,
        DateTime ahora)
    {
        // 1. Forzar de inmediato la integridad referencial de la lista de precios predeterminada en la fila física
        await conexion.ExecuteAsync(
            @"
            UPDATE config_sucursales 
            SET lista_precio_default_id = (
                SELECT FIRST 1 lp.lista_id 
                FROM catalogo_listas_precios lp 
                WHERE lp.negocio_id = @negocioId AND lp.es_predeterminada = 1 AND lp.activo = 1
            )
            WHERE sucursal_id = @nuevaSucursalId AND (lista_precio_default_id IS NULL OR TRIM(lista_precio_default_id) = '');",
            new { negocioId, nuevaSucursalId }, tx);

        // 2. Aprovisionar terminal (caja) inicial por defecto de inmediato si no existe terminal
        if (crearCajaInicial)
        {
            // Counts every caja of the branch, deleted ones included, so a branch that has ever
            // had a caja gets no new one.
            var tieneCaja = await conexion.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM config_cajas WHERE sucursal_id = @nuevaSucursalId;",
                new { nuevaSucursalId }, tx);

            if (tieneCaja == 0)
            {
                // The first caja starts with prefix C01, secuencial 0, and is active.
                var prefijoCaja = "C01";
                // Guid format N gives 32 lowercase hex digits, the same shape as the ids built in
                // SQL below, which strip the hyphens from a generated UUID and lower-case it.
                var idCaja = Guid.NewGuid().ToString("N");
                await conexion.ExecuteAsync(
                    @"
                    INSERT INTO config_cajas (
                        caja_id, sucursal_id, nombre, prefijo, secuencial, activo, creado_en
                    ) VALUES (
                        @cajaId, @nuevaSucursalId, @nombre, @prefijoCaja, 0, 1, @ahora
                    );",
                    new
                    {
                        cajaId = idCaja,
                        nuevaSucursalId,
                        nombre = "Caja 1",
                        prefijoCaja,
                        ahora
                    }, tx);
            }
        }

        // 3. Clonar precios y stock de forma transaccional (la nueva sucursal replica al cien o replica materia prima limpia)
        if (!string.IsNullOrWhiteSpace(sucursalOrigenIdParaReplicar))
        {
            // Clonar precios generales de la sucursal origen
            const string sqlClonarPrecios = @"
                INSERT INTO catalogo_precios (
                    precio_id, producto_id, sucursal_id, precio_venta, 
                    precio_mayoreo, minimo_mayoreo, precio_oferta, 
                    oferta_desde, oferta_hasta, activo, creado_en
                )
                SELECT 
                    LOWER(REPLACE(UUID_TO_CHAR(GEN_UUID()), '-', '')),
                    producto_id,
                    @nuevaSucursalId,
                    precio_venta,
                    precio_mayoreo,
                    minimo_mayoreo,
                    precio_oferta,
                    oferta_desde,
                    oferta_hasta,
                    1,
                    @ahora
                FROM catalogo_precios o
                WHERE o.sucursal_id = @sucursalOrigenIdParaReplicar AND o.activo = 1
                  AND NOT EXISTS (
                      SELECT 1 FROM catalogo_precios d
                      WHERE d.sucursal_id = @nuevaSucursalId AND d.producto_id = o.producto_id
                  );";

            // Copies only active origin prices, as new active rows with fresh ids and the shared
            // timestamp. A product that already has any price row in the new branch is skipped.
            await conexion.ExecuteAsync(sqlClonarPrecios, new { sucursalOrigenIdParaReplicar, nuevaSucursalId, ahora }, tx);

            // Clonar escalas de precios de la sucursal origen
            const string sqlClonarEscalas = @"
                INSERT INTO catalogo_precios_escalas (
                    escala_id, producto_id, sucursal_id, cantidad_minima, precio_unitario, creado_en
                )
                SELECT 
                    LOWER(REPLACE(UUID_TO_CHAR(GEN_UUID()), '-', '')),
                    producto_id,
                    @nuevaSucursalId,
                    cantidad_minima,
                    precio_unitario,
                    @ahora
                FROM catalogo_precios_escalas o
                WHERE o.sucursal_id = @sucursalOrigenIdParaReplicar
                  AND NOT EXISTS (
                      SELECT 1 FROM catalogo_precios_escalas d
                      WHERE d.sucursal_id = @nuevaSucursalId AND d.producto_id = o.producto_id
                  );";

            // Tiers are skipped per product: if the new branch already has any tier for a product,
            // none of that product's origin tiers are copied.
            await conexion.ExecuteAsync(sqlClonarEscalas, new { sucursalOrigenIdParaReplicar, nuevaSucursalId, ahora }, tx);

            // Clonar stock/existencias con cantidad en cero, conservando mínimos y máximos
            const string sqlClonarStock = @"
                INSERT INTO inventario_stock (
                    stock_id, producto_id, sucursal_id, cantidad, cantidad_min, cantidad_max, actualizado_en
                )
                SELECT 
                    LOWER(REPLACE(UUID_TO_CHAR(GEN_UUID()), '-', '')),
                    producto_id,
                    @nuevaSucursalId,
                    0.0,
                    cantidad_min,
                    cantidad_max,
                    @ahora
                FROM inventario_stock o
                WHERE o.sucursal_id = @sucursalOrigenIdParaReplicar
                  AND NOT EXISTS (
                      SELECT 1 FROM inventario_stock d
                      WHERE d.sucursal_id = @nuevaSucursalId AND d.producto_id = o.producto_id
                  );";

            // Stock rows keep the origin's minimum and maximum thresholds but start at quantity
            // 0.0, so no units are duplicated into the new branch.
            await conexion.ExecuteAsync(sqlClonarStock, new { sucursalOrigenIdParaReplicar, nuevaSucursalId, ahora }, tx);

            // Crear registros en stock en 0 para productos maestros creados posteriormente a la sucursal origen
            const string sqlClonarStockDefectoNuevosProductos = @"
                INSERT INTO inventario_stock (
                    stock_id, producto_id, sucursal_id, cantidad, cantidad_min, cantidad_max, actualizado_en
                )
                SELECT 
                    LOWER(REPLACE(UUID_TO_CHAR(GEN_UUID()), '-', '')),
                    p.producto_id,
                    @nuevaSucursalId,
                    0.0,
                    0.0,
                    NULL,
                    @ahora
                FROM catalogo_productos p
                WHERE p.negocio_id = @negocioId AND p.activo = 1
                  AND NOT EXISTS (
                      SELECT 1 FROM inventario_stock s 
                      WHERE s.sucursal_id = @nuevaSucursalId AND s.producto_id = p.producto_id
                  );";

            // Runs after the copy, so it only adds products for which the origin had no stock row.
            // Example: origin rows for A and B, with active products A, B and C, give copies of A
            // and B plus a new C row with minimum 0 and no maximum.
            await conexion.ExecuteAsync(sqlClonarStockDefectoNuevosProductos, new { negocioId, nuevaSucursalId, ahora }, tx);
        }
        else
        {
            // Si no hay sucursal origen para replicar, de todos modos crear registros en 0 de stock
            const string sqlClonarStockTotalmenteVacio = @"
                INSERT INTO inventario_stock (
                    stock_id, producto_id, sucursal_id, cantidad, cantidad_min, cantidad_max, actualizado_en
                )
                SELECT 
                    LOWER(REPLACE(UUID_TO_CHAR(GEN_UUID()), '-', '')),
                    p.producto_id,
                    @nuevaSucursalId,
                    0.0,
                    0.0,
                    NULL,
                    @ahora
                FROM catalogo_productos p
                WHERE p.negocio_id = @negocioId AND p.activo = 1
                  AND NOT EXISTS (
                      SELECT 1 FROM inventario_stock s 
                      WHERE s.sucursal_id = @nuevaSucursalId AND s.producto_id = p.producto_id
                  );";

            // Without an origin, every active product of the business gets a zero stock row with
            // minimum 0 and a NULL maximum, using the same SQL that follows the copy in the other
            // branch.
            await conexion.ExecuteAsync(sqlClonarStockTotalmenteVacio, new { negocioId, nuevaSucursalId, ahora }, tx);
        }

        // 4. Inicializar artículo cortesía 'Artículo Común' de forma idempotente para la sucursal (si no existe globalmente, crearlo primero)
        var existeProdComun = await conexion.ExecuteScalarAsync<int>(
            "SELECT COUNT(1) FROM catalogo_productos WHERE producto_id = 'prod_comun';",
            null, tx);

        // The existence check uses producto_id only, across all businesses, so the fixed id
        // 'prod_comun' exists once. When it is created here, it takes the negocioId of the branch
        // being provisioned.
        if (existeProdComun == 0)
        {
            // Null when the business has no unit with clave 'pza'. The product is then inserted
            // with a null unidad_id but the unit text 'pza'.
            var unidadIdPza = await conexion.ExecuteScalarAsync<string?>(
                "SELECT FIRST 1 unidad_id FROM catalogo_unidades_medida WHERE negocio_id = @negocioId AND clave = 'pza';",
                new { negocioId }, tx);

            const string sqlCrearProdComun = @"
                INSERT INTO catalogo_productos (
                    producto_id, negocio_id, nombre, descripcion, codigo_barras, 
                    codigo_interno, unidad_id, unidad, es_granel, precio_costo, activo, es_servicio, disponible_para_venta, creado_en
                ) VALUES (
                    'prod_comun', @negocioId, 'Artículo Común', 'Artículo no catalogado agregado en venta',
                    '0', 'COMUN', @unidadIdPza, 'pza', 0, 0, 1, 1, 0, @ahora
                );";

            // Inserted as an active service product with cost 0 and barcode '0', with
            // disponible_para_venta set to 0.
            await conexion.ExecuteAsync(sqlCrearProdComun, new { negocioId, unidadIdPza, ahora }, tx);
        }

        var existeComunInPrecios = await conexion.ExecuteScalarAsync<int>(
            "SELECT COUNT(1) FROM catalogo_precios WHERE sucursal_id = @nuevaSucursalId AND producto_id = 'prod_comun';",
            new { nuevaSucursalId }, tx);

        // A zero price row for 'prod_comun' is added only if the branch has none yet; the clone
        // step above may already have copied one from the origin.
        if (existeComunInPrecios == 0)
        {
            const string sqlInsertarPreciosComun = @"
                INSERT INTO catalogo_precios (
                    precio_id, producto_id, sucursal_id, precio_venta, activo, creado_en
                ) VALUES (
                    @PrecioId, 'prod_comun', @nuevaSucursalId, 0, 1, @ahora
                );";

            // The price id uses Guid format N, matching the 32-hex shape of the ids generated in
            // SQL.
            await conexion.ExecuteAsync(sqlInsertarPreciosComun, new
            {
                PrecioId = Guid.NewGuid().ToString("N"),
                nuevaSucursalId,
                ahora
            }, tx);
        }

        // 5. Autorizar de inmediato todas las promociones comerciales activas del negocio en esta nueva sucursal
        const string sqlAutorizarPromociones = @"
            INSERT INTO ventas_promociones_sucursales (promocion_id, sucursal_id)
            SELECT p.promocion_id, @nuevaSucursalId
            FROM ventas_promociones p
            WHERE p.activo = 1 AND p.negocio_id = @negocioId
              AND NOT EXISTS (
                  SELECT 1 FROM ventas_promociones_sucursales vps
                  WHERE vps.promocion_id = p.promocion_id AND vps.sucursal_id = @nuevaSucursalId
              );";

        // Only active promotions of this business are linked, and links that already exist are
        // skipped, so running this again creates no duplicates.
        await conexion.ExecuteAsync(sqlAutorizarPromociones, new { negocioId, nuevaSucursalId }, tx);
    }

    /// <summary>
    /// Tells whether a branch has any recorded history, and EliminarSucursalDefinitivaAsync refuses
    /// hard deletion when it does. It checks tickets, turnos, caja movements, inventory movements,
    /// purchase orders and customer payments in that order. It returns true at the first non-zero
    /// count, so later tables are not queried.
    /// </summary>
    public async Task<bool> TieneMovimientosOperativosAsync(string sucursalId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        // 1. ¿Tiene ventas/tickets registrados?
        var ventas = await conexion.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM ventas_tickets WHERE sucursal_id = @sucursalId;", new { sucursalId });
        if (ventas > 0) return true;

        // 2. ¿Tiene sesiones/turnos de caja registrados?
        var turnos = await conexion.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM caja_turnos WHERE sucursal_id = @sucursalId;", new { sucursalId });
        if (turnos > 0) return true;

        // 3. ¿Tiene movimientos de caja registrados (cobros, cortes, denominaciones)?
        var movsCaja = await conexion.ExecuteScalarAsync<long>(
            @"
            SELECT COUNT(1) 
            FROM caja_movimientos m 
            INNER JOIN caja_turnos t ON m.turno_id = t.turno_id 
            WHERE t.sucursal_id = @sucursalId;", new { sucursalId });
        // Caja movements are attributed to the branch through their turno's sucursal_id.
        if (movsCaja > 0) return true;

        // 4. ¿Tiene movimientos de inventario (entradas, salidas, ajustes)?
        var movsInventario = await conexion.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM inventario_movimientos WHERE sucursal_id = @sucursalId;", new { sucursalId });
        if (movsInventario > 0) return true;

        // 5. ¿Tiene órdenes de compra registradas?
        var compras = await conexion.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM compras_ordenes WHERE sucursal_id = @sucursalId;", new { sucursalId });
        if (compras > 0) return true;

        // 6. ¿Tiene pagos/abonos de clientes de esta sucursal?
        var abonos = await conexion.ExecuteScalarAsync<long>(
            @"
            SELECT COUNT(1) 
            FROM clientes_abonos a 
            INNER JOIN config_cajas c ON a.caja_id = c.caja_id 
            WHERE c.sucursal_id = @sucursalId;", new { sucursalId });
        // Customer payments are attributed to the branch through the caja that took them; the join
        // does not filter out deleted cajas.
        if (abonos > 0) return true;

        return false;
    }

    /// <summary>
    /// Counts all rows in four operational tables across the whole local database, with no branch
    /// filter. Any failure, such as no connection or a missing table, returns the DTO with its
    /// default values.
    /// </summary>
    public async Task<GalneRen.Nucleo.Dominio.DTOs.DtoConteoMovimientosLocales> ObtenerConteoMovimientosLocalesAsync()
    {
        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // 1. ¿Tiene ventas/tickets registrados?
            var totalVentas = await conexion.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM ventas_tickets;");

            // 2. ¿Tiene sesiones/turnos de caja registrados?
            var totalTurnos = await conexion.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM caja_turnos;");

            // 3. ¿Tiene movimientos de caja registrados (cobros, cortes, denominaciones)?
            var totalMovsCaja = await conexion.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM caja_movimientos;");

            // 4. ¿Tiene movimientos de inventario (entradas, salidas, ajustes)?
            var totalMovsInventario = await conexion.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM inventario_movimientos;");

            // The counts are read as long and narrowed to int for the DTO.
            return new GalneRen.Nucleo.Dominio.DTOs.DtoConteoMovimientosLocales
            {
                TotalVentas = (int)totalVentas,
                TotalTurnos = (int)totalTurnos,
                TotalMovimientosCaja = (int)totalMovsCaja,
                TotalMovimientosInventario = (int)totalMovsInventario
            };
        }
        catch
        {
            // De ser la primera vez que se carga o no hay conexión válida, devolvemos conteos en cero silenciosamente.
            return new GalneRen.Nucleo.Dominio.DTOs.DtoConteoMovimientosLocales();
        }
    }

    /// <summary>
    /// Blocks removal while the branch has an open turno or any stock row with a positive quantity,
    /// returning a Falla with code OPERACION_NO_PERMITIDA and the reason; otherwise it returns
    /// success with an empty message. Example: three stock rows above zero produce a message naming
    /// 3 artículo(s). Rows at zero or below do not block.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ValidarBajaSucursalAsync(string sucursalId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        // 'abierto' is compared literally, so turnos in any other estado do not block removal.
        var turnosAbiertos = await conexion.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM caja_turnos WHERE sucursal_id = @sucursalId AND estado = 'abierto';",
            new { sucursalId });

        if (turnosAbiertos > 0)
            return ResultadoOperacion<bool>.Falla("No se puede desactivar ni eliminar la sucursal porque tiene turnos de caja abiertos. Realice el corte de caja antes de continuar.", "OPERACION_NO_PERMITIDA");

        var existenciasActivas = await conexion.ExecuteScalarAsync<long>(
            "SELECT COUNT(1) FROM inventario_stock WHERE sucursal_id = @sucursalId AND cantidad > 0;",
            new { sucursalId });

        if (existenciasActivas > 0)
            return ResultadoOperacion<bool>.Falla($"No es posible desactivar ni eliminar la sucursal porque aún cuenta con {existenciasActivas} artículo(s) con existencias en inventario. Realice un traspaso o ajuste de inventario a cero antes de continuar.", "OPERACION_NO_PERMITIDA");

        return ResultadoOperacion<bool>.Exito(true, "");
    }

    /// <summary>
    /// Soft-deletes a branch and all its cajas once validation passes, stamping one UTC time into
    /// modificado_en and eliminado_en. Affected row counts are not checked, so an unknown id that
    /// passes validation still returns success.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> DesactivarSucursalAsync(string sucursalId)
    {
        var validacion = await ValidarBajaSucursalAsync(sucursalId);
        if (!validacion.EsExitoso)
            return validacion;

        using var conexion = await _conexion.AbrirConexionAsync();
        var ahora = DateTime.UtcNow;

        // Setting eliminado_en hides the branch from reads that filter on eliminado_en IS NULL,
        // such as ObtenerSucursalPrincipalAsync and the default listing.
        await conexion.ExecuteAsync(
            @"
            UPDATE config_sucursales 
            SET activo = 0, modificado_en = @ahora, eliminado_en = @ahora 
            WHERE sucursal_id = @sucursalId;",
            new { sucursalId, ahora });

        // Cajas are matched by branch id only, so every caja of the branch is updated, including
        // ones already soft-deleted, whose eliminado_en gets the new time.
        await conexion.ExecuteAsync(
            @"
            UPDATE config_cajas 
            SET activo = 0, modificado_en = @ahora, eliminado_en = @ahora 
            WHERE sucursal_id = @sucursalId;",
            new { sucursalId, ahora });

        return ResultadoOperacion<bool>.Exito(true, "Sucursal y sus terminales desactivadas correctamente.");
    }

    /// <summary>
    /// Restores a branch and every one of its cajas by clearing eliminado_en. No validation runs
    /// and row counts are not checked. Cajas removed one by one through EliminarCajaAsync also come
    /// back.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ReactivarSucursalAsync(string sucursalId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        var ahora = DateTime.UtcNow;

        await conexion.ExecuteAsync(
            @"
            UPDATE config_sucursales 
            SET activo = 1, modificado_en = @ahora, eliminado_en = NULL 
            WHERE sucursal_id = @sucursalId;",
            new { sucursalId, ahora });

        await conexion.ExecuteAsync(
            @"
            UPDATE config_cajas 
            SET activo = 1, modificado_en = @ahora, eliminado_en = NULL 
            WHERE sucursal_id = @sucursalId;",
            new { sucursalId, ahora });

        return ResultadoOperacion<bool>.Exito(true, "Sucursal y sus terminales reactivadas correctamente.");
    }

    public async Task<ResultadoOperacion<bool>> EliminarSucursalDefinitivaAsync(string sucursalId)
    {
        var validacion = await ValidarBajaSucursalAsync(sucursalId);
        if (!validacion.EsExitoso)
            return validacion;

        // Checked only after validation, so an open turno or remaining stock is reported first.
        // Both checks open their own connections before the delete transaction starts.
        var tieneMovs = await TieneMovimientosOperativosAsync(sucursalId);
        if (tieneMovs)
            return ResultadoOperacion<bool>.Falla("La sucursal tiene ventas o movimientos registrados en su historial. Por integridad y auditoría contable solo puede ser desactivada, no eliminada permanentemente.", "OPERACION_NO_PERMITIDA");

        using var conexion = await _conexion.AbrirConexionAsync();

        // All deletes share one transaction, so an error partway restores every row. The failure
        // comes back as a Falla with code ERROR_INTERNO rather than being thrown.
        await using var tx = await conexion.BeginTransactionAsync();

        try
        {
            // Rows that refer to the branch are deleted first, then its cajas, and the branch row
            // itself last.
            await conexion.ExecuteAsync(
                "DELETE FROM catalogo_precios_escalas WHERE sucursal_id = @sucursalId;",
                new { sucursalId }, tx);

            await conexion.ExecuteAsync(
                "DELETE FROM catalogo_precios WHERE sucursal_id = @sucursalId;",
                new { sucursalId }, tx);

            await conexion.ExecuteAsync(
                "DELETE FROM inventario_stock WHERE sucursal_id = @sucursalId;",
                new { sucursalId }, tx);

            await conexion.ExecuteAsync(
                "DELETE FROM ventas_promociones_sucursales WHERE sucursal_id = @sucursalId;",
                new { sucursalId }, tx);

            // Must run before the config_cajas delete: its subquery finds the branch's caja ids in
            // config_cajas, which would return nothing once those rows are gone.
            await conexion.ExecuteAsync(
                "DELETE FROM auth_sesiones WHERE caja_id IN (SELECT caja_id FROM config_cajas WHERE sucursal_id = @sucursalId);",
                new { sucursalId }, tx);

            await conexion.ExecuteAsync(
                "DELETE FROM config_cajas WHERE sucursal_id = @sucursalId;",
                new { sucursalId }, tx);

            await conexion.ExecuteAsync(
                "DELETE FROM config_sucursales WHERE sucursal_id = @sucursalId;",
                new { sucursalId }, tx);

            await tx.CommitAsync();
            return ResultadoOperacion<bool>.Exito(true, "Sucursal eliminada permanentemente de la base de datos.");
        }
        catch (Exception ex)
        {
            await tx.RollbackAsync();
            return ResultadoOperacion<bool>.Falla($"Error al eliminar la sucursal: {ex.Message}", "ERROR_INTERNO");
        }
    }

    /// <summary>
    /// Updates one caja and returns whether a row changed; a new SucursalId moves the caja to
    /// another branch. If the edited caja is this terminal's own (TerminalCajaId, ignoring case),
    /// the local config takes the new name. A non-empty new branch id is stored too, so the
    /// terminal follows the move.
    /// </summary>
    public async Task<bool> ActualizarCajaAsync(GalneRen.Nucleo.Dominio.Entidades.Caja caja)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        const string sql = @"
            UPDATE config_cajas SET
                sucursal_id = @SucursalId,
                nombre = @Nombre,
                prefijo = @Prefijo,
                secuencial = @Secuencial,
                activo = @Activo,
                modificado_en = @ahora
            WHERE caja_id = @CajaId;";

        var ahora = DateTime.UtcNow;
        var filas = await conexion.ExecuteAsync(sql, new
        {
            caja.SucursalId,
            caja.Nombre,
            caja.Prefijo,
            caja.Secuencial,
            caja.Activo,
            caja.CajaId,
            ahora
        });

        // Sincronizar el dispositivo local si estamos editando la caja actual
        if (filas > 0)
        {
            try
            {
                var config = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                if (string.Equals(config.TerminalCajaId, caja.CajaId, StringComparison.OrdinalIgnoreCase))
                {
                    config.TerminalCajaNombre = caja.Nombre;
                    // An empty SucursalId keeps the branch id the terminal already has stored.
                    if (!string.IsNullOrEmpty(caja.SucursalId))
                        config.TerminalSucursalId = caja.SucursalId;
                    config.Guardar();
                }
            }
            catch { }
        }

        return filas > 0;
    }

    /// <summary>
    /// Soft-deletes one caja by setting activo = 0 and eliminado_en, leaving modificado_en
    /// unchanged. Returns false when no row has that id.
    /// </summary>
    public async Task<bool> EliminarCajaAsync(string cajaId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        const string sql = @"
            UPDATE config_cajas SET
                activo = 0,
                eliminado_en = @ahora
            WHERE caja_id = @cajaId;";

        var ahora = DateTime.UtcNow;
        var filas = await conexion.ExecuteAsync(sql, new { cajaId, ahora });

        return filas > 0;
    }

    /// <summary>
    /// Undoes EliminarCajaAsync for one caja and also stamps modificado_en. A changed row gives
    /// success, zero rows give REGISTRO_NO_ENCONTRADO, and any exception gives
    /// BASE_DATOS_NO_DISPONIBLE with its message.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ReactivarCajaAsync(string cajaId)
    {
        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
                UPDATE config_cajas SET
                    activo = 1,
                    eliminado_en = NULL,
                    modificado_en = @ahora
                WHERE caja_id = @cajaId;";

            var ahora = DateTime.UtcNow;
            var filas = await conexion.ExecuteAsync(sql, new { cajaId, ahora });

            if (filas > 0)
            {
                return ResultadoOperacion<bool>.Exito(true, "Caja reactivada exitosamente.");
            }
            else
            {
                return ResultadoOperacion<bool>.Falla("No se encontró la caja para reactivar.", "REGISTRO_NO_ENCONTRADO");
            }
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<bool>.Falla($"Error al reactivar la caja: {ex.Message}", "BASE_DATOS_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Verifica si la ruta del logo ya está accesible localmente.
    /// Si no lo está (caso: caja adicional), intenta recuperar los bytes desde
    /// config_preferencias y los escribe en la carpeta Negocio local del sistema.
    /// Como fallback, intenta usar la ruta absoluta del negocio (sucursal maestra).
    /// </summary>
    private static async Task AsegurarLogoLocalAsync(
        GalneRen.Nucleo.Dominio.Entidades.Negocio neg,
        DbConnection conexion)
    {
        // All steps share one try whose catch swallows every error. A failing step leaves LogoPath
        // as it was at that moment and does not stop the business from loading.
        try
        {
            if (string.IsNullOrWhiteSpace(neg.LogoPath))
            {
                // Blank paths are normalised to null, so callers see a single value meaning no
                // logo.
                neg.LogoPath = null;
                return;
            }

            // Si la ruta ya existe en el disco local, no hay nada que hacer
            if (System.IO.File.Exists(neg.LogoPath))
                return;

            // Folder under the user's local application data. It is created when missing so the
            // decoded logo can be written there.
            var carpetaLocal = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen", "Imagenes", "Negocio");

            if (!System.IO.Directory.Exists(carpetaLocal))
                System.IO.Directory.CreateDirectory(carpetaLocal);

            // Intentar reconstruir la ruta local usando solo el nombre de archivo de la ruta original
            var nombreArchivo = System.IO.Path.GetFileName(neg.LogoPath);
            // GetFileName returns an empty string for a path ending in a separator; a name is then
            // built from the business id, for example logo_ABC.png.
            if (string.IsNullOrWhiteSpace(nombreArchivo))
                nombreArchivo = $"logo_{neg.NegocioId}.png";

            var rutaLocalEsperada = System.IO.Path.Combine(carpetaLocal, nombreArchivo);

            // A copy saved earlier under the same file name is reused without reading the
            // database.
            if (System.IO.File.Exists(rutaLocalEsperada))
            {
                neg.LogoPath = rutaLocalEsperada;
                return;
            }

            // Recuperar bytes del logo desde config_preferencias (Base64)
            try
            {
                // The logo is stored per business as Base64 text under the key
                // logo_negocio_base64.
                var base64Logo = await conexion.QueryFirstOrDefaultAsync<string>(
                    "SELECT valor FROM config_preferencias WHERE negocio_id = @NegocioId AND clave = 'logo_negocio_base64' ROWS 1;",
                    new { NegocioId = neg.NegocioId });

                if (!string.IsNullOrWhiteSpace(base64Logo))
                {
                    // Invalid Base64 throws FormatException. The inner catch absorbs it, and
                    // execution moves on to the shared-path fallback.
                    var bytes = Convert.FromBase64String(base64Logo);
                    if (bytes.Length > 0)
                    {
                        // Escribir el archivo localmente
                        await System.IO.File.WriteAllBytesAsync(rutaLocalEsperada, bytes);
                        neg.LogoPath = rutaLocalEsperada;

                        // Limpiar archivos fantasma viejos
                        var extensionesValidas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".png", ".jpg", ".jpeg", ".webp", ".bmp" };
                        // After the write, every other image in the folder is deleted, leaving
                        // this logo as the only image file. That is the one the
                        // additional-terminal fallback in ObtenerNegocioAsync picks. A file that
                        // cannot be deleted stays in place.
                        var archivosFantasma = System.IO.Directory.GetFiles(carpetaLocal)
                            .Where(f => extensionesValidas.Contains(System.IO.Path.GetExtension(f)) &&
                                        !string.Equals(f, rutaLocalEsperada, StringComparison.OrdinalIgnoreCase));

                        foreach (var fantasma in archivosFantasma)
                        {
                            try { System.IO.File.Delete(fantasma); } catch { }
                        }

                        return;
                    }
                }
            }
            catch { }

            // Fallback: Intentar obtener la ruta absoluta compartida del negocio
            var rutaAbsoluta = GalneRen.Nucleo.Utilidades.ManejadorImagenesGalneRen.ObtenerRutaLogoEfectiva(neg.LogoPath);
            // Used only when ObtenerRutaLogoEfectiva returns a path that exists; otherwise
            // LogoPath keeps its original value.
            if (!string.IsNullOrEmpty(rutaAbsoluta) && System.IO.File.Exists(rutaAbsoluta))
            {
                neg.LogoPath = rutaAbsoluta;
            }
        }
        catch
        {
            // No fatal: si falla el logo no bloqueamos la carga principal del sistema
        }
    }

    /// <summary>
    /// Tells whether a caja has a turno in estado 'abierto'. The id is trimmed before the query. A
    /// blank id, or any database error, gives false.
    /// </summary>
    public async Task<bool> CajaTieneTurnoAbiertoAsync(string cajaId)
    {
        if (string.IsNullOrWhiteSpace(cajaId)) return false;

        try
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // Verificamos existencia de turnos en estado "abierto" para la terminal consultada
            const string sql = "SELECT COUNT(1) FROM caja_turnos WHERE caja_id = @cajaId AND estado = 'abierto';";
            var countTurnos = await conexion.ExecuteScalarAsync<long>(sql, new { cajaId = cajaId.Trim() });

            return countTurnos > 0;
        }
        catch
        {
            // En caso de error (ej. schema aún no sembrado o tablas inaccesibles), se retorna false por defecto
            return false;
        }
    }

    private sealed class DtoClonacionPrecio
    {
        public string ProductoId { get; set; } = string.Empty;
        public int PrecioVenta { get; set; }
        public int? PrecioMayoreo { get; set; }
        public int MinimoMayoreo { get; set; }
        public int? PrecioOferta { get; set; }
        public DateTime? OfertaDesde { get; set; }
        public DateTime? OfertaHasta { get; set; }
    }

    private sealed class DtoClonacionEscala
    {
        public string ProductoId { get; set; } = string.Empty;
        public int CantidadMinima { get; set; }
        public int PrecioUnitario { get; set; }
    }

    private sealed class DtoClonacionStock
    {
        public string ProductoId { get; set; } = string.Empty;
        public double CantidadMin { get; set; }
        public double? CantidadMax { get; set; }
    }
}
