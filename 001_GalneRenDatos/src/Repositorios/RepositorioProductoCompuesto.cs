/*
 * Reads and writes composite-product recipes with Dapper: a parent product's fixed inputs, its
 * option groups with the products that can be chosen in each, and the group and element catalogs
 * themselves. Each public method that reaches the database opens its own connection from the
 * injected factory and disposes it on exit, so no transaction spans two calls. Deletes are soft:
 * they stamp eliminado_en, and every read filters its main table on eliminado_en IS NULL.
 * ObtenerEstructuraCompuestoAsync builds the nested view in up to three queries, with stock for
 * one sucursal, and sends loosely typed numeric columns through AConvertirDecimal.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios;

public class RepositorioProductoCompuesto : IRepositorioProductoCompuesto
{
    /// <summary>
    /// Connection factory shared by all methods; only AbrirConexionAsync is used, once per call.
    /// </summary>
    private readonly IConexionBD _conexion;

    public RepositorioProductoCompuesto(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Returns null when the parent is missing or soft-deleted, otherwise a structure whose
    /// InsumosFijos and GruposOpciones follow the recipe's orden column; stock values come from the
    /// given sucursal only.
    /// </summary>
    public async Task<DtoEstructuraCompuesto?> ObtenerEstructuraCompuestoAsync(string productoPadreId, string sucursalId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // 1. Verificar que el producto padre existe y no está eliminado
        string queryExisteProducto = "SELECT nombre FROM catalogo_productos WHERE producto_id = @productoPadreId AND eliminado_en IS NULL;";
        // ExecuteScalarAsync returns the first column of the first row, or null when no row
        // matches, which the next check turns into a null result.
        string? nombrePadre = await conexion.ExecuteScalarAsync<string?>(queryExisteProducto, new { productoPadreId });

        // An existing parent with an empty name is treated the same as a missing one.
        if (string.IsNullOrEmpty(nombrePadre))
        {
            return null;
        }

        var estructura = new DtoEstructuraCompuesto
        {
            ProductoPadreId = productoPadreId,
            ProductoPadreNombre = nombrePadre
        };

        // 2. Consultar recetas del producto padre
        string queryReceta = @"
            SELECT 
                r.receta_id AS RecetaId,
                r.producto_padre_id AS ProductoPadreId,
                r.producto_insumo_id AS ProductoInsumoId,
                p.nombre AS InsumoNombre,
                p.unidad_id AS InsumoUnidadId,
                COALESCE(u.clave, u.nombre, p.unidad, '') AS InsumoUnidad,
                COALESCE(p.politica_stock, 0) AS InsumoPoliticaStock,
                COALESCE(s.cantidad, 0.0) AS InsumoStockActualObj,
                r.grupo_id AS GrupoId,
                g.nombre AS GrupoNombre,
                COALESCE(g.cantidad_min, 1) AS GrupoMin,
                COALESCE(g.cantidad_max, 1) AS GrupoMax,
                CAST(r.cantidad AS DOUBLE PRECISION) AS Cantidad,
                r.orden AS Orden
            FROM catalogo_productos_recetas r
            LEFT JOIN catalogo_productos p ON r.producto_insumo_id = p.producto_id AND p.eliminado_en IS NULL
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN inventario_stock s ON p.producto_id = s.producto_id AND s.sucursal_id = @sucursalId
            LEFT JOIN catalogo_grupos_opciones g ON r.grupo_id = g.grupo_id AND g.eliminado_en IS NULL
            WHERE r.producto_padre_id = @productoPadreId AND r.eliminado_en IS NULL
            ORDER BY r.orden ASC;";

        // Because products, groups and stock are LEFT JOINed, a recipe row still comes back when
        // its input product is soft-deleted or has no stock row in this sucursal; its name is then
        // null and its stock 0.0.
        var filasReceta = (await conexion.QueryAsync<DtoFilaRecetaSql>(queryReceta, new { productoPadreId, sucursalId })).ToList();

        // Procesar insumos fijos
        foreach (var f in filasReceta.Where(f => !string.IsNullOrEmpty(f.ProductoInsumoId)))
        {
            // Each recipe row with an input product becomes one fixed input; a null name becomes
            // "Insumo" and a non-positive quantity becomes 1, so a stored 0 is read as one unit.
            estructura.InsumosFijos.Add(new DtoInsumoFijo
            {
                ProductoInsumoId = f.ProductoInsumoId!,
                Nombre = f.InsumoNombre ?? "Insumo",
                Cantidad = f.Cantidad > 0 ? f.Cantidad : 1m,
                UnidadId = f.InsumoUnidadId,
                Unidad = f.InsumoUnidad ?? string.Empty,
                StockActual = AConvertirDecimal(f.InsumoStockActualObj),
                PoliticaStock = f.InsumoPoliticaStock
            });
        }

        // Extraer los grupos en el orden en que aparecen
        var gruposIds = filasReceta
            .Where(f => !string.IsNullOrEmpty(f.GrupoId))
            .Select(f => f.GrupoId!)
            .Distinct()
            .ToList();

        // The element query is skipped when the recipe has no group rows, so GruposOpciones stays
        // empty.
        if (gruposIds.Any())
        {
            // IN @gruposIds is expanded by Dapper into one parameter per ID. The INNER JOIN and
            // filters drop elements that are inactive, soft-deleted or whose product is
            // soft-deleted, so a group may end up with no options.
            string queryElementos = @"
                SELECT 
                    i.elemento_id AS ElementoId,
                    i.grupo_id AS GrupoId,
                    i.producto_id AS ProductoId,
                    p.nombre AS Nombre,
                    p.unidad_id AS UnidadId,
                    COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
                    COALESCE(p.politica_stock, 0) AS PoliticaStock,
                    i.precio_extra AS PrecioExtra,
                    CAST(COALESCE(i.cantidad, 1.0) AS DOUBLE PRECISION) AS CantidadObj,
                    COALESCE(s.cantidad, 0.0) AS StockActualObj,
                    i.orden AS Orden
                FROM catalogo_grupos_opciones_elem i
                INNER JOIN catalogo_productos p ON i.producto_id = p.producto_id AND p.eliminado_en IS NULL
                LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
                LEFT JOIN inventario_stock s ON p.producto_id = s.producto_id AND s.sucursal_id = @sucursalId
                WHERE i.grupo_id IN @gruposIds AND i.activo = 1 AND i.eliminado_en IS NULL
                ORDER BY i.orden ASC, p.nombre ASC;";

            var filasOpciones = (await conexion.QueryAsync<DtoFilaElementoGrupoSql>(queryElementos, new { gruposIds, sucursalId })).ToList();

            // This loops over recipe rows, not the distinct IDs, so a group referenced by two
            // recipe rows yields two group entries, each with its own min and max.
            foreach (var filaGrupo in filasReceta.Where(f => !string.IsNullOrEmpty(f.GrupoId)))
            {
                // A positive recipe quantity fixes both bounds to that count: 2.5 rounds away from
                // zero to 3, giving min = max = 3. A quantity that rounds to 0, such as 0.4, falls
                // back to the group's own min and max, which the query defaults to 1 when null.
                int cantObjetivo = (int)Math.Round(filaGrupo.Cantidad, MidpointRounding.AwayFromZero);
                int min = cantObjetivo > 0 ? cantObjetivo : filaGrupo.GrupoMin;
                int max = cantObjetivo > 0 ? cantObjetivo : filaGrupo.GrupoMax;

                var grupoView = new DtoGrupoConOpciones
                {
                    GrupoId = filaGrupo.GrupoId!,
                    NombreGrupo = filaGrupo.GrupoNombre ?? "Opciones",
                    CantidadMin = min,
                    CantidadMax = max
                };

                // Options are matched in memory against the rows already read, keeping the
                // orden-then-name order of the element query.
                var opcionesDeGrupo = filasOpciones.Where(it => it.GrupoId == filaGrupo.GrupoId);
                foreach (var op in opcionesDeGrupo)
                {
                    grupoView.Opciones.Add(new DtoOpcionElegible
                    {
                        ProductoId = op.ProductoId,
                        Nombre = op.Nombre,
                        PrecioExtraCentavos = op.PrecioExtra,
                        CantidadPorcion = op.Cantidad,
                        StockActual = AConvertirDecimal(op.StockActualObj),
                        UnidadId = op.UnidadId,
                        Unidad = op.Unidad,
                        PoliticaStock = op.PoliticaStock
                    });
                }

                estructura.GruposOpciones.Add(grupoView);
            }
        }

        return estructura;
    }

    /// <summary>
    /// Row shape for the recipe query in ObtenerEstructuraCompuestoAsync; property names must match
    /// the SQL aliases for Dapper to fill them.
    /// </summary>
    private class DtoFilaRecetaSql
    {
        public string RecetaId { get; set; } = string.Empty;
        public string ProductoPadreId { get; set; } = string.Empty;
        public string? ProductoInsumoId { get; set; }
        public string? InsumoNombre { get; set; }
        public string? InsumoUnidadId { get; set; }
        public string? InsumoUnidad { get; set; }
        public int InsumoPoliticaStock { get; set; }
        /// <summary>
        /// Kept as object so whatever numeric type the provider returns for the COALESCEd stock can
        /// be normalized by AConvertirDecimal.
        /// </summary>
        public object? InsumoStockActualObj { get; set; }
        public string? GrupoId { get; set; }
        public string? GrupoNombre { get; set; }
        public int GrupoMin { get; set; }
        public int GrupoMax { get; set; }
        public decimal Cantidad { get; set; }
        public int Orden { get; set; }
    }

    /// <summary>
    /// Row shape for the group-element query; CantidadObj and StockActualObj are raw values
    /// normalized on read.
    /// </summary>
    private class DtoFilaElementoGrupoSql
    {
        public string ElementoId { get; set; } = string.Empty;
        public string GrupoId { get; set; } = string.Empty;
        public string ProductoId { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string? UnidadId { get; set; }
        public string Unidad { get; set; } = string.Empty;
        public int PoliticaStock { get; set; }
        public int PrecioExtra { get; set; }
        public object? CantidadObj { get; set; }
        /// <summary>
        /// Converts the raw portion and substitutes 1 when it is null, unparseable or not positive:
        /// a stored 0.5 yields 0.5, a null yields 1.0.
        /// </summary>
        public decimal Cantidad => AConvertirDecimal(CantidadObj) > 0 ? AConvertirDecimal(CantidadObj) : 1.0m;
        public object? StockActualObj { get; set; }
        public int Orden { get; set; }
    }

    /// <summary>
    /// Returns the parent's live recipe rows mapped to ComponenteReceta. Product, unit and group
    /// joins carry no eliminado_en filter here, so names of deleted inputs and groups still appear.
    /// </summary>
    public async Task<IEnumerable<ComponenteReceta>> ObtenerRecetaPorProductoAsync(string productoPadreId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // The cost column is divided by 100.0 after casting, so a stored 1250 comes back as 12.5.
        string query = @"
            SELECT 
                r.receta_id AS RecetaId,
                r.producto_padre_id AS ProductoPadreId,
                r.producto_insumo_id AS ProductoInsumoId,
                p.nombre AS InsumoNombre,
                COALESCE(p.codigo_barras, p.codigo_interno, '') AS InsumoCodigo,
                p.unidad_id AS InsumoUnidadId,
                COALESCE(u.clave, u.nombre, p.unidad, '') AS InsumoUnidad,
                CAST(COALESCE(p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS InsumoPrecioCosto,
                r.grupo_id AS GrupoId,
                g.nombre AS GrupoNombre,
                COALESCE(g.cantidad_min, 1) AS GrupoMin,
                COALESCE(g.cantidad_max, 1) AS GrupoMax,
                r.cantidad AS Cantidad,
                r.orden AS Orden,
                r.creado_en AS CreadoEn
            FROM catalogo_productos_recetas r
            LEFT JOIN catalogo_productos p ON p.producto_id = r.producto_insumo_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN catalogo_grupos_opciones g ON g.grupo_id = r.grupo_id
            WHERE r.producto_padre_id = @productoPadreId AND r.eliminado_en IS NULL
            ORDER BY r.orden ASC;";
        return await conexion.QueryAsync<ComponenteReceta>(query, new { productoPadreId });
    }

    /// <summary>
    /// Inserts or updates a group keyed on grupo_id and returns its ID. A missing ID is replaced on
    /// the passed object by a new 32-hex-digit GUID, so the caller sees the assigned ID.
    /// </summary>
    public async Task<string> GuardarGrupoOpcionAsync(GrupoOpcion grupo)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        if (string.IsNullOrEmpty(grupo.GrupoId))
        {
            grupo.GrupoId = Guid.NewGuid().ToString("N");
        }

        // UPDATE OR INSERT ... MATCHING updates the row with that grupo_id if it exists, otherwise
        // inserts. Writing eliminado_en as NULL means saving a soft-deleted group brings it back.
        string query = @"
            UPDATE OR INSERT INTO catalogo_grupos_opciones (
                grupo_id, negocio_id, nombre, descripcion, cantidad_min, cantidad_max, activo, creado_en, eliminado_en
            ) VALUES (
                @GrupoId, @NegocioId, @Nombre, @Descripcion, @CantidadMin, @CantidadMax, @Activo, @CreadoEn, NULL
            ) MATCHING (grupo_id);";

        // A default CreadoEn becomes the current UTC time, so an update sent without the original
        // CreadoEn overwrites creado_en with now.
        await conexion.ExecuteAsync(query, new
        {
            grupo.GrupoId,
            grupo.NegocioId,
            grupo.Nombre,
            grupo.Descripcion,
            grupo.CantidadMin,
            grupo.CantidadMax,
            Activo = grupo.Activo ? 1 : 0,
            CreadoEn = grupo.CreadoEn == DateTime.MinValue ? DateTime.UtcNow : grupo.CreadoEn
        });
        return grupo.GrupoId;
    }

    /// <summary>
    /// Lists one business's live groups by name; elements are loaded separately through
    /// ListarElementosPorGrupoAsync.
    /// </summary>
    public async Task<IEnumerable<GrupoOpcion>> ListarGruposOpcionesAsync(string negocioId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            SELECT 
                grupo_id AS GrupoId,
                negocio_id AS NegocioId,
                nombre AS Nombre,
                descripcion AS Descripcion,
                cantidad_min AS CantidadMin,
                cantidad_max AS CantidadMax,
                activo AS Activo,
                creado_en AS CreadoEn
            FROM catalogo_grupos_opciones
            WHERE negocio_id = @negocioId AND eliminado_en IS NULL
            ORDER BY nombre ASC;";
        return await conexion.QueryAsync<GrupoOpcion>(query, new { negocioId });
    }

    /// <summary>
    /// Lists a group's live elements, including inactive ones, with product data joined even when
    /// that product is soft-deleted; cost is divided by 100 as in the recipe query.
    /// </summary>
    public async Task<IEnumerable<ElementoGrupoOpcion>> ListarElementosPorGrupoAsync(string grupoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            SELECT 
                e.elemento_id AS ElementoId,
                e.grupo_id AS GrupoId,
                e.producto_id AS ProductoId,
                p.nombre AS ProductoNombre,
                COALESCE(p.codigo_barras, p.codigo_interno, '') AS ProductoCodigo,
                CAST(COALESCE(p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS ProductoPrecioCosto,
                e.precio_extra AS PrecioExtra,
                CAST(COALESCE(e.cantidad, 1.0) AS DOUBLE PRECISION) AS Cantidad,
                e.orden AS Orden,
                e.activo AS Activo,
                e.creado_en AS CreadoEn
            FROM catalogo_grupos_opciones_elem e
            LEFT JOIN catalogo_productos p ON p.producto_id = e.producto_id
            WHERE e.grupo_id = @grupoId AND e.eliminado_en IS NULL
            ORDER BY e.orden ASC;";
        return await conexion.QueryAsync<ElementoGrupoOpcion>(query, new { grupoId });
    }

    /// <summary>
    /// Soft-deletes one group and returns false if it did not exist or was already deleted. Its
    /// elements and the recipe rows pointing to it are left as they are.
    /// </summary>
    public async Task<bool> EliminarGrupoOpcionAsync(string grupoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            UPDATE catalogo_grupos_opciones
            SET eliminado_en = @EliminadoEn
            WHERE grupo_id = @grupoId AND eliminado_en IS NULL;";
        int filas = await conexion.ExecuteAsync(query, new { grupoId, EliminadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Soft-deletes a single element; false when no live element has that ID.
    /// </summary>
    public async Task<bool> EliminarElementoDeGrupoAsync(string elementoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            UPDATE catalogo_grupos_opciones_elem
            SET eliminado_en = @EliminadoEn
            WHERE elemento_id = @elementoId AND eliminado_en IS NULL;";
        int filas = await conexion.ExecuteAsync(query, new { elementoId, EliminadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Soft-deletes every live element of the group; false only means there were none, not that the
    /// call failed.
    /// </summary>
    public async Task<bool> LimpiarElementosDeGrupoAsync(string grupoId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            UPDATE catalogo_grupos_opciones_elem
            SET eliminado_en = @EliminadoEn
            WHERE grupo_id = @grupoId AND eliminado_en IS NULL;";
        int filas = await conexion.ExecuteAsync(query, new { grupoId, EliminadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Adds or updates an element and returns whether a row was written. A missing ElementoId gets
    /// a new GUID on the passed object.
    /// </summary>
    public async Task<bool> AgregarElementoAGrupoAsync(ElementoGrupoOpcion elemento)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        if (string.IsNullOrEmpty(elemento.ElementoId))
        {
            elemento.ElementoId = Guid.NewGuid().ToString("N");
        }

        // The match is on (grupo_id, producto_id), not elemento_id, so adding a product already in
        // the group updates that row, replaces its elemento_id with the one passed, and clears
        // eliminado_en.
        string query = @"
            UPDATE OR INSERT INTO catalogo_grupos_opciones_elem (
                elemento_id, grupo_id, producto_id, precio_extra, cantidad, orden, activo, creado_en, eliminado_en
            ) VALUES (
                @ElementoId, @GrupoId, @ProductoId, @PrecioExtra, @Cantidad, @Orden, @Activo, @CreadoEn, NULL
            ) MATCHING (grupo_id, producto_id);";

        // A non-positive quantity is stored as 1.0, which matches the default the reads apply;
        // CreadoEn falls back to now as in GuardarGrupoOpcionAsync.
        int filas = await conexion.ExecuteAsync(query, new
        {
            elemento.ElementoId,
            elemento.GrupoId,
            elemento.ProductoId,
            elemento.PrecioExtra,
            Cantidad = elemento.Cantidad > 0 ? elemento.Cantidad : 1.0m,
            elemento.Orden,
            Activo = elemento.Activo ? 1 : 0,
            CreadoEn = elemento.CreadoEn == DateTime.MinValue ? DateTime.UtcNow : elemento.CreadoEn
        });
        return filas > 0;
    }

    /// <summary>
    /// Always inserts a new recipe row and returns its ID, generating a GUID when none was given.
    /// Soft-deleted rows stay in the table alongside the new ones.
    /// </summary>
    public async Task<string> GuardarComponenteRecetaAsync(ComponenteReceta componente)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        if (string.IsNullOrEmpty(componente.RecetaId))
        {
            componente.RecetaId = Guid.NewGuid().ToString("N");
        }

        string query = @"
            INSERT INTO catalogo_productos_recetas (
                receta_id, producto_padre_id, producto_insumo_id, grupo_id, cantidad, orden, creado_en
            ) VALUES (
                @RecetaId, @ProductoPadreId, @ProductoInsumoId, @GrupoId, @Cantidad, @Orden, @CreadoEn
            );";

        await conexion.ExecuteAsync(query, new
        {
            componente.RecetaId,
            componente.ProductoPadreId,
            componente.ProductoInsumoId,
            componente.GrupoId,
            componente.Cantidad,
            componente.Orden,
            CreadoEn = componente.CreadoEn == DateTime.MinValue ? DateTime.UtcNow : componente.CreadoEn
        });
        return componente.RecetaId;
    }

    /// <summary>
    /// Soft-deletes every live recipe row of the parent; false when it had none.
    /// GuardarComponenteRecetaAsync can then insert the new rows.
    /// </summary>
    public async Task<bool> EliminarRecetaDeProductoAsync(string productoPadreId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            UPDATE catalogo_productos_recetas 
            SET eliminado_en = @EliminadoEn 
            WHERE producto_padre_id = @productoPadreId AND eliminado_en IS NULL;";
        int filas = await conexion.ExecuteAsync(query, new { productoPadreId, EliminadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Sets es_compuesto as 1 or 0 and stamps modificado_en; this matches deleted products too, and
    /// returns false only when no product has that ID.
    /// </summary>
    public async Task<bool> MarcarProductoComoCompuestoAsync(string productoId, bool esCompuesto)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        string query = @"
            UPDATE catalogo_productos 
            SET es_compuesto = @esCompuesto, modificado_en = @ModificadoEn 
            WHERE producto_id = @productoId;";
        int filas = await conexion.ExecuteAsync(query, new { productoId, esCompuesto = esCompuesto ? 1 : 0, ModificadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Blank IDs return an empty list without opening a connection. Otherwise it returns the
    /// distinct names of live parent products that have a live recipe row using the group.
    /// </summary>
    public async Task<IReadOnlyList<string>> ObtenerNombresRecetasQueUsanGrupoAsync(string grupoId)
    {
        if (string.IsNullOrWhiteSpace(grupoId)) return Array.Empty<string>();

        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT DISTINCT p.nombre
            FROM catalogo_productos_recetas r
            INNER JOIN catalogo_productos p ON p.producto_id = r.producto_padre_id
            WHERE r.grupo_id = @grupoId AND r.eliminado_en IS NULL AND p.eliminado_en IS NULL
            ORDER BY p.nombre ASC;";
        var nombres = await conexion.QueryAsync<string>(sql, new { grupoId });
        return nombres.ToList();
    }

    /// <summary>
    /// Same lookup as the group version, keyed on the recipe's input product instead.
    /// </summary>
    public async Task<IReadOnlyList<string>> ObtenerNombresRecetasQueUsanInsumoAsync(string productoInsumoId)
    {
        if (string.IsNullOrWhiteSpace(productoInsumoId)) return Array.Empty<string>();

        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT DISTINCT p.nombre
            FROM catalogo_productos_recetas r
            INNER JOIN catalogo_productos p ON p.producto_id = r.producto_padre_id
            WHERE r.producto_insumo_id = @productoInsumoId AND r.eliminado_en IS NULL AND p.eliminado_en IS NULL
            ORDER BY p.nombre ASC;";
        var nombres = await conexion.QueryAsync<string>(sql, new { productoInsumoId });
        return nombres.ToList();
    }

    /// <summary>
    /// Returns the distinct names of live groups that hold a live element for the product, active
    /// or not; blank IDs short-circuit to an empty list.
    /// </summary>
    public async Task<IReadOnlyList<string>> ObtenerNombresGruposQueUsanProductoAsync(string productoId)
    {
        if (string.IsNullOrWhiteSpace(productoId)) return Array.Empty<string>();

        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT DISTINCT g.nombre
            FROM catalogo_grupos_opciones_elem e
            INNER JOIN catalogo_grupos_opciones g ON g.grupo_id = e.grupo_id
            WHERE e.producto_id = @productoId AND e.eliminado_en IS NULL AND g.eliminado_en IS NULL
            ORDER BY g.nombre ASC;";
        var nombres = await conexion.QueryAsync<string>(sql, new { productoId });
        return nombres.ToList();
    }

    /// <summary>
    /// Normalizes a provider value to decimal, returning 0 for null, DBNull, blank text or text
    /// that will not parse.
    /// </summary>
    private static decimal AConvertirDecimal(object? val)
    {
        if (val is null || val is DBNull) return 0;
        // Boxed numeric types are tested before any text handling, so a double such as 2.5
        // converts directly without a round trip through a string.
        if (val is decimal d) return d;
        if (val is System.Numerics.BigInteger bi) return (decimal)bi;
        if (val is int i) return i;
        if (val is long l) return l;
        if (val is double dbl) return (decimal)dbl;
        if (val is float f) return (decimal)f;
        if (val is short sh) return sh;

        // Any other type is parsed from its ToString text.
        string? s = val?.ToString();
        if (string.IsNullOrWhiteSpace(s)) return 0;

        // Invariant culture is tried before the current culture, so "12.5" parses as 12.5 on any
        // machine. NumberStyles.Any also accepts signs, currency symbols, group separators and
        // exponents.
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var valInv))
            return valInv;
        if (decimal.TryParse(s, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var valLoc))
            return valLoc;
        return 0;
    }
}
