/*
 * Stores and reads purchase orders, their line items, reorder suggestions and folio proposals
 * through Dapper queries over a connection supplied by IConexionBD. Each public method opens its
 * own connection; the two writers (RegistrarOrdenAsync and ActualizarOrdenYDetallesAsync) wrap the
 * header, the line items and an optional sync event in one transaction, so all of them commit or
 * roll back together. Both writers ask ObtenerDestinoSyncActual where changes should go, and queue
 * an event only when it names a destination. Money is kept as integer cents and turned into units
 * in SQL or C# by dividing by 100. ObtenerSiguienteFolioSugeridoAsync calls ExisteFolioAsync
 * repeatedly to step past folios that are already taken.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Implementación concreta del acceso a datos para Compras usando Dapper.
    /// </summary>
    public class RepositorioCompras : IRepositorioCompras
    {
        /// <summary>
        /// Source of connections and of the Motor value that picks the SQL Server or the other
        /// INSERT form for order headers.
        /// </summary>
        private readonly IConexionBD _conexion;
        /// <summary>
        /// Optional; when null, the LAN checks in ObtenerDestinoSyncActual are skipped and the
        /// decision falls to the plan service.
        /// </summary>
        private readonly IServicioEstadoConexion? _servicioEstado;
        /// <summary>
        /// Optional; when null, and the LAN checks did not decide, every write is queued for
        /// "nube".
        /// </summary>
        private readonly IServicioPlanNube? _servicioPlan;

        /// <summary>
        /// Only the connection is required; leaving either service out changes where sync events
        /// go, not whether data is saved.
        /// </summary>
        public RepositorioCompras(
            IConexionBD conexion,
            IServicioEstadoConexion? servicioEstado = null,
            IServicioPlanNube? servicioPlan = null)
        {
            _conexion = conexion;
            _servicioEstado = servicioEstado;
            _servicioPlan = servicioPlan;
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: a LAN client that is online gets
        /// "servidor_lan", and a LAN client in any other state gets null. Otherwise, a plan without
        /// cloud sync, or without this module, gets null, and every remaining case gets "nube".
        /// Callers treat null or empty as "queue no event".
        /// </summary>
        private string? ObtenerDestinoSyncActual(string modulo = "compras")
        {
            // LAN: si está conectado al servidor, sincronizar con servidor_lan
            if (_servicioEstado != null && _servicioEstado.EsClienteLan &&
                _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
            {
                // Checked before the plan rules, so a connected LAN client syncs with its server
                // whatever the cloud plan allows.
                return "servidor_lan";
            }

            // LAN en standby: no sincronizar
            if (_servicioEstado != null && _servicioEstado.EsClienteLan)
            {
                // A LAN client never falls through to the cloud rules, even when the plan would
                // allow "nube".
                return null;
            }

            // Si hay un servicio de plan, aplicar políticas estrictas
            if (_servicioPlan != null)
            {
                // Plan gratis o sin sync: retornar null (no sincronizar)
                if (!_servicioPlan.EstaSincronizacionNubeHabilitada)
                {
                    // Sync switched off takes priority over the module check, so a module that is
                    // allowed still gets no sync.
                    return null;
                }

                // Módulo específico no habilitado: retornar null
                if (!_servicioPlan.EsModuloPermitido(modulo))
                {
                    return null;
                }

                // Plan con acceso extendido: sync con nube
                return "nube";
            }

            // Sin servicio de plan configurado: sincronizar con nube
            return "nube";
        }

        /// <summary>
        /// Returns the order id, which is generated when the caller left it empty. Both the order
        /// and the detail objects passed in are changed in place (ids and OrdenId), and those
        /// changes stay on the objects even if the transaction is rolled back.
        /// </summary>
        public async Task<string> RegistrarOrdenAsync(OrdenCompra orden, IEnumerable<DetalleOrdenCompra> detalles)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            // Everything below runs in this transaction, including the queued sync event, so no
            // event can exist without its order.
            using var tx = await conexion.BeginTransactionAsync();
            try
            {
                // A missing id becomes a GUID with no dashes, 32 hex characters; an id the caller
                // supplies is kept as given.
                if (string.IsNullOrEmpty(orden.OrdenId))
                    orden.OrdenId = Guid.NewGuid().ToString("N");

                // The SQL Server form also writes usuario_id and the unit total; the other form
                // stores only total_centavos. Both forms take the same parameter object.
                var sqlOrden = _conexion.Motor == TipoMotorBd.SqlServer
                    ? @"INSERT INTO compras_ordenes (
                        orden_id, negocio_id, sucursal_id, proveedor_id, usuario_id, folio,
                        total, total_centavos, fecha_compra, estado, notas, creado_en
                    ) VALUES (
                        @OrdenId, @NegocioId, @SucursalId, @ProveedorId, @UsuarioId, @Folio,
                        @Total, @TotalCentavos, @FechaCompra, @Estado, @Notas, @CreadoEn
                    );"
                    : @"INSERT INTO compras_ordenes (
                        orden_id, negocio_id, sucursal_id, proveedor_id, folio,
                        total_centavos, fecha_compra, estado, notas, creado_en
                    ) VALUES (
                        @OrdenId, @NegocioId, @SucursalId, @ProveedorId, @Folio,
                        @TotalCentavos, @FechaCompra, @Estado, @Notas, @CreadoEn
                    );";

                // Total is derived from the cents with decimal division, so 12345 cents becomes
                // 123.45 exactly; a blank or whitespace UsuarioId is stored as NULL rather than as
                // text.
                var paramsO = new
                {
                    orden.OrdenId,
                    orden.NegocioId,
                    orden.SucursalId,
                    orden.ProveedorId,
                    UsuarioId = !string.IsNullOrWhiteSpace(orden.UsuarioId) ? orden.UsuarioId : null,
                    orden.Folio,
                    Total = orden.TotalCentavos / 100m,
                    orden.TotalCentavos,
                    orden.FechaCompra,
                    orden.Estado,
                    orden.Notas,
                    CreadoEn = DateTime.UtcNow
                };

                // The header is inserted before the line items, so each detail row's orden_id can
                // point to an existing order.
                await conexion.ExecuteAsync(sqlOrden, paramsO, transaction: tx);

                // The enumeration is materialized once, so the same detail objects that receive
                // ids here are the ones serialized into the sync payload.
                var listaDetalles = detalles.ToList();
                foreach (var detalle in listaDetalles)
                {
                    if (string.IsNullOrEmpty(detalle.DetalleId))
                        detalle.DetalleId = Guid.NewGuid().ToString("N");

                    // Each line item is tied to this order whatever OrdenId it carried on arrival.
                    detalle.OrdenId = orden.OrdenId;

                    var sqlDetalle = @"
                INSERT INTO compras_detalle (
                    detalle_id, orden_id, producto_id, cantidad,
                    costo_unitario_centavos, subtotal_centavos,
                    empaque_compra, cantidad_por_empaque, cantidad_empaques
                ) VALUES (
                    @DetalleId, @OrdenId, @ProductoId, @Cantidad,
                    @CostoUnitarioCentavos, @SubtotalCentavos,
                    @EmpaqueCompra, @CantidadPorEmpaque, @CantidadEmpaques
                );";

                    // The detail object itself is the parameter source; its property names must
                    // match the @ names in the statement.
                    await conexion.ExecuteAsync(sqlDetalle, detalle, transaction: tx);
                }

                // No destination means no event, but the order is still saved.
                var destino = ObtenerDestinoSyncActual("compras");
                if (!string.IsNullOrEmpty(destino))
                {
                    // The payload holds the order and its details with the ids assigned above, so
                    // the receiving side sees the final keys.
                    var payload = System.Text.Json.JsonSerializer.Serialize(new { orden, detalles = listaDetalles });
                    await Helpers.HelperSyncPendientes.EncolarEventoAsync(
                        conexion, tx, "compra_creada", "compras_ordenes", orden.OrdenId, payload, destino);
                }

                await tx.CommitAsync();
                return orden.OrdenId;
            }
            catch
            {
                // Undoes the header, the line items and the event together, then rethrows the
                // original exception to the caller.
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Orders for one business and branch, newest purchase date first, capped at limite rows;
        /// soft-deleted orders are left out.
        /// </summary>
        public async Task<IEnumerable<DtoResumenCompra>> ListarHistorialComprasAsync(string negocioId, string sucursalId, int limite = 100)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // The LEFT JOIN to details and the GROUP BY let COUNT give the number of line items
            // per order; an order with no details shows 0 because COUNT skips the NULL detail_id.
            // The total is turned from cents into units rounded to two decimals, for example 9999
            // cents becomes 99.99.
            var sql = @"
            SELECT o.orden_id AS OrdenId,
                   o.folio AS Folio,
                   o.proveedor_id AS ProveedorId,
                   COALESCE(p.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                   ROUND(CAST(o.total_centavos AS DOUBLE PRECISION) / 100.0, 2) AS Total,
                   o.fecha_compra AS FechaCompra,
                   o.estado AS Estado,
                   o.notas AS Notas,
                   COUNT(d.detalle_id) AS CantidadPartidas
            FROM compras_ordenes o
            LEFT JOIN compras_proveedores p ON o.proveedor_id = p.proveedor_id
            LEFT JOIN compras_detalle d ON o.orden_id = d.orden_id
            WHERE o.negocio_id = @NegocioId AND o.sucursal_id = @SucursalId AND o.eliminado_en IS NULL
            GROUP BY o.orden_id, o.folio, o.proveedor_id, p.razon_social, o.total_centavos, o.fecha_compra, o.estado, o.notas
            ORDER BY o.fecha_compra DESC
            ROWS @Limite;";

            return await conexion.QueryAsync<DtoResumenCompra>(sql, new
            {
                NegocioId = negocioId,
                SucursalId = sucursalId,
                Limite = limite
            });
        }

        /// <summary>
        /// Returns null both when the id does not exist and when the order is soft-deleted.
        /// </summary>
        public async Task<OrdenCompra?> ObtenerOrdenPorIdAsync(string ordenId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // Unaliased columns such as folio, estado and notas rely on Dapper matching column
            // names to property names without regard to case.
            var sql = @"
            SELECT orden_id AS OrdenId, negocio_id AS NegocioId, sucursal_id AS SucursalId,
                   proveedor_id AS ProveedorId, folio, total_centavos AS TotalCentavos,
                   fecha_compra AS FechaCompra, estado, notas,
                   creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM compras_ordenes
            WHERE orden_id = @OrdenId AND eliminado_en IS NULL;";

            return await conexion.QueryFirstOrDefaultAsync<OrdenCompra>(sql, new { OrdenId = ordenId });
        }

        /// <summary>
        /// Raw line items of one order in cents; this query does not check whether the order itself
        /// is soft-deleted.
        /// </summary>
        public async Task<IEnumerable<DetalleOrdenCompra>> ObtenerDetallesOrdenAsync(string ordenId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"
            SELECT detalle_id AS DetalleId, orden_id AS OrdenId, producto_id AS ProductoId,
                   CAST(cantidad AS DOUBLE PRECISION) AS Cantidad,
                   costo_unitario_centavos AS CostoUnitarioCentavos,
                   subtotal_centavos AS SubtotalCentavos,
                   empaque_compra AS EmpaqueCompra,
                   cantidad_por_empaque AS CantidadPorEmpaque,
                   cantidad_empaques AS CantidadEmpaques
            FROM compras_detalle
            WHERE orden_id = @OrdenId;";

            return await conexion.QueryAsync<DetalleOrdenCompra>(sql, new { OrdenId = ordenId });
        }

        public async Task<IEnumerable<DtoDetalleOrdenCompra>> ObtenerDetallesConProductoAsync(string ordenId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // LEFT JOINs keep every line item even when its product, unit or taxes are missing:
            // the name falls back to "Producto sin nombre", the unit to its key, then its name,
            // then the product's own unit text, then an empty string, and both tax percentages
            // fall back to 0.
            var sql = @"
            SELECT d.detalle_id AS DetalleId,
                   d.orden_id AS OrdenId,
                   d.producto_id AS ProductoId,
                   COALESCE(p.nombre, 'Producto sin nombre') AS ProductoNombre,
                   p.codigo_barras AS CodigoBarras,
                   p.unidad_id AS UnidadId,
                   COALESCE(u.clave, u.nombre, p.unidad, '') AS UnidadBase,
                   p.es_granel AS EsGranel,
                   CAST(d.cantidad AS DOUBLE PRECISION) AS Cantidad,
                   ROUND(CAST(d.costo_unitario_centavos AS DOUBLE PRECISION) / 100.0, 2) AS CostoUnitario,
                   ROUND(CAST(d.subtotal_centavos AS DOUBLE PRECISION) / 100.0, 2) AS Subtotal,
                   d.empaque_compra AS EmpaqueCompra,
                   d.cantidad_por_empaque AS CantidadPorEmpaque,
                   d.cantidad_empaques AS CantidadEmpaques,
                   CAST(COALESCE(ic.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoCompraPorcentaje,
                   CAST(COALESCE(ieps.porcentaje, 0) AS DOUBLE PRECISION) AS ImpuestoIepsPorcentaje
            FROM compras_detalle d
            LEFT JOIN catalogo_productos p ON d.producto_id = p.producto_id
            LEFT JOIN catalogo_unidades_medida u ON p.unidad_id = u.unidad_id
            LEFT JOIN config_impuestos ic ON p.impuesto_compra_id = ic.impuesto_id
            LEFT JOIN config_impuestos ieps ON p.impuesto_ieps_id = ieps.impuesto_id
            WHERE d.orden_id = @OrdenId;";

            return await conexion.QueryAsync<DtoDetalleOrdenCompra>(sql, new { OrdenId = ordenId });
        }

        /// <summary>
        /// Changes only status, notes and the modification time; the order is matched by id alone,
        /// and the result is true when at least one row changed.
        /// </summary>
        public async Task<bool> ActualizarEstadoOrdenAsync(string ordenId, string nuevoEstado, string? notasActualizadas = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // COALESCE keeps the stored notes when notasActualizadas is null, so status can be
            // changed without erasing them.
            var sql = @"
            UPDATE compras_ordenes
            SET estado = @NuevoEstado,
                notas = COALESCE(@Notas, notas),
                modificado_en = @ModificadoEn
            WHERE orden_id = @OrdenId;";

            var filasAfectadas = await conexion.ExecuteAsync(sql, new
            {
                OrdenId = ordenId,
                NuevoEstado = nuevoEstado,
                Notas = notasActualizadas,
                ModificadoEn = DateTime.UtcNow
            });

            return filasAfectadas > 0;
        }

        /// <summary>
        /// Returns false, writing nothing, when no order has this id. Otherwise the header is
        /// overwritten and the line items are replaced entirely. Business, branch and creation time
        /// are not touched.
        /// </summary>
        public async Task<bool> ActualizarOrdenYDetallesAsync(OrdenCompra orden, IEnumerable<DetalleOrdenCompra> detalles)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = await conexion.BeginTransactionAsync();
            try
            {
                var sqlOrden = @"
                UPDATE compras_ordenes
                SET proveedor_id = @ProveedorId,
                    folio = @Folio,
                    total = @Total,
                    total_centavos = @TotalCentavos,
                    fecha_compra = @FechaCompra,
                    estado = @Estado,
                    notas = @Notas,
                    modificado_en = @ModificadoEn
                WHERE orden_id = @OrdenId;";

                var paramsO = new
                {
                    orden.OrdenId,
                    orden.ProveedorId,
                    orden.Folio,
                    Total = orden.TotalCentavos / 100m,
                    orden.TotalCentavos,
                    orden.FechaCompra,
                    orden.Estado,
                    orden.Notas,
                    ModificadoEn = DateTime.UtcNow
                };

                // Zero affected rows means the order does not exist; the transaction is rolled
                // back and no sync event is queued.
                var filas = await conexion.ExecuteAsync(sqlOrden, paramsO, transaction: tx);
                if (filas == 0)
                {
                    await tx.RollbackAsync();
                    return false;
                }

                // The old lines are removed first, so the list passed in becomes the complete set;
                // any line left out of it is deleted.
                await conexion.ExecuteAsync(
                    "DELETE FROM compras_detalle WHERE orden_id = @OrdenId;",
                    new { orden.OrdenId }, transaction: tx);

                var listaDetalles = detalles.ToList();
                foreach (var detalle in listaDetalles)
                {
                    // Lines that keep their DetalleId are reinserted with the same id after the
                    // delete, so callers can keep referring to them.
                    if (string.IsNullOrEmpty(detalle.DetalleId))
                        detalle.DetalleId = Guid.NewGuid().ToString("N");

                    detalle.OrdenId = orden.OrdenId;

                    var sqlDetalle = @"
                INSERT INTO compras_detalle (
                    detalle_id, orden_id, producto_id, cantidad,
                    costo_unitario_centavos, subtotal_centavos,
                    empaque_compra, cantidad_por_empaque, cantidad_empaques
                ) VALUES (
                    @DetalleId, @OrdenId, @ProductoId, @Cantidad,
                    @CostoUnitarioCentavos, @SubtotalCentavos,
                    @EmpaqueCompra, @CantidadPorEmpaque, @CantidadEmpaques
                );";

                    await conexion.ExecuteAsync(sqlDetalle, detalle, transaction: tx);
                }

                var destino = ObtenerDestinoSyncActual("compras");
                if (!string.IsNullOrEmpty(destino))
                {
                    var payload = System.Text.Json.JsonSerializer.Serialize(new { orden, detalles = listaDetalles });
                    // Same destination rule as for registration, but with its own event name so
                    // the receiver can tell an update from a creation.
                    await Helpers.HelperSyncPendientes.EncolarEventoAsync(
                        conexion, tx, "compra_actualizada", "compras_ordenes", orden.OrdenId, payload, destino);
                }

                await tx.CommitAsync();
                return true;
            }
            catch
            {
                await tx.RollbackAsync();
                throw;
            }
        }

        /// <summary>
        /// Products whose stock in the branch is at or below a positive minimum, optionally limited
        /// to one supplier, with a suggested quantity to buy.
        /// </summary>
        public async Task<IEnumerable<DtoSugerenciaAbastecimiento>> ObtenerProductosBajoStockPorProveedorAsync(string negocioId, string sucursalId, string? proveedorId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // The supplier condition is added to the text only when a supplier is given; the
            // ProveedorId parameter is sent either way, so it has no effect when the condition is
            // absent.
            var filtroProveedor = string.IsNullOrWhiteSpace(proveedorId)
                ? string.Empty
                : "AND p.proveedor_id = @ProveedorId";

            // The INNER JOIN drops products with no stock row in this branch. Inactive, deleted
            // and service products are excluded, and products with a zero minimum never appear.
            // Sorting by stock minus minimum puts the largest shortfall first, then name. A NULL
            // maximum becomes twice the minimum, and precio_costo is treated as cents.
            var sql = $@"
            SELECT p.producto_id AS ProductoId,
                   p.nombre AS Nombre,
                   p.codigo_barras AS CodigoBarras,
                   p.proveedor_id AS ProveedorId,
                   COALESCE(pr.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                   CAST(s.cantidad AS DOUBLE PRECISION) AS StockActual,
                   CAST(s.cantidad_min AS DOUBLE PRECISION) AS StockMinimo,
                   CAST(COALESCE(s.cantidad_max, s.cantidad_min * 2) AS DOUBLE PRECISION) AS StockMaximo,
                   ROUND(CAST(p.precio_costo AS DOUBLE PRECISION) / 100.0, 2) AS CostoUnitario
            FROM catalogo_productos p
            INNER JOIN inventario_stock s ON p.producto_id = s.producto_id AND s.sucursal_id = @SucursalId
            LEFT JOIN compras_proveedores pr ON p.proveedor_id = pr.proveedor_id
            WHERE p.negocio_id = @NegocioId
              AND p.eliminado_en IS NULL
              AND p.activo = 1
              AND p.es_servicio = 0
              AND s.cantidad <= s.cantidad_min
              AND s.cantidad_min > 0
              {filtroProveedor}
            ORDER BY (s.cantidad - s.cantidad_min) ASC, p.nombre ASC;";

            var datos = await conexion.QueryAsync<DtoSugerenciaAbastecimientoSql>(sql, new
            {
                NegocioId = negocioId,
                SucursalId = sucursalId,
                ProveedorId = proveedorId
            });

            // Worked examples: minimum 10, stock 4 and maximum 20 suggest 16. A maximum equal to
            // the minimum, say 5 and 5 with stock 5, is raised to 10 and suggests 5. Minimum 1,
            // maximum 1.5 and stock 1 give 0.5, which is raised to the floor of 1.
            return datos.Select(r =>
            {
                var minimo = (decimal)r.StockMinimo;
                var actual = (decimal)r.StockActual;
                var maximo = (decimal)r.StockMaximo;
                // Makes sure the target is above the minimum; because the minimum is always
                // positive here, the target ends up above the current stock.
                if (maximo <= minimo) maximo = minimo * 2;
                var sugerido = Math.Max(1m, maximo - actual);

                return new DtoSugerenciaAbastecimiento
                {
                    ProductoId = r.ProductoId,
                    Nombre = r.Nombre,
                    CodigoBarras = r.CodigoBarras,
                    ProveedorId = r.ProveedorId,
                    ProveedorNombre = r.ProveedorNombre,
                    StockActual = actual,
                    StockMinimo = minimo,
                    StockMaximo = maximo,
                    CantidadSugerida = sugerido,
                    CostoUnitario = (decimal)r.CostoUnitario
                };
            }).ToList();
        }

        /// <summary>
        /// Builds a proposal such as "COM-S01-000042": a prefix, the branch prefix, and one more
        /// than the highest number in use. Nothing is reserved; the value is only checked against
        /// the folios stored at the time of the call.
        /// </summary>
        public async Task<string> ObtenerSiguienteFolioSugeridoAsync(string negocioId, string sucursalId, string prefijo = "COM")
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // A blank prefix falls back to "COM", and any other prefix is trimmed and upper-cased,
            // so " com " and "COM" give the same folio.
            var prefijoLimpio = string.IsNullOrWhiteSpace(prefijo) ? "COM" : prefijo.Trim().ToUpperInvariant();

            // Obtener el prefijo de la sucursal para formar el consecutivo local
            var prefijoSucursal = "S01";
            // With a branch id the branch's own prefix is used; without one, the main branch's
            // prefix is used. Either lookup falls back to "S01" when it finds no row or a NULL
            // value.
            if (!string.IsNullOrWhiteSpace(sucursalId))
            {
                prefijoSucursal = await conexion.ExecuteScalarAsync<string?>(
                    "SELECT prefijo FROM config_sucursales WHERE sucursal_id = @sucursalId ROWS 1;",
                    new { sucursalId }) ?? "S01";
            }
            else
            {
                prefijoSucursal = await conexion.ExecuteScalarAsync<string?>(
                    "SELECT prefijo FROM config_sucursales WHERE es_principal = 1 ROWS 1;") ?? "S01";
            }

            var prefijoCompleto = prefijoLimpio + "-" + prefijoSucursal + "-";

            // Buscar todos los folios existentes de la sucursal que coincidan con el prefijo
            var folios = await conexion.QueryAsync<string>(@"
            SELECT folio 
            FROM compras_ordenes 
            WHERE sucursal_id = @sucursalId 
              AND folio STARTING WITH @prefijoCompleto
              AND eliminado_en IS NULL;",
                new { sucursalId, prefijoCompleto });

            // The number is read from the last dash-separated part, so a dash inside the prefix
            // does no harm. Folios whose last part is not an integer, such as "COM-S01-12A", are
            // ignored, and with no numeric folios the count starts at 1.
            var maxConsecutivo = 0;
            foreach (var fol in folios)
            {
                if (string.IsNullOrWhiteSpace(fol))
                    continue;

                var partes = fol.Split('-');
                if (int.TryParse(partes[partes.Length - 1], out int consecutivo))
                {
                    if (consecutivo > maxConsecutivo)
                        maxConsecutivo = consecutivo;
                }
            }

            var siguienteNumero = maxConsecutivo + 1;
            // D6 pads to six digits, so 42 becomes "000042"; values past 999999 simply get more
            // digits.
            var folioPropuesto = $"{prefijoCompleto}{siguienteNumero:D6}";

            // Verificar de forma segura que no exista en conflicto y si existe, seguir incrementando
            while (await ExisteFolioAsync(folioPropuesto, negocioId, sucursalId))
            {
                // Each check opens its own connection; the loop ends at the first folio that
                // ExisteFolioAsync reports as free in this branch.
                siguienteNumero++;
                folioPropuesto = $"{prefijoCompleto}{siguienteNumero:D6}";
            }

            return folioPropuesto;
        }

        /// <summary>
        /// Blank folios count as not existing and never reach the database. The match is on branch
        /// and the trimmed folio, and soft-deleted orders do not count.
        /// </summary>
        public async Task<bool> ExisteFolioAsync(string folio, string negocioId, string sucursalId)
        {
            if (string.IsNullOrWhiteSpace(folio))
                return false;

            using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"
            SELECT COUNT(1) 
            FROM compras_ordenes 
            WHERE sucursal_id = @sucursalId 
              AND folio = @folio 
              AND eliminado_en IS NULL;";

            var count = await conexion.ExecuteScalarAsync<int>(sql, new { sucursalId, folio = folio.Trim() });
            return count > 0;
        }

        /// <summary>
        /// Purchase history of one product in a branch, newest order first, capped at limite rows;
        /// line items whose order is deleted or missing are left out by the inner join and the
        /// eliminado_en filter.
        /// </summary>
        public async Task<IEnumerable<DtoHistorialCompraProducto>> ObtenerComprasPorProductoAsync(string negocioId, string sucursalId, string productoId, int limite = 50)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"
            SELECT o.orden_id AS OrdenId,
                   o.folio AS Folio,
                   o.fecha_compra AS FechaCompra,
                   COALESCE(p.razon_social, 'Sin Proveedor') AS ProveedorNombre,
                   CAST(d.cantidad AS DOUBLE PRECISION) AS Cantidad,
                   ROUND(CAST(d.costo_unitario_centavos AS DOUBLE PRECISION) / 100.0, 2) AS CostoUnitario,
                   ROUND(CAST(d.subtotal_centavos AS DOUBLE PRECISION) / 100.0, 2) AS Subtotal,
                   o.estado AS Estado
            FROM compras_detalle d
            JOIN compras_ordenes o ON d.orden_id = o.orden_id
            LEFT JOIN compras_proveedores p ON o.proveedor_id = p.proveedor_id
            WHERE o.negocio_id = @NegocioId
              AND o.sucursal_id = @SucursalId
              AND d.producto_id = @ProductoId
              AND o.eliminado_en IS NULL
            ORDER BY o.fecha_compra DESC
            ROWS @Limite;";

            var datos = await conexion.QueryAsync<DtoHistorialCompraProductoSql>(sql, new
            {
                NegocioId = negocioId,
                SucursalId = sucursalId,
                ProductoId = productoId,
                Limite = limite
            });

            // The SQL returns doubles, which are converted to decimal here so callers get the same
            // numeric type as the other DTOs.
            return datos.Select(d => new DtoHistorialCompraProducto
            {
                OrdenId = d.OrdenId,
                Folio = d.Folio,
                FechaCompra = d.FechaCompra,
                ProveedorNombre = d.ProveedorNombre,
                Cantidad = Convert.ToDecimal(d.Cantidad),
                CostoUnitario = Convert.ToDecimal(d.CostoUnitario),
                Subtotal = Convert.ToDecimal(d.Subtotal),
                Estado = d.Estado
            }).ToList();
        }

        /// <summary>
        /// Receives the DOUBLE PRECISION columns of the product history query as doubles before
        /// they are converted to decimal.
        /// </summary>
        private sealed class DtoHistorialCompraProductoSql
        {
            public string OrdenId { get; set; } = string.Empty;
            public string Folio { get; set; } = string.Empty;
            public DateTime FechaCompra { get; set; }
            public string ProveedorNombre { get; set; } = string.Empty;
            public double Cantidad { get; set; }
            public double CostoUnitario { get; set; }
            public double Subtotal { get; set; }
            public string Estado { get; set; } = string.Empty;
        }

        /// <summary>
        /// Receives the reorder query as doubles; the maximum may still be at or below the minimum
        /// and is corrected afterwards in C#.
        /// </summary>
        private sealed class DtoSugerenciaAbastecimientoSql
        {
            public string ProductoId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
            public string? CodigoBarras { get; set; }
            public string? ProveedorId { get; set; }
            public string ProveedorNombre { get; set; } = string.Empty;
            public double StockActual { get; set; }
            public double StockMinimo { get; set; }
            public double StockMaximo { get; set; }
            public double CostoUnitario { get; set; }
        }
    }
}
