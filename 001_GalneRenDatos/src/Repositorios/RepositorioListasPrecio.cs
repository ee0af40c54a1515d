/*
 * Stores and reads price lists for a business and the per-product prices inside them, using Dapper
 * over connections opened from an injected IConexionBD, one per call, each disposed when its
 * method ends. Lists are soft-deleted through eliminado_en, and most list reads filter those rows
 * out. When a business has no live lists, the read paths call
 * SembrarListasPredeterminadasSiNoExistenAsync. It creates three system lists, makes the general
 * one the default for branches lacking one, and copies base catalogue prices into it. Multi-step
 * writes (seeding, deletion, changing the default, bulk price save) run in a transaction that is
 * rolled back and rethrown on any exception.
 */
using System.Data.Common;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios;

public class RepositorioListasPrecio : IRepositorioListasPrecio
{
    /// <summary>
    /// Connection source. Every method opens its own connection from it rather than sharing one, so
    /// no two calls share a transaction.
    /// </summary>
    private readonly IConexionBD _conexion;

    public RepositorioListasPrecio(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Returns the non-deleted lists of a business, ordered by orden and then nombre. A blank
    /// business id gives an empty list without touching the database.
    /// </summary>
    public async Task<List<ListaPrecio>> ListarPorNegocioAsync(string negocioId, bool soloActivas = false)
    {
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            return new List<ListaPrecio>();
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        // Both branches exclude soft-deleted rows, and soloActivas only adds the activo filter.
        // Only this fixed fragment is interpolated into the SQL; the business id stays a bound
        // parameter.
        var condicionActiva = soloActivas ? "AND activo = 1 AND eliminado_en IS NULL" : "AND eliminado_en IS NULL";
        var consulta = $@"
            SELECT 
                lista_id          AS ListaId,
                negocio_id        AS NegocioId,
                nombre            AS Nombre,
                descripcion       AS Descripcion,
                es_predeterminada AS EsPredeterminada,
                es_sistema        AS EsSistema,
                orden             AS Orden,
                activo            AS Activo,
                creado_en         AS CreadoEn,
                modificado_en     AS ModificadoEn,
                eliminado_en      AS EliminadoEn
            FROM catalogo_listas_precios
            WHERE negocio_id = @NegocioId {condicionActiva}
            ORDER BY orden ASC, nombre ASC;";

        var resultado = (await conexion.QueryAsync<ListaPrecio>(consulta, new { NegocioId = negocioId })).AsList();
        // An empty result triggers seeding. With soloActivas true this also happens when the
        // business has lists but all are inactive: seeding counts them as existing and returns
        // them without inserting, and the Where below filters them, possibly down to an empty
        // list.
        if (resultado.Count == 0)
        {
            // The seeding method opens a second connection while this one is still open.
            var inicializadas = await SembrarListasPredeterminadasSiNoExistenAsync(negocioId);
            return soloActivas ? inicializadas.Where(l => l.Activo).ToList() : inicializadas;
        }

        return resultado;
    }

    /// <summary>
    /// Looks up one list by id, ignoring soft-deleted rows. Returns null for a blank id or when
    /// nothing matches.
    /// </summary>
    public async Task<ListaPrecio?> ObtenerPorIdAsync(string listaId)
    {
        if (string.IsNullOrWhiteSpace(listaId))
        {
            return null;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        const string consulta = @"
            SELECT 
                lista_id          AS ListaId,
                negocio_id        AS NegocioId,
                nombre            AS Nombre,
                descripcion       AS Descripcion,
                es_predeterminada AS EsPredeterminada,
                es_sistema        AS EsSistema,
                orden             AS Orden,
                activo            AS Activo,
                creado_en         AS CreadoEn,
                modificado_en     AS ModificadoEn,
                eliminado_en      AS EliminadoEn
            FROM catalogo_listas_precios
            WHERE lista_id = @ListaId AND eliminado_en IS NULL;";

        return await conexion.QueryFirstOrDefaultAsync<ListaPrecio>(consulta, new { ListaId = listaId });
    }

    /// <summary>
    /// Returns the active, non-deleted default list of the business. If several rows carry the
    /// default flag, the one with the lowest orden wins.
    /// </summary>
    public async Task<ListaPrecio?> ObtenerPredeterminadaAsync(string negocioId)
    {
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            return null;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        const string consulta = @"
            SELECT FIRST 1
                lista_id          AS ListaId,
                negocio_id        AS NegocioId,
                nombre            AS Nombre,
                descripcion       AS Descripcion,
                es_predeterminada AS EsPredeterminada,
                es_sistema        AS EsSistema,
                orden             AS Orden,
                activo            AS Activo,
                creado_en         AS CreadoEn,
                modificado_en     AS ModificadoEn,
                eliminado_en      AS EliminadoEn
            FROM catalogo_listas_precios
            WHERE negocio_id = @NegocioId AND es_predeterminada = 1 AND activo = 1 AND eliminado_en IS NULL
            ORDER BY orden ASC;";

        var predeterminada = await conexion.QueryFirstOrDefaultAsync<ListaPrecio>(
            consulta,
            new { NegocioId = negocioId });

        // No active default was found, so seeding either creates the three system lists or returns
        // the existing live ones. From those it takes the first one flagged as default, which may
        // be inactive because Activo is not checked here; otherwise it takes the first by orden.
        if (predeterminada is null)
        {
            var inicializadas = await SembrarListasPredeterminadasSiNoExistenAsync(negocioId);
            return inicializadas.FirstOrDefault(l => l.EsPredeterminada) ?? inicializadas.FirstOrDefault();
        }

        return predeterminada;
    }

    /// <summary>
    /// Makes sure a business has price lists and returns its non-deleted lists. There are two
    /// paths, chosen by whether any non-deleted list exists, and only the empty path creates lists.
    /// </summary>
    public async Task<List<ListaPrecio>> SembrarListasPredeterminadasSiNoExistenAsync(string negocioId)
    {
        if (string.IsNullOrWhiteSpace(negocioId))
        {
            return new List<ListaPrecio>();
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        // Revisar si la instancia ya posee tarifas
        var conteoExistente = await conexion.ExecuteScalarAsync<int>(
            "SELECT COUNT(1) FROM catalogo_listas_precios WHERE negocio_id = @NegocioId AND eliminado_en IS NULL;",
            new { NegocioId = negocioId });

        // Existing-lists path: the lists are returned as stored after a branch repair, and no
        // transaction is used.
        if (conteoExistente > 0)
        {
            // Reparación defensiva: asignar si las sucursales carecen de ListaPrecioDefaultId
            await conexion.ExecuteAsync(@"
                UPDATE config_sucursales s
                SET s.lista_precio_default_id = (
                    SELECT FIRST 1 lp.lista_id 
                    FROM catalogo_listas_precios lp 
                    WHERE lp.negocio_id = s.negocio_id AND lp.es_predeterminada = 1 AND lp.activo = 1
                )
                WHERE s.negocio_id = @NegocioId AND (s.lista_precio_default_id IS NULL OR TRIM(s.lista_precio_default_id) = '');",
                new { NegocioId = negocioId });

            const string consultaExistentes = @"
                SELECT 
                    lista_id          AS ListaId,
                    negocio_id        AS NegocioId,
                    nombre            AS Nombre,
                    descripcion       AS Descripcion,
                    es_predeterminada AS EsPredeterminada,
                    es_sistema        AS EsSistema,
                    orden             AS Orden,
                    activo            AS Activo,
                    creado_en         AS CreadoEn,
                    modificado_en     AS ModificadoEn,
                    eliminado_en      AS EliminadoEn
                FROM catalogo_listas_precios
                WHERE negocio_id = @NegocioId AND eliminado_en IS NULL
                ORDER BY orden ASC, nombre ASC;";

            // Same filter and ordering as ListarPorNegocioAsync, so both return lists in the same
            // order.
            var listasExistentes = await conexion.QueryAsync<ListaPrecio>(consultaExistentes, new { NegocioId = negocioId });
            return listasExistentes.AsList();
        }

        // No existe ninguna lista para este negocio. Usar transacción inicial
        await using var transaccion = await conexion.BeginTransactionAsync();
        try
        {
            // One timestamp is shared by every row inserted in this run and by the returned
            // objects, so the returned CreadoEn matches what was stored.
            var ahora = DateTime.UtcNow;
            // Ids are 32 hex digits without hyphens (Guid format "N"). Every id this class
            // generates uses the same format.
            var listaGeneralId = Guid.NewGuid().ToString("N");
            var listaPreferenteId = Guid.NewGuid().ToString("N");
            var listaDistribuidorId = Guid.NewGuid().ToString("N");

            // 1. Insertar las tres tarifas
            const string sqlInserLista = @"
                INSERT INTO catalogo_listas_precios (
                    lista_id, negocio_id, nombre, descripcion, es_predeterminada, es_sistema, orden, activo, creado_en
                ) VALUES (
                    @ListaId, @NegocioId, @Nombre, @Descripcion, @EsPredeterminada, @EsSistema, @Orden, @Activo, @CreadoEn
                );";

            // Only "Precio General" carries the default flag. All three are flagged as system
            // lists, which EliminarListaAsync refuses to soft-delete. Flags are sent as the
            // integers 1 and 0.
            await conexion.ExecuteAsync(sqlInserLista, new
            {
                ListaId = listaGeneralId,
                NegocioId = negocioId,
                Nombre = "Precio General",
                Descripcion = "Tarifa estándar de mostrador para público en general",
                EsPredeterminada = 1,
                EsSistema = 1,
                Orden = 1,
                Activo = 1,
                CreadoEn = ahora
            }, transaccion);

            await conexion.ExecuteAsync(sqlInserLista, new
            {
                ListaId = listaPreferenteId,
                NegocioId = negocioId,
                Nombre = "Precio Preferente",
                Descripcion = "Tarifa con descuento preferencial para clientes habituales o compras recurrentes",
                EsPredeterminada = 0,
                EsSistema = 1,
                Orden = 2,
                Activo = 1,
                CreadoEn = ahora
            }, transaccion);

            await conexion.ExecuteAsync(sqlInserLista, new
            {
                ListaId = listaDistribuidorId,
                NegocioId = negocioId,
                Nombre = "Precio Distribuidor",
                Descripcion = "Tarifa preferencial para distribuidores, rutas de reparto o reventa",
                EsPredeterminada = 0,
                EsSistema = 1,
                Orden = 3,
                Activo = 1,
                CreadoEn = ahora
            }, transaccion);

            // 2. Asignar Lista General como Predeterminada de las sucursales existentes que carezcan de ella
            await conexion.ExecuteAsync(@"
                UPDATE config_sucursales 
                SET lista_precio_default_id = @ListaGeneralId 
                WHERE negocio_id = @NegocioId AND (lista_precio_default_id IS NULL OR TRIM(lista_precio_default_id) = '');",
                new
                {
                    ListaGeneralId = listaGeneralId,
                    NegocioId = negocioId
                },
                transaccion);

            // 3. Migrar/Copiar Precios Base (catalogo_precios) de todos los productos del negocio a Lista General
            const string sqlPreciosBase = @"
                SELECT pr.producto_id AS ProductoId, pr.precio_venta AS PrecioVenta
                FROM catalogo_precios pr
                JOIN catalogo_productos p ON pr.producto_id = p.producto_id
                WHERE p.negocio_id = @NegocioId AND pr.precio_venta > 0;";

            // Reads base prices of the business's products inside the same transaction. Products
            // priced at zero or below are not copied, so they get no detail row in the General
            // list.
            var preciosBase = (await conexion.QueryAsync<DtoPrecioBaseSync>(sqlPreciosBase, new { NegocioId = negocioId }, transaccion)).ToList();

            if (preciosBase.Count > 0)
            {
                // Each row is upserted on the pair (lista_id, producto_id): a matching pair is
                // updated, otherwise a row is inserted with a fresh detail id. For example, 200
                // base prices make 200 round trips, all under the transaction.
                foreach (var p in preciosBase)
                {
                    const string sqlInserDetalle = @"
                    UPDATE OR INSERT INTO catalogo_listas_precios_det (
                        detalle_id, lista_id, producto_id, precio_venta, creado_en
                    ) VALUES (
                        @DetalleId, @ListaId, @ProductoId, @PrecioVenta, @CreadoEn
                    ) MATCHING (lista_id, producto_id);";

                    await conexion.ExecuteAsync(sqlInserDetalle, new
                    {
                        DetalleId = Guid.NewGuid().ToString("N"),
                        ListaId = listaGeneralId,
                        ProductoId = p.ProductoId,
                        PrecioVenta = p.PrecioVenta,
                        CreadoEn = ahora
                    }, transaccion);
                }
            }

            // The commit comes only after the inserts, the branch assignment and the price copy.
            // An exception in any of these steps reaches the catch and undoes all of them.
            await transaccion.CommitAsync();

            // The returned objects are built in memory rather than read back, mirroring the
            // inserted values. ModificadoEn and EliminadoEn keep their default values.
            return new List<ListaPrecio>
            {
                new() { ListaId = listaGeneralId, NegocioId = negocioId, Nombre = "Precio General", Descripcion = "Tarifa estándar de mostrador para público en general", EsPredeterminada = true, EsSistema = true, Orden = 1, Activo = true, CreadoEn = ahora },
                new() { ListaId = listaPreferenteId, NegocioId = negocioId, Nombre = "Precio Preferente", Descripcion = "Tarifa con descuento preferencial para clientes habituales o compras recurrentes", EsPredeterminada = false, EsSistema = true, Orden = 2, Activo = true, CreadoEn = ahora },
                new() { ListaId = listaDistribuidorId, NegocioId = negocioId, Nombre = "Precio Distribuidor", Descripcion = "Tarifa preferencial para distribuidores, rutas de reparto o reventa", EsPredeterminada = false, EsSistema = true, Orden = 3, Activo = true, CreadoEn = ahora }
            };
        }
        catch
        {
            // The rollback runs before the rethrow, so callers still receive the original
            // exception.
            await transaccion.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Inserts a new list and returns its id. It modifies the object passed in: a blank ListaId is
    /// replaced with a generated id, and CreadoEn is always overwritten with the current UTC time.
    /// No name or default-flag checks happen here; ExisteNombreAsync and
    /// EstablecerPredeterminadaAsync are separate calls.
    /// </summary>
    public async Task<string> GuardarListaAsync(ListaPrecio lista)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        if (string.IsNullOrWhiteSpace(lista.ListaId))
        {
            lista.ListaId = Guid.NewGuid().ToString("N");
        }
        lista.CreadoEn = DateTime.UtcNow;

        const string sql = @"
            INSERT INTO catalogo_listas_precios (
                lista_id, negocio_id, nombre, descripcion, es_predeterminada, es_sistema, orden, activo, creado_en
            ) VALUES (
                @ListaId, @NegocioId, @Nombre, @Descripcion, @EsPredeterminada, @EsSistema, @Orden, @Activo, @CreadoEn
            );";

        // Boolean flags are converted to the integers 1 and 0 for the columns.
        await conexion.ExecuteAsync(sql, new
        {
            lista.ListaId,
            lista.NegocioId,
            lista.Nombre,
            lista.Descripcion,
            EsPredeterminada = lista.EsPredeterminada ? 1 : 0,
            EsSistema = lista.EsSistema ? 1 : 0,
            lista.Orden,
            Activo = lista.Activo ? 1 : 0,
            lista.CreadoEn
        });

        return lista.ListaId;
    }

    /// <summary>
    /// Updates the editable fields by id and returns whether a row matched. es_sistema, negocio_id
    /// and creado_en are not written, and the WHERE does not skip soft-deleted rows. Setting
    /// EsPredeterminada here does not clear the flag on other lists; EstablecerPredeterminadaAsync
    /// does that. ModificadoEn is also set on the object passed in.
    /// </summary>
    public async Task<bool> ActualizarListaAsync(ListaPrecio lista)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        lista.ModificadoEn = DateTime.UtcNow;

        const string sql = @"
            UPDATE catalogo_listas_precios SET
                nombre = @Nombre,
                descripcion = @Descripcion,
                es_predeterminada = @EsPredeterminada,
                orden = @Orden,
                activo = @Activo,
                modificado_en = @ModificadoEn
            WHERE lista_id = @ListaId;";

        var filas = await conexion.ExecuteAsync(sql, new
        {
            lista.Nombre,
            lista.Descripcion,
            EsPredeterminada = lista.EsPredeterminada ? 1 : 0,
            lista.Orden,
            Activo = lista.Activo ? 1 : 0,
            lista.ModificadoEn,
            lista.ListaId
        });

        return filas > 0;
    }

    /// <summary>
    /// Checks for a duplicate list name within one business, among non-deleted lists, ignoring case
    /// and outer spaces. A blank business id or name returns false without a query. listaIdExcluir
    /// lets an edit ignore the list being edited; a blank value is sent as null, so no list is
    /// excluded.
    /// </summary>
    public async Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? listaIdExcluir = null)
    {
        if (string.IsNullOrWhiteSpace(negocioId) || string.IsNullOrWhiteSpace(nombre))
        {
            return false;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        const string sql = @"
            SELECT COUNT(1) FROM catalogo_listas_precios
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(nombre)) = @Nombre
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR lista_id != @ExcluirId);";

        // Both sides are normalised the same way: LOWER(TRIM(...)) in SQL and
        // Trim().ToLowerInvariant() here. For example, "  Mayoreo " matches a stored "mayoreo".
        var conteo = await conexion.ExecuteScalarAsync<int>(sql, new
        {
            NegocioId = negocioId,
            Nombre = nombre.Trim().ToLowerInvariant(),
            ExcluirId = string.IsNullOrWhiteSpace(listaIdExcluir) ? null : listaIdExcluir
        });

        return conteo > 0;
    }

    /// <summary>
    /// Gathers what deleting a list would affect so it can be shown before deletion, and only
    /// reads. A blank id returns the DTO with only ListaId set.
    /// </summary>
    public async Task<DtoImpactoEliminacionListaPrecio> ObtenerImpactoEliminacionAsync(string listaId)
    {
        var impacto = new DtoImpactoEliminacionListaPrecio { ListaId = listaId };
        if (string.IsNullOrWhiteSpace(listaId))
        {
            return impacto;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        // The name is read even when the list is soft-deleted. A missing list leaves the name as
        // an empty string.
        var nombreLista = await conexion.ExecuteScalarAsync<string?>(
            "SELECT nombre FROM catalogo_listas_precios WHERE lista_id = @ListaId;",
            new { ListaId = listaId });
        impacto.ListaNombre = nombreLista ?? string.Empty;

        // Active branches whose default is this list. Their names and their count come from the
        // same query, so the two always agree.
        var sucursalesAsignadas = (await conexion.QueryAsync<string>(
            @"
            SELECT nombre 
            FROM config_sucursales 
            WHERE lista_precio_default_id = @ListaId AND activo = 1;",
            new { ListaId = listaId })).ToList();
        impacto.CantidadSucursalesAsignadas = sucursalesAsignadas.Count;
        impacto.NombresSucursales = sucursalesAsignadas;

        // Counts only active, non-deleted clients. EliminarListaAsync clears lista_precio_id on
        // every client row that references the list, so this count can be lower than the number of
        // rows it changes.
        impacto.CantidadClientesAsignados = await conexion.ExecuteScalarAsync<int>(
            @"
            SELECT COUNT(1) 
            FROM clientes_clientes 
            WHERE lista_precio_id = @ListaId AND activo = 1 AND eliminado_en IS NULL;",
            new { ListaId = listaId });

        // Only detail rows with a positive price are counted.
        impacto.CantidadProductosConTarifa = await conexion.ExecuteScalarAsync<int>(
            @"
            SELECT COUNT(1) 
            FROM catalogo_listas_precios_det 
            WHERE lista_id = @ListaId AND precio_venta > 0;",
            new { ListaId = listaId });

        return impacto;
    }

    /// <summary>
    /// Soft-deletes a list inside one transaction. Returns false for a blank id, for a system or
    /// default list, or for an id that matches nothing. Detail rows and branch defaults are not
    /// touched.
    /// </summary>
    public async Task<bool> EliminarListaAsync(string listaId)
    {
        if (string.IsNullOrWhiteSpace(listaId))
        {
            return false;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var tx = await conexion.BeginTransactionAsync();

        try
        {
            var ahoraUtc = DateTime.UtcNow;

            // 1. Auto-desasignar clientes asignados
            await conexion.ExecuteAsync(@"
                UPDATE clientes_clientes SET
                    lista_precio_id = NULL,
                    modificado_en = @FechaUtc
                WHERE lista_precio_id = @ListaId;",
                new { ListaId = listaId, FechaUtc = ahoraUtc },
                tx);

            // 2. Soft-delete de lista (excluyendo sistemas y predeterminadas)
            const string sqlUpdate = @"
                UPDATE catalogo_listas_precios SET
                    activo = 0,
                    eliminado_en = @FechaUtc,
                    modificado_en = @FechaUtc
                WHERE lista_id = @ListaId AND es_sistema = 0 AND es_predeterminada = 0;";

            // Clients were already unassigned before this update, inside the same transaction.
            var filas = await conexion.ExecuteAsync(sqlUpdate, new { ListaId = listaId, FechaUtc = ahoraUtc }, tx);

            // Zero rows means the list is protected or absent. The rollback also undoes the client
            // unassignment done first, so clients of a protected list keep their assignment.
            if (filas == 0)
            {
                await tx.RollbackAsync();
                return false;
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
    /// Makes one list the default of a business. It clears the flag on all of that business's
    /// lists, including inactive and soft-deleted ones, then sets it on the chosen list. The chosen
    /// list's activo and eliminado_en are not checked, branch defaults are not changed, and blank
    /// ids are not guarded.
    /// </summary>
    public async Task<bool> EstablecerPredeterminadaAsync(string negocioId, string listaId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var transaccion = await conexion.BeginTransactionAsync();

        try
        {
            const string sqlQuitar = @"
                UPDATE catalogo_listas_precios SET
                    es_predeterminada = 0,
                    modificado_en = @FechaUtc
                WHERE negocio_id = @NegocioId;";

            // Clearing first leaves at most one flagged list for the business once the transaction
            // commits.
            await conexion.ExecuteAsync(sqlQuitar, new { NegocioId = negocioId, FechaUtc = DateTime.UtcNow }, transaccion);

            const string sqlAsignar = @"
                UPDATE catalogo_listas_precios SET
                    es_predeterminada = 1,
                    modificado_en = @FechaUtc
                WHERE lista_id = @ListaId AND negocio_id = @NegocioId;";

            // The result is true only if the chosen list belongs to this business; otherwise the
            // first update is rolled back.
            var filas = await conexion.ExecuteAsync(sqlAsignar, new { ListaId = listaId, NegocioId = negocioId, FechaUtc = DateTime.UtcNow }, transaccion);

            if (filas == 0)
            {
                await transaccion.RollbackAsync();
                return false;
            }

            await transaccion.CommitAsync();
            return filas > 0;
        }
        catch
        {
            await transaccion.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Returns all detail rows of a list in no defined order. A blank id is not guarded and is
    /// simply used in the query.
    /// </summary>
    public async Task<List<ListaPrecioDetalle>> ListarDetallesPorListaAsync(string listaId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        const string consulta = @"
            SELECT 
                detalle_id    AS DetalleId,
                lista_id      AS ListaId,
                producto_id   AS ProductoId,
                precio_venta  AS PrecioVenta,
                creado_en     AS CreadoEn,
                modificado_en AS ModificadoEn
            FROM catalogo_listas_precios_det
            WHERE lista_id = @ListaId;";

        var resultado = await conexion.QueryAsync<ListaPrecioDetalle>(consulta, new { ListaId = listaId });
        return resultado.AsList();
    }

    /// <summary>
    /// Returns a product's detail rows across all lists. Rows from inactive or soft-deleted lists
    /// are included because the list table is not joined.
    /// </summary>
    public async Task<List<ListaPrecioDetalle>> ListarPreciosPorProductoAsync(string productoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        const string consulta = @"
            SELECT 
                detalle_id    AS DetalleId,
                lista_id      AS ListaId,
                producto_id   AS ProductoId,
                precio_venta  AS PrecioVenta,
                creado_en     AS CreadoEn,
                modificado_en AS ModificadoEn
            FROM catalogo_listas_precios_det
            WHERE producto_id = @ProductoId;";

        var resultado = await conexion.QueryAsync<ListaPrecioDetalle>(consulta, new { ProductoId = productoId });
        return resultado.AsList();
    }

    /// <summary>
    /// Returns the single detail row for the pair, or null when either id is blank or no row
    /// exists.
    /// </summary>
    public async Task<ListaPrecioDetalle?> ObtenerPrecioProductoEnListaAsync(string listaId, string productoId)
    {
        if (string.IsNullOrWhiteSpace(listaId) || string.IsNullOrWhiteSpace(productoId))
        {
            return null;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        const string consulta = @"
            SELECT 
                detalle_id    AS DetalleId,
                lista_id      AS ListaId,
                producto_id   AS ProductoId,
                precio_venta  AS PrecioVenta,
                creado_en     AS CreadoEn,
                modificado_en AS ModificadoEn
            FROM catalogo_listas_precios_det
            WHERE lista_id = @ListaId AND producto_id = @ProductoId;";

        return await conexion.QueryFirstOrDefaultAsync<ListaPrecioDetalle>(
            consulta,
            new { ListaId = listaId, ProductoId = productoId });
    }

    /// <summary>
    /// Sets a product's price in one list by updating the existing row and inserting one only when
    /// the update matched nothing. The two statements run without a transaction. For example, a
    /// first call with 1250 inserts a row, and a second call with 1300 updates it while keeping its
    /// detalle_id and creado_en.
    /// </summary>
    public async Task<bool> GuardarPrecioProductoAsync(string listaId, string productoId, int precioVentaCentavos)
    {
        if (string.IsNullOrWhiteSpace(listaId) || string.IsNullOrWhiteSpace(productoId))
        {
            return false;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();
        var fechaUtc = DateTime.UtcNow;

        const string sqlUpdate = @"
            UPDATE catalogo_listas_precios_det SET
                precio_venta = @PrecioVenta,
                modificado_en = @FechaUtc
            WHERE lista_id = @ListaId AND producto_id = @ProductoId;";

        var actualizado = await conexion.ExecuteAsync(sqlUpdate, new
        {
            ListaId = listaId,
            ProductoId = productoId,
            PrecioVenta = precioVentaCentavos,
            FechaUtc = fechaUtc
        });

        // A matched update ends the call here; the insert below runs only for a new pair.
        if (actualizado > 0)
        {
            return true;
        }

        const string sqlInsert = @"
            INSERT INTO catalogo_listas_precios_det (
                detalle_id, lista_id, producto_id, precio_venta, creado_en
            ) VALUES (
                @DetalleId, @ListaId, @ProductoId, @PrecioVenta, @FechaUtc
            );";

        var insertado = await conexion.ExecuteAsync(sqlInsert, new
        {
            DetalleId = Guid.NewGuid().ToString("N"),
            ListaId = listaId,
            ProductoId = productoId,
            PrecioVenta = precioVentaCentavos,
            FechaUtc = fechaUtc
        });

        return insertado > 0;
    }

    /// <summary>
    /// Saves several list prices for one product together. An empty dictionary or a blank product
    /// id returns true without writing anything. Each entry uses the same update-then-insert steps
    /// as GuardarPrecioProductoAsync, but all entries share one transaction, so any failure rolls
    /// back every entry.
    /// </summary>
    public async Task<bool> GuardarPreciosMultiplesAsync(string productoId, Dictionary<string, int> preciosPorListaCentavos)
    {
        if (string.IsNullOrWhiteSpace(productoId) || preciosPorListaCentavos.Count == 0)
        {
            return true;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();
        await using var transaccion = await conexion.BeginTransactionAsync();

        try
        {
            var fechaUtc = DateTime.UtcNow;

            // Blank list keys are skipped. For example, {"A":1000, "":500, "B":900} writes lists A
            // and B and skips the empty key.
            foreach (var (listaId, precioCentavos) in preciosPorListaCentavos)
            {
                if (string.IsNullOrWhiteSpace(listaId))
                {
                    continue;
                }

                const string sqlUpdate = @"
                    UPDATE catalogo_listas_precios_det SET
                        precio_venta = @PrecioVenta,
                        modificado_en = @FechaUtc
                    WHERE lista_id = @ListaId AND producto_id = @ProductoId;";

                var actualizado = await conexion.ExecuteAsync(sqlUpdate, new
                {
                    ListaId = listaId,
                    ProductoId = productoId,
                    PrecioVenta = precioCentavos,
                    FechaUtc = fechaUtc
                }, transaccion);

                // A row is inserted only when the update matched nothing.
                if (actualizado == 0)
                {
                    const string sqlInsert = @"
                        INSERT INTO catalogo_listas_precios_det (
                            detalle_id, lista_id, producto_id, precio_venta, creado_en
                        ) VALUES (
                            @DetalleId, @ListaId, @ProductoId, @PrecioVenta, @FechaUtc
                        );";

                    await conexion.ExecuteAsync(sqlInsert, new
                    {
                        DetalleId = Guid.NewGuid().ToString("N"),
                        ListaId = listaId,
                        ProductoId = productoId,
                        PrecioVenta = precioCentavos,
                        FechaUtc = fechaUtc
                    }, transaccion);
                }
            }

            await transaccion.CommitAsync();
            return true;
        }
        catch
        {
            await transaccion.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Maps product id to price for one list. Ids are cleaned first by dropping blanks and
    /// duplicates, so ["a","a"," ","b"] becomes ["a","b"]. A blank list id or no usable product ids
    /// returns an empty dictionary without a query.
    /// </summary>
    public async Task<Dictionary<string, int>> ObtenerPreciosDeProductosEnListaAsync(string listaId, IEnumerable<string> productosIds)
    {
        var idsLista = productosIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        if (string.IsNullOrWhiteSpace(listaId) || idsLista.Count == 0)
        {
            return new Dictionary<string, int>();
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        const string consulta = @"
            SELECT 
                producto_id  AS ProductoId,
                precio_venta AS PrecioVenta
            FROM catalogo_listas_precios_det
            WHERE lista_id = @ListaId AND producto_id IN @ProductosIds;";

        // Dapper expands the IN @ProductosIds collection into one parameter per element. Products
        // without a detail row are absent from the result, so callers must handle missing keys.
        var resultados = await conexion.QueryAsync<DtoPrecioProductoSql>(
            consulta,
            new { ListaId = listaId, ProductosIds = idsLista });

        return resultados.ToDictionary(r => r.ProductoId, r => r.PrecioVenta);
    }

    /// <summary>
    /// Removes one detail row outright rather than soft-deleting it. Returns true only when a row
    /// was removed.
    /// </summary>
    public async Task<bool> EliminarPrecioProductoAsync(string listaId, string productoId)
    {
        if (string.IsNullOrWhiteSpace(listaId) || string.IsNullOrWhiteSpace(productoId))
        {
            return false;
        }

        await using var conexion = await _conexion.AbrirConexionAsync();

        const string sql = @"
            DELETE FROM catalogo_listas_precios_det
            WHERE lista_id = @ListaId AND producto_id = @ProductoId;";

        var filas = await conexion.ExecuteAsync(sql, new { ListaId = listaId, ProductoId = productoId });
        return filas > 0;
    }

    /// <summary>
    /// Row shape for the base-price copy during seeding. Property names match the SQL aliases so
    /// Dapper can map them.
    /// </summary>
    private sealed class DtoPrecioBaseSync
    {
        public string ProductoId { get; set; } = string.Empty;
        public int PrecioVenta { get; set; }
    }

    /// <summary>
    /// Row shape for the batch price lookup, which is turned into the product-to-price dictionary.
    /// </summary>
    private sealed class DtoPrecioProductoSql
    {
        public string ProductoId { get; set; } = string.Empty;
        public int PrecioVenta { get; set; }
    }
}
