/*
 * Reads and writes a store's product catalog through Dapper: categories, products, per-branch
 * prices, the branch's default price-list entries, per-branch stock limits, tiered wholesale
 * prices and product images kept as BLOBs. Every public method opens its own connection from the
 * injected IConexionBD, while private helpers reuse the caller's open connection so a product read
 * and its wholesale-tier lookups share one. Product reads take the sale price from the
 * default-list entry first, then the branch price, then the product price, then 0, and divide the
 * stored cent columns by 100.0. Writes that touch several tables run in one transaction that is
 * rolled back and the exception rethrown on any failure. Soft deletion via eliminado_en hides rows
 * from the category and product listings, lookups and duplicate checks. Only a few statements
 * branch on the engine reported by IConexionBD; the rest use Firebird syntax such as FIRST, ROWS,
 * STARTING WITH and UPDATE OR INSERT.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using Dapper;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Implementación del repositorio de catálogo y precios utilizando Dapper y Transacciones ACID con Firebird.
/// </summary>
public class RepositorioCatalogo : IRepositorioCatalogo
{
    /// <summary>
    /// Connection source used by every method. Each call to AbrirConexionAsync yields a connection
    /// that the calling method disposes through using, and its Motor property picks between the
    /// Firebird text and the alternative SQL text wherever the code branches on the engine.
    /// </summary>
    private readonly IConexionBD _conexion;

    /// <summary>
    /// Only stores the connection source; no connection is opened until a method runs.
    /// </summary>
    public RepositorioCatalogo(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    private const string SqlBasePos = @"
        SELECT
            p.producto_id        AS ProductoId,
            p.categoria_id       AS CategoriaId,
            COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
            COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
            p.unidad_id          AS UnidadId,
            p.es_servicio        AS EsServicio,
            COALESCE(p.es_compuesto, 0) AS EsCompuesto,
            p.impuesto_venta_id  AS ImpuestoVentaId,
            CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
            COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
            COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
            COALESCE(p.clave_unidad_sat, 'H87')         AS ClaveUnidadSat,
            COALESCE(p.politica_stock, 0) AS PoliticaStock,
            p.nombre             AS Nombre,
            p.codigo_barras      AS CodigoBarras,
            p.codigo_interno     AS CodigoInterno,
            COALESCE(p.unidad, '') AS Unidad,
            p.es_granel          AS EsGranel,
            COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
            COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
            p.codigo_barras_empaque AS CodigoBarrasEmpaque,
            CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
            COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
            COALESCE(p.es_retornable, 0)         AS EsRetornable,
            p.envase_producto_id                 AS EnvaseProductoId,
            COALESCE(env.nombre, '')             AS EnvaseNombre,
            CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
            COALESCE(p.es_envase, 0)             AS EsEnvase,
            CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
            COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
            CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
            CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
            CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
            COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
            CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
            pr.oferta_desde      AS OfertaDesde,
            pr.oferta_hasta      AS OfertaHasta,
            p.activo             AS Activo,
            COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
            COALESCE(p.es_favorito, 0) AS EsFavorito,
            p.imagen_path        AS ImagenPath,
            CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual
        FROM catalogo_productos p
        LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
        LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
        LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_precios pr   ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
        LEFT JOIN inventario_stock stk  ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
        LEFT JOIN config_impuestos iv   ON p.impuesto_venta_id = iv.impuesto_id
        LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
        WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
          AND p.activo = 1 AND COALESCE(p.disponible_para_venta, 1) = 1
          AND p.producto_id <> 'prod_comun'";

    /// <summary>
    /// Back-office SELECT used by BuscarProductosAsync, adding brand, supplier, all three tax
    /// links, costs and stock limits. Unlike SqlBasePos it keeps inactive and unavailable products;
    /// callers narrow the result by appending clauses after its open WHERE. CostoPromedio uses
    /// NULLIF so a stored average of 0 falls back to precio_costo: 0 and 1200 give 12.00.
    /// StockMaximo turns a stored product maximum of 0 into null, the reverse of the inserts that
    /// write StockMaximo ?? 0. ClaveUnidadSat falls back to the unit table's clave_sat before the
    /// fixed default.
    /// </summary>
    private const string SqlBaseBuscarProductos = @"
        SELECT 
            p.producto_id        AS ProductoId,
            p.categoria_id       AS CategoriaId,
            COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
            COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
            p.marca_id           AS MarcaId,
            COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
            p.proveedor_id       AS ProveedorId,
            COALESCE(prov.razon_social, 'Sin Proveedor') AS ProveedorNombre,
            p.unidad_id          AS UnidadId,
            p.es_servicio        AS EsServicio,
            COALESCE(p.es_compuesto, 0) AS EsCompuesto,
            p.impuesto_venta_id  AS ImpuestoVentaId,
            COALESCE(iv.nombre, '') AS ImpuestoVentaNombre,
            CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
            p.impuesto_compra_id AS ImpuestoCompraId,
            COALESCE(ic.nombre, '') AS ImpuestoCompraNombre,
            CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
            p.impuesto_ieps_id   AS ImpuestoIepsId,
            COALESCE(ieps.nombre, '') AS ImpuestoIepsNombre,
            CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje,
            COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
            COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
            COALESCE(p.clave_unidad_sat, u.clave_sat, 'H87') AS ClaveUnidadSat,
            COALESCE(p.politica_stock, 0) AS PoliticaStock,
            p.ubicacion          AS Ubicacion,
            p.nombre             AS Nombre,
            p.descripcion        AS Descripcion,
            p.codigo_barras      AS CodigoBarras,
            p.codigo_interno     AS CodigoInterno,
            COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
            p.es_granel          AS EsGranel,
            COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
            COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
            p.codigo_barras_empaque AS CodigoBarrasEmpaque,
            CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
            COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
            COALESCE(p.es_retornable, 0)         AS EsRetornable,
            p.envase_producto_id                 AS EnvaseProductoId,
            COALESCE(env.nombre, '')             AS EnvaseNombre,
            CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
            COALESCE(p.es_envase, 0)             AS EsEnvase,
            CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0  AS PrecioCosto,
            CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
            CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
            COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
            CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
            CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
            CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
            COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
            CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
            pr.oferta_desde      AS OfertaDesde,
            pr.oferta_hasta      AS OfertaHasta,
            p.activo             AS Activo,
            COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
            COALESCE(p.es_favorito, 0) AS EsFavorito,
            p.imagen_path        AS ImagenPath,
            CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual,
            CAST(COALESCE(stk.cantidad_min, p.stock_minimo, 0) AS DOUBLE PRECISION) AS StockMinimo,
            CAST(COALESCE(stk.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS StockMaximo
        FROM catalogo_productos p
        LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
        LEFT JOIN catalogo_marcas m ON p.marca_id = m.marca_id
        LEFT JOIN compras_proveedores prov ON p.proveedor_id = prov.proveedor_id
        LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
        LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_precios pr ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
        LEFT JOIN inventario_stock stk ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
        LEFT JOIN config_impuestos iv ON p.impuesto_venta_id = iv.impuesto_id
        LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
        LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
        LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
        LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
        WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
          AND p.producto_id <> 'prod_comun'";

    #region Métodos de Categorías

    /// <summary>
    /// Lists every non-deleted category of the business, active or not, ordered by the orden column
    /// and then by name; an unknown business gives an empty sequence.
    /// </summary>
    public async Task<IEnumerable<Categoria>> ListarCategoriasAsync(string negocioId)
    {
        const string sql = @"
            SELECT 
                categoria_id  AS CategoriaId,
                negocio_id    AS NegocioId,
                nombre        AS Nombre,
                color_hex     AS ColorHex,
                icono         AS Icono,
                orden         AS Orden,
                activo        AS Activo,
                creado_en     AS CreadoEn,
                modificado_en AS ModificadoEn
            FROM catalogo_categorias
            WHERE negocio_id = @negocioId AND eliminado_en IS NULL
            ORDER BY orden ASC, nombre ASC;";

        using var conexion = await _conexion.AbrirConexionAsync();
        return await conexion.QueryAsync<Categoria>(sql, new { negocioId });
    }

    /// <summary>
    /// Lists the categories the POS shows: active, non-deleted and holding at least one active,
    /// saleable, non-deleted product of the same business. A category whose products are all hidden
    /// therefore drops out of the grid without being deactivated itself.
    /// </summary>
    public async Task<IEnumerable<Categoria>> ListarCategoriasPosAsync(string negocioId)
    {
        const string sql = @"
            SELECT 
                c.categoria_id  AS CategoriaId,
                c.negocio_id    AS NegocioId,
                c.nombre        AS Nombre,
                c.color_hex     AS ColorHex,
                c.icono         AS Icono,
                c.orden         AS Orden,
                c.activo        AS Activo,
                c.creado_en     AS CreadoEn,
                c.modificado_en AS ModificadoEn
            FROM catalogo_categorias c
            WHERE c.negocio_id = @negocioId 
              AND c.eliminado_en IS NULL
              AND c.activo = 1
              AND EXISTS (
                  SELECT 1 
                  FROM catalogo_productos p
                  WHERE p.categoria_id = c.categoria_id
                    AND p.negocio_id = @negocioId
                    AND p.eliminado_en IS NULL
                    AND p.activo = 1
                    AND COALESCE(p.disponible_para_venta, 1) = 1
              )
            ORDER BY c.orden ASC, c.nombre ASC;";

        using var conexion = await _conexion.AbrirConexionAsync();
        return await conexion.QueryAsync<Categoria>(sql, new { negocioId });
    }

    /// <summary>
    /// Looks up one category by id. A soft-deleted or unknown id gives Dapper's default(Categoria)
    /// from QueryFirstOrDefaultAsync, so callers must be ready for a missing result despite the
    /// signature.
    /// </summary>
    public async Task<Categoria> ObtenerCategoriaPorIdAsync(string categoriaId)
    {
        const string sql = @"
            SELECT 
                categoria_id  AS CategoriaId,
                negocio_id    AS NegocioId,
                nombre        AS Nombre,
                color_hex     AS ColorHex,
                icono         AS Icono,
                orden         AS Orden,
                activo        AS Activo,
                creado_en     AS CreadoEn,
                modificado_en AS ModificadoEn
            FROM catalogo_categorias
            WHERE categoria_id = @categoriaId AND eliminado_en IS NULL;";

        using var conexion = await _conexion.AbrirConexionAsync();
        return await conexion.QueryFirstOrDefaultAsync<Categoria>(sql, new { categoriaId });
    }

    /// <summary>
    /// Inserts a new category and returns its id. The passed object is changed in place: a missing
    /// id gets a 32-character hexadecimal GUID and CreadoEn is set to UTC now, so callers can read
    /// both back afterwards. Name uniqueness is not checked here; ExisteNombreCategoriaAsync
    /// provides that check.
    /// </summary>
    public async Task<string> GuardarCategoriaAsync(Categoria categoria)
    {
        const string sql = @"
            INSERT INTO catalogo_categorias (
                categoria_id, negocio_id, nombre, color_hex, icono, orden, activo, creado_en
            ) VALUES (
                @CategoriaId, @NegocioId, @Nombre, @ColorHex, @Icono, @Orden, @Activo, @CreadoEn
            );";

        using var conexion = await _conexion.AbrirConexionAsync();
        
        // Only a null or empty id is replaced; a caller-supplied id is kept and inserted as given.
        if (string.IsNullOrEmpty(categoria.CategoriaId))
            categoria.CategoriaId = Guid.NewGuid().ToString("N");
        
        categoria.CreadoEn = DateTime.UtcNow;

        // Dapper binds each @-parameter to the same-named property of the Categoria, so the
        // property names must match the VALUES list.
        await conexion.ExecuteAsync(sql, categoria);
        return categoria.CategoriaId;
    }

    /// <summary>
    /// Overwrites the editable fields of a category by id and stamps the modification time;
    /// negocio_id and creado_en are not part of the statement and keep their values. Returns true
    /// when at least one row matched.
    /// </summary>
    public async Task<bool> ActualizarCategoriaAsync(Categoria categoria)
    {
        const string sql = @"
            UPDATE catalogo_categorias SET
                nombre = @Nombre,
                color_hex = @ColorHex,
                icono = @Icono,
                orden = @Orden,
                activo = @Activo,
                modificado_en = @ModificadoEn
            WHERE categoria_id = @CategoriaId;";

        using var conexion = await _conexion.AbrirConexionAsync();
        // The timestamp is written onto the caller's object before the update so that the
        // @ModificadoEn parameter picks it up.
        categoria.ModificadoEn = DateTime.UtcNow;
        
        var filas = await conexion.ExecuteAsync(sql, categoria);
        return filas > 0;
    }

    /// <summary>
    /// Sets eliminado_en to UTC now and clears activo, leaving the row and any products that point
    /// at it in place. Returns false when the id matches nothing; deleting an already deleted
    /// category just refreshes the timestamp.
    /// </summary>
    public async Task<bool> EliminarCategoriaAsync(string categoriaId)
    {
        // Borrado lógico por protección de inventario heredado (si tiene productos)
        const string sql = @"
            UPDATE catalogo_categorias SET
                eliminado_en = @EliminadoEn,
                activo = 0
            WHERE categoria_id = @categoriaId;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var filas = await conexion.ExecuteAsync(sql, new { categoriaId, EliminadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Counts non-deleted products in the category, inactive ones included, so a caller can warn or
    /// refuse before deleting it. ExecuteScalarAsync&lt;int&gt; converts the COUNT result to int.
    /// </summary>
    public async Task<int> ContarProductosPorCategoriaAsync(string categoriaId)
    {
        const string sql = @"
            SELECT COUNT(1) FROM catalogo_productos
            WHERE categoria_id = @categoriaId AND eliminado_en IS NULL;";

        using var conexion = await _conexion.AbrirConexionAsync();
        return await conexion.ExecuteScalarAsync<int>(sql, new { categoriaId });
    }

    public async Task<bool> ExisteNombreCategoriaAsync(string nombre, string negocioId, string? categoriaIdExcluir = null)
    {
        const string sql = @"
            SELECT COUNT(1) 
            FROM catalogo_categorias 
            WHERE negocio_id = @NegocioId 
              AND LOWER(TRIM(nombre)) = @Nombre
              AND (@ExcluirId IS NULL OR categoria_id != @ExcluirId)
              AND eliminado_en IS NULL;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var cantidad = await conexion.ExecuteScalarAsync<int>(sql, new 
        { 
            NegocioId = negocioId, 
            Nombre = nombre?.Trim().ToLowerInvariant(),
            ExcluirId = string.IsNullOrWhiteSpace(categoriaIdExcluir) ? null : categoriaIdExcluir
        });
        return cantidad > 0;
    }

    #endregion

    #region Métodos de Productos y Precios

    /// <summary>
    /// Creates a product with its branch price in one transaction and returns the product id. Steps
    /// run in order: insert the product, upsert the branch price, upsert the default price-list
    /// entry, then set or create the branch stock row's minimum and maximum. The passed Producto
    /// and PrecioProducto are mutated (ids, timestamps, search name, codes, average cost), so
    /// callers see the stored values afterwards. Any exception rolls every step back and is
    /// rethrown.
    /// </summary>
    public async Task<string> GuardarProductoConPrecioAsync(Producto producto, PrecioProducto precio)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        // Every statement below passes tx, so the rollback in the catch undoes all of them
        // together.
        using var tx = await conexion.BeginTransactionAsync();

        try
        {
            // 1. Guardar Producto Base
            if (string.IsNullOrEmpty(producto.ProductoId))
                producto.ProductoId = Guid.NewGuid().ToString("N");

            // Normalización de códigos
            producto.CodigoBarras = producto.CodigoBarras?.Trim().ToUpperInvariant();
            // Both codes are trimmed and upper-cased with the invariant culture, the same
            // preparation the barcode lookups and duplicate checks apply to their argument: "
            // abc123 " is stored as "ABC123". A null code stays null.
            producto.CodigoInterno = producto.CodigoInterno?.Trim().ToUpperInvariant();

            // Picks the insert text by engine. The Firebird text also fills nombre_busqueda,
            // precio_venta, precio_compra, precio_mayoreo and cantidad_mayoreo on the product row;
            // the other text leaves those columns to their defaults, and the sale price then lives
            // only in catalogo_precios and the list entry.
            var sqlProd = _conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird
                ? @"INSERT INTO catalogo_productos (
                        producto_id, negocio_id, categoria_id, marca_id, proveedor_id,
                        unidad_id, es_servicio, es_compuesto, politica_stock, ubicacion, nombre, nombre_busqueda, descripcion,
                        codigo_barras, codigo_interno, unidad, es_granel, precio_costo, costo_promedio,
                        precio_venta, precio_compra, precio_mayoreo, cantidad_mayoreo,
                        impuesto_venta_id, impuesto_compra_id, impuesto_ieps_id,
                        clave_prod_serv_sat, objeto_impuesto_sat, clave_unidad_sat,
                        empaque_compra, cantidad_por_empaque, codigo_barras_empaque, precio_empaque_centavos, permite_venta_empaque,
                        es_retornable, envase_producto_id, es_envase,
                        imagen_path, activo, disponible_para_venta, es_favorito, stock_minimo, stock_maximo, creado_en
                    ) VALUES (
                        @ProductoId, @NegocioId, @CategoriaId, @MarcaId, @ProveedorId,
                        @UnidadId, @EsServicio, @EsCompuesto, @PoliticaStock, @Ubicacion, @Nombre, @NombreBusqueda, @Descripcion,
                        @CodigoBarras, @CodigoInterno, @Unidad, @EsGranel, @PrecioCosto, @CostoPromedio,
                        @PrecioVenta, @PrecioCompra, @PrecioMayoreo, @MinimoMayoreo,
                        @ImpuestoVentaId, @ImpuestoCompraId, @ImpuestoIepsId,
                        @ClaveProdServSat, @ObjetoImpuestoSat, @ClaveUnidadSat,
                        @EmpaqueCompra, @CantidadPorEmpaque, @CodigoBarrasEmpaque, @PrecioEmpaqueCentavos, @PermiteVentaEmpaque,
                        @EsRetornable, @EnvaseProductoId, @EsEnvase,
                        @ImagenPath, @Activo, @DisponibleParaVenta, @EsFavorito, @StockMinimo, @StockMaximo, @CreadoEn
                    );"
                : @"INSERT INTO catalogo_productos (
                        producto_id, negocio_id, categoria_id, marca_id, proveedor_id,
                        unidad_id, es_servicio, es_compuesto, politica_stock, ubicacion, nombre, descripcion,
                        codigo_barras, codigo_interno, unidad, es_granel, precio_costo, costo_promedio,
                        impuesto_venta_id, impuesto_compra_id, impuesto_ieps_id,
                        clave_prod_serv_sat, objeto_impuesto_sat, clave_unidad_sat,
                        empaque_compra, cantidad_por_empaque, codigo_barras_empaque, precio_empaque_centavos, permite_venta_empaque,
                        es_retornable, envase_producto_id, es_envase,
                        imagen_path, activo, disponible_para_venta, es_favorito, stock_minimo, stock_maximo, creado_en
                    ) VALUES (
                        @ProductoId, @NegocioId, @CategoriaId, @MarcaId, @ProveedorId,
                        @UnidadId, @EsServicio, @EsCompuesto, @PoliticaStock, @Ubicacion, @Nombre, @Descripcion,
                        @CodigoBarras, @CodigoInterno, @Unidad, @EsGranel, @PrecioCosto, @CostoPromedio,
                        @ImpuestoVentaId, @ImpuestoCompraId, @ImpuestoIepsId,
                        @ClaveProdServSat, @ObjetoImpuestoSat, @ClaveUnidadSat,
                        @EmpaqueCompra, @CantidadPorEmpaque, @CodigoBarrasEmpaque, @PrecioEmpaqueCentavos, @PermiteVentaEmpaque,
                        @EsRetornable, @EnvaseProductoId, @EsEnvase,
                        @ImagenPath, @Activo, @DisponibleParaVenta, @EsFavorito, @StockMinimo, @StockMaximo, @CreadoEn
                    );";

            // One timestamp is reused for the product, the price row, the list entry and the stock
            // row, so all rows written by this call carry the same instant.
            var ahora = DateTime.UtcNow;
            producto.CreadoEn = ahora;

            // nombre_busqueda holds the name as produced by
            // NormalizadorTextoGalneRen.NormalizarParaBusqueda, the same routine
            // BuscarProductosAsync applies to the search term, so both sides of its comparisons
            // are prepared alike.
            var nombreNormalizado = NormalizadorTextoGalneRen.NormalizarParaBusqueda(producto.Nombre);
            producto.NombreBusqueda = nombreNormalizado;

            // A positive average cost supplied by the caller is kept; otherwise the average starts
            // at the purchase cost, e.g. CostoPromedio 0 and PrecioCosto 1200 store 1200 in both
            // columns.
            var costoPromedio = producto.CostoPromedio > 0 ? producto.CostoPromedio : producto.PrecioCosto;
            producto.CostoPromedio = costoPromedio;

            // The parameter object applies the stored defaults: empty SAT keys fall back to fixed
            // values and the unit key is upper-cased, CantidadPorEmpaque of 0 or less becomes 1.0,
            // a blank package barcode becomes null, several flags become 1 or 0, and a null
            // StockMaximo is stored as 0, which the read queries turn back into null through
            // NULLIF. PrecioCompra repeats PrecioCosto, and the wholesale fields come from the
            // PrecioProducto.
            await conexion.ExecuteAsync(sqlProd, new
            {
                producto.ProductoId,
                producto.NegocioId,
                producto.CategoriaId,
                producto.MarcaId,
                producto.ProveedorId,
                producto.UnidadId,
                producto.EsServicio,
                EsCompuesto = producto.EsCompuesto ? 1 : 0,
                producto.PoliticaStock,
                producto.Ubicacion,
                producto.Nombre,
                NombreBusqueda = nombreNormalizado,
                producto.Descripcion,
                producto.CodigoBarras,
                producto.CodigoInterno,
                producto.Unidad,
                producto.EsGranel,
                PrecioVenta = precio.PrecioVenta,
                producto.PrecioCosto,
                CostoPromedio = costoPromedio,
                PrecioCompra = producto.PrecioCosto,
                PrecioMayoreo = precio.PrecioMayoreo,
                MinimoMayoreo = precio.MinimoMayoreo,
                producto.ImpuestoVentaId,
                producto.ImpuestoCompraId,
                producto.ImpuestoIepsId,
                ClaveProdServSat = string.IsNullOrWhiteSpace(producto.ClaveProdServSat) ? "01010101" : producto.ClaveProdServSat.Trim(),
                ObjetoImpuestoSat = string.IsNullOrWhiteSpace(producto.ObjetoImpuestoSat) ? "02" : producto.ObjetoImpuestoSat.Trim(),
                ClaveUnidadSat = string.IsNullOrWhiteSpace(producto.ClaveUnidadSat) ? "H87" : producto.ClaveUnidadSat.Trim().ToUpperInvariant(),
                EmpaqueCompra = string.IsNullOrWhiteSpace(producto.EmpaqueCompra) ? string.Empty : producto.EmpaqueCompra.Trim(),
                CantidadPorEmpaque = producto.CantidadPorEmpaque > 0 ? producto.CantidadPorEmpaque : 1.0m,
                CodigoBarrasEmpaque = string.IsNullOrWhiteSpace(producto.CodigoBarrasEmpaque) ? null : producto.CodigoBarrasEmpaque.Trim(),
                producto.PrecioEmpaqueCentavos,
                PermiteVentaEmpaque = producto.PermiteVentaEmpaque ? 1 : 0,
                EsRetornable = producto.EsRetornable ? 1 : 0,
                producto.EnvaseProductoId,
                EsEnvase = producto.EsEnvase ? 1 : 0,
                producto.ImagenPath,
                producto.Activo,
                DisponibleParaVenta = producto.DisponibleParaVenta ? 1 : 0,
                producto.EsFavorito,
                StockMinimo = producto.StockMinimo,
                StockMaximo = producto.StockMaximo ?? 0.0m,
                producto.CreadoEn
            }, tx);

            // 2. Guardar Precio para la sucursal
            if (string.IsNullOrEmpty(precio.PrecioId))
                precio.PrecioId = Guid.NewGuid().ToString("N");

            // The price row is tied to the product id assigned above, which is why the product
            // insert must come first.
            precio.ProductoId = producto.ProductoId;
            precio.CreadoEn = ahora;
            precio.ModificadoEn = ahora;

            // UPSERT nativo de Firebird 3: elimina el TOCTOU race condition
            // que existía cuando dos transacciones insertaban al mismo tiempo
            var sqlPrecio = _conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird
                ? @"UPDATE OR INSERT INTO catalogo_precios (
                        precio_id, producto_id, sucursal_id, precio_venta,
                        precio_mayoreo, minimo_mayoreo, activo, creado_en
                    ) VALUES (
                        @PrecioId, @ProductoId, @SucursalId, @PrecioVenta,
                        @PrecioMayoreo, @MinimoMayoreo, 1, @CreadoEn
                    ) MATCHING (producto_id, sucursal_id);"
                : @"INSERT INTO catalogo_precios (
                        precio_id, producto_id, sucursal_id, precio_venta,
                        precio_mayoreo, minimo_mayoreo, activo, creado_en
                    ) VALUES (
                        @PrecioId, @ProductoId, @SucursalId, @PrecioVenta,
                        @PrecioMayoreo, @MinimoMayoreo, 1, @CreadoEn
                    )
                    ON CONFLICT(producto_id, sucursal_id) DO UPDATE SET
                        precio_venta = @PrecioVenta,
                        precio_mayoreo = @PrecioMayoreo,
                        minimo_mayoreo = @MinimoMayoreo,
                        modificado_en = @ModificadoEn;";

            // Upserts the branch price keyed on (producto_id, sucursal_id). Firebird's UPDATE OR
            // INSERT ... MATCHING updates the existing pair or inserts a new one; the alternative
            // text uses INSERT ... ON CONFLICT, which requires a unique constraint or index on
            // those two columns. Dapper binds the PrecioProducto properties by name.
            await conexion.ExecuteAsync(sqlPrecio, precio, tx);

            // 3. Sincronizar Precios en la Lista (Formateando listas)
            string? listaDefaultId = null;
            // With a branch, its configured default list is tried first; ExecuteScalarAsync yields
            // null when the branch row is missing or its column is null.
            if (!string.IsNullOrEmpty(precio.SucursalId))
            {
                listaDefaultId = await conexion.ExecuteScalarAsync<string>(
                    "SELECT lista_precio_default_id FROM config_sucursales WHERE sucursal_id = @SucursalId;",
                    new { precio.SucursalId }, tx);
            }

            // Fallback: the first active list flagged as the business default. With no ORDER BY,
            // which one FIRST 1 returns when several qualify is left to the database.
            if (string.IsNullOrEmpty(listaDefaultId))
            {
                listaDefaultId = await conexion.ExecuteScalarAsync<string>(
                    "SELECT FIRST 1 lista_id FROM catalogo_listas_precios WHERE negocio_id = @NegocioId AND es_predeterminada = 1 AND activo = 1;",
                    new { producto.NegocioId }, tx);
            }

            // When no list is found no list entry is written; the read queries then show the
            // branch or product price because the list-entry join finds nothing.
            if (!string.IsNullOrEmpty(listaDefaultId))
            {
                var sqlListaDetalle = @"
                    UPDATE OR INSERT INTO catalogo_listas_precios_det (
                        detalle_id, lista_id, producto_id, precio_venta, creado_en, modificado_en
                    ) VALUES (
                        @DetalleId, @ListaId, @ProductoId, @PrecioVenta, @CreadoEn, @CreadoEn
                    ) MATCHING (lista_id, producto_id);";

                // A fresh detalle_id is generated on every call; MATCHING on (lista_id,
                // producto_id) decides whether an existing entry is updated or a new one inserted,
                // so repeated saves of the same product and list update one entry instead of
                // adding rows.
                await conexion.ExecuteAsync(sqlListaDetalle, new
                {
                    DetalleId = Guid.NewGuid().ToString("N"),
                    ListaId = listaDefaultId,
                    ProductoId = producto.ProductoId,
                    PrecioVenta = precio.PrecioVenta,
                    CreadoEn = ahora
                }, tx);
            }

            // 4. Sincronizar Stock Mínimo y Máximo (Parámetros Operativos)
            if (!string.IsNullOrEmpty(precio.SucursalId))
            {
                // Update-then-insert for the branch stock row. Only the limits and the timestamp
                // are set, so an on-hand cantidad already recorded for the branch is preserved.
                var sqlUpdateStock = @"
                    UPDATE inventario_stock
                    SET cantidad_min = @StockMinimo,
                        cantidad_max = @StockMaximoNullable,
                        actualizado_en = @Ahora
                    WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;";

                var filas = await conexion.ExecuteAsync(sqlUpdateStock, new
                {
                    ProductoId = producto.ProductoId,
                    SucursalId = precio.SucursalId,
                    StockMinimo = producto.StockMinimo,
                    StockMaximoNullable = producto.StockMaximo,
                    Ahora = ahora
                }, tx);

                // Zero rows means the branch has no stock row for this product yet; one is created
                // with cantidad 0 and the same limits. Unlike the product row, the stock row
                // receives StockMaximo as given, null included.
                if (filas == 0)
                {
                    var sqlInsertStock = @"
                        INSERT INTO inventario_stock (
                            stock_id, producto_id, sucursal_id, cantidad, cantidad_min, cantidad_max, actualizado_en
                        ) VALUES (
                            @StockId, @ProductoId, @SucursalId, 0, @StockMinimo, @StockMaximoNullable, @Ahora
                        );";

                    await conexion.ExecuteAsync(sqlInsertStock, new
                    {
                        StockId = Guid.NewGuid().ToString("N"),
                        ProductoId = producto.ProductoId,
                        SucursalId = precio.SucursalId,
                        StockMinimo = producto.StockMinimo,
                        StockMaximoNullable = producto.StockMaximo,
                        Ahora = ahora
                    }, tx);
                }
            }

            // Commit makes all four steps visible together; the id returned is the generated or
            // caller-supplied one.
            await tx.CommitAsync();
            return producto.ProductoId;
        }
        catch
        {
            // The rollback undoes every statement run with tx, and the bare throw rethrows the
            // original exception with its stack trace. Changes already made to the passed objects
            // are not reverted.
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Updates a product and its branch price, list entry and stock limits in one transaction,
    /// following the same four steps as GuardarProductoConPrecioAsync. The boolean reflects only
    /// the product UPDATE: when producto_id matches no row it returns false, while the price, list
    /// and stock statements still run and are committed.
    /// </summary>
    public async Task<bool> ActualizarProductoConPrecioAsync(Producto producto, PrecioProducto precio)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        using var tx = await conexion.BeginTransactionAsync();

        try
        {
            // Normalización de códigos
            producto.CodigoBarras = producto.CodigoBarras?.Trim().ToUpperInvariant();
            producto.CodigoInterno = producto.CodigoInterno?.Trim().ToUpperInvariant();

            // 1. Actualizar Producto Base (costo_promedio solo si se inicializa en cero para no alterar kardex)
            var sqlProd = _conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird
                ? @"UPDATE catalogo_productos SET
                        categoria_id = @CategoriaId,
                        marca_id = @MarcaId,
                        proveedor_id = @ProveedorId,
                        unidad_id = @UnidadId,
                        es_servicio = @EsServicio,
                        es_compuesto = @EsCompuesto,
                        politica_stock = @PoliticaStock,
                        ubicacion = @Ubicacion,
                        nombre = @Nombre,
                        nombre_busqueda = @NombreBusqueda,
                        descripcion = @Descripcion,
                        codigo_barras = @CodigoBarras,
                        codigo_interno = @CodigoInterno,
                        unidad = @Unidad,
                        es_granel = @EsGranel,
                        precio_costo = @PrecioCosto,
                        costo_promedio = CASE WHEN costo_promedio <= 0 THEN @PrecioCosto ELSE costo_promedio END,
                        precio_venta = @PrecioVenta,
                        precio_compra = @PrecioCompra,
                        precio_mayoreo = @PrecioMayoreo,
                        cantidad_mayoreo = @MinimoMayoreo,
                        impuesto_venta_id = @ImpuestoVentaId,
                        impuesto_compra_id = @ImpuestoCompraId,
                        impuesto_ieps_id = @ImpuestoIepsId,
                        clave_prod_serv_sat = @ClaveProdServSat,
                        objeto_impuesto_sat = @ObjetoImpuestoSat,
                        clave_unidad_sat = @ClaveUnidadSat,
                        empaque_compra = @EmpaqueCompra,
                        cantidad_por_empaque = @CantidadPorEmpaque,
                        codigo_barras_empaque = @CodigoBarrasEmpaque,
                        precio_empaque_centavos = @PrecioEmpaqueCentavos,
                        permite_venta_empaque = @PermiteVentaEmpaque,
                        es_retornable = @EsRetornable,
                        envase_producto_id = @EnvaseProductoId,
                        es_envase = @EsEnvase,
                        imagen_path = @ImagenPath,
                        activo = @Activo,
                        disponible_para_venta = @DisponibleParaVenta,
                        es_favorito = @EsFavorito,
                        stock_minimo = @StockMinimo,
                        stock_maximo = @StockMaximo,
                        modificado_en = @ModificadoEn
                    WHERE producto_id = @ProductoId;"
                : @"UPDATE catalogo_productos SET
                        categoria_id = @CategoriaId,
                        marca_id = @MarcaId,
                        proveedor_id = @ProveedorId,
                        unidad_id = @UnidadId,
                        es_servicio = @EsServicio,
                        es_compuesto = @EsCompuesto,
                        politica_stock = @PoliticaStock,
                        ubicacion = @Ubicacion,
                        nombre = @Nombre,
                        descripcion = @Descripcion,
                        codigo_barras = @CodigoBarras,
                        codigo_interno = @CodigoInterno,
                        unidad = @Unidad,
                        es_granel = @EsGranel,
                        precio_costo = @PrecioCosto,
                        costo_promedio = CASE WHEN costo_promedio <= 0 THEN @PrecioCosto ELSE costo_promedio END,
                        impuesto_venta_id = @ImpuestoVentaId,
                        impuesto_compra_id = @ImpuestoCompraId,
                        impuesto_ieps_id = @ImpuestoIepsId,
                        clave_prod_serv_sat = @ClaveProdServSat,
                        objeto_impuesto_sat = @ObjetoImpuestoSat,
                        clave_unidad_sat = @ClaveUnidadSat,
                        empaque_compra = @EmpaqueCompra,
                        cantidad_por_empaque = @CantidadPorEmpaque,
                        codigo_barras_empaque = @CodigoBarrasEmpaque,
                        precio_empaque_centavos = @PrecioEmpaqueCentavos,
                        permite_venta_empaque = @PermiteVentaEmpaque,
                        es_retornable = @EsRetornable,
                        envase_producto_id = @EnvaseProductoId,
                        es_envase = @EsEnvase,
                        imagen_path = @ImagenPath,
                        activo = @Activo,
                        disponible_para_venta = @DisponibleParaVenta,
                        es_favorito = @EsFavorito,
                        stock_minimo = @StockMinimo,
                        stock_maximo = @StockMaximo,
                        modificado_en = @ModificadoEn
                    WHERE producto_id = @ProductoId;";

            // ModificadoEn is stamped on the passed object so the @ModificadoEn parameter reads
            // it; CreadoEn is not part of this update.
            producto.ModificadoEn = DateTime.UtcNow;

            // The search name is recomputed from the possibly renamed product so name searches
            // keep matching the new name.
            var nombreNormalizado = NormalizadorTextoGalneRen.NormalizarParaBusqueda(producto.Nombre);
            producto.NombreBusqueda = nombreNormalizado;

            // Same defaults as the insert: SAT key fallbacks, a package quantity of at least 1, a
            // blank package barcode as null, flags as 1 or 0 and StockMaximo ?? 0. costo_promedio
            // gets no parameter of its own; the SQL keeps the stored average unless it is 0 or
            // less, e.g. stored 0 with a new cost of 1500 gives 1500, while a stored 1320 stays
            // 1320.
            var filas = await conexion.ExecuteAsync(sqlProd, new
            {
                producto.ProductoId,
                producto.CategoriaId,
                producto.MarcaId,
                producto.ProveedorId,
                producto.UnidadId,
                producto.EsServicio,
                EsCompuesto = producto.EsCompuesto ? 1 : 0,
                producto.PoliticaStock,
                producto.Ubicacion,
                producto.Nombre,
                NombreBusqueda = nombreNormalizado,
                producto.Descripcion,
                producto.CodigoBarras,
                producto.CodigoInterno,
                producto.Unidad,
                producto.EsGranel,
                producto.PrecioCosto,
                PrecioVenta = precio.PrecioVenta,
                PrecioCompra = producto.PrecioCosto,
                PrecioMayoreo = precio.PrecioMayoreo,
                MinimoMayoreo = precio.MinimoMayoreo,
                producto.ImpuestoVentaId,
                producto.ImpuestoCompraId,
                producto.ImpuestoIepsId,
                ClaveProdServSat = string.IsNullOrWhiteSpace(producto.ClaveProdServSat) ? "01010101" : producto.ClaveProdServSat.Trim(),
                ObjetoImpuestoSat = string.IsNullOrWhiteSpace(producto.ObjetoImpuestoSat) ? "02" : producto.ObjetoImpuestoSat.Trim(),
                ClaveUnidadSat = string.IsNullOrWhiteSpace(producto.ClaveUnidadSat) ? "H87" : producto.ClaveUnidadSat.Trim().ToUpperInvariant(),
                EmpaqueCompra = string.IsNullOrWhiteSpace(producto.EmpaqueCompra) ? string.Empty : producto.EmpaqueCompra.Trim(),
                CantidadPorEmpaque = producto.CantidadPorEmpaque > 0 ? producto.CantidadPorEmpaque : 1.0m,
                CodigoBarrasEmpaque = string.IsNullOrWhiteSpace(producto.CodigoBarrasEmpaque) ? null : producto.CodigoBarrasEmpaque.Trim(),
                producto.PrecioEmpaqueCentavos,
                PermiteVentaEmpaque = producto.PermiteVentaEmpaque ? 1 : 0,
                EsRetornable = producto.EsRetornable ? 1 : 0,
                producto.EnvaseProductoId,
                EsEnvase = producto.EsEnvase ? 1 : 0,
                producto.ImagenPath,
                producto.Activo,
                DisponibleParaVenta = producto.DisponibleParaVenta ? 1 : 0,
                producto.EsFavorito,
                StockMinimo = producto.StockMinimo,
                StockMaximo = producto.StockMaximo ?? 0.0m,
                producto.ModificadoEn
            }, tx);

            // 2. Guardar/Actualizar Precio para la sucursal
            precio.ProductoId = producto.ProductoId;
            // A missing PrecioId gets a new GUID; when a row for this product and branch already
            // exists, MATCHING finds it by those two columns, not by this id.
            if (string.IsNullOrEmpty(precio.PrecioId))
                precio.PrecioId = Guid.NewGuid().ToString("N");

            precio.ModificadoEn = DateTime.UtcNow;

            // UPSERT nativo de Firebird 3: evita race condition TOCTOU en ediciones concurrentes
            var sqlPrecio = @"UPDATE OR INSERT INTO catalogo_precios (
                        precio_id, producto_id, sucursal_id, precio_venta,
                        precio_mayoreo, minimo_mayoreo, precio_oferta,
                        oferta_desde, oferta_hasta, activo, modificado_en
                    ) VALUES (
                        @PrecioId, @ProductoId, @SucursalId, @PrecioVenta,
                        @PrecioMayoreo, @MinimoMayoreo, @PrecioOferta,
                        @OfertaDesde, @OfertaHasta, @Activo, @ModificadoEn
                    )
                    MATCHING (producto_id, sucursal_id);";

            // Unlike the creation path, this upsert uses UPDATE OR INSERT for every engine and
            // also writes precio_oferta, oferta_desde, oferta_hasta and activo from the
            // PrecioProducto, so an edit whose PrecioOferta is null stores null for that branch.
            await conexion.ExecuteAsync(sqlPrecio, precio, tx);

            // 3. Sincronizar Precios en la Lista (Formateando listas)
            string? listaDefaultId = null;
            if (!string.IsNullOrEmpty(precio.SucursalId))
            {
                listaDefaultId = await conexion.ExecuteScalarAsync<string>(
                    "SELECT lista_precio_default_id FROM config_sucursales WHERE sucursal_id = @SucursalId;",
                    new { precio.SucursalId }, tx);
            }

            // Fallback to the business's default list; the business is taken by joining the
            // product row rather than from producto.NegocioId.
            if (string.IsNullOrEmpty(listaDefaultId))
            {
                listaDefaultId = await conexion.ExecuteScalarAsync<string>(@"
                    SELECT FIRST 1 lp.lista_id 
                    FROM catalogo_listas_precios lp 
                    JOIN catalogo_productos p ON p.negocio_id = lp.negocio_id 
                    WHERE p.producto_id = @ProductoId AND lp.es_predeterminada = 1 AND lp.activo = 1;",
                    new { ProductoId = producto.ProductoId }, tx);
            }

            if (!string.IsNullOrEmpty(listaDefaultId))
            {
                var sqlListaDetalle = @"
                    UPDATE OR INSERT INTO catalogo_listas_precios_det (
                        detalle_id, lista_id, producto_id, precio_venta, creado_en, modificado_en
                    ) VALUES (
                        @DetalleId, @ListaId, @ProductoId, @PrecioVenta, @ModificadoEn, @ModificadoEn
                    ) MATCHING (lista_id, producto_id);";

                // Same list-entry upsert as on creation, stamped with the edit time instead of the
                // creation instant.
                await conexion.ExecuteAsync(sqlListaDetalle, new
                {
                    DetalleId = Guid.NewGuid().ToString("N"),
                    ListaId = listaDefaultId,
                    ProductoId = producto.ProductoId,
                    PrecioVenta = precio.PrecioVenta,
                    ModificadoEn = DateTime.UtcNow
                }, tx);
            }

            // 4. Sincronizar Stock Mínimo y Máximo (Parámetros Operativos)
            if (!string.IsNullOrEmpty(precio.SucursalId))
            {
                var sqlUpdateStock = @"
                    UPDATE inventario_stock
                    SET cantidad_min = @StockMinimo,
                        cantidad_max = @StockMaximoNullable,
                        actualizado_en = @Ahora
                    WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;";

                // The update-then-insert keeps the on-hand quantity. DateTime.UtcNow is read again
                // here, so these timestamps can differ slightly from the product's.
                var filasStock = await conexion.ExecuteAsync(sqlUpdateStock, new
                {
                    ProductoId = producto.ProductoId,
                    SucursalId = precio.SucursalId,
                    StockMinimo = producto.StockMinimo,
                    StockMaximoNullable = producto.StockMaximo,
                    Ahora = DateTime.UtcNow
                }, tx);

                if (filasStock == 0)
                {
                    var sqlInsertStock = @"
                        INSERT INTO inventario_stock (
                            stock_id, producto_id, sucursal_id, cantidad, cantidad_min, cantidad_max, actualizado_en
                        ) VALUES (
                            @StockId, @ProductoId, @SucursalId, 0, @StockMinimo, @StockMaximoNullable, @Ahora
                        );";

                    await conexion.ExecuteAsync(sqlInsertStock, new
                    {
                        StockId = Guid.NewGuid().ToString("N"),
                        ProductoId = producto.ProductoId,
                        SucursalId = precio.SucursalId,
                        StockMinimo = producto.StockMinimo,
                        StockMaximoNullable = producto.StockMaximo,
                        Ahora = DateTime.UtcNow
                    }, tx);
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

    public async Task<DtoProductoCatalogo?> ObtenerProductoPorIdAsync(string productoId, string sucursalId)
    {
        // The column set and joins match SqlBaseBuscarProductos, so DtoProductoCatalogo is filled
        // with the same fields by both.
        const string sql = @"
            SELECT 
                p.producto_id        AS ProductoId,
                p.categoria_id       AS CategoriaId,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
                p.marca_id           AS MarcaId,
                COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
                p.proveedor_id       AS ProveedorId,
                COALESCE(prov.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                p.unidad_id          AS UnidadId,
                p.es_servicio        AS EsServicio,
                COALESCE(p.es_compuesto, 0) AS EsCompuesto,
                p.impuesto_venta_id  AS ImpuestoVentaId,
                COALESCE(iv.nombre, '') AS ImpuestoVentaNombre,
                CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
                p.impuesto_compra_id AS ImpuestoCompraId,
                COALESCE(ic.nombre, '') AS ImpuestoCompraNombre,
                CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
                p.impuesto_ieps_id   AS ImpuestoIepsId,
                COALESCE(ieps.nombre, '') AS ImpuestoIepsNombre,
                CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje,
                COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
                COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
                COALESCE(p.clave_unidad_sat, u.clave_sat, 'H87') AS ClaveUnidadSat,
                COALESCE(p.politica_stock, 0) AS PoliticaStock,
                p.ubicacion          AS Ubicacion,
                p.nombre             AS Nombre,
                p.descripcion        AS Descripcion,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
                p.es_granel          AS EsGranel,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                COALESCE(p.es_retornable, 0)         AS EsRetornable,
                p.envase_producto_id                 AS EnvaseProductoId,
                COALESCE(env.nombre, '')             AS EnvaseNombre,
                CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
                COALESCE(p.es_envase, 0)             AS EsEnvase,
                CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0  AS PrecioCosto,
                CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
                CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
                CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
                COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
                CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
                pr.oferta_desde      AS OfertaDesde,
                pr.oferta_hasta      AS OfertaHasta,
                p.activo             AS Activo,
                COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
                COALESCE(p.es_favorito, 0) AS EsFavorito,
                p.imagen_path        AS ImagenPath,
                CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual,
                CAST(COALESCE(stk.cantidad_min, p.stock_minimo, 0) AS DOUBLE PRECISION) AS StockMinimo,
                CAST(COALESCE(stk.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS StockMaximo
            FROM catalogo_productos p
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_marcas m ON p.marca_id = m.marca_id
            LEFT JOIN compras_proveedores prov ON p.proveedor_id = prov.proveedor_id
            LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
            LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_precios pr ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            LEFT JOIN inventario_stock stk ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
            LEFT JOIN config_impuestos iv ON p.impuesto_venta_id = iv.impuesto_id
            LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
            LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
            WHERE p.producto_id = @productoId AND p.eliminado_en IS NULL;";

        using var conexion = await _conexion.AbrirConexionAsync();
        // QueryFirstOrDefaultAsync returns null when no row matches, which skips the tier lookup
        // below.
        var prod = await conexion.QueryFirstOrDefaultAsync<DtoProductoCatalogo>(sql, new { productoId, sucursalId });

        if (prod != null)
        {
            // Reuses the open connection for the tier query; tiers are read for the same branch as
            // the prices.
            var escalas = await ObtenerEscalasMayoreoInternoAsync(conexion, prod.ProductoId, sucursalId);
            if (escalas.Count > 0)
            {
                // The with expression builds a copy carrying the tiers; the instance produced by
                // the query is not modified. With no tiers the product keeps whatever
                // EscalasMayoreo its type initializes.
                prod = prod with { EscalasMayoreo = escalas };
            }
        }

        return prod;
    }

    /// <summary>
    /// Resolves a scanned code to a single product of the business by matching the main barcode,
    /// the internal code or the package barcode, whether the product is active or not.
    /// </summary>
    public async Task<DtoProductoCatalogo?> ObtenerProductoPorCodigoBarrasAsync(string codigoBarras, string negocioId, string sucursalId)
    {
        // ROWS 1 keeps one row when several products share a code; with no ORDER BY, which of them
        // is returned is not fixed. This query does not select es_favorito, so EsFavorito is not
        // filled here.
        const string sql = @"
            SELECT 
                p.producto_id        AS ProductoId,
                p.categoria_id       AS CategoriaId,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
                p.marca_id           AS MarcaId,
                COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
                p.proveedor_id       AS ProveedorId,
                COALESCE(prov.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                p.unidad_id          AS UnidadId,
                p.es_servicio        AS EsServicio,
                COALESCE(p.es_compuesto, 0) AS EsCompuesto,
                p.impuesto_venta_id  AS ImpuestoVentaId,
                COALESCE(iv.nombre, '') AS ImpuestoVentaNombre,
                CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
                p.impuesto_compra_id AS ImpuestoCompraId,
                COALESCE(ic.nombre, '') AS ImpuestoCompraNombre,
                CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
                p.impuesto_ieps_id   AS ImpuestoIepsId,
                COALESCE(ieps.nombre, '') AS ImpuestoIepsNombre,
                CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje,
                COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
                COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
                COALESCE(p.clave_unidad_sat, u.clave_sat, 'H87') AS ClaveUnidadSat,
                COALESCE(p.politica_stock, 0) AS PoliticaStock,
                p.ubicacion          AS Ubicacion,
                p.nombre             AS Nombre,
                p.descripcion        AS Descripcion,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
                p.es_granel          AS EsGranel,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                COALESCE(p.es_retornable, 0)         AS EsRetornable,
                p.envase_producto_id                 AS EnvaseProductoId,
                COALESCE(env.nombre, '')             AS EnvaseNombre,
                CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
                COALESCE(p.es_envase, 0)             AS EsEnvase,
                CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0  AS PrecioCosto,
                CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
                CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
                CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
                COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
                CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
                pr.oferta_desde      AS OfertaDesde,
                pr.oferta_hasta      AS OfertaHasta,
                p.activo             AS Activo,
                COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
                p.imagen_path        AS ImagenPath,
                CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual,
                CAST(COALESCE(stk.cantidad_min, p.stock_minimo, 0) AS DOUBLE PRECISION) AS StockMinimo,
                CAST(COALESCE(stk.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS StockMaximo
            FROM catalogo_productos p
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_marcas m ON p.marca_id = m.marca_id
            LEFT JOIN compras_proveedores prov ON p.proveedor_id = prov.proveedor_id
            LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
            LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_precios pr ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            LEFT JOIN inventario_stock stk ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
            LEFT JOIN config_impuestos iv ON p.impuesto_venta_id = iv.impuesto_id
            LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
            LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
            WHERE p.negocio_id = @negocioId AND (p.codigo_barras = @codigoBarras OR p.codigo_interno = @codigoBarras OR p.codigo_barras_empaque = @codigoBarras) AND p.eliminado_en IS NULL ROWS 1;";

        // The code is trimmed and upper-cased like the stored codes; a null argument becomes an
        // empty string rather than null.
        var codigoUpper = codigoBarras?.Trim().ToUpperInvariant() ?? string.Empty;
        using var conexion = await _conexion.AbrirConexionAsync();
        // @codigoBarras is a C# verbatim identifier, so the anonymous property is simply named
        // codigoBarras and binds to that SQL parameter.
        var prodCb = await conexion.QueryFirstOrDefaultAsync<DtoProductoCatalogo>(sql, new { @codigoBarras = codigoUpper, negocioId, sucursalId });

        if (prodCb != null)
        {
            var escalas = await ObtenerEscalasMayoreoInternoAsync(conexion, prodCb.ProductoId, sucursalId);
            if (escalas.Count > 0)
            {
                prodCb = prodCb with { EscalasMayoreo = escalas };
            }
        }

        return prodCb;
    }

    /// <summary>
    /// Returns every product of the business whose barcode, internal code or package barcode equals
    /// the scanned value, ordered by name, so a shared code can be resolved by the user. An
    /// inactive product is still included when the branch has stock above 0, e.g. 3 units on hand;
    /// products flagged as not available for sale are excluded. EsFavorito and the stock limits are
    /// not selected.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> ObtenerProductosPorCodigoBarrasAsync(string codigoBarras, string negocioId, string sucursalId)
    {
        const string sql = @"
            SELECT 
                p.producto_id        AS ProductoId,
                p.categoria_id       AS CategoriaId,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
                p.marca_id           AS MarcaId,
                COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
                p.proveedor_id       AS ProveedorId,
                COALESCE(prov.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                p.unidad_id          AS UnidadId,
                p.es_servicio        AS EsServicio,
                COALESCE(p.es_compuesto, 0) AS EsCompuesto,
                p.impuesto_venta_id  AS ImpuestoVentaId,
                COALESCE(iv.nombre, '') AS ImpuestoVentaNombre,
                CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
                p.impuesto_compra_id AS ImpuestoCompraId,
                COALESCE(ic.nombre, '') AS ImpuestoCompraNombre,
                CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
                p.impuesto_ieps_id   AS ImpuestoIepsId,
                COALESCE(ieps.nombre, '') AS ImpuestoIepsNombre,
                CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje,
                COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
                COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
                COALESCE(p.clave_unidad_sat, u.clave_sat, 'H87') AS ClaveUnidadSat,
                COALESCE(p.politica_stock, 0) AS PoliticaStock,
                p.ubicacion          AS Ubicacion,
                p.nombre             AS Nombre,
                p.descripcion        AS Descripcion,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
                p.es_granel          AS EsGranel,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                COALESCE(p.es_retornable, 0)         AS EsRetornable,
                p.envase_producto_id                 AS EnvaseProductoId,
                COALESCE(env.nombre, '')             AS EnvaseNombre,
                CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
                COALESCE(p.es_envase, 0)             AS EsEnvase,
                CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0  AS PrecioCosto,
                CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
                CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
                CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
                COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
                CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
                pr.oferta_desde      AS OfertaDesde,
                pr.oferta_hasta      AS OfertaHasta,
                p.activo             AS Activo,
                COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
                p.imagen_path        AS ImagenPath,
                CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual
            FROM catalogo_productos p
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_marcas m ON p.marca_id = m.marca_id
            LEFT JOIN compras_proveedores prov ON p.proveedor_id = prov.proveedor_id
            LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
            LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_precios pr ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            LEFT JOIN inventario_stock stk ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
            LEFT JOIN config_impuestos iv ON p.impuesto_venta_id = iv.impuesto_id
            LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
            LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
            WHERE p.negocio_id = @negocioId 
              AND (p.codigo_barras = @codigoBarras OR p.codigo_interno = @codigoBarras OR p.codigo_barras_empaque = @codigoBarras) 
              AND p.eliminado_en IS NULL 
              AND (p.activo = 1 OR COALESCE(stk.cantidad, 0) > 0)
              AND COALESCE(p.disponible_para_venta, 1) = 1
            ORDER BY p.nombre ASC;";

        var codigoUpper = codigoBarras?.Trim().ToUpperInvariant() ?? string.Empty;
        using var conexion = await _conexion.AbrirConexionAsync();
        var productos = await conexion.QueryAsync<DtoProductoCatalogo>(sql, new { @codigoBarras = codigoUpper, negocioId, sucursalId });
        // Tiers for all matches are loaded in batched queries instead of one query per product.
        return await EnriquecerProductosConEscalasAsync(conexion, productos, sucursalId);
    }

    /// <summary>
    /// Back-office product list for a business, including inactive and unavailable products,
    /// optionally narrowed to one category and ordered by name.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> ListarProductosAsync(string negocioId, string sucursalId, string? categoriaId = null)
    {
        // The category clause is spliced in only when categoriaId has a value; the parameter
        // object always carries categoriaId, and when the clause is absent the unused value has no
        // effect on the WHERE.
        var baseSql = @"
            SELECT 
                p.producto_id        AS ProductoId,
                p.categoria_id       AS CategoriaId,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
                p.marca_id           AS MarcaId,
                COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
                p.proveedor_id       AS ProveedorId,
                COALESCE(prov.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                p.unidad_id          AS UnidadId,
                p.es_servicio        AS EsServicio,
                COALESCE(p.es_compuesto, 0) AS EsCompuesto,
                p.impuesto_venta_id  AS ImpuestoVentaId,
                COALESCE(iv.nombre, '') AS ImpuestoVentaNombre,
                CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
                p.impuesto_compra_id AS ImpuestoCompraId,
                COALESCE(ic.nombre, '') AS ImpuestoCompraNombre,
                CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
                p.impuesto_ieps_id   AS ImpuestoIepsId,
                COALESCE(ieps.nombre, '') AS ImpuestoIepsNombre,
                CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje,
                COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
                COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
                COALESCE(p.clave_unidad_sat, u.clave_sat, 'H87') AS ClaveUnidadSat,
                COALESCE(p.politica_stock, 0) AS PoliticaStock,
                p.ubicacion          AS Ubicacion,
                p.nombre             AS Nombre,
                p.descripcion        AS Descripcion,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
                p.es_granel          AS EsGranel,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                COALESCE(p.es_retornable, 0)         AS EsRetornable,
                p.envase_producto_id                 AS EnvaseProductoId,
                COALESCE(env.nombre, '')             AS EnvaseNombre,
                CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
                COALESCE(p.es_envase, 0)             AS EsEnvase,
                CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0  AS PrecioCosto,
                CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
                CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
                CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
                COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
                CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
                pr.oferta_desde      AS OfertaDesde,
                pr.oferta_hasta      AS OfertaHasta,
                p.activo             AS Activo,
                COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
                COALESCE(p.es_favorito, 0) AS EsFavorito,
                p.imagen_path        AS ImagenPath,
                CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual,
                CAST(COALESCE(stk.cantidad_min, p.stock_minimo, 0) AS DOUBLE PRECISION) AS StockMinimo,
                CAST(COALESCE(stk.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS StockMaximo
            FROM catalogo_productos p
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_marcas m ON p.marca_id = m.marca_id
            LEFT JOIN compras_proveedores prov ON p.proveedor_id = prov.proveedor_id
            LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
            LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_precios pr ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            LEFT JOIN inventario_stock stk ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
            LEFT JOIN config_impuestos iv ON p.impuesto_venta_id = iv.impuesto_id
            LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
            LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
            WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL AND p.producto_id <> 'prod_comun' " +
            (string.IsNullOrEmpty(categoriaId) ? "" : "AND p.categoria_id = @categoriaId ") +
            "ORDER BY p.nombre ASC;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var productos = await conexion.QueryAsync<DtoProductoCatalogo>(baseSql, new { negocioId, sucursalId, categoriaId });
        return await EnriquecerProductosConEscalasAsync(conexion, productos, sucursalId);
    }

    /// <summary>
    /// Builds the ordered list of at most limite product ids for a quick-pick panel: favorites by
    /// name first, then the branch's best sellers of the last 30 days, then remaining products by
    /// name. Each stage excludes ids already collected, and every stage keeps only active,
    /// saleable, non-deleted products of the business. Example with limite 10: 3 favorites, 4 best
    /// sellers, then 3 alphabetical fills.
    /// </summary>
    private async Task<List<string>> ObtenerIdsProductosFrecuentesAsync(System.Data.Common.DbConnection conexion, string negocioId, string sucursalId, int limite)
    {
        // A limit of zero or less returns an empty list without querying.
        if (limite <= 0) return new List<string>();

        // 1. Obtener Favoritos de forma inmediata
        const string sqlFavoritos = @"
            SELECT FIRST @limite p.producto_id
            FROM catalogo_productos p
            WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
              AND p.activo = 1 AND COALESCE(p.disponible_para_venta, 1) = 1
              AND p.producto_id <> 'prod_comun'
              AND COALESCE(p.es_favorito, 0) = 1
            ORDER BY p.nombre ASC;";

        // Firebird's FIRST takes the limit as a parameter. When there are fewer favorites than
        // limite, all of them stay ahead of any best seller.
        var idsFavoritos = (await conexion.QueryAsync<string>(sqlFavoritos, new { negocioId, limite })).ToList();
        var ids = new List<string>(limite);
        ids.AddRange(idsFavoritos);

        // Enough favorites end the search; Take keeps the result within limite.
        if (ids.Count >= limite) return ids.Take(limite).ToList();

        // 2. Complementar con más vendidos en los últimos 30 días
        var faltantes = limite - ids.Count;
        // The 30-day window is computed in UTC and compared directly with
        // ventas_tickets.creado_en: called at 10:00 UTC, tickets created 30 days earlier at 10:00
        // UTC or later count.
        var fechaHace30Dias = DateTime.UtcNow.AddDays(-30);

        // Two query texts exist because the exclusion uses NOT IN @idsExcluidos, which Dapper
        // expands into one parameter per id; when nothing has been collected yet, the text without
        // that clause runs instead.
        if (ids.Count > 0)
        {
            // Ranks products by total quantity sold on "cobrado" tickets of this branch, one row
            // per product through GROUP BY, and returns only as many as are still missing.
            const string sqlVendidosNotIn = @"
                SELECT FIRST @faltantes vd.producto_id
                FROM ventas_detalle vd
                JOIN ventas_tickets vt ON vd.ticket_id = vt.ticket_id
                JOIN catalogo_productos p ON vd.producto_id = p.producto_id
                WHERE vt.sucursal_id = @sucursalId
                  AND vt.estado = 'cobrado'
                  AND vt.creado_en >= @FechaHace30Dias
                  AND p.negocio_id = @negocioId
                  AND p.eliminado_en IS NULL
                  AND p.activo = 1
                  AND COALESCE(p.disponible_para_venta, 1) = 1
                  AND p.producto_id <> 'prod_comun'
                  AND vd.producto_id NOT IN @idsExcluidos
                GROUP BY vd.producto_id
                ORDER BY SUM(vd.cantidad) DESC;";

            var vendidosNotIn = await conexion.QueryAsync<string>(sqlVendidosNotIn, new
            {
                sucursalId,
                negocioId,
                FechaHace30Dias = fechaHace30Dias,
                faltantes,
                idsExcluidos = ids
            });
            ids.AddRange(vendidosNotIn);
        }
        else
        {
            const string sqlVendidos = @"
                SELECT FIRST @faltantes vd.producto_id
                FROM ventas_detalle vd
                JOIN ventas_tickets vt ON vd.ticket_id = vt.ticket_id
                JOIN catalogo_productos p ON vd.producto_id = p.producto_id
                WHERE vt.sucursal_id = @sucursalId
                  AND vt.estado = 'cobrado'
                  AND vt.creado_en >= @FechaHace30Dias
                  AND p.negocio_id = @negocioId
                  AND p.eliminado_en IS NULL
                  AND p.activo = 1
                  AND COALESCE(p.disponible_para_venta, 1) = 1
                  AND p.producto_id <> 'prod_comun'
                GROUP BY vd.producto_id
                ORDER BY SUM(vd.cantidad) DESC;";

            var vendidos = await conexion.QueryAsync<string>(sqlVendidos, new
            {
                sucursalId,
                negocioId,
                FechaHace30Dias = fechaHace30Dias,
                faltantes
            });
            ids.AddRange(vendidos);
        }

        // Sales may fill the remaining slots; otherwise the alphabetical stage covers businesses
        // with few recent sales.
        if (ids.Count >= limite) return ids.Take(limite).ToList();

        // 3. Complementar con productos disponibles alfabéticamente si la BD tiene pocos registros
        var faltantesFinales = limite - ids.Count;
        // Same split as the sales stage: the NOT IN text is used only when the id list is
        // non-empty.
        if (ids.Count > 0)
        {
            const string sqlAlfabeticoNotIn = @"
                SELECT FIRST @faltantes p.producto_id
                FROM catalogo_productos p
                WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
                  AND p.activo = 1 AND COALESCE(p.disponible_para_venta, 1) = 1
                  AND p.producto_id <> 'prod_comun'
                  AND p.producto_id NOT IN @idsExcluidos
                ORDER BY p.nombre ASC;";

            var alfabeticoNotIn = await conexion.QueryAsync<string>(sqlAlfabeticoNotIn, new
            {
                negocioId,
                faltantes = faltantesFinales,
                idsExcluidos = ids
            });
            ids.AddRange(alfabeticoNotIn);
        }
        else
        {
            const string sqlAlfabetico = @"
                SELECT FIRST @faltantes p.producto_id
                FROM catalogo_productos p
                WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
                  AND p.activo = 1 AND COALESCE(p.disponible_para_venta, 1) = 1
                  AND p.producto_id <> 'prod_comun'
                ORDER BY p.nombre ASC;";

            var alfabetico = await conexion.QueryAsync<string>(sqlAlfabetico, new
            {
                negocioId,
                faltantes = faltantesFinales
            });
            ids.AddRange(alfabetico);
        }

        // The final Take is a cap only; the result is shorter than limite when the business has
        // fewer qualifying products.
        return ids.Take(limite).ToList();
    }

    /// <summary>
    /// Back-office quick-pick list: resolves the ranked ids, loads their full rows and restores the
    /// ranking order. No ids means an empty sequence without a second query.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> ObtenerProductosFrecuentesAsync(string negocioId, string sucursalId, int limite = 10)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        var ids = await ObtenerIdsProductosFrecuentesAsync(conexion, negocioId, sucursalId, limite);
        if (ids.Count == 0) return Enumerable.Empty<DtoProductoCatalogo>();

        // Dapper expands IN @ids into one parameter per id. Unlike the POS variant this query does
        // not recheck activo or availability; the id stages above already required both.
        const string sql = @"
        SELECT 
            p.producto_id        AS ProductoId,
            p.categoria_id       AS CategoriaId,
            COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
            COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
            p.marca_id           AS MarcaId,
            COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
            p.proveedor_id       AS ProveedorId,
            COALESCE(prov.razon_social, 'Sin Proveedor') AS ProveedorNombre,
            p.unidad_id          AS UnidadId,
            p.es_servicio        AS EsServicio,
            COALESCE(p.es_compuesto, 0) AS EsCompuesto,
            p.impuesto_venta_id  AS ImpuestoVentaId,
            COALESCE(iv.nombre, '') AS ImpuestoVentaNombre,
            CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
            p.impuesto_compra_id AS ImpuestoCompraId,
            COALESCE(ic.nombre, '') AS ImpuestoCompraNombre,
            CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
            p.impuesto_ieps_id   AS ImpuestoIepsId,
            COALESCE(ieps.nombre, '') AS ImpuestoIepsNombre,
            CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje,
            COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
            COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
            COALESCE(p.clave_unidad_sat, u.clave_sat, 'H87') AS ClaveUnidadSat,
            COALESCE(p.politica_stock, 0) AS PoliticaStock,
            p.ubicacion          AS Ubicacion,
            p.nombre             AS Nombre,
            p.descripcion        AS Descripcion,
            p.codigo_barras      AS CodigoBarras,
            p.codigo_interno     AS CodigoInterno,
            COALESCE(u.clave, u.nombre, p.unidad, '') AS Unidad,
            p.es_granel          AS EsGranel,
            COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
            COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
            p.codigo_barras_empaque AS CodigoBarrasEmpaque,
            CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
            COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
            COALESCE(p.es_retornable, 0)         AS EsRetornable,
            p.envase_producto_id                 AS EnvaseProductoId,
            COALESCE(env.nombre, '')             AS EnvaseNombre,
            CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
            COALESCE(p.es_envase, 0)             AS EsEnvase,
            CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0  AS PrecioCosto,
            CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
            CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
            COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
            CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
            CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
            CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
            COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
            CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
            pr.oferta_desde      AS OfertaDesde,
            pr.oferta_hasta      AS OfertaHasta,
            p.activo             AS Activo,
            COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
            COALESCE(p.es_favorito, 0) AS EsFavorito,
            p.imagen_path        AS ImagenPath,
            CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual,
            CAST(COALESCE(stk.cantidad_min, p.stock_minimo, 0) AS DOUBLE PRECISION) AS StockMinimo,
            CAST(COALESCE(stk.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS StockMaximo
        FROM catalogo_productos p
        LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
        LEFT JOIN catalogo_marcas m ON p.marca_id = m.marca_id
        LEFT JOIN compras_proveedores prov ON p.proveedor_id = prov.proveedor_id
        LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
        LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_precios pr ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
        LEFT JOIN inventario_stock stk ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
        LEFT JOIN config_impuestos iv ON p.impuesto_venta_id = iv.impuesto_id
        LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
        LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
        LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
        LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
        WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
          AND p.producto_id <> 'prod_comun' AND p.producto_id IN @ids;";

        var productos = (await conexion.QueryAsync<DtoProductoCatalogo>(sql, new { negocioId, sucursalId, ids })).ToList();

        // Maps each id to its rank. ToDictionary throws on a repeated key, and every id stage
        // excludes the ids already collected.
        var ordenDict = ids.Select((id, index) => new { id, index })
                           .ToDictionary(x => x.id, x => x.index);

        // SQL returns the rows in no guaranteed order, so products are sorted by rank; a product
        // absent from the map would sort last through int.MaxValue.
        var ordered = productos.OrderBy(p => ordenDict.TryGetValue(p.ProductoId, out var idx) ? idx : int.MaxValue).ToList();
        return await EnriquecerProductosConEscalasAsync(conexion, ordered, sucursalId);
    }

    /// <summary>
    /// POS product grid, optionally for one category, built on SqlBasePos so only active, saleable
    /// products appear.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> ListarProductosPosAsync(string negocioId, string sucursalId, string? categoriaId = null)
    {
        // The category filter extends the still-open WHERE of SqlBasePos before ORDER BY;
        // es_favorito DESC puts flagged products (1) ahead of the rest (0), then names break ties.
        var baseSql = SqlBasePos + (string.IsNullOrEmpty(categoriaId) ? "" : " AND p.categoria_id = @categoriaId") +
            " ORDER BY p.es_favorito DESC, p.nombre ASC;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var productos = await conexion.QueryAsync<DtoProductoCatalogo>(baseSql, new { negocioId, sucursalId, categoriaId });
        return await EnriquecerProductosConEscalasAsync(conexion, productos, sucursalId);
    }

    /// <summary>
    /// Lists the active products flagged es_envase for the business, by name, with POS columns,
    /// branch price and stock. The availability-for-sale flag is not checked here, so a container
    /// hidden from the grid can still be listed.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> ListarEnvasesAsync(string negocioId, string sucursalId)
    {
        const string sql = @"
            SELECT
                p.producto_id        AS ProductoId,
                p.categoria_id       AS CategoriaId,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
                p.unidad_id          AS UnidadId,
                p.es_servicio        AS EsServicio,
                COALESCE(p.es_compuesto, 0) AS EsCompuesto,
                p.impuesto_venta_id  AS ImpuestoVentaId,
                CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
                COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
                COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
                COALESCE(p.clave_unidad_sat, 'H87')         AS ClaveUnidadSat,
                COALESCE(p.politica_stock, 0) AS PoliticaStock,
                p.nombre             AS Nombre,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                COALESCE(p.unidad, '') AS Unidad,
                p.es_granel          AS EsGranel,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                COALESCE(p.es_retornable, 0)         AS EsRetornable,
                p.envase_producto_id                 AS EnvaseProductoId,
                COALESCE(env.nombre, '')             AS EnvaseNombre,
                CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
                COALESCE(p.es_envase, 0)             AS EsEnvase,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
                CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
                CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
                COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
                CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
                pr.oferta_desde      AS OfertaDesde,
                pr.oferta_hasta      AS OfertaHasta,
                p.activo             AS Activo,
                COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
                COALESCE(p.es_favorito, 0) AS EsFavorito,
                p.imagen_path        AS ImagenPath,
                CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual
            FROM catalogo_productos p
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
            LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
            LEFT JOIN catalogo_precios pr   ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            LEFT JOIN inventario_stock stk  ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
            LEFT JOIN config_impuestos iv   ON p.impuesto_venta_id = iv.impuesto_id
            LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
            WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
              AND p.activo = 1
              AND COALESCE(p.es_envase, 0) = 1
              AND p.producto_id <> 'prod_comun'
            ORDER BY p.nombre ASC;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var productos = await conexion.QueryAsync<DtoProductoCatalogo>(sql, new { negocioId, sucursalId });
        return await EnriquecerProductosConEscalasAsync(conexion, productos, sucursalId);
    }

    /// <summary>
    /// POS quick-pick list: same id ranking as ObtenerProductosFrecuentesAsync, but with the
    /// lighter POS columns and a recheck that each product is still active and saleable.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> ObtenerProductosFrecuentesPosAsync(string negocioId, string sucursalId, int limite = 10)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        var ids = await ObtenerIdsProductosFrecuentesAsync(conexion, negocioId, sucursalId, limite);
        if (ids.Count == 0) return Enumerable.Empty<DtoProductoCatalogo>();

        // Results keep the ranking order through the same rank map as the back-office variant.
        const string sql = @"
        SELECT
            p.producto_id        AS ProductoId,
            p.categoria_id       AS CategoriaId,
            COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
            COALESCE(c.color_hex, '#2563EB')    AS CategoriaColorHex,
            p.unidad_id          AS UnidadId,
            p.es_servicio        AS EsServicio,
            COALESCE(p.es_compuesto, 0) AS EsCompuesto,
            p.impuesto_venta_id  AS ImpuestoVentaId,
            CAST(COALESCE(iv.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoVentaPorcentaje,
            COALESCE(p.clave_prod_serv_sat, '01010101') AS ClaveProdServSat,
            COALESCE(p.objeto_impuesto_sat, '02')       AS ObjetoImpuestoSat,
            COALESCE(p.clave_unidad_sat, 'H87')         AS ClaveUnidadSat,
            COALESCE(p.politica_stock, 0) AS PoliticaStock,
            p.nombre             AS Nombre,
            p.codigo_barras      AS CodigoBarras,
            p.codigo_interno     AS CodigoInterno,
            COALESCE(p.unidad, '') AS Unidad,
            p.es_granel          AS EsGranel,
            COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
            COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
            p.codigo_barras_empaque AS CodigoBarrasEmpaque,
            CASE WHEN p.precio_empaque_centavos IS NOT NULL THEN CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioEmpaque,
            COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
            COALESCE(p.es_retornable, 0)         AS EsRetornable,
            p.envase_producto_id                 AS EnvaseProductoId,
            COALESCE(env.nombre, '')             AS EnvaseNombre,
            CAST(COALESCE(env.precio_venta, env.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioEnvaseGarantia,
            COALESCE(p.es_envase, 0)             AS EsEnvase,
            CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
            COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
            CAST(COALESCE(lp.es_predeterminada, 1) AS INTEGER) AS EsListaPredeterminada,
            CASE WHEN lpd.precio_venta IS NOT NULL THEN 1 ELSE 0 END AS TienePrecioEnLista,
            CASE WHEN COALESCE(pr.precio_mayoreo, p.precio_mayoreo) IS NOT NULL THEN CAST(COALESCE(pr.precio_mayoreo, p.precio_mayoreo) AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioMayoreo,
            COALESCE(pr.minimo_mayoreo, p.cantidad_mayoreo, 0) AS MinimoMayoreo,
            CASE WHEN pr.precio_oferta IS NOT NULL THEN CAST(pr.precio_oferta AS DOUBLE PRECISION) / 100.0 ELSE NULL END AS PrecioOferta,
            pr.oferta_desde      AS OfertaDesde,
            pr.oferta_hasta      AS OfertaHasta,
            p.activo             AS Activo,
            COALESCE(p.disponible_para_venta, 1) AS DisponibleParaVenta,
            COALESCE(p.es_favorito, 0) AS EsFavorito,
            p.imagen_path        AS ImagenPath,
            CAST(COALESCE(stk.cantidad, 0) AS DOUBLE PRECISION) AS StockActual
        FROM catalogo_productos p
        LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
        LEFT JOIN config_sucursales suc ON suc.sucursal_id = @sucursalId
        LEFT JOIN catalogo_listas_precios_det lpd ON p.producto_id = lpd.producto_id AND lpd.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_listas_precios lp ON lp.lista_id = suc.lista_precio_default_id
        LEFT JOIN catalogo_precios pr   ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
        LEFT JOIN inventario_stock stk  ON p.producto_id = stk.producto_id AND stk.sucursal_id = @sucursalId
        LEFT JOIN config_impuestos iv   ON p.impuesto_venta_id = iv.impuesto_id
        LEFT JOIN catalogo_productos env ON p.envase_producto_id = env.producto_id
        WHERE p.negocio_id = @negocioId AND p.eliminado_en IS NULL
          AND p.activo = 1 AND COALESCE(p.disponible_para_venta, 1) = 1
          AND p.producto_id <> 'prod_comun' AND p.producto_id IN @ids;";

        var productos = (await conexion.QueryAsync<DtoProductoCatalogo>(sql, new { negocioId, sucursalId, ids })).ToList();

        var ordenDict = ids.Select((id, index) => new { id, index })
                           .ToDictionary(x => x.id, x => x.index);

        var ordered = productos.OrderBy(p => ordenDict.TryGetValue(p.ProductoId, out var idx) ? idx : int.MaxValue).ToList();
        return await EnriquecerProductosConEscalasAsync(conexion, ordered, sucursalId);
    }

    /// <summary>
    /// Three-phase product search. Phase one looks for an exact barcode or internal-code match and
    /// returns that single product. Phase two requires the first normalized word at the start of
    /// the search name or anywhere in the upper-cased name, and every further word anywhere. If
    /// that yields fewer than min(5, limite) rows, phase three relaxes the position rule, also
    /// matches brand and category, and appends unseen products up to limite. Blank input returns an
    /// empty sequence.
    /// </summary>
    public async Task<IEnumerable<DtoProductoCatalogo>> BuscarProductosAsync(
        string termino, string negocioId, string sucursalId, string? categoriaId = null, int limite = 50, bool soloDisponiblesParaVenta = false)
    {
        var search = termino?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(search))
            return Enumerable.Empty<DtoProductoCatalogo>();

        // The exact-code phase compares against codes saved upper-cased, so the raw term is only
        // trimmed and upper-cased, not normalized.
        var terminoUpper = search.ToUpperInvariant();
        // The word phases use the normalized form, produced by the same routine that fills
        // nombre_busqueda on save.
        var normalizado = NormalizadorTextoGalneRen.NormalizarParaBusqueda(search);

        using var conexion = await _conexion.AbrirConexionAsync();

        // Optional clauses appended after the base query's open WHERE. SqlBaseBuscarProductos
        // filters neither activo nor availability, so the optional availability clause is the only
        // narrowing of that kind; inactive products are never filtered out by this method.
        var filtroCat = !string.IsNullOrWhiteSpace(categoriaId) ? " AND p.categoria_id = @categoriaId" : string.Empty;
        var filtroVenta = soloDisponiblesParaVenta ? " AND COALESCE(p.disponible_para_venta, 1) = 1" : string.Empty;

        // Primero: código exacto — alta prioridad para lector de barras
        var paramsCodigo = new DynamicParameters();
        // DynamicParameters is used because the SQL text varies; categoriaId is added only when
        // its clause is present.
        paramsCodigo.Add("negocioId", negocioId);
        paramsCodigo.Add("sucursalId", sucursalId);
        paramsCodigo.Add("terminoUpper", terminoUpper);
        if (!string.IsNullOrWhiteSpace(categoriaId))
            paramsCodigo.Add("categoriaId", categoriaId);

        // The code phase compares codigo_barras and codigo_interno only, not the package barcode;
        // ROWS 1 with ORDER BY nombre picks the first by name when several products share the
        // code.
        var sqlCodigo = SqlBaseBuscarProductos + filtroCat + filtroVenta +
            @"
          AND (p.codigo_barras = @terminoUpper OR p.codigo_interno = @terminoUpper)
        ORDER BY p.nombre ASC ROWS 1;";

        var productoCodigo = await conexion.QueryFirstOrDefaultAsync<DtoProductoCatalogo>(sqlCodigo, paramsCodigo);
        // A hit ends the search and is wrapped in an array so it goes through the same tier
        // enrichment as the other results.
        if (productoCodigo != null)
            return await EnriquecerProductosConEscalasAsync(conexion, new[] { productoCodigo }, sucursalId);

        // Segundo: búsqueda AND por nombre (prefijo o infijo, sin errar tildes)
        var tokens = normalizado.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Normalization can leave only separators; with no words there is nothing to match.
        if (tokens.Length == 0)
            return Enumerable.Empty<DtoProductoCatalogo>();

        var paramsNombre = new DynamicParameters();
        paramsNombre.Add("negocioId", negocioId);
        paramsNombre.Add("sucursalId", sucursalId);
        paramsNombre.Add("tok0", tokens[0]);
        paramsNombre.Add("limite", limite);
        if (!string.IsNullOrWhiteSpace(categoriaId))
            paramsNombre.Add("categoriaId", categoriaId);

        var whereAndExtra = new System.Text.StringBuilder();
        // The first word has two forms: the bare word for STARTING WITH on the search name, and a
        // %word% form for LIKE on the upper-cased name. Rows whose nombre_busqueda is null fall
        // back to UPPER(nombre) through COALESCE.
        paramsNombre.Add("tok0Like", "%" + tokens[0] + "%");
        whereAndExtra.Append(" AND (COALESCE(p.nombre_busqueda, UPPER(p.nombre)) STARTING WITH @tok0 OR UPPER(p.nombre) LIKE @tok0Like)");

        // Each later word gets its own numbered parameter and may appear anywhere, so three words
        // become three AND-ed conditions.
        for (int i = 1; i < tokens.Length; i++)
        {
            var pName = $"tok_{i}";
            paramsNombre.Add(pName, "%" + tokens[i] + "%");
            whereAndExtra.Append($" AND (COALESCE(p.nombre_busqueda, UPPER(p.nombre)) LIKE @{pName} OR UPPER(p.nombre) LIKE @{pName})");
        }

        // Results are ordered by name and capped by ROWS @limite.
        var sql = SqlBaseBuscarProductos + filtroCat + filtroVenta + whereAndExtra + @"
        ORDER BY p.nombre ASC ROWS @limite;";

        var resultados = (await conexion.QueryAsync<DtoProductoCatalogo>(sql, paramsNombre)).ToList();

        // Phase 3: Broader fallback without FirstWord constraint (errata support)
        // Returns product even if word order differs: "lata atún" → "Atún en Lata"
        if (resultados.Count < Math.Min(5, limite))
        {
            // Phase three runs when phase two found fewer than min(5, limite) rows: with limite 50
            // and 2 hits it asks for up to 48 more. Ids already found go into a set so they are
            // not added twice.
            var idsObtenidos = resultados.Select(r => r.ProductoId).ToHashSet();

            var paramsSub = new DynamicParameters();
            paramsSub.Add("negocioId", negocioId);
            paramsSub.Add("sucursalId", sucursalId);
            if (!string.IsNullOrWhiteSpace(categoriaId))
                paramsSub.Add("categoriaId", categoriaId);

            var whereIncluidos = new System.Text.StringBuilder();
            // Each word may be found in the search name, the upper-cased name, the brand name or
            // the category name, and every word must be found somewhere.
            for (int i = 0; i < tokens.Length; i++)
            {
                var pName = $"sub_{i}";
                paramsSub.Add(pName, "%" + tokens[i] + "%");
                whereIncluidos.Append($" AND (COALESCE(p.nombre_busqueda, UPPER(p.nombre)) LIKE @{pName} OR UPPER(p.nombre) LIKE @{pName} OR UPPER(COALESCE(m.nombre, '')) LIKE @{pName} OR UPPER(COALESCE(c.nombre, '')) LIKE @{pName})");
            }

            var limiteFaltante = limite - resultados.Count;
            paramsSub.Add("limiteFaltante", limiteFaltante);

            var sqlSub = SqlBaseBuscarProductos + filtroCat + filtroVenta + whereIncluidos + @"
            ORDER BY p.nombre ASC ROWS @limiteFaltante;";

            var resultados2 = await conexion.QueryAsync<DtoProductoCatalogo>(sqlSub, paramsSub);
            foreach (var r2 in resultados2)
            {
                // HashSet.Add returns false for an id already present, so one call both filters
                // duplicates and records new ids.
                if (idsObtenidos.Add(r2.ProductoId))
                    resultados.Add(r2);
            }
        }

        // All returned products, from whichever phases ran, get their tiers in one batched pass.
        return await EnriquecerProductosConEscalasAsync(conexion, resultados, sucursalId);
    }

    /// <summary>
    /// Reports whether a non-deleted product of the business already uses the code as barcode,
    /// package barcode or internal code; the three columns are checked as one pool of codes. Pass
    /// the edited product's id to exclude it; null turns the exclusion off.
    /// </summary>
    public async Task<bool> ExisteCodigoBarrasAsync(string codigoBarras, string negocioId, string? productoIdExcluir = null)
    {
        const string sql = @"
            SELECT COUNT(1) 
            FROM catalogo_productos 
            WHERE negocio_id = @negocioId 
              AND (codigo_barras = @codigoBarras OR codigo_barras_empaque = @codigoBarras OR codigo_interno = @codigoBarras) 
              AND (@productoIdExcluir IS NULL OR producto_id != @productoIdExcluir)
              AND eliminado_en IS NULL;";

        // The argument is prepared like the stored codes; null becomes an empty string, which
        // matches only rows whose code is an empty string.
        var codigoUpper = codigoBarras?.Trim().ToUpperInvariant() ?? string.Empty;
        using var conexion = await _conexion.AbrirConexionAsync();
        var cantidad = await conexion.ExecuteScalarAsync<int>(sql, new 
        { 
            codigoBarras = codigoUpper, 
            negocioId, 
            productoIdExcluir 
        });
        return cantidad > 0;
    }

    /// <summary>
    /// Narrower duplicate test: the code must match one of the three code columns and the name must
    /// match case- and space-insensitively, e.g. code "ABC" with " Leche " matches a row named
    /// "leche". A blank exclusion id is sent as null.
    /// </summary>
    public async Task<bool> ExisteCodigoBarrasConMismoNombreAsync(string codigoBarras, string nombre, string negocioId, string? productoIdExcluir = null)
    {
        const string sql = @"
            SELECT COUNT(1) 
            FROM catalogo_productos 
            WHERE negocio_id = @NegocioId 
              AND (codigo_barras = @CodigoBarras OR codigo_barras_empaque = @CodigoBarras OR codigo_interno = @CodigoBarras)
              AND LOWER(TRIM(nombre)) = @Nombre
              AND (@ExcluirId IS NULL OR producto_id != @ExcluirId)
              AND eliminado_en IS NULL;";

        var codigoUpper = codigoBarras?.Trim().ToUpperInvariant() ?? string.Empty;
        var nombreLimpio = nombre?.Trim().ToLowerInvariant() ?? string.Empty;
        using var conexion = await _conexion.AbrirConexionAsync();
        var cantidad = await conexion.ExecuteScalarAsync<int>(sql, new 
        { 
            NegocioId = negocioId, 
            CodigoBarras = codigoUpper,
            Nombre = nombreLimpio,
            ExcluirId = string.IsNullOrWhiteSpace(productoIdExcluir) ? null : productoIdExcluir
        });
        return cantidad > 0;
    }

    /// <summary>
    /// Name-only duplicate check for products of a business, with the same trim-and-lower
    /// comparison and the same exclusion rule as ExisteNombreCategoriaAsync.
    /// </summary>
    public async Task<bool> ExisteNombreProductoAsync(string nombre, string negocioId, string? productoIdExcluir = null)
    {
        const string sql = @"
            SELECT COUNT(1) 
            FROM catalogo_productos 
            WHERE negocio_id = @NegocioId 
              AND LOWER(TRIM(nombre)) = @Nombre
              AND (@ExcluirId IS NULL OR producto_id != @ExcluirId)
              AND eliminado_en IS NULL;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var cantidad = await conexion.ExecuteScalarAsync<int>(sql, new 
        { 
            NegocioId = negocioId, 
            Nombre = nombre?.Trim().ToLowerInvariant(),
            ExcluirId = string.IsNullOrWhiteSpace(productoIdExcluir) ? null : productoIdExcluir
        });
        return cantidad > 0;
    }

    /// <summary>
    /// Proposes the next internal code of the form PREFIX-NNNNN by scanning existing codes with
    /// that prefix, taking the largest trailing number and adding one, then moving on while
    /// ExisteCodigoBarrasAsync reports the candidate used in any code column.
    /// </summary>
    public async Task<string> ObtenerSiguienteSkuSugeridoAsync(string negocioId, string prefijo = "SKU")
    {
        using var conexion = await _conexion.AbrirConexionAsync();

        // A blank prefix means "SKU"; any other prefix is trimmed and upper-cased.
        var prefijoLimpio = string.IsNullOrWhiteSpace(prefijo) ? "SKU" : prefijo.Trim().ToUpperInvariant();
        // The dash is added only once: "sku" becomes "SKU-", and "SKU-" stays as it is.
        var prefijoConGuion = prefijoLimpio.EndsWith("-") ? prefijoLimpio : prefijoLimpio + "-";

        // STARTING WITH is a prefix match; codes saved upper-cased line up with the upper-cased
        // prefix.
        const string sql = @"
            SELECT codigo_interno 
            FROM catalogo_productos 
            WHERE negocio_id = @negocioId 
              AND codigo_interno STARTING WITH @prefijoConGuion
              AND eliminado_en IS NULL;";

        var codigosExistentes = await conexion.QueryAsync<string>(sql, new 
        { 
            negocioId, 
            prefijoConGuion 
        });

        var maxSecuencia = 0;
        foreach (var codigo in codigosExistentes)
        {
            if (string.IsNullOrWhiteSpace(codigo)) continue;
            var partes = codigo.Split('-');
            // The number is the text after the last dash: "SKU-00012" gives "00012" and then 12,
            // while "SKU-A" fails to parse and is ignored.
            var ultima = partes.Length > 1 ? partes[partes.Length - 1] : codigo.Substring(prefijoConGuion.Length);
            if (int.TryParse(ultima, out int num))
            {
                if (num > maxSecuencia)
                {
                    maxSecuencia = num;
                }
            }
        }

        var siguiente = maxSecuencia + 1;
        // D5 pads to at least five digits: a maximum of 12 gives "SKU-00013", while 100000 prints
        // in full as "SKU-100000". TrimEnd drops the dash on the prefix so it is not doubled.
        var skuPropuesto = $"{prefijoLimpio.TrimEnd('-')}-{siguiente:D5}";

        // Salvaguarda absoluta: se verifica en la BD con el búsqueda de unicidad antes de devolver
        while (await ExisteCodigoBarrasAsync(skuPropuesto, negocioId, null))
        {
            // Each check opens its own connection through ExisteCodigoBarrasAsync; if "SKU-00013"
            // is already used, for example as a barcode, the next candidate is "SKU-00014".
            siguiente++;
            skuPropuesto = $"{prefijoLimpio.TrimEnd('-')}-{siguiente:D5}";
        }

        return skuPropuesto;
    }

    /// <summary>
    /// Sets eliminado_en and clears activo; prices, stock, tiers and the stored image are left
    /// untouched, and later reads skip the product through eliminado_en. Returns false for an
    /// unknown id.
    /// </summary>
    public async Task<bool> EliminarProductoAsync(string productoId)
    {
        // Borrado lógico por protección de operaciones heredadas en ventas/compras
        const string sql = @"
            UPDATE catalogo_productos SET
                eliminado_en = @EliminadoEn,
                activo = 0
            WHERE producto_id = @productoId;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var filas = await conexion.ExecuteAsync(sql, new { productoId, EliminadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Flips es_favorito in one UPDATE, treating null as 0, so null or 0 becomes 1 and 1 becomes 0.
    /// The read and the write happen inside the statement rather than in C#. Returns false when the
    /// id matches nothing.
    /// </summary>
    public async Task<bool> AlternarFavoritoAsync(string productoId)
    {
        const string sql = @"
            UPDATE catalogo_productos 
            SET es_favorito = CASE WHEN COALESCE(es_favorito, 0) = 1 THEN 0 ELSE 1 END,
                modificado_en = @ModificadoEn
            WHERE producto_id = @productoId;";

        using var conexion = await _conexion.AbrirConexionAsync();
        var filas = await conexion.ExecuteAsync(sql, new { productoId, ModificadoEn = DateTime.UtcNow });
        return filas > 0;
    }

    /// <summary>
    /// Applies a cost change and optional new prices, all in cents, in one transaction.
    /// precio_costo and costo_promedio are always overwritten; a null price argument leaves its
    /// column alone through COALESCE. A sale price above 0 also upserts the branch price and the
    /// default list entry, e.g. 1990 reads back as 19.90. A sale price of 0 is still written to the
    /// product row but skips the branch and list step. Returns whether the product row matched.
    /// </summary>
    public async Task<bool> ActualizarCostosYPrecioAsync(string productoId, string sucursalId, int ultimoCostoCentavos, int costoPromedioCentavos, int? nuevoPrecioVentaCentavos = null, int? nuevoPrecioEmpaqueCentavos = null)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        using var tx = await conexion.BeginTransactionAsync();

        try
        {
            // One timestamp shared by every row this call writes.
            var ahora = DateTime.UtcNow;

            // 1. Actualizar precio_costo, costo_promedio y precio_empaque_centavos en catalogo_productos
            const string sqlProd = @"
                UPDATE catalogo_productos SET
                    precio_costo = @ultimoCostoCentavos,
                    costo_promedio = @costoPromedioCentavos,
                    precio_empaque_centavos = COALESCE(@nuevoPrecioEmpaqueCentavos, precio_empaque_centavos),
                    precio_venta = COALESCE(@nuevoPrecioVentaCentavos, precio_venta),
                    modificado_en = @ModificadoEn
                WHERE producto_id = @productoId;";

            var filas = await conexion.ExecuteAsync(sqlProd, new
            {
                productoId,
                ultimoCostoCentavos,
                costoPromedioCentavos,
                nuevoPrecioVentaCentavos,
                nuevoPrecioEmpaqueCentavos,
                ModificadoEn = ahora
            }, tx);

            // 2. Si se proporcionó un precio venta en centavos, actualizar catalogo_precios y la lista predeterminada
            if (nuevoPrecioVentaCentavos.HasValue && nuevoPrecioVentaCentavos.Value > 0)
            {
                // Actualizar/Crear precio en catalogo_precios
                const string sqlPrecio = @"UPDATE OR INSERT INTO catalogo_precios (
                        precio_id, producto_id, sucursal_id, precio_venta, modificado_en
                    ) VALUES (
                        @precioId, @productoId, @sucursalId, @nuevoPrecioVentaCentavos, @ModificadoEn
                    )
                    MATCHING (producto_id, sucursal_id);";

                // This upsert lists only precio_id, precio_venta and modificado_en besides the
                // key, so on an existing branch row the wholesale and offer columns keep their
                // values. The precioId is new on every call.
                await conexion.ExecuteAsync(sqlPrecio, new
                {
                    precioId = Guid.NewGuid().ToString("N"),
                    productoId,
                    sucursalId,
                    nuevoPrecioVentaCentavos = nuevoPrecioVentaCentavos.Value,
                    ModificadoEn = ahora
                }, tx);

                // Sincronizar lista de precios predeterminada de la sucursal
                string? listaDefaultId = null;
                // Same list resolution as the product editor: the branch's default list first,
                // then the business default found through the product row.
                if (!string.IsNullOrEmpty(sucursalId))
                {
                    listaDefaultId = await conexion.ExecuteScalarAsync<string>(
                        "SELECT lista_precio_default_id FROM config_sucursales WHERE sucursal_id = @sucursalId;",
                        new { sucursalId }, tx);
                }

                if (string.IsNullOrEmpty(listaDefaultId))
                {
                    listaDefaultId = await conexion.ExecuteScalarAsync<string>(@"
                        SELECT FIRST 1 lp.lista_id 
                        FROM catalogo_listas_precios lp 
                        JOIN catalogo_productos p ON p.negocio_id = lp.negocio_id 
                        WHERE p.producto_id = @productoId AND lp.es_predeterminada = 1 AND lp.activo = 1;",
                        new { productoId }, tx);
                }

                if (!string.IsNullOrEmpty(listaDefaultId))
                {
                    const string sqlListaDetalle = @"
                        UPDATE OR INSERT INTO catalogo_listas_precios_det (
                            detalle_id, lista_id, producto_id, precio_venta, creado_en, modificado_en
                        ) VALUES (
                            @DetalleId, @ListaId, @productoId, @nuevoPrecioVentaCentavos, @ModificadoEn, @ModificadoEn
                        ) MATCHING (lista_id, producto_id);";

                    await conexion.ExecuteAsync(sqlListaDetalle, new
                    {
                        DetalleId = Guid.NewGuid().ToString("N"),
                        ListaId = listaDefaultId,
                        productoId,
                        nuevoPrecioVentaCentavos = nuevoPrecioVentaCentavos.Value,
                        ModificadoEn = ahora
                    }, tx);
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

    #endregion

    #region Efectivo 3.1 y Jerarquía SAT

    /// <summary>
    /// Tells whether any sale line references the product, asking for at most one row; a blank id
    /// answers false without querying.
    /// </summary>
    public async Task<bool> ProductoTieneHistorialVentasAsync(string productoId)
    {
        if (string.IsNullOrWhiteSpace(productoId)) return false;
        using var conexion = await _conexion.AbrirConexionAsync();
        // FIRST 1 versus LIMIT 1 is the only difference between the two engine texts.
        var sql = _conexion.Motor == Nucleo.Dominio.Enumeraciones.TipoMotorBd.Firebird
            ? "SELECT FIRST 1 1 FROM ventas_detalle WHERE producto_id = @ProductoId;"
            : "SELECT 1 FROM ventas_detalle WHERE producto_id = @ProductoId LIMIT 1;";
        // No row makes ExecuteScalarAsync return null, hence the nullable int and the HasValue
        // check.
        var existe = await conexion.ExecuteScalarAsync<int?>(sql, new { ProductoId = productoId });
        return existe.HasValue && existe.Value > 0;
    }

    /// <summary>
    /// Wider check for any operational trace: sale lines, purchase lines, inventory movements,
    /// positive stock in any branch, or use as an input in a non-deleted recipe. The CASE returns 1
    /// at the first true EXISTS; a product with none of them yields 0.
    /// </summary>
    public async Task<bool> ProductoTieneHistorialOperativoAsync(string productoId)
    {
        if (string.IsNullOrWhiteSpace(productoId)) return false;
        using var conexion = await _conexion.AbrirConexionAsync();

        // RDB$DATABASE is Firebird's one-row system table, so the CASE produces exactly one row.
        const string sql = @"
            SELECT CASE 
                WHEN EXISTS(SELECT 1 FROM ventas_detalle WHERE producto_id = @ProductoId) THEN 1
                WHEN EXISTS(SELECT 1 FROM compras_detalle WHERE producto_id = @ProductoId) THEN 1
                WHEN EXISTS(SELECT 1 FROM inventario_movimientos WHERE producto_id = @ProductoId) THEN 1
                WHEN EXISTS(SELECT 1 FROM inventario_stock WHERE producto_id = @ProductoId AND cantidad > 0) THEN 1
                WHEN EXISTS(SELECT 1 FROM catalogo_productos_recetas WHERE producto_insumo_id = @ProductoId AND eliminado_en IS NULL) THEN 1
                ELSE 0
            END FROM RDB$DATABASE;";

        var val = await conexion.ExecuteScalarAsync(sql, new { ProductoId = productoId });
        // The scalar's CLR type depends on the provider, so AConvertirInt converts it before
        // comparing with 1.
        var i = AConvertirInt(val);
        return i == 1;
    }

    #endregion

    #region Escalas de Mayoreo

    /// <summary>
    /// Replaces all wholesale tiers of a product in a branch: delete the existing rows, then insert
    /// the given ones, inside one transaction so a failure restores the previous set. Tiers with
    /// CantidadMinima of 1 or less, or a price of 0 or less, are dropped; an empty or fully
    /// filtered input leaves the product with no tiers.
    /// </summary>
    public async Task GuardarEscalasMayoreoAsync(string productoId, string sucursalId, IEnumerable<Nucleo.Dominio.DTOs.DtoEscalaMayoreo> escalas)
    {
        // A blank product or branch id returns without touching stored tiers.
        if (string.IsNullOrWhiteSpace(productoId) || string.IsNullOrWhiteSpace(sucursalId)) return;
        using var conexion = await _conexion.AbrirConexionAsync();
        using var tx = await conexion.BeginTransactionAsync();
        try
        {
            const string sqlDelete = @"DELETE FROM catalogo_precios_escalas WHERE producto_id = @productoId AND sucursal_id = @sucursalId;";
            await conexion.ExecuteAsync(sqlDelete, new { productoId, sucursalId }, tx);

            var ahora = DateTime.UtcNow;
            const string sqlInsert = @"INSERT INTO catalogo_precios_escalas (
                    escala_id, producto_id, sucursal_id, cantidad_minima, precio_unitario, creado_en
                ) VALUES (
                    @EscalaId, @ProductoId, @SucursalId, @CantidadMinima, @PrecioUnitario, @CreadoEn
                );";

            // Filtered and sorted by minimum quantity so inserts run in ascending order; entries
            // with the same minimum are each inserted.
            var lScalesAsc = escalas.Where(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0m).OrderBy(e => e.CantidadMinima).ToList();

            foreach (var esc in lScalesAsc)
            {
                // Caller-supplied ids are kept and blank ones get GUIDs. Prices arrive in currency
                // units and are stored as whole cents, rounded half away from zero: 12.345 becomes
                // 1234.5 and then 1235.
                await conexion.ExecuteAsync(sqlInsert, new
                {
                    EscalaId = string.IsNullOrWhiteSpace(esc.EscalaId) ? Guid.NewGuid().ToString("N") : esc.EscalaId,
                    productoId,
                    sucursalId,
                    esc.CantidadMinima,
                    PrecioUnitario = (int)Math.Round(esc.PrecioUnitario * 100m, MidpointRounding.AwayFromZero),
                    CreadoEn = ahora
                }, tx);
            }
            await tx.CommitAsync();
        }
        catch
        {
            await tx.RollbackAsync();
            throw;
        }
    }

    /// <summary>
    /// Public read of a product's tiers for one branch, ascending by minimum quantity; blank ids
    /// give an empty array without opening a connection.
    /// </summary>
    public async Task<IReadOnlyList<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>> ObtenerEscalasMayoreoAsync(string productoId, string sucursalId)
    {
        if (string.IsNullOrWhiteSpace(productoId) || string.IsNullOrWhiteSpace(sucursalId))
            return Array.Empty<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>();

        using var conexion = await _conexion.AbrirConexionAsync();
        return await ObtenerEscalasMayoreoInternoAsync(conexion, productoId, sucursalId);
    }

    /// <summary>
    /// Tier query that runs on a connection the caller already holds and converts stored cents to
    /// units: 1250 becomes 12.50.
    /// </summary>
    private async Task<IReadOnlyList<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>> ObtenerEscalasMayoreoInternoAsync(System.Data.Common.DbConnection conexion, string productoId, string sucursalId)
    {
        const string sql = @"SELECT 
                escala_id AS EscalaId, 
                producto_id AS ProductoId, 
                sucursal_id AS SucursalId, 
                cantidad_minima AS CantidadMinima, 
                precio_unitario AS PrecioUnitarioCentavos
            FROM catalogo_precios_escalas
            WHERE producto_id = @productoId AND sucursal_id = @sucursalId
            ORDER BY cantidad_minima ASC;";

        // Rows map to DtoEscalaSql first because precio_unitario is in cents while
        // DtoEscalaMayoreo.PrecioUnitario is in units.
        var rows = await conexion.QueryAsync<DtoEscalaSql>(sql, new { productoId, sucursalId });
        return rows.Select(f => new Nucleo.Dominio.DTOs.DtoEscalaMayoreo
        {
            EscalaId = f.EscalaId,
            ProductoId = f.ProductoId,
            SucursalId = f.SucursalId,
            CantidadMinima = f.CantidadMinima,
            PrecioUnitario = f.PrecioUnitarioCentavos / 100m
        }).ToList();
    }

    /// <summary>
    /// Row shape for catalogo_precios_escalas as returned by the aliased SELECTs; property names
    /// must equal the aliases for Dapper to fill them.
    /// </summary>
    private sealed class DtoEscalaSql
    {
        public string EscalaId { get; set; } = string.Empty;
        public string ProductoId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public int CantidadMinima { get; set; }
        /// <summary>
        /// Cents as stored; divided by 100m when copied into DtoEscalaMayoreo.
        /// </summary>
        public int PrecioUnitarioCentavos { get; set; }
    }

    /// <summary>
    /// Changes one tier's price, in cents, by tier id. A blank id or a price of 0 or less returns
    /// false without querying; otherwise true when the tier exists.
    /// </summary>
    public async Task<bool> ActualizarPrecioEscalaMayoreoAsync(string escalaId, int nuevoPrecioCentavos)
    {
        if (string.IsNullOrWhiteSpace(escalaId) || nuevoPrecioCentavos <= 0) return false;
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            UPDATE catalogo_precios_escalas SET
                precio_unitario = @nuevoPrecioCentavos,
                modificado_en = @ModificadoEn
            WHERE escala_id = @escalaId;";
        var filas = await conexion.ExecuteAsync(sql, new
        {
            escalaId,
            nuevoPrecioCentavos,
            ModificadoEn = DateTime.UtcNow
        });
        return filas > 0;
    }

    /// <summary>
    /// Actualiza el precio de mayoreo principal de un producto directamente en catalogo_productos.
    /// </summary>
    public async Task<bool> ActualizarPrecioMayoreoProductoAsync(string productoId, int nuevoPrecioMayoreoCentavos)
    {
        // Writes the product-level wholesale price in cents; a blank id or a price of 0 or less
        // returns false. Reads take pr.precio_mayoreo before p.precio_mayoreo, so in a branch
        // whose price row has its own wholesale price this value is not the one shown.
        if (string.IsNullOrWhiteSpace(productoId) || nuevoPrecioMayoreoCentavos <= 0) return false;
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            UPDATE catalogo_productos SET
                precio_mayoreo = @nuevoPrecioMayoreoCentavos,
                modificado_en = @ModificadoEn
            WHERE producto_id = @productoId;";
        var filas = await conexion.ExecuteAsync(sql, new
        {
            productoId,
            nuevoPrecioMayoreoCentavos,
            ModificadoEn = DateTime.UtcNow
        });
        return filas > 0;
    }

    /// <summary>
    /// Attaches each product's tiers for the branch and returns a materialized list; products
    /// without tiers keep their original instance. The input is enumerated once.
    /// </summary>
    private async Task<List<DtoProductoCatalogo>> EnriquecerProductosConEscalasAsync(System.Data.Common.DbConnection conexion, IEnumerable<DtoProductoCatalogo> productos, string sucursalId)
    {
        var lista = productos.ToList();
        if (lista.Count == 0) return lista;

        var productoIds = lista.Select(p => p.ProductoId).ToList();
        var escalasDict = await ObtenerEscalasPorProductosAsync(conexion, productoIds, sucursalId);
        // No tiers for these products, or none for the branch at all, returns the list unchanged.
        if (escalasDict.Count == 0) return lista;

        for (int i = 0; i < lista.Count; i++)
        {
            if (escalasDict.TryGetValue(lista[i].ProductoId, out var escalas) && escalas.Count > 0)
            {
                // Replaces the list element with a copy carrying the tiers instead of changing the
                // element itself.
                lista[i] = lista[i] with { EscalasMayoreo = escalas };
            }
        }
        return lista;
    }

    /// <summary>
    /// Loads tiers for many products at once, grouped by product id, each list ascending by minimum
    /// quantity. Blank and repeated ids are dropped first.
    /// </summary>
    private async Task<Dictionary<string, List<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>>> ObtenerEscalasPorProductosAsync(
        System.Data.Common.DbConnection conexion, IEnumerable<string> productoIds, string sucursalId)
    {
        var ids = productoIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct().ToList();
        if (ids.Count == 0) return new Dictionary<string, List<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>>();

        // Probe for any tier row in the branch; when there is none, the IN queries below are
        // skipped entirely.
        var countScales = await conexion.ExecuteScalarAsync<int?>(
            "SELECT FIRST 1 1 FROM catalogo_precios_escalas WHERE sucursal_id = @sucursalId;", new { sucursalId });

        // ExecuteScalarAsync gives null when the probe finds no row.
        if (!countScales.HasValue) return new Dictionary<string, List<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>>();

        var dict = new Dictionary<string, List<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>>();
        
        const string sql = @"SELECT 
                escala_id AS EscalaId, 
                producto_id AS ProductoId, 
                sucursal_id AS SucursalId, 
                cantidad_minima AS CantidadMinima, 
                precio_unitario AS PrecioUnitarioCentavos
            FROM catalogo_precios_escalas
            WHERE producto_id IN @ids AND sucursal_id = @sucursalId
            ORDER BY cantidad_minima ASC;";

        // Ids are sent in chunks of at most 500 so each IN list Dapper expands stays bounded: 1200
        // ids run as 500, 500 and 200. Since ids are distinct, all tiers of one product come from
        // one chunk and keep the ascending order.
        foreach (var chunk in ids.Chunk(500))
        {
            var rows = await conexion.QueryAsync<DtoEscalaSql>(sql, new { ids = chunk, sucursalId });
            foreach (var f in rows)
            {
                // The list for a product is created on its first row.
                if (!dict.TryGetValue(f.ProductoId, out var list))
                {
                    list = new List<Nucleo.Dominio.DTOs.DtoEscalaMayoreo>();
                    dict[f.ProductoId] = list;
                }
                list.Add(new Nucleo.Dominio.DTOs.DtoEscalaMayoreo
                {
                    EscalaId = f.EscalaId,
                    ProductoId = f.ProductoId,
                    SucursalId = f.SucursalId,
                    CantidadMinima = f.CantidadMinima,
                    PrecioUnitario = f.PrecioUnitarioCentavos / 100m
                });
            }
        }
        return dict;
    }

    /// <summary>
    /// Row shape for the image sync query: a product id and its stored image path.
    /// </summary>
    private sealed class DtoProductoImagenPendienteSql
    {
        public string ProductoId { get; set; } = string.Empty;
        public string ImagenPath { get; set; } = string.Empty;
    }

    #endregion

    #region Gestión de Imágenes en BD (BLOB)

    /// <summary>
    /// Stores or replaces the single image of a product as a BLOB, keyed by producto_id through
    /// MATCHING, together with the file name, byte size and timestamps.
    /// </summary>
    public async Task GuardarImagenProductoAsync(string productoId, string negocioId, string nombreArchivo, byte[] bytes)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            UPDATE OR INSERT INTO catalogo_productos_imagenes (
                producto_id, negocio_id, nombre_archivo, imagen_blob, tamano_bytes, creado_en, modificado_en
            ) VALUES (
                @productoId, @negocioId, @nombreArchivo, @bytes, @tamanoBytes, @ahora, @ahora
            ) MATCHING (producto_id);";

        var ahora = DateTime.UtcNow;
        await conexion.ExecuteAsync(sql, new
        {
            productoId,
            negocioId,
            nombreArchivo,
            bytes,
            tamanoBytes = bytes.Length,
            ahora
        });
    }

    /// <summary>
    /// Returns the product's image bytes, or null when it has no stored image.
    /// </summary>
    public async Task<byte[]?> ObtenerImagenProductoBytesAsync(string productoId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = "SELECT imagen_blob FROM catalogo_productos_imagenes WHERE producto_id = @productoId;";
        return await conexion.QueryFirstOrDefaultAsync<byte[]?>(sql, new { productoId });
    }

    /// <summary>
    /// Looks an image up by file name within a business.
    /// </summary>
    public async Task<byte[]?> ObtenerImagenProductoPorNombreAsync(string nombreArchivo, string negocioId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        // FIRST 1 returns one BLOB when several products store the same file name; with no ORDER
        // BY, which one is not fixed.
        const string sql = "SELECT FIRST 1 imagen_blob FROM catalogo_productos_imagenes WHERE nombre_archivo = @nombreArchivo AND negocio_id = @negocioId;";
        return await conexion.QueryFirstOrDefaultAsync<byte[]?>(sql, new { nombreArchivo, negocioId });
    }

    /// <summary>
    /// Returns the non-blank file names of every stored image in the business.
    /// </summary>
    public async Task<IReadOnlyList<string>> ListarNombresImagenesActivasAsync(string negocioId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = "SELECT nombre_archivo FROM catalogo_productos_imagenes WHERE negocio_id = @negocioId;";
        var rows = await conexion.QueryAsync<string>(sql, new { negocioId });
        return rows.Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
    }

    /// <summary>
    /// Removes only the stored BLOB; the product's imagen_path is left as it was, so
    /// SincronizarImagenesLocalesHaciaBdAsync treats the product as pending again if the file
    /// exists locally.
    /// </summary>
    public async Task EliminarImagenProductoAsync(string productoId)
    {
        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = "DELETE FROM catalogo_productos_imagenes WHERE producto_id = @productoId;";
        await conexion.ExecuteAsync(sql, new { productoId });
    }

    /// <summary>
    /// Copies local image files into the BLOB table for products that name an image but have none
    /// stored. Only the file name of imagen_path is kept and looked up in rutaCarpetaLocal, e.g.
    /// "fotos/abc.png" resolves to rutaCarpetaLocal/abc.png. Missing or empty files are skipped,
    /// and any exception for one product is swallowed so the rest continue. A missing folder
    /// returns at once.
    /// </summary>
    public async Task SincronizarImagenesLocalesHaciaBdAsync(string negocioId, string rutaCarpetaLocal)
    {
        if (!Directory.Exists(rutaCarpetaLocal)) return;
        using var conexion = await _conexion.AbrirConexionAsync();

        // The NOT EXISTS keeps the sync incremental: products that already have a stored image are
        // not read again. Soft-deleted products are not excluded.
        const string sqlObtenerPendientesEnBd = @"
            SELECT p.producto_id AS ProductoId, p.imagen_path AS ImagenPath
            FROM catalogo_productos p
            WHERE p.negocio_id = @negocioId 
              AND p.imagen_path IS NOT NULL 
              AND TRIM(p.imagen_path) <> ''
              AND NOT EXISTS (
                  SELECT 1 FROM catalogo_productos_imagenes img 
                  WHERE img.producto_id = p.producto_id
              );";

        var pendientes = await conexion.QueryAsync<DtoProductoImagenPendienteSql>(sqlObtenerPendientesEnBd, new { negocioId });
        // The pending list is materialized before the loop starts writing to the image table.
        var pendientesLista = pendientes.ToList();

        foreach (var item in pendientesLista)
        {
            try
            {
                var nombreArchivo = Path.GetFileName(item.ImagenPath);
                var rutaCompleta = Path.Combine(rutaCarpetaLocal, nombreArchivo);
                if (File.Exists(rutaCompleta))
                {
                    var bytes = await File.ReadAllBytesAsync(rutaCompleta);
                    if (bytes.Length > 0)
                    {
                        // Each save goes through GuardarImagenProductoAsync, which opens its own
                        // connection instead of using the one held here.
                        await GuardarImagenProductoAsync(item.ProductoId, negocioId, nombreArchivo, bytes);
                    }
                }
            }
            catch
            {
                // Ignorar errores para proseguir con el resto del lazo
            }
        }
    }

    /// <summary>
    /// Returns the stored images whose file names are in the requested set, keyed
    /// case-insensitively. All images of the business are fetched and filtered in memory; blank
    /// names and empty BLOBs are skipped, and for a repeated name the last row read wins.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, byte[]>> ObtenerImagenesPorNombresLoteAsync(IEnumerable<string> nombresArchivos, string negocioId)
    {
        // Case-insensitive set, so a request for "Foto.PNG" matches a stored "foto.png"; blank
        // names are dropped and an empty set returns without querying.
        var nombres = nombresArchivos.Where(x => !string.IsNullOrWhiteSpace(x)).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (nombres.Count == 0) return new Dictionary<string, byte[]>();

        using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = "SELECT nombre_archivo AS NombreArchivo, imagen_blob AS ImagenBlob FROM catalogo_productos_imagenes WHERE negocio_id = @negocioId;";
        var rows = await conexion.QueryAsync<DtoImagenBlobSql>(sql, new { negocioId });

        var dict = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in rows)
        {
            if (string.IsNullOrWhiteSpace(f.NombreArchivo)) continue;
            if (!nombres.Contains(f.NombreArchivo)) continue;
            if (f.ImagenBlob is null || f.ImagenBlob.Length == 0) continue;
            
            dict[f.NombreArchivo] = f.ImagenBlob;
        }
        return dict;
    }

    /// <summary>
    /// Row shape for the batch image query; the BLOB may come back null.
    /// </summary>
    private sealed class DtoImagenBlobSql
    {
        public string NombreArchivo { get; set; } = string.Empty;
        public byte[]? ImagenBlob { get; set; }
    }

    #endregion

    /// <summary>
    /// Turns a scalar of unknown provider type into an int: null or DBNull give 0; int, long,
    /// BigInteger and short are cast; anything else is parsed from its text with the invariant
    /// culture, falling back to 0. A decimal 1, for example, becomes "1" and then 1.
    /// </summary>
    private static int AConvertirInt(object? val)
    {
        if (val is null || val is DBNull) return 0;
        if (val is int i) return i;
        if (val is long l) return (int)l;
        if (val is System.Numerics.BigInteger bi) return (int)bi;
        if (val is short s) return s;
        var str = val.ToString();
        if (string.IsNullOrWhiteSpace(str)) return 0;
        if (int.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out int parsed))
        {
            return parsed;
        }
        return 0;
    }
}
