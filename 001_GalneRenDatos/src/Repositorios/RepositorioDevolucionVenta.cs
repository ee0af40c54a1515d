/*
 * Reads and records refunds of sales tickets over a Firebird connection through Dapper. The read
 * methods fetch refund headers joined to the ticket folio, user name and, in most queries, client
 * name. Single lookups and the per-ticket list then load each refund's line items on the same open
 * connection. RegistrarDevolucionAsync does the write in one transaction: it locks each ticket
 * line and checks its remaining returnable quantity, inserts the cash movement, refund header and
 * lines, puts stock back (expanding recipe products into their ingredients), logs inventory
 * movements and updates the ticket status. Sync events are queued inside that transaction only
 * when ObtenerDestinoSyncActual returns a target; a failed check or any exception rolls everything
 * back.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Utilidades;
using static GalneRen.Nucleo.Dominio.Enumeraciones.EnumExtensiones;
namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Repositorio de lectura y escritura de devoluciones de venta (reembolsos) en Firebird.
    /// Centraliza las consultas de recuperación y registra cada devolución en una sola transacción.
    /// </summary>
    public class RepositorioDevolucionVenta : IRepositorioDevolucionVenta
    {
        /// <summary>
        /// Connection factory; each public method opens its own connection from it and disposes it
        /// before returning.
        /// </summary>
        private readonly IConexionBD _conexion;
        /// <summary>
        /// Optional; when null, the LAN-client checks in ObtenerDestinoSyncActual are skipped and
        /// the choice falls to the plan service or the default.
        /// </summary>
        private readonly IServicioEstadoConexion? _servicioEstado;
        /// <summary>
        /// Optional; when null, no cloud or module restriction applies and cloud sync is assumed.
        /// </summary>
        private readonly IServicioPlanNube? _servicioPlan;

        /// <summary>
        /// Only the connection is needed; without the two services every write queues its events
        /// for the "nube" target.
        /// </summary>
        public RepositorioDevolucionVenta(IConexionBD conexion, IServicioEstadoConexion? servicioEstado = null, IServicioPlanNube? servicioPlan = null)
        {
            _conexion = conexion;
            _servicioEstado = servicioEstado;
            _servicioPlan = servicioPlan;
        }

        /// <summary>
        /// Returns the sync target for a module, or null to skip queueing. A connected LAN client
        /// gets "servidor_lan" whatever the plan says. A disconnected LAN client gets null.
        /// Otherwise the plan service, if present, can veto with null, and the fallback is "nube".
        /// </summary>
        private string? ObtenerDestinoSyncActual(string modulo = "cortes")
        {
            // 1. Modo Cliente LAN conectado a Servidor
            if (_servicioEstado != null && _servicioEstado.EsClienteLan && _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
                return "servidor_lan";
            
            // 2. Modo Cliente LAN desconectado: no encolar eventos de sincronización de nube
            if (_servicioEstado != null && _servicioEstado.EsClienteLan)
                return null;

            // 3. Modo Autenticado (o independiente con plan): aplicar restricciones de nube y módulos
            if (_servicioPlan != null)
            {
                // Cloud sync turned off for the plan means no event is queued, even though the
                // local write still commits.
                if (!_servicioPlan.EstaSincronizacionNubeHabilitada)
                    return null;

                // A plan can allow cloud sync in general and still exclude a single module such as
                // "ventas" or "cortes".
                if (!_servicioPlan.EsModuloPermitido(modulo))
                    return null;
            }
            
            return "nube";
        }

        /// <summary>
        /// Looks up one refund by its id and attaches its line items; a blank id returns null
        /// without opening a connection.
        /// </summary>
        public async Task<DevolucionVenta?> ObtenerPorIdAsync(string devolucionId)
        {
            if (string.IsNullOrWhiteSpace(devolucionId))
                return null;

            await using var conexion = await _conexion.AbrirConexionAsync();

            // LEFT JOINs keep the refund even when the ticket, user or client row is missing; the
            // joined names then come back null. The client is reached only through the ticket, so
            // no ticket also means no client name.
            const string sql = @"
            SELECT 
                d.devolucion_id       AS DevolucionId,
                d.negocio_id          AS NegocioId,
                d.sucursal_id         AS SucursalId,
                d.caja_id             AS CajaId,
                d.usuario_id          AS UsuarioId,
                d.ticket_id           AS TicketId,
                d.folio               AS Folio,
                d.total_reembolsado   AS TotalReembolsado,
                d.metodo_reembolso    AS MetodoReembolso,
                d.motivo              AS Motivo,
                d.movimiento_caja_id  AS MovimientoCajaId,
                d.creado_en           AS CreadoEn,
                vt.folio              AS FolioTicket,
                u.nombre              AS UsuarioNombre,
                c.nombre              AS ClienteNombre
            FROM ventas_devoluciones d
            LEFT JOIN ventas_tickets vt ON d.ticket_id = vt.ticket_id
            LEFT JOIN auth_usuarios u ON d.usuario_id = u.usuario_id
            LEFT JOIN clientes_clientes c ON vt.cliente_id = c.cliente_id
            WHERE d.devolucion_id = @devolucionId;";

            // Column aliases match DevolucionVenta property names, which is how Dapper maps the
            // columns.
            var dev = await conexion.QueryFirstOrDefaultAsync<DevolucionVenta>(sql, new { devolucionId });

            if (dev != null)
            {
                // Reuses the open connection for the detail query rather than opening a second
                // one.
                dev.Partidas = (await ObtenerDetallesPorDevolucionIdAsync(conexion, dev.DevolucionId)).ToList();
            }

            return dev;
        }

        /// <summary>
        /// Looks up a refund by folio, ignoring surrounding spaces and letter case, optionally
        /// within a single branch.
        /// </summary>
        public async Task<DevolucionVenta?> ObtenerPorFolioAsync(string folio, string? sucursalId = null)
        {
            if (string.IsNullOrWhiteSpace(folio))
                return null;

            await using var conexion = await _conexion.AbrirConexionAsync();

            // The folio match trims and upper-cases both sides, so " dv-001 " matches "DV-001". A
            // null sucursalId makes the branch condition true for every row. If several rows
            // match, QueryFirstOrDefault keeps the first one the database returns.
            const string sql = @"
            SELECT 
                d.devolucion_id       AS DevolucionId,
                d.negocio_id          AS NegocioId,
                d.sucursal_id         AS SucursalId,
                d.caja_id             AS CajaId,
                d.usuario_id          AS UsuarioId,
                d.ticket_id           AS TicketId,
                d.folio               AS Folio,
                d.total_reembolsado   AS TotalReembolsado,
                d.metodo_reembolso    AS MetodoReembolso,
                d.motivo              AS Motivo,
                d.movimiento_caja_id  AS MovimientoCajaId,
                d.creado_en           AS CreadoEn,
                vt.folio              AS FolioTicket,
                u.nombre              AS UsuarioNombre,
                c.nombre              AS ClienteNombre
            FROM ventas_devoluciones d
            LEFT JOIN ventas_tickets vt ON d.ticket_id = vt.ticket_id
            LEFT JOIN auth_usuarios u ON d.usuario_id = u.usuario_id
            LEFT JOIN clientes_clientes c ON vt.cliente_id = c.cliente_id
            WHERE UPPER(TRIM(d.folio)) = UPPER(TRIM(@folio))
              AND (@sucursalId IS NULL OR d.sucursal_id = @sucursalId);";

            var dev = await conexion.QueryFirstOrDefaultAsync<DevolucionVenta>(sql, new { folio, sucursalId });

            if (dev != null)
            {
                dev.Partidas = (await ObtenerDetallesPorDevolucionIdAsync(conexion, dev.DevolucionId)).ToList();
            }

            return dev;
        }

        /// <summary>
        /// Lists every refund of a ticket in creation order, with line items; a blank ticket id
        /// returns an empty array.
        /// </summary>
        public async Task<IReadOnlyList<DevolucionVenta>> ListarPorTicketIdAsync(string ticketId)
        {
            if (string.IsNullOrWhiteSpace(ticketId))
                return Array.Empty<DevolucionVenta>();

            await using var conexion = await _conexion.AbrirConexionAsync();

            // This query leaves out the client join, so ClienteNombre stays unset on these
            // results.
            const string sql = @"
            SELECT 
                d.devolucion_id       AS DevolucionId,
                d.negocio_id          AS NegocioId,
                d.sucursal_id         AS SucursalId,
                d.caja_id             AS CajaId,
                d.usuario_id          AS UsuarioId,
                d.ticket_id           AS TicketId,
                d.folio               AS Folio,
                d.total_reembolsado   AS TotalReembolsado,
                d.metodo_reembolso    AS MetodoReembolso,
                d.motivo              AS Motivo,
                d.movimiento_caja_id  AS MovimientoCajaId,
                d.creado_en           AS CreadoEn,
                vt.folio              AS FolioTicket,
                u.nombre              AS UsuarioNombre
            FROM ventas_devoluciones d
            LEFT JOIN ventas_tickets vt ON d.ticket_id = vt.ticket_id
            LEFT JOIN auth_usuarios u ON d.usuario_id = u.usuario_id
            WHERE d.ticket_id = @ticketId
            ORDER BY d.creado_en ASC;";

            // Materialised into a list so the loop below can run further queries on the same
            // connection.
            var lista = (await conexion.QueryAsync<DevolucionVenta>(sql, new { ticketId })).ToList();

            // Obtener partidas reembolsadas para cada devolución
            foreach (var dev in lista)
            {
                // One detail query per refund, so a ticket with N refunds costs N+1 round trips.
                dev.Partidas = (await ObtenerDetallesPorDevolucionIdAsync(conexion, dev.DevolucionId)).ToList();
            }

            return lista;
        }

        /// <summary>
        /// Lists a branch's most recent refunds, newest first, with optional UTC date bounds; line
        /// items are not loaded here.
        /// </summary>
        public async Task<IReadOnlyList<DevolucionVenta>> ListarPorSucursalAsync(
            string sucursalId,
            DateTime? desdeUtc = null,
            DateTime? hastaUtc = null,
            int limite = 100)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // The int limite is placed straight into Firebird's FIRST clause, because the row cap
            // is written into the text and not passed as a parameter; with the default it reads
            // FIRST 100.
            string sql = $@"
            SELECT FIRST {limite}
                d.devolucion_id       AS DevolucionId,
                d.negocio_id          AS NegocioId,
                d.sucursal_id         AS SucursalId,
                d.caja_id             AS CajaId,
                d.usuario_id          AS UsuarioId,
                d.ticket_id           AS TicketId,
                d.folio               AS Folio,
                d.total_reembolsado   AS TotalReembolsado,
                d.metodo_reembolso    AS MetodoReembolso,
                d.motivo              AS Motivo,
                d.movimiento_caja_id  AS MovimientoCajaId,
                d.creado_en           AS CreadoEn,
                vt.folio              AS FolioTicket,
                u.nombre              AS UsuarioNombre,
                c.nombre              AS ClienteNombre
            FROM ventas_devoluciones d
            LEFT JOIN ventas_tickets vt ON d.ticket_id = vt.ticket_id
            LEFT JOIN auth_usuarios u ON d.usuario_id = u.usuario_id
            LEFT JOIN clientes_clientes c ON vt.cliente_id = c.cliente_id
            WHERE d.sucursal_id = @sucursalId ";

            // Each bound is appended only when supplied, and both are inclusive. For example,
            // passing only hastaUtc keeps every refund up to that instant.
            if (desdeUtc.HasValue) sql += " AND d.creado_en >= @desdeUtc ";
            if (hastaUtc.HasValue) sql += " AND d.creado_en <= @hastaUtc ";

            // ORDER BY must come after the optional filters, so it is appended last.
            sql += " ORDER BY d.creado_en DESC;";

            // The date parameters are always sent; when a value is null the SQL never references
            // it.
            var lista = await conexion.QueryAsync<DevolucionVenta>(sql, new { sucursalId, desdeUtc, hastaUtc });

            return lista.ToList();
        }

        /// <summary>
        /// Records a cash refund atomically and returns a summary or a failure code. Callers supply
        /// every id (refund, detail lines, cash movement) and the single UTC timestamp stamped on
        /// all inserted rows.
        /// </summary>
        public async Task<ResultadoOperacion<DtoResultadoDevolucionVenta>> RegistrarDevolucionAsync(
            DevolucionVenta devolucion,
            IReadOnlyList<DevolucionVentaDetalle> partidas,
            MovimientoCaja? movimientoCaja,
            DateTime ahoraUtc)
        {
            // Refunds are paid only in cash here, so a missing cash movement fails with
            // DATOS_INVALIDOS before any connection is opened.
            if (movimientoCaja is null)
            {
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                    "La devolución en efectivo requiere un movimiento de caja asociado.",
                    "DATOS_INVALIDOS");
            }

            await using var conexion = await _conexion.AbrirConexionAsync();
            // Every statement below takes this transaction, so the cash movement, refund, stock
            // changes, ticket status and sync events commit or roll back together.
            await using var transaccion = await conexion.BeginTransactionAsync();

            try
            {
                // 1. Validar cantidades disponibles de las partidas en BD (estado en tiempo real bajo lock de transacción)
                foreach (var partida in partidas)
                {
                    // Reads the quantity sold on the ticket line and the sum already refunded for
                    // it, with Firebird's WITH LOCK on the line row. That holds the row until the
                    // transaction ends, so two concurrent refunds of the same line cannot both
                    // pass this check.
                    const string sqlValidar = @"
                SELECT 
                    d.cantidad AS CantidadVendida,
                    COALESCE((SELECT SUM(dd.cantidad) 
                              FROM ventas_devoluciones_detalle dd 
                              WHERE dd.detalle_ticket_id = d.detalle_id), 0) AS CantidadYaDevuelta
                FROM ventas_detalle d
                WHERE d.detalle_id = @DetalleTicketId
                WITH LOCK;";

                    // No row means the detail id does not exist; the refund stops there with
                    // DATOS_INVALIDOS.
                    var validacion = await conexion.QueryFirstOrDefaultAsync<DtoValidacionPartidaSql>(sqlValidar, new
                    {
                        DetalleTicketId = partida.DetalleTicketId
                    }, transaccion);

                    if (validacion == null)
                    {
                        await transaccion.RollbackAsync();
                        return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                            $"La partida con id '{partida.DetalleTicketId}' no existe en el ticket.",
                            "DATOS_INVALIDOS");
                    }

                    // The two values come back as object because their provider type can vary;
                    // AConvertirDecimal turns them into decimals, with null counting as zero.
                    decimal cantVendida = AConvertirDecimal(validacion.CantidadVendida);
                    decimal cantYaDevuelta = AConvertirDecimal(validacion.CantidadYaDevuelta);
                    // Clamped at zero so an over-refunded line reports 0 available rather than a
                    // negative amount.
                    decimal disponible = Math.Max(0m, cantVendida - cantYaDevuelta);
                    // Sums every requested line that points to the same ticket line, so duplicates
                    // are checked together. Example: sold 5, already returned 2, available 3; two
                    // requested lines of 2 each total 4 and fail. A duplicated line is checked
                    // once per occurrence, each time with the same total.
                    decimal totalSolicitado = partidas.Where(p => Equals(p.DetalleTicketId, partida.DetalleTicketId)).Sum(p => p.Cantidad);

                    // An excess on any line rolls back the whole refund with
                    // OPERACION_NO_PERMITIDA and names the product, or its id when the name is
                    // null.
                    if (totalSolicitado > disponible)
                    {
                        await transaccion.RollbackAsync();
                        return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                            $"La cantidad solicitada ({totalSolicitado}) supera las piezas disponibles ({disponible}) para la partida '{partida.ProductoNombre ?? partida.ProductoId}'.",
                            "OPERACION_NO_PERMITIDA");
                    }
                }

                // 2. INSERT Movimiento de caja (Salida de efectivo)
                const string sqlInsertMovimientoCaja = @"
                INSERT INTO caja_movimientos (
                    movimiento_id, turno_id, caja_id, usuario_id,
                    tipo, monto, motivo, concepto, ocurrido_en
                ) VALUES (
                    @MovimientoId, @TurnoId, @CajaId, @UsuarioId,
                    @Tipo, @Monto, @Concepto, @Concepto, @OcurridoEn
                );";

                // The cash movement goes in before the refund header, which stores its id in
                // movimiento_caja_id.
                await conexion.ExecuteAsync(sqlInsertMovimientoCaja, new
                {
                    movimientoCaja.MovimientoId,
                    movimientoCaja.TurnoId,
                    movimientoCaja.CajaId,
                    movimientoCaja.UsuarioId,
                    movimientoCaja.Tipo,
                    movimientoCaja.Monto,
                    movimientoCaja.Concepto,
                    OcurridoEn = ahoraUtc
                }, transaccion);

                // Cash movement events follow the "cortes" module's sync rules, while the ticket
                // status event further down uses "ventas".
                var destinoSync = ObtenerDestinoSyncActual("cortes"); // Cambios de stock y corte de caja

                // ENCOLAR EVENTO MOVIMIENTO DE CAJA EN TRANSACCIÓN ATÓMICA (Si hay destino de sincronización)
                if (!string.IsNullOrEmpty(destinoSync))
                {
                    // The whole MovimientoCaja object becomes the event payload, serialised with
                    // default System.Text.Json options.
                    var payloadMovimientoCaja = System.Text.Json.JsonSerializer.Serialize(movimientoCaja);
                    // Queued on the same connection and transaction, so the event exists only if
                    // the refund commits.
                    await GalneRen.Datos.Helpers.HelperSyncPendientes.EncolarEventoAsync(
                        conexion,
                        transaccion,
                        "caja_movimiento_creado",
                        "caja_movimientos",
                        movimientoCaja.MovimientoId,
                        payloadMovimientoCaja,
                        destinoSync);
                }

                // 3. INSERT Cabecera de devolución
                const string sqlInsertDevolucion = @"
                INSERT INTO ventas_devoluciones (
                    devolucion_id, negocio_id, sucursal_id, caja_id, usuario_id,
                    ticket_id, folio, total_reembolsado, metodo_reembolso, motivo,
                    movimiento_caja_id, creado_en
                ) VALUES (
                    @DevolucionId, @NegocioId, @SucursalId, @CajaId, @UsuarioId,
                    @TicketId, @Folio, @TotalReembolsado, @MetodoReembolso, @Motivo,
                    @MovimientoCajaId, @CreadoEn
                );";

                // The header's MovimientoCajaId and CreadoEn come from the cash movement and
                // ahoraUtc, not from the values already on the devolucion object.
                await conexion.ExecuteAsync(sqlInsertDevolucion, new
                {
                    devolucion.DevolucionId,
                    devolucion.NegocioId,
                    devolucion.SucursalId,
                    devolucion.CajaId,
                    devolucion.UsuarioId,
                    devolucion.TicketId,
                    devolucion.Folio,
                    devolucion.TotalReembolsado,
                    devolucion.MetodoReembolso,
                    devolucion.Motivo,
                    MovimientoCajaId = movimientoCaja.MovimientoId,
                    CreadoEn = ahoraUtc
                }, transaccion);

                // 4. INSERT Detalles de partidas reembolsadas
                const string sqlInsertDetalle = @"
                INSERT INTO ventas_devoluciones_detalle (
                    devolucion_detalle_id, devolucion_id, detalle_ticket_id, producto_id,
                    cantidad, precio_unitario, subtotal, creado_en
                ) VALUES (
                    @DevolucionDetalleId, @DevolucionId, @DetalleTicketId, @ProductoId,
                    @Cantidad, @PrecioUnitario, @Subtotal, @CreadoEn
                );";

                // Lines are stored exactly as supplied; their amounts are not recomputed here.
                foreach (var it in partidas)
                {
                    // DevolucionId is taken from each line, so callers must set it to the header's
                    // id for the detail lookups to find the line.
                    await conexion.ExecuteAsync(sqlInsertDetalle, new
                    {
                        it.DevolucionDetalleId,
                        it.DevolucionId,
                        it.DetalleTicketId,
                        it.ProductoId,
                        it.Cantidad,
                        it.PrecioUnitario,
                        it.Subtotal,
                        CreadoEn = ahoraUtc
                    }, transaccion);
                }

                // Second pass over the lines: work out which products get their stock back, then
                // adjust stock and log one movement per product.
                foreach (var partida in partidas)
                {
                    // A. Obtener componentes de descuento de receta (Insumos) si el producto es compuesto
                    List<(string ProdId, decimal Cant)> stockADevolver = new List<(string, decimal)>();

                    // An empty ProductoId or the "prod_comun" id puts nothing back in stock; the
                    // line stays on the refund but inventory is untouched.
                    if (!string.IsNullOrWhiteSpace(partida.ProductoId) && partida.ProductoId != "prod_comun")
                    {
                        const string sqlInsumos = @"
                    SELECT producto_insumo_id AS ProductoId, cantidad AS Cantidad
                    FROM catalogo_productos_recetas
                    WHERE producto_padre_id = @ProductoId
                      AND producto_insumo_id IS NOT NULL
                      AND eliminado_en IS NULL;";
                        // Active recipe rows (eliminado_en IS NULL) that name an ingredient decide
                        // whether the product is a composite.
                        var insumos = (await conexion.QueryAsync<DtoInsumoRecetaSql>(sqlInsumos, new { ProductoId = partida.ProductoId }, transaccion)).ToList();

                        if (insumos.Count > 0)
                        {
                            foreach (var ins in insumos)
                            {
                                // Each ingredient gets back its recipe quantity times the refunded
                                // quantity. Example: 0.25 per unit and 3 units returned gives
                                // 0.75.
                                stockADevolver.Add((ins.ProductoId, ins.Cantidad * partida.Cantidad));
                            }
                        }
                        else
                        {
                            // A product with no active recipe gets back its own refunded quantity.
                            stockADevolver.Add((partida.ProductoId, partida.Cantidad));
                        }
                    }

                    // B. Reingresar inventario (stock) y registrar el movimiento
                    foreach (var sDesc in stockADevolver)
                    {
                        const string sqlGetStock = @"
                        SELECT cantidad 
                        FROM inventario_stock 
                        WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;";

                        // The current stock is read only to fill cantidad_antes and
                        // cantidad_despues in the log; a missing row reads as 0.
                        var stockActualObj = await conexion.ExecuteScalarAsync<object>(sqlGetStock, new
                        {
                            ProductoId = sDesc.ProdId,
                            SucursalId = devolucion.SucursalId
                        }, transaccion);

                        // Example: 10 in stock and 0.75 returned gives before 10 and after 10.75.
                        var cantidadAntes = AConvertirDecimal(stockActualObj);
                        var cantidadDespues = cantidadAntes + sDesc.Cant;

                        // 1. Actualizar stock acumulado
                        const string sqlUpdateStock = @"
                        UPDATE inventario_stock
                        SET cantidad = cantidad + @Cantidad,
                            actualizado_en = @AhoraUtc
                        WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;";

                        // The increment is done in SQL (cantidad = cantidad + @Cantidad), not by
                        // writing cantidadDespues. The affected row count tells whether a stock
                        // row existed.
                        var rows = await conexion.ExecuteAsync(sqlUpdateStock, new
                        {
                            Cantidad = sDesc.Cant,
                            ProductoId = sDesc.ProdId,
                            SucursalId = devolucion.SucursalId,
                            AhoraUtc = ahoraUtc
                        }, transaccion);

                        // Si no existe en stock, creamos un registro inicial en stock
                        if (rows == 0)
                        {
                            // First stock row for this product and branch: it starts at the
                            // returned quantity, with a minimum of 0 and a new hex GUID id.
                            const string sqlInsertStock = @"
                            INSERT INTO inventario_stock (
                                stock_id, producto_id, sucursal_id, cantidad, cantidad_min, actualizado_en
                            ) VALUES (
                                @StockId, @ProductoId, @SucursalId, @Cantidad, 0, @AhoraUtc
                            );";

                            await conexion.ExecuteAsync(sqlInsertStock, new
                            {
                                StockId = Guid.NewGuid().ToString("N"),
                                ProductoId = sDesc.ProdId,
                                SucursalId = devolucion.SucursalId,
                                Cantidad = sDesc.Cant,
                                AhoraUtc = ahoraUtc
                            }, transaccion);
                        }

                        // Registrar movimiento en bitácora de inventario
                        var movId = Guid.NewGuid().ToString("N");
                        // Note text uses the ticket folio when known, else the ticket id, followed
                        // by the refund reason.
                        var notaMov = $"Devolución de venta (Ticket {devolucion.FolioTicket ?? devolucion.TicketId}): {devolucion.Motivo}";

                        // The before and after quantities are written to two pairs of columns, and
                        // the note fills both motivo and nota.
                        const string sqlInsertMovimiento = @"
                        INSERT INTO inventario_movimientos (
                            movimiento_id, sucursal_id, producto_id, tipo,
                            cantidad, cantidad_antes, cantidad_despues,
                            cantidad_anterior, cantidad_nueva, motivo,
                            referencia_id, usuario_id, nota, ocurrido_en, creado_en
                        ) VALUES (
                            @movId, @SucursalId, @ProductoId, @Tipo,
                            @Cantidad, @cantAntes, @cantDespues,
                            @cantAntes, @cantDespues, @notaMov,
                            @Folio, @UsuarioId, @notaMov, @AhoraUtc, @AhoraUtc
                        );";

                        // The movement type is the description of
                        // TipoMovimientoInventario.Devolucion, and the refund folio serves as the
                        // reference id.
                        await conexion.ExecuteAsync(sqlInsertMovimiento, new
                        {
                            movId,
                            SucursalId = devolucion.SucursalId,
                            ProductoId = sDesc.ProdId,
                            Tipo = TipoMovimientoInventario.Devolucion.ObtenerDescripcion(),
                            Cantidad = sDesc.Cant,
                            cantAntes = cantidadAntes,
                            cantDespues = cantidadDespues,
                            notaMov,
                            Folio = devolucion.Folio,
                            UsuarioId = devolucion.UsuarioId,
                            AhoraUtc = ahoraUtc
                        }, transaccion);
                    }
                }

                // 6. Determinar estado final del ticket: DevolucionParcial o Anulado
                const string sqlTotalesTicket = @"
                SELECT 
                    (SELECT COALESCE(SUM(d.cantidad), 0) FROM ventas_detalle d WHERE d.ticket_id = @TicketId) AS TotalVendidas,
                    (SELECT COALESCE(SUM(dd.cantidad), 0) 
                     FROM ventas_devoluciones_detalle dd 
                     INNER JOIN ventas_devoluciones dv ON dd.devolucion_id = dv.devolucion_id 
                     WHERE dv.ticket_id = @TicketId) AS TotalDevueltas
                FROM RDB$DATABASE;";

                // Totals for the whole ticket, read inside the transaction, so they include the
                // lines just inserted. RDB$DATABASE is Firebird's one-row table for selecting
                // standalone expressions.
                var totalesTicket = await conexion.QueryFirstOrDefaultAsync<DtoTotalesDevolucionTicketSql>(sqlTotalesTicket, new
                {
                    TicketId = devolucion.TicketId
                }, transaccion);

                // A null result or null sums turn into 0 through AConvertirDecimal.
                var totalVendidas = AConvertirDecimal(totalesTicket?.TotalVendidas);
                var totalDevueltas = AConvertirDecimal(totalesTicket?.TotalDevueltas);

                // Anulado only when everything sold has been returned and something was sold.
                // Example: sold 4, returned 4 in total, Anulado; returned 3, DevolucionParcial. A
                // ticket with 0 sold also gets DevolucionParcial.
                string nuevoEstado = (totalDevueltas >= totalVendidas && totalVendidas > 0)
                    ? EstadoTicket.Anulado.ObtenerDescripcion()
                    : EstadoTicket.DevolucionParcial.ObtenerDescripcion();

                // The status is stored as the enum's description text.
                const string sqlActualizarEstadoTicket = @"
                UPDATE ventas_tickets
                SET estado = @NuevoEstado
                WHERE ticket_id = @TicketId;";

                await conexion.ExecuteAsync(sqlActualizarEstadoTicket, new
                {
                    NuevoEstado = nuevoEstado,
                    TicketId = devolucion.TicketId
                }, transaccion);

                // ENCOLAR EVENTO ACTUALIZACIÓN ESTADO TICKET EN TRANSACCIÓN ATÓMICA (Si hay destino de sincronización)
                var destinoSyncVentas = ObtenerDestinoSyncActual("ventas");
                if (!string.IsNullOrEmpty(destinoSyncVentas))
                {
                    // The payload carries only the ticket id, the new status and the timestamp,
                    // not the whole ticket.
                    var idsUpdateTicket = System.Text.Json.JsonSerializer.Serialize(new
                    {
                        devolucion.TicketId,
                        Estado = nuevoEstado,
                        ActualizadoEn = ahoraUtc
                    });
                    await GalneRen.Datos.Helpers.HelperSyncPendientes.EncolarEventoAsync(
                        conexion,
                        transaccion,
                        "ticket_estado_actualizado",
                        "ventas_tickets",
                        devolucion.TicketId,
                        idsUpdateTicket,
                        destinoSyncVentas);
                }

                // Commit comes only after every insert, update and queued event has succeeded.
                await transaccion.CommitAsync();

                // 7. Construir resultado de la operación
                var totalPesos = ManejadorMonedaGalneRen.ACantidadPesos(devolucion.TotalReembolsado);
                // The formatted amount is reused in the success message shown for handing cash to
                // the customer.
                var totalFormateado = ManejadorMonedaGalneRen.AFormatoMoneda(totalPesos);

                // TicketFolio becomes an empty string when the caller did not set FolioTicket.
                // TotalPiezasDevueltas rounds the summed quantities with Math.Round's default
                // to-even rule, so 2.5 becomes 2 and 3.5 becomes 4.
                var resultado = new DtoResultadoDevolucionVenta(
                    DevolucionId: devolucion.DevolucionId,
                    devolucion.Folio,
                    TicketFolio: devolucion.FolioTicket ?? string.Empty,
                    TotalReembolsado: totalPesos,
                    TotalReembolsadoFormato: totalFormateado,
                    TotalPiezasDevueltas: (int)Math.Round(partidas.Sum(p => p.Cantidad)),
                    OcurridoEnUtc: ahoraUtc);

                // The result carries the DTO plus a message naming the refund folio and the cash
                // to hand back.
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Exito(
                    resultado,
                    $"Devolución {devolucion.Folio} registrada exitosamente. Entregar {totalFormateado} en efectivo al cliente.");
            }
            catch (Exception ex)
            {
                // Any exception in the steps above undoes the transaction and comes back as
                // ERROR_INTERNO with the exception message, not as a thrown error.
                await transaccion.RollbackAsync();
                return ResultadoOperacion<DtoResultadoDevolucionVenta>.Falla(
                    $"Error al persistir devolución en base de datos: {ex.Message}",
                    "ERROR_INTERNO");
            }
        }

        // ─── Métodos Auxiliares Privados ────────────────────────────────────────────

        private static async Task<IEnumerable<DevolucionVentaDetalle>> ObtenerDetallesPorDevolucionIdAsync(System.Data.Common.DbConnection conexion, string devolucionId)
        {
            // INNER JOIN on the product catalogue drops any refund line whose product row is
            // missing, so a refund can come back with fewer lines than were stored.
            const string sql = @"
            SELECT 
                dd.devolucion_detalle_id AS DevolucionDetalleId,
                dd.devolucion_id         AS DevolucionId,
                dd.detalle_ticket_id     AS DetalleTicketId,
                dd.producto_id           AS ProductoId,
                dd.cantidad              AS Cantidad,
                dd.precio_unitario       AS PrecioUnitario,
                dd.subtotal              AS Subtotal,
                dd.creado_en             AS CreadoEn,
                p.nombre                 AS ProductoNombre,
                p.codigo_barras          AS CodigoBarras,
                p.codigo_interno         AS Sku
            FROM ventas_devoluciones_detalle dd
            INNER JOIN catalogo_productos p ON dd.producto_id = p.producto_id
            WHERE dd.devolucion_id = @devolucionId;";

            // Runs without a transaction; callers pass a connection that is already open.
            return await conexion.QueryAsync<DevolucionVentaDetalle>(sql, new { devolucionId });
        }

        /// <summary>
        /// Turns a loosely typed database value into a decimal: null or DBNull becomes 0, known
        /// numeric types are cast directly, and anything else is parsed with invariant culture,
        /// falling back to 0.
        /// </summary>
        private static decimal AConvertirDecimal(object? val)
        {
            if (val == null || val is DBNull) return 0m;
            if (val is decimal d) return d;
            if (val is System.Numerics.BigInteger bi) return (decimal)bi;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is double dbl) return (decimal)dbl;
            if (val is float f) return (decimal)f;
            // NumberStyles.Any with invariant culture accepts strings such as "1,234.5" or " 3 ";
            // text that does not parse yields 0, not an error.
            return decimal.TryParse(val.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed)
                ? parsed
                : 0m;
        }

        // ─── DTOs Auxiliares para mapeo SQL ──────────────────────────────────────────

        private class DtoValidacionPartidaSql
        {
            /// <summary>
            /// Typed as object because the column types of the quantity and the COALESCE/SUM
            /// expression can vary.
            /// </summary>
            public object? CantidadVendida { get; set; }
            public object? CantidadYaDevuelta { get; set; }
        }

        /// <summary>
        /// Holds one recipe ingredient row: the ingredient's product id and the quantity needed per
        /// unit of the parent product.
        /// </summary>
        private class DtoInsumoRecetaSql
        {
            public string ProductoId { get; set; } = string.Empty;
            public decimal Cantidad { get; set; }
        }

        /// <summary>
        /// Holds the two ticket-wide sums; typed as object for the same reason as the line
        /// validation DTO.
        /// </summary>
        private class DtoTotalesDevolucionTicketSql
        {
            public object? TotalVendidas { get; set; }
            public object? TotalDevueltas { get; set; }
        }
    }
}
