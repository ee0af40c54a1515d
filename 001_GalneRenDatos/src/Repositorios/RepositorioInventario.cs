/*
 * Reads and writes branch inventory through Dapper: per-branch stock lists with prices and units,
 * single-product stock, kardex and recipe-sale histories, summary counts, adjustment reasons and a
 * filtered movement log. Each public method opens its own connection from the injected IConexionBD
 * and disposes it on return, so no connection or transaction is shared between calls. The one
 * multi-step write, RegistrarMovimientoYAjustarStockAsync, sets the stock row, inserts the
 * movement and may queue a sync event, all inside one transaction, using ObtenerDestinoSyncActual
 * to choose where the event goes. Money columns are stored as cents and divided by 100 in SQL.
 * Loosely typed results pass through AConvertirDecimal, AConvertirInt and the shared date helper
 * before reaching the returned DTOs.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Implements IRepositorioInventario. The SQL uses Firebird forms such as ROWS n, FIRST 1 and
    /// UPDATE OR INSERT ... MATCHING, and the movement insert also has a second column set for the
    /// other engine.
    /// </summary>
    public class RepositorioInventario : IRepositorioInventario
    {
        /// <summary>
        /// Source of every connection. Its Motor value picks which movement insert statement is
        /// used.
        /// </summary>
        private readonly IConexionBD _conexion;
        /// <summary>
        /// Optional. When present and reporting a LAN client, it alone decides whether sync events
        /// go to the LAN server or are skipped.
        /// </summary>
        private readonly IServicioEstadoConexion? _servicioEstado;
        /// <summary>
        /// Optional. It is consulted only when the client is not on LAN, and its absence sends
        /// events to the cloud.
        /// </summary>
        private readonly IServicioPlanNube? _servicioPlan;

        /// <summary>
        /// Both services may be omitted. With neither, every recorded movement is queued for
        /// "nube".
        /// </summary>
        public RepositorioInventario(IConexionBD conexion, IServicioEstadoConexion? servicioEstado = null, IServicioPlanNube? servicioPlan = null)
        {
            _conexion = conexion;
            _servicioEstado = servicioEstado;
            _servicioPlan = servicioPlan;
        }

        /// <summary>
        /// Returns "servidor_lan" for a LAN client whose connection state is EnLinea, and null for a
        /// LAN client in any other state. Otherwise it returns null when a plan service exists and
        /// cloud sync is off or the module is not allowed, and "nube" in every remaining case,
        /// including when no plan service was injected.
        /// </summary>
        private string? ObtenerDestinoSyncActual(string modulo = "inventario")
        {
            // The LAN check runs first, so a LAN client never reaches the plan checks, even when
            // it is offline.
            if (_servicioEstado != null && _servicioEstado.EsClienteLan)
            {
                if (_servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea) return "servidor_lan";
                return null;
            }
            if (_servicioPlan != null)
            {
                if (!_servicioPlan.EstaSincronizacionNubeHabilitada) return null;
                if (!_servicioPlan.EsModuloPermitido(modulo)) return null;
            }
            return "nube";
        }

        /// <summary>
        /// Lists every active, non-deleted, non-service product of the branch's business, excluding
        /// 'prod_comun', with that branch's stock, limits, location and price. Products with no
        /// stock row appear with quantity 0. filtro and categoriaId narrow the list only when they
        /// are not blank.
        /// </summary>
        public async Task<IEnumerable<DtoStockProducto>> ObtenerStockPorSucursalAsync(string sucursalId, string? filtro = null, string? categoriaId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            // Stock values prefer the branch's inventario_stock row and then the product defaults;
            // a stock_maximo of 0 becomes null, so CantidadMax is empty rather than 0. The sale
            // price takes the branch's default price list first, then the per-branch price, then
            // the product price; a list price of 1250 cents becomes 12.50. A costo_promedio of 0
            // falls back to precio_costo.
            string query = @"
            SELECT 
                p.producto_id        AS ProductoId,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                p.nombre             AS Nombre,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
                COALESCE(prv.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                CAST(@sucursalId AS VARCHAR(36))     AS SucursalId,
                CAST(COALESCE(s.cantidad, 0.0) AS DOUBLE PRECISION) AS Cantidad,
                CAST(COALESCE(s.cantidad_min, p.stock_minimo, 0.0) AS DOUBLE PRECISION) AS CantidadMin,
                CAST(COALESCE(s.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS CantidadMax,
                COALESCE(s.ubicacion, p.ubicacion)   AS Ubicacion,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioCosto,
                CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
                p.es_granel          AS EsGranel,
                p.descripcion        AS Descripcion,
                p.es_compuesto       AS EsCompuesto,
                p.activo             AS Activo,
                p.disponible_para_venta AS DisponibleParaVenta,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                p.unidad_id          AS UnidadId,
                COALESCE(um.clave, um.nombre, p.unidad, '') AS UnidadMedida
            FROM catalogo_productos p
            LEFT JOIN catalogo_unidades_medida um 
                ON p.unidad_id = um.unidad_id
            LEFT JOIN inventario_stock s 
                ON p.producto_id = s.producto_id AND s.sucursal_id = @sucursalId
            LEFT JOIN catalogo_categorias c 
                ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_marcas m
                ON p.marca_id = m.marca_id
            LEFT JOIN compras_proveedores prv
                ON p.proveedor_id = prv.proveedor_id
            INNER JOIN config_sucursales s2 
                ON s2.sucursal_id = @sucursalId AND p.negocio_id = s2.negocio_id
            LEFT JOIN catalogo_listas_precios_det lpd
                ON lpd.producto_id = p.producto_id AND lpd.lista_id = s2.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp
                ON lp.lista_id = s2.lista_precio_default_id
            LEFT JOIN catalogo_precios pr 
                ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            WHERE p.activo = 1 
              AND p.eliminado_en IS NULL
              AND p.producto_id <> 'prod_comun'
              AND COALESCE(p.es_servicio, 0) = 0";
              
            // sucursalId feeds the stock, price and config_sucursales joins. Because the
            // config_sucursales join is INNER, it also limits products to the branch's negocio_id,
            // and an unknown branch id returns no rows at all.
            var parametros = new DynamicParameters();
            parametros.Add("sucursalId", sucursalId);

            // The search text is trimmed and wrapped in wildcards, so " cola " matches any name,
            // barcode or internal code that contains "cola".
            if (!string.IsNullOrWhiteSpace(filtro))
            {
                query += " AND (p.nombre LIKE @filtro OR p.codigo_barras LIKE @filtro OR p.codigo_interno LIKE @filtro)";
                parametros.Add("filtro", $"%{filtro.Trim()}%");
            }

            if (!string.IsNullOrWhiteSpace(categoriaId))
            {
                query += " AND p.categoria_id = @categoriaId";
                parametros.Add("categoriaId", categoriaId);
            }

            // Optional filters are appended before this clause, which must stay last.
            query += " ORDER BY p.nombre ASC;";

            // Dapper maps each column alias to the DtoStockProducto property of the same name, so
            // renaming an alias leaves that property at its default.
            return await conexion.QueryAsync<DtoStockProducto>(query, parametros);
        }

        /// <summary>
        /// Uses the same columns and fallbacks as the list query, but for one product and without
        /// the 'prod_comun' and service exclusions. It returns null when the product is missing,
        /// inactive or deleted, or belongs to a business other than the branch's. ROWS 1 keeps at
        /// most the first row.
        /// </summary>
        public async Task<DtoStockProducto?> ObtenerStockProductoAsync(string sucursalId, string productoId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string query = @"
            SELECT 
                p.producto_id        AS ProductoId,
                p.codigo_barras      AS CodigoBarras,
                p.codigo_interno     AS CodigoInterno,
                p.nombre             AS Nombre,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(m.nombre, 'Sin Marca')     AS MarcaNombre,
                COALESCE(prv.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                CAST(@sucursalId AS VARCHAR(36))     AS SucursalId,
                CAST(COALESCE(s.cantidad, 0.0) AS DOUBLE PRECISION) AS Cantidad,
                CAST(COALESCE(s.cantidad_min, p.stock_minimo, 0.0) AS DOUBLE PRECISION) AS CantidadMin,
                CAST(COALESCE(s.cantidad_max, NULLIF(p.stock_maximo, 0)) AS DOUBLE PRECISION) AS CantidadMax,
                COALESCE(s.ubicacion, p.ubicacion)   AS Ubicacion,
                CAST(COALESCE(lpd.precio_venta, pr.precio_venta, p.precio_venta, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioVenta,
                COALESCE(lp.nombre, 'Precio Público') AS ListaPrecioNombre,
                CAST(COALESCE(p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS PrecioCosto,
                CAST(COALESCE(NULLIF(p.costo_promedio, 0), p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoPromedio,
                p.es_granel          AS EsGranel,
                p.descripcion        AS Descripcion,
                p.es_compuesto       AS EsCompuesto,
                p.activo             AS Activo,
                p.disponible_para_venta AS DisponibleParaVenta,
                COALESCE(p.empaque_compra, '') AS EmpaqueCompra,
                COALESCE(p.cantidad_por_empaque, 1.0) AS CantidadPorEmpaque,
                p.codigo_barras_empaque AS CodigoBarrasEmpaque,
                CAST(p.precio_empaque_centavos AS DOUBLE PRECISION) / 100.0 AS PrecioEmpaque,
                COALESCE(p.permite_venta_empaque, 0) AS PermiteVentaEmpaque,
                p.unidad_id          AS UnidadId,
                COALESCE(um.clave, um.nombre, p.unidad, '') AS UnidadMedida
            FROM catalogo_productos p
            LEFT JOIN catalogo_unidades_medida um 
                ON p.unidad_id = um.unidad_id
            LEFT JOIN inventario_stock s 
                ON p.producto_id = s.producto_id AND s.sucursal_id = @sucursalId
            LEFT JOIN catalogo_categorias c 
                ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_marcas m
                ON p.marca_id = m.marca_id
            LEFT JOIN compras_proveedores prv
                ON p.proveedor_id = prv.proveedor_id
            INNER JOIN config_sucursales s2 
                ON s2.sucursal_id = @sucursalId AND p.negocio_id = s2.negocio_id
            LEFT JOIN catalogo_listas_precios_det lpd
                ON lpd.producto_id = p.producto_id AND lpd.lista_id = s2.lista_precio_default_id
            LEFT JOIN catalogo_listas_precios lp
                ON lp.lista_id = s2.lista_precio_default_id
            LEFT JOIN catalogo_precios pr 
                ON p.producto_id = pr.producto_id AND pr.sucursal_id = @sucursalId
            WHERE p.producto_id = @productoId AND p.activo = 1 AND p.eliminado_en IS NULL ROWS 1;";

            // The anonymous object binds sucursalId to every @sucursalId, including the selected
            // column cast to VARCHAR(36).
            return await conexion.QueryFirstOrDefaultAsync<DtoStockProducto>(query, new { sucursalId, productoId });
        }

        /// <summary>
        /// Reads the raw quantity from the branch's stock row. With no row the scalar is null, and
        /// the result is 0.
        /// </summary>
        public async Task<decimal> ObtenerCantidadActualAsync(string sucursalId, string productoId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string query = @"
            SELECT cantidad 
            FROM inventario_stock 
            WHERE sucursal_id = @sucursalId AND producto_id = @productoId ROWS 1;";

            var resultado = await conexion.ExecuteScalarAsync<object>(query, new { sucursalId, productoId });
            return AConvertirDecimal(resultado);
        }

        /// <summary>
        /// Precondition: CantidadDespues must already hold the final quantity, because the stock
        /// row is set to it rather than adjusted by Cantidad; for example, CantidadAntes 10 with
        /// Cantidad -3 needs CantidadDespues 7. The method fills a missing MovimientoId, a blank
        /// UsuarioId and a default OcurridoEn on the passed object, then returns the id.
        /// </summary>
        public async Task<string> RegistrarMovimientoYAjustarStockAsync(MovimientoInventario movimiento)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            // The stock write, the movement insert and the sync event share this transaction. An
            // exception before CommitAsync leaves none of them committed.
            using var tx = await conexion.BeginTransactionAsync();
            try
            {
                // The id is set before any write, so the movement row, the sync event's entity id
                // and the return value all carry the same value.
                if (string.IsNullOrEmpty(movimiento.MovimientoId)) movimiento.MovimientoId = Guid.NewGuid().ToString("N");

                // 1. Actualizar Stock con UPSERT nativo de inventario_stock
                var stockIdGuid = Guid.NewGuid().ToString("N");
                // A row matching (producto_id, sucursal_id) is updated, otherwise one is inserted.
                // The quantity is the absolute CantidadDespues, the timestamp is UTC, and stock_id
                // is a new id generated on each call.
                await conexion.ExecuteAsync(@"UPDATE OR INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, actualizado_en)
                VALUES (@stockId, @ProductoId, @SucursalId, @CantidadDespues, @ActualizadoEn)
                MATCHING (producto_id, sucursal_id);", new { 
                    stockId = stockIdGuid, 
                    movimiento.ProductoId, 
                    movimiento.SucursalId, 
                    movimiento.CantidadDespues, 
                    ActualizadoEn = DateTime.UtcNow 
                }, transaction: tx);

                // 2. Registrar Movimiento en el Kardex Físico
                // Sanitización de claves foráneas para evitar errores de restricción en Firebird:
                if (string.IsNullOrWhiteSpace(movimiento.UsuarioId))
                {
                    // A whitespace-only id is treated like an empty one and stored as NULL.
                    movimiento.UsuarioId = null;
                }

                // An unset OcurridoEn (DateTime.MinValue) becomes the current UTC time, which the
                // Firebird insert also writes as creado_en.
                if (movimiento.OcurridoEn == default)
                {
                    movimiento.OcurridoEn = DateTime.UtcNow;
                }

                string sqlMovimiento;
                // The Firebird table gets duplicated columns: cantidad_anterior and cantidad_nueva
                // repeat the before and after quantities, motivo repeats Nota, and creado_en
                // repeats OcurridoEn. The other engine gets only the base columns.
                if (_conexion.Motor == TipoMotorBd.Firebird)
                {
                    sqlMovimiento = @"INSERT INTO inventario_movimientos (
                    movimiento_id, sucursal_id, producto_id, tipo,
                    cantidad, cantidad_antes, cantidad_despues, cantidad_anterior, cantidad_nueva, referencia_id,
                    usuario_id, nota, motivo, ocurrido_en, creado_en
                ) VALUES (
                    @MovimientoId, @SucursalId, @ProductoId, @Tipo,
                    @Cantidad, @CantidadAntes, @CantidadDespues, @CantidadAntes, @CantidadDespues, @ReferenciaId,
                    @UsuarioId, @Nota, @Nota, @OcurridoEn, @OcurridoEn
                );";
                }
                else
                {
                    sqlMovimiento = @"INSERT INTO inventario_movimientos (
                    movimiento_id, sucursal_id, producto_id, tipo,
                    cantidad, cantidad_antes, cantidad_despues, referencia_id,
                    usuario_id, nota, ocurrido_en
                ) VALUES (
                    @MovimientoId, @SucursalId, @ProductoId, @Tipo,
                    @Cantidad, @CantidadAntes, @CantidadDespues, @ReferenciaId,
                    @UsuarioId, @Nota, @OcurridoEn
                );";
                }

                // Dapper binds each @Name to the MovimientoInventario property of that name, so
                // the parameter names must match the entity's properties.
                await conexion.ExecuteAsync(sqlMovimiento, movimiento, transaction: tx);

                // A null destination skips queuing: a LAN client that is not online, cloud sync
                // disabled, or the module not allowed. The movement and stock still commit in that
                // case.
                var destino = ObtenerDestinoSyncActual("inventario");
                if (!string.IsNullOrEmpty(destino))
                {
                    // The movement is serialized after the id, user and time were filled in, so
                    // the queued payload carries those final values.
                    var payload = JsonSerializer.Serialize(movimiento);
                    // The helper receives the open connection and transaction, so its write can be
                    // part of the same commit.
                    await Helpers.HelperSyncPendientes.EncolarEventoAsync(conexion, tx, "inventario_movimiento_creado", "inventario_movimientos", movimiento.MovimientoId, payload, destino);
                }

                await tx.CommitAsync();
                return movimiento.MovimientoId;
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns the branch's movements for one product, newest first, capped at limite (500 by
        /// default). Dates are taken as local calendar days and converted to UTC bounds before
        /// querying. Either bound may be absent.
        /// </summary>
        public async Task<IEnumerable<DtoItemKardex>> ObtenerKardexPorProductoAsync(string sucursalId, string productoId, DateTime? fechaInicio = null, DateTime? fechaFin = null, int limite = 500)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            DateTime? finicioUtc = null;
            DateTime? ffinUtc = null;
            // With both dates, the shared helper builds the UTC range. A single date is expanded
            // here: a start becomes that day's local midnight, an end becomes that day's local
            // 23:59:59.9999999, and each is then converted to UTC.
            if (fechaInicio.HasValue && fechaFin.HasValue)
            {
                var (i, f) = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio.Value, fechaFin.Value);
                finicioUtc = i;
                ffinUtc = f;
            }
            else if (fechaInicio.HasValue)
            {
                var i = fechaInicio.Value.Date;
                // Se asume hora local
                i = DateTime.SpecifyKind(i, DateTimeKind.Local);
                finicioUtc = i.ToUniversalTime();
            }
            else if (fechaFin.HasValue)
            {
                var f = fechaFin.Value.Date.AddDays(1).AddTicks(-1);
                f = DateTime.SpecifyKind(f, DateTimeKind.Local);
                ffinUtc = f.ToUniversalTime();
            }

            // The "@x IS NULL OR" tests let one fixed statement serve every combination of missing
            // bounds. ReferenciaId shows the folio of a matching ticket, transfer or purchase
            // order, tried in that order, and the raw referencia_id when none matches.
            const string sql = @"
            SELECT 
                m.movimiento_id    AS MovimientoId,
                m.ocurrido_en      AS OcurridoEn,
                m.tipo             AS Tipo,
                CAST(m.cantidad AS DOUBLE PRECISION) AS Cantidad,
                CAST(m.cantidad_antes AS DOUBLE PRECISION) AS CantidadAntes,
                CAST(m.cantidad_despues AS DOUBLE PRECISION) AS CantidadDespues,
                COALESCE(u.nombre, 'Sistema') AS UsuarioNombre,
                COALESCE(vt.folio, it.folio, co.folio, m.referencia_id) AS ReferenciaId,
                COALESCE(m.nota, m.motivo, '') AS Nota
            FROM inventario_movimientos m
            LEFT JOIN auth_usuarios u ON m.usuario_id = u.usuario_id
            LEFT JOIN ventas_tickets vt ON m.referencia_id = vt.ticket_id
            LEFT JOIN inventario_traspasos it ON m.referencia_id = it.traspaso_id
            LEFT JOIN compras_ordenes co ON m.referencia_id = co.orden_id
            WHERE m.sucursal_id = @sucursalId AND m.producto_id = @productoId
              AND (@fechaInicio IS NULL OR m.ocurrido_en >= @fechaInicio)
              AND (@fechaFin IS NULL OR m.ocurrido_en <= @fechaFin)
            ORDER BY m.ocurrido_en DESC ROWS @limite;";

            var resultados = await conexion.QueryAsync<ItemKardexSqlDto>(sql, new { 
                sucursalId, 
                productoId, 
                fechaInicio = finicioUtc, 
                fechaFin = ffinUtc, 
                limite 
            });

            // Quantities and dates arrive as object and are normalized here. Null quantities
            // become 0, missing user names become "Sistema", and times are converted to local with
            // AFechaLocal.
            return resultados.Select(r => new DtoItemKardex
            {
                MovimientoId = r.MovimientoId ?? string.Empty,
                OcurridoEn = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(r.OcurridoEn),
                Tipo = r.Tipo ?? string.Empty,
                Cantidad = AConvertirDecimal(r.Cantidad),
                CantidadAntes = AConvertirDecimal(r.CantidadAntes),
                CantidadDespues = AConvertirDecimal(r.CantidadDespues),
                UsuarioNombre = r.UsuarioNombre ?? "Sistema",
                ReferenciaId = r.ReferenciaId,
                Nota = r.Nota
            }).ToList();
        }

        /// <summary>
        /// The object-typed properties accept whatever numeric type the aggregate query returns.
        /// ObtenerResumenInventarioAsync converts them afterwards with AConvertirInt and
        /// AConvertirDecimal.
        /// </summary>
        private sealed class DtoResumenInventarioSql
        {
            public object? TotalProductos { get; set; }
            public object? TotalExistencias { get; set; }
            public object? ProductosStockBajo { get; set; }
            public object? ProductosAgotados { get; set; }
        }

        /// <summary>
        /// Holds one raw kardex row. Numeric and date columns are object so that
        /// ObtenerKardexPorProductoAsync can convert them.
        /// </summary>
        private sealed class ItemKardexSqlDto
        {
            public string? MovimientoId { get; set; }
            public object? OcurridoEn { get; set; }
            public string? Tipo { get; set; }
            public object? Cantidad { get; set; }
            public object? CantidadAntes { get; set; }
            public object? CantidadDespues { get; set; }
            public string? UsuarioNombre { get; set; }
            public string? ReferenciaId { get; set; }
            public string? Nota { get; set; }
        }

        /// <summary>
        /// Lists the sold lines of one product in the branch, taken from tickets whose estado is
        /// 'Cobrado' or 'cobrado', newest first and capped at limite. Each line's components are
        /// rendered as text. Date bounds are handled the same way as in
        /// ObtenerKardexPorProductoAsync.
        /// </summary>
        public async Task<IEnumerable<DtoItemVentaReceta>> ObtenerVentasProductoRecetaAsync(string sucursalId, string productoId, DateTime? fechaInicio = null, DateTime? fechaFin = null, int limite = 500)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            DateTime? finicioUtc = null;
            DateTime? ffinUtc = null;
            if (fechaInicio.HasValue && fechaFin.HasValue)
            {
                var (i, f) = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio.Value, fechaFin.Value);
                finicioUtc = i;
                ffinUtc = f;
            }
            else if (fechaInicio.HasValue)
            {
                var i = fechaInicio.Value.Date;
                // Se asume hora local
                i = DateTime.SpecifyKind(i, DateTimeKind.Local);
                finicioUtc = i.ToUniversalTime();
            }
            else if (fechaFin.HasValue)
            {
                var f = fechaFin.Value.Date.AddDays(1).AddTicks(-1);
                f = DateTime.SpecifyKind(f, DateTimeKind.Local);
                ffinUtc = f.ToUniversalTime();
            }

            // VentaId is the sale detail id, not the ticket id. importe is stored in cents, so
            // 4550 gives a Total of 45.50. Dates filter on the ticket's creado_en.
            const string sql = @"
            SELECT 
                d.detalle_id        AS VentaId,
                t.creado_en         AS OcurridoEn,
                t.folio             AS Folio,
                COALESCE(u.nombre, 'Cajero') AS CajeroNombre,
                CAST(d.cantidad AS DOUBLE PRECISION) AS Cantidad,
                CAST(d.importe AS DOUBLE PRECISION) / 100.0 AS Total,
                d.componentes_json  AS ComponentesJson,
                d.nota              AS Nota
            FROM ventas_detalle d
            INNER JOIN ventas_tickets t ON d.ticket_id = t.ticket_id
            LEFT JOIN auth_usuarios u ON t.usuario_id = u.usuario_id
            WHERE t.sucursal_id = @sucursalId AND d.producto_id = @productoId
              AND (t.estado = 'Cobrado' OR t.estado = 'cobrado')
              AND (@fechaInicio IS NULL OR t.creado_en >= @fechaInicio)
              AND (@fechaFin IS NULL OR t.creado_en <= @fechaFin)
            ORDER BY t.creado_en DESC ROWS @limite;";

            var resultados = await conexion.QueryAsync<ItemVentaRecetaSqlDto>(sql, new { 
                sucursalId, 
                productoId, 
                fechaInicio = finicioUtc, 
                fechaFin = ffinUtc,
                limite 
            });

            // Builds ComponentesTexto from componentes_json when it is an array of objects with a
            // name. For example, [{"Nombre":"Pan","Cantidad":2},{"nombre":"Queso"}] gives "2x Pan,
            // Queso". Elements without a non-blank name are skipped.
            return resultados.Select(r => {
                string compTexto = string.Empty;

                // Si el detalle tiene guardados sus componentes/ingredientes en JSON, los parseamos
                if (!string.IsNullOrWhiteSpace(r.ComponentesJson))
                {
                    // A name that is not a JSON string, a quantity that is not a number, or
                    // malformed JSON throws. The empty catch then discards the whole parse, so the
                    // row falls back to the note even if some components had already been read.
                    try
                    {
                        using var doc = JsonDocument.Parse(r.ComponentesJson);
                        if (doc.RootElement.ValueKind == JsonValueKind.Array)
                        {
                            var partes = new List<string>();
                            foreach (var el in doc.RootElement.EnumerateArray())
                            {
                                // El campo Nombre viene serializado (Camel o Pascal dependiendo de configuración del SQLite/Firebird dict)
                                if (el.TryGetProperty("Nombre", out var n) || el.TryGetProperty("nombre", out n))
                                {
                                    var nombreIng = n.GetString();
                                    if (!string.IsNullOrWhiteSpace(nombreIng))
                                    {
                                        // The quantity defaults to 1 when absent. Only values
                                        // above 1 get the "Nx" prefix, formatted with N0 in the
                                        // current culture.
                                        decimal cant = 1m;
                                        if (el.TryGetProperty("Cantidad", out var c) || el.TryGetProperty("cantidad", out c))
                                        {
                                            // If the number does not fit a decimal, TryGetDecimal
                                            // sets cant to 0, and the name is shown alone.
                                            c.TryGetDecimal(out cant);
                                        }

                                        if (cant > 1m)
                                            partes.Add($"{cant:N0}x {nombreIng}");
                                        else
                                            partes.Add(nombreIng);
                                    }
                                }
                            }
                            if (partes.Count > 0)
                            {
                                compTexto = string.Join(", ", partes);
                            }
                        }
                    }
                    catch { }
                }

                // Si no se pudo parsear el JSON o está vacío, usamos la nota o un texto genérico
                if (string.IsNullOrWhiteSpace(compTexto))
                {
                    // The fallback is the detail's note when it is not blank, otherwise the fixed
                    // text "Receta estándar".
                    compTexto = !string.IsNullOrWhiteSpace(r.Nota) ? r.Nota : "Receta estándar";
                }

                return new DtoItemVentaReceta
                {
                    VentaId = r.VentaId ?? string.Empty,
                    OcurridoEn = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(r.OcurridoEn),
                    Folio = r.Folio ?? string.Empty,
                    CajeroNombre = r.CajeroNombre ?? "Cajero",
                    Cantidad = AConvertirDecimal(r.Cantidad),
                    Total = AConvertirDecimal(r.Total),
                    ComponentesTexto = compTexto
                };
            }).ToList();
        }

        /// <summary>
        /// Aggregates the same product set as the stock list into one row of counts. A product is
        /// low when its quantity is above 0 and at or below its minimum (the branch minimum, else
        /// the product minimum), and that minimum is above 0. For example, minimum 5 with 3 on hand
        /// is low, while 0 on hand or no stock row counts as agotado instead.
        /// </summary>
        public async Task<DtoResumenInventario> ObtenerResumenInventarioAsync(string sucursalId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string query = @"
            SELECT 
                COUNT(p.producto_id) AS TotalProductos,
                COALESCE(SUM(s.cantidad), 0.0) AS TotalExistencias,
                COUNT(CASE WHEN s.cantidad > 0 AND s.cantidad <= COALESCE(s.cantidad_min, p.stock_minimo, 0) AND COALESCE(s.cantidad_min, p.stock_minimo, 0) > 0 THEN 1 END) AS ProductosStockBajo,
                COUNT(CASE WHEN s.cantidad IS NULL OR s.cantidad <= 0 THEN 1 END) AS ProductosAgotados
            FROM catalogo_productos p
            LEFT JOIN inventario_stock s 
                ON p.producto_id = s.producto_id AND s.sucursal_id = @sucursalId
            INNER JOIN config_sucursales s2 
                ON s2.sucursal_id = @sucursalId AND p.negocio_id = s2.negocio_id
            WHERE p.activo = 1 
              AND p.eliminado_en IS NULL
              AND p.producto_id <> 'prod_comun'
              AND COALESCE(p.es_servicio, 0) = 0";
              
            var dto = await conexion.QueryFirstOrDefaultAsync<DtoResumenInventarioSql>(query, new { sucursalId });
            // An aggregate without GROUP BY returns one row even for an empty set. A null result
            // still maps to an empty summary.
            if (dto == null) return new DtoResumenInventario();
            
            return new DtoResumenInventario
            {
                TotalProductos = AConvertirInt(dto.TotalProductos),
                TotalExistencias = AConvertirDecimal(dto.TotalExistencias),
                ProductosStockBajo = AConvertirInt(dto.ProductosStockBajo),
                ProductosAgotados = AConvertirInt(dto.ProductosAgotados)
            };
        }

        /// <summary>
        /// Uses a broader test than the summary: a product counts when it has no stock row or its
        /// quantity is at or below its minimum, including a minimum of 0. Products that are out of
        /// stock are therefore included; for example, minimum 0 with 0 on hand counts here but not
        /// as low stock in ObtenerResumenInventarioAsync.
        /// </summary>
        public async Task<int> ObtenerConteoStockBajoAsync(string sucursalId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string query = @"
            SELECT COUNT(*) 
            FROM catalogo_productos p
            LEFT JOIN inventario_stock s 
                ON p.producto_id = s.producto_id AND s.sucursal_id = @sucursalId
            INNER JOIN config_sucursales s2 
                ON s2.sucursal_id = @sucursalId AND p.negocio_id = s2.negocio_id
            WHERE p.activo = 1 
              AND p.eliminado_en IS NULL
              AND p.producto_id <> 'prod_comun'
              AND COALESCE(p.es_servicio, 0) = 0
              AND (s.cantidad IS NULL OR s.cantidad <= COALESCE(s.cantidad_min, p.stock_minimo, 0));";
              
            var resultado = await conexion.ExecuteScalarAsync<object>(query, new { sucursalId });
            return AConvertirInt(resultado);
        }

        /// <summary>
        /// Returns the business's active adjustment reasons, system reasons first and then by name.
        /// A non-blank operacion must match the stored value exactly, and GuardarMotivoAjusteAsync
        /// stores that value trimmed and lowercase.
        /// </summary>
        public async Task<IReadOnlyList<DtoMotivoAjuste>> ObtenerMotivosAjusteAsync(string negocioId, string? operacion = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string sql = @"
            SELECT 
                motivo_id   AS MotivoId,
                negocio_id  AS NegocioId,
                nombre      AS Nombre,
                operacion   AS Operacion,
                tipo_formal AS TipoFormal,
                es_sistema  AS EsSistema,
                activo      AS Activo,
                creado_en   AS CreadoEn
            FROM inventario_motivos_ajuste
            WHERE negocio_id = @negocioId AND activo = 1 ";
            
            if (!string.IsNullOrWhiteSpace(operacion))
            {
                sql += " AND operacion = @operacion ";
            }
            
            sql += " ORDER BY es_sistema DESC, nombre ASC;";

            var resultados = await conexion.QueryAsync<MotivoAjusteSqlDto>(sql, new { negocioId, operacion });
            // Null text columns get defaults: empty strings, the description of
            // SentidoMovimientoInventario.Ninguno for Operacion, and the description of
            // TipoMovimientoInventario.Ajuste for TipoFormal. EsSistema and Activo are true only
            // for a stored 1.
            return resultados.Select(m => new DtoMotivoAjuste
            {
                MotivoId = m.MotivoId ?? string.Empty,
                NegocioId = m.NegocioId ?? string.Empty,
                Nombre = m.Nombre ?? string.Empty,
                Operacion = m.Operacion ?? GalneRen.Nucleo.Dominio.Enumeraciones.SentidoMovimientoInventario.Ninguno.ObtenerDescripcion(),
                TipoFormal = m.TipoFormal ?? GalneRen.Nucleo.Dominio.Enumeraciones.TipoMovimientoInventario.Ajuste.ObtenerDescripcion(),
                EsSistema = AConvertirInt(m.EsSistema) == 1,
                Activo = AConvertirInt(m.Activo) == 1,
                CreadoEn = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(m.CreadoEn)
            }).ToList();
        }

        /// <summary>
        /// Holds one raw reason row. The flags and the date are object so they can pass through
        /// AConvertirInt and the date helper.
        /// </summary>
        private sealed class MotivoAjusteSqlDto
        {
            public string? MotivoId { get; set; }
            public string? NegocioId { get; set; }
            public string? Nombre { get; set; }
            public string? Operacion { get; set; }
            public string? TipoFormal { get; set; }
            public object? EsSistema { get; set; }
            public object? Activo { get; set; }
            public object? CreadoEn { get; set; }
        }

        /// <summary>
        /// Inserts a new reason and generates an id when MotivoId is blank. Nombre, Operacion and
        /// TipoFormal must be non-null, because they are trimmed. CreadoEn is always the current
        /// UTC time, whatever the DTO holds. Returns true when a row was written.
        /// </summary>
        public async Task<bool> GuardarMotivoAjusteAsync(DtoMotivoAjuste motivo)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string sql = @"
            INSERT INTO inventario_motivos_ajuste (
                motivo_id, negocio_id, nombre, operacion, tipo_formal, es_sistema, activo, creado_en
            ) VALUES (
                @MotivoId, @NegocioId, @Nombre, @Operacion, @TipoFormal, @EsSistema, @Activo, @CreadoEn
            );";
            
            var filas = await conexion.ExecuteAsync(sql, new {
                MotivoId = string.IsNullOrWhiteSpace(motivo.MotivoId) ? Guid.NewGuid().ToString("N") : motivo.MotivoId,
                motivo.NegocioId,
                Nombre = motivo.Nombre.Trim(),
                Operacion = motivo.Operacion.Trim().ToLowerInvariant(),
                TipoFormal = motivo.TipoFormal.Trim().ToLowerInvariant(),
                EsSistema = motivo.EsSistema ? 1 : 0,
                Activo = motivo.Activo ? 1 : 0,
                CreadoEn = DateTime.UtcNow
            });
            return filas > 0;
        }

        /// <summary>
        /// Renames only non-system reasons, using the trimmed new name. False means the id was not
        /// found or belongs to a system reason.
        /// </summary>
        public async Task<bool> ActualizarMotivoAjusteAsync(string motivoId, string nuevoNombre)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string sql = @"UPDATE inventario_motivos_ajuste SET nombre = @nuevoNombre WHERE motivo_id = @motivoId AND es_sistema = 0;";
            
            var filas = await conexion.ExecuteAsync(sql, new { motivoId, nuevoNombre = nuevoNombre.Trim() });
            return filas > 0;
        }

        /// <summary>
        /// Soft delete: sets activo to 0, so ObtenerMotivosAjusteAsync stops listing the reason.
        /// System reasons are never changed and return false.
        /// </summary>
        public async Task<bool> DesactivarMotivoAjusteAsync(string motivoId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            string sql = @"UPDATE inventario_motivos_ajuste SET activo = 0 WHERE motivo_id = @motivoId AND es_sistema = 0;";
            
            var filas = await conexion.ExecuteAsync(sql, new { motivoId });
            return filas > 0;
        }

        /// <summary>
        /// Builds the branch's movement log with product, category, supplier, unit and user
        /// details. Only the filters that are set are appended, and results are sorted newest first
        /// up to filtro.Limite. The filter's dates are already UTC and used as given. CostoUnitario
        /// is the product's current precio_costo, not its cost at the time of the movement.
        /// </summary>
        public async Task<IReadOnlyList<DtoMovimientoInventarioGlobal>> ObtenerMovimientosGlobalesAsync(DtoFiltroMovimientosInventario filtro)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            
            // The INNER JOIN on products drops any movement with no matching product row. The
            // other joins only supply display text.
            string query = @"
            SELECT 
                m.movimiento_id    AS MovimientoId,
                m.ocurrido_en      AS OcurridoEn,
                m.producto_id      AS ProductoId,
                p.nombre           AS ProductoNombre,
                p.codigo_interno   AS Sku,
                p.codigo_barras    AS CodigoBarras,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                COALESCE(prv.nombre, 'Sin Proveedor') AS ProveedorNombre,
                p.unidad_id        AS UnidadId,
                COALESCE(um.clave, um.nombre, p.unidad, '') AS UnidadMedida,
                m.tipo             AS Tipo,
                CAST(m.cantidad AS DOUBLE PRECISION) AS Cantidad,
                CAST(m.cantidad_antes AS DOUBLE PRECISION) AS CantidadAntes,
                CAST(m.cantidad_despues AS DOUBLE PRECISION) AS CantidadDespues,
                COALESCE(u.nombre, 'Sistema') AS UsuarioNombre,
                COALESCE(vt.folio, it.folio, co.folio, m.referencia_id) AS ReferenciaId,
                COALESCE(m.nota, m.motivo, '') AS Nota,
                CAST(COALESCE(p.precio_costo, 0) AS DOUBLE PRECISION) / 100.0 AS CostoUnitario
            FROM inventario_movimientos m
            INNER JOIN catalogo_productos p ON m.producto_id = p.producto_id
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            LEFT JOIN catalogo_proveedores prv ON p.proveedor_id = prv.proveedor_id
            LEFT JOIN catalogo_unidades_medida um ON p.unidad_id = um.unidad_id
            LEFT JOIN auth_usuarios u ON m.usuario_id = u.usuario_id
            LEFT JOIN ventas_tickets vt ON m.referencia_id = vt.ticket_id
            LEFT JOIN inventario_traspasos it ON m.referencia_id = it.traspaso_id
            LEFT JOIN compras_ordenes co ON m.referencia_id = co.orden_id
            WHERE m.sucursal_id = @SucursalId ";

            if (filtro.FechaInicioUtc.HasValue)
            {
                query += " AND m.ocurrido_en >= @FechaInicioUtc ";
            }
            if (filtro.FechaFinUtc.HasValue)
            {
                query += " AND m.ocurrido_en <= @FechaFinUtc ";
            }

            if (!string.IsNullOrWhiteSpace(filtro.TipoMovimiento) && !filtro.TipoMovimiento.Equals("todos", StringComparison.OrdinalIgnoreCase))
            {
                if (filtro.TipoMovimiento.Equals("traspaso", StringComparison.OrdinalIgnoreCase))
                {
                    query += " AND m.tipo LIKE 'traspaso_%' ";
                }
                else
                {
                    query += " AND m.tipo = @TipoMovimiento ";
                }
            }

            if (!string.IsNullOrWhiteSpace(filtro.UsuarioId))
            {
                query += " AND m.usuario_id = @UsuarioId ";
            }

            // Each searched column is lowercased and matched against a lowercased pattern, so the
            // search ignores case. Nulls are coalesced to '', which never matches a non-empty
            // pattern.
            if (!string.IsNullOrWhiteSpace(filtro.TextoBusqueda))
            {
                query += @" AND (
                LOWER(p.nombre) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(p.codigo_interno, '')) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(p.codigo_barras, '')) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(c.nombre, '')) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(prv.nombre, '')) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(u.nombre, '')) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(m.nota, '')) LIKE @BusquedaPatron OR 
                LOWER(COALESCE(m.motivo, '')) LIKE @BusquedaPatron OR
                LOWER(COALESCE(vt.folio, '')) LIKE @BusquedaPatron OR
                LOWER(COALESCE(it.folio, '')) LIKE @BusquedaPatron OR
                LOWER(COALESCE(co.folio, '')) LIKE @BusquedaPatron OR
                LOWER(COALESCE(m.referencia_id, '')) LIKE @BusquedaPatron
            ) ";
            }

            query += " ORDER BY m.ocurrido_en DESC ROWS @Limite;";

            // " Coca " becomes "%coca%". Parameters for filters that are off are still passed, as
            // null or their raw values.
            string? busquedaPatron = string.IsNullOrWhiteSpace(filtro.TextoBusqueda) ? null : $"%{filtro.TextoBusqueda.Trim().ToLowerInvariant()}%";
            var resultados = await conexion.QueryAsync<MovimientoGlobalSqlDto>(query, new {
                filtro.SucursalId,
                filtro.FechaInicioUtc,
                filtro.FechaFinUtc,
                TipoMovimiento = filtro.TipoMovimiento?.Trim().ToLowerInvariant(),
                filtro.UsuarioId,
                BusquedaPatron = busquedaPatron,
                filtro.Limite
            });

            // The mapping mirrors the kardex projection plus the product fields, with fallback
            // texts for missing names and 0 for missing numbers.
            return resultados.Select(r => new DtoMovimientoInventarioGlobal
            {
                MovimientoId = r.MovimientoId ?? string.Empty,
                OcurridoEn = GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaLocal(r.OcurridoEn),
                ProductoId = r.ProductoId ?? string.Empty,
                ProductoNombre = r.ProductoNombre ?? "Producto sin nombre",
                Sku = r.Sku ?? string.Empty,
                CodigoBarras = r.CodigoBarras ?? string.Empty,
                CategoriaNombre = r.CategoriaNombre ?? "Sin Categoría",
                ProveedorNombre = r.ProveedorNombre ?? "Sin Proveedor",
                UnidadId = r.UnidadId,
                UnidadMedida = r.UnidadMedida ?? string.Empty,
                Tipo = r.Tipo ?? string.Empty,
                Cantidad = AConvertirDecimal(r.Cantidad),
                CantidadAntes = AConvertirDecimal(r.CantidadAntes),
                CantidadDespues = AConvertirDecimal(r.CantidadDespues),
                UsuarioNombre = r.UsuarioNombre ?? "Sistema",
                ReferenciaId = r.ReferenciaId,
                Nota = r.Nota,
                CostoUnitario = AConvertirDecimal(r.CostoUnitario)
            }).ToList();
        }

        /// <summary>
        /// Holds one raw movement-log row. Numeric and date columns are object for conversion in
        /// ObtenerMovimientosGlobalesAsync.
        /// </summary>
        private sealed class MovimientoGlobalSqlDto
        {
            public string? MovimientoId { get; set; }
            public object? OcurridoEn { get; set; }
            public string? ProductoId { get; set; }
            public string? ProductoNombre { get; set; }
            public string? Sku { get; set; }
            public string? CodigoBarras { get; set; }
            public string? CategoriaNombre { get; set; }
            public string? ProveedorNombre { get; set; }
            public string? UnidadId { get; set; }
            public string? UnidadMedida { get; set; }
            public string? Tipo { get; set; }
            public object? Cantidad { get; set; }
            public object? CantidadAntes { get; set; }
            public object? CantidadDespues { get; set; }
            public string? UsuarioNombre { get; set; }
            public string? ReferenciaId { get; set; }
            public string? Nota { get; set; }
            public object? CostoUnitario { get; set; }
        }

        /// <summary>
        /// Holds one raw recipe-sale row. Total has already been divided by 100 in SQL.
        /// </summary>
        private sealed class ItemVentaRecetaSqlDto
        {
            public string? VentaId { get; set; }
            public object? OcurridoEn { get; set; }
            public string? Folio { get; set; }
            public string? CajeroNombre { get; set; }
            public object? Cantidad { get; set; }
            public object? Total { get; set; }
            public string? ComponentesJson { get; set; }
            public string? Nota { get; set; }
        }

        /// <summary>
        /// Returns the creado_en of the branch's latest movement, converted by AFechaUtc, or null
        /// when there are none. Any exception is also caught and yields null.
        /// </summary>
        public async Task<DateTime?> ObtenerUltimaFechaMovimientoAsync(string sucursalId)
        {
            try
            {
                using var conexion = await _conexion.AbrirConexionAsync();
                const string sql = @"
                SELECT FIRST 1 creado_en 
                FROM inventario_movimientos 
                WHERE sucursal_id = @sucursalId 
                ORDER BY creado_en DESC;";
                
                var valor = await conexion.ExecuteScalarAsync<object>(sql, new { sucursalId });
                if (valor == null || valor is DBNull) return null;
                
                return GalneRen.Nucleo.Utilidades.ManejadorFechasGalneRen.AFechaUtc(valor);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Converts a provider value to decimal. Null or DBNull gives 0, and known numeric types
        /// are cast directly. Anything else is parsed from its ToString, first with the invariant
        /// culture and then with the current one, so the string "12.5" gives 12.5. Unparseable text
        /// gives 0.
        /// </summary>
        private static decimal AConvertirDecimal(object? val)
        {
            if (val == null || val is DBNull) return 0m;
            
            if (val is decimal dec) return dec;
            if (val is System.Numerics.BigInteger bi) return (decimal)bi;
            if (val is int iInt) return iInt;
            if (val is long lLong) return lLong;
            if (val is double d) return (decimal)d;
            if (val is float f) return (decimal)f;
            if (val is short sShort) return sShort;
            
            string? str = val.ToString();
            if (string.IsNullOrWhiteSpace(str)) return 0m;
            
            if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var decInv)) return decInv;
            if (decimal.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var decLoc)) return decLoc;
            
            return 0m;
        }

        /// <summary>
        /// Follows the same pattern for int. Numeric types other than int, long, BigInteger and
        /// short, such as a decimal count, go through text parsing: "3" parses, while text with a
        /// nonzero fraction gives 0.
        /// </summary>
        private static int AConvertirInt(object? val)
        {
            if (val == null || val is DBNull) return 0;
            if (val is int iInt) return iInt;
            if (val is long lLong) return (int)lLong;
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            if (val is short sShort) return sShort;
            
            string? str = val.ToString();
            if (string.IsNullOrWhiteSpace(str)) return 0;
            
            if (int.TryParse(str, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var intInv)) return intInv;
            
            return 0;
        }
    }
}
