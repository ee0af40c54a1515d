/*
 * Stores and reads returnable-container loans ("envases") for a branch, together with their detail
 * lines, on connections opened through IConexionBD and queried with Dapper. A loan is saved as a
 * header plus detail rows in one transaction, and later leaves the pending state either through a
 * return or through a definitive sale. A return also writes a cash movement, may queue a sync
 * event, puts the containers back into branch stock and logs an inventory movement, all inside one
 * transaction. Summary and list queries return raw aggregates as objects and normalize them with
 * the private AConvertirDecimal and AConvertirInt converters.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Every public method opens and disposes its own connection, so no connection or transaction
    /// state is kept between calls.
    /// </summary>
    public class RepositorioEnvases : IRepositorioEnvases
    {
        private readonly IConexionBD _conexion;
        /// <summary>
        /// Null when the constructor got no connection-state service; ObtenerDestinoSyncActual
        /// checks for that before any use.
        /// </summary>
        private readonly IServicioEstadoConexion _servicioEstado;
        /// <summary>
        /// Null when no plan service was supplied; in that case cloud sync is not filtered by plan
        /// or module.
        /// </summary>
        private readonly IServicioPlanNube _servicioPlan;

        /// <summary>
        /// Both services are optional and the null-forgiving assignments only silence warnings, so
        /// either field may hold null at run time.
        /// </summary>
        public RepositorioEnvases(IConexionBD conexion, IServicioEstadoConexion? servicioEstado = null, IServicioPlanNube? servicioPlan = null)
        {
            _conexion = conexion;
            _servicioEstado = servicioEstado!;
            _servicioPlan = servicioPlan!;
        }

        /// <summary>
        /// Picks where a new event should be synced, and null means no sync. A LAN client that is
        /// online gets "servidor_lan", and a LAN client that is offline gets null with no fallback
        /// to the cloud. A non-LAN setup whose plan has cloud sync off, or does not allow the
        /// module, also gets null. With no plan service at all the result is "nube".
        /// </summary>
        private string? ObtenerDestinoSyncActual(string modulo = "cortes")
        {
            if (_servicioEstado != null && _servicioEstado.EsClienteLan && _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
                return "servidor_lan";
            if (_servicioEstado != null && _servicioEstado.EsClienteLan)
                return null;
            if (_servicioPlan != null)
            {
                if (!_servicioPlan.EstaSincronizacionNubeHabilitada) return null;
                if (!_servicioPlan.EsModuloPermitido(modulo)) return null;
            }
            return "nube";
        }

        /// <summary>
        /// Aggregates are read as object because the provider may return SUM and COUNT as decimal,
        /// long, BigInteger or other types, and the converters normalize each of them.
        /// </summary>
        private class DtoFilaResumenSql
        {
            public object? TotalEnvasesObj { get; set; }
            public object? TotalGarantiaObj { get; set; }
            public object? TotalValesObj { get; set; }
        }

        private class DtoFilaVencidosSql
        {
            public object? VencidosObj { get; set; }
        }

        /// <summary>
        /// One detail line of a loan being returned, carrying the branch and voucher folio so stock
        /// and the inventory log can be updated per line.
        /// </summary>
        private class DtoItemReingresoEnvaseSql
        {
            public string SucursalId { get; set; } = string.Empty;
            public string FolioVale { get; set; } = string.Empty;
            public string ProductoEnvaseId { get; set; } = string.Empty;
            public object? CantidadObj { get; set; }
            /// <summary>
            /// Computed on each read, so a null or DBNull quantity becomes 0 and the loop then
            /// skips that line.
            /// </summary>
            public decimal Cantidad => RepositorioEnvases.AConvertirDecimal(CantidadObj);
        }

        /// <summary>
        /// Writes the header first and then each detail row, all on one transaction, so detail rows
        /// never exist without their header. Dapper maps the @ parameters by property name from the
        /// entity objects. Any exception rolls back every insert and returns a failure with code
        /// ERROR_INTERNO. An empty detalles sequence commits just the header. On success the result
        /// carries the loan's FolioVale.
        /// </summary>
        public async Task<ResultadoOperacion<string>> GuardarPrestamoAsync(PrestamoEnvase prestamo, IEnumerable<DetallePrestamoEnvase> detalles)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            await using var tx = await conexion.BeginTransactionAsync();

            try
            {
                const string sqlPrestamo = @"
                INSERT INTO envases_prestamos (
                    prestamo_id, negocio_id, sucursal_id, caja_id, usuario_id,
                    folio_vale, ticket_venta_id, estado, total_garantia, dias_vigencia,
                    fecha_prestamo, fecha_limite, fecha_devolucion, cajero_devolucion_id,
                    movimiento_caja_id, observaciones, creado_en, modificado_en
                ) VALUES (
                    @PrestamoId, @NegocioId, @SucursalId, @CajaId, @UsuarioId,
                    @FolioVale, @TicketVentaId, @Estado, @TotalGarantia, @DiasVigencia,
                    @FechaPrestamo, @FechaLimite, @FechaDevolucion, @CajeroDevolucionId,
                    @MovimientoCajaId, @Observaciones, @CreadoEn, @ModificadoEn
                );";

                await conexion.ExecuteAsync(sqlPrestamo, prestamo, transaction: tx);

                const string sqlDetalle = @"
                INSERT INTO envases_prestamos_detalle (
                    detalle_id, prestamo_id, producto_envase_id, producto_origen_id,
                    descripcion_snapshot, cantidad_prestada, cantidad_devuelta,
                    precio_garantia_unitario, subtotal_garantia, creado_en
                ) VALUES (
                    @DetalleId, @PrestamoId, @ProductoEnvaseId, @ProductoOrigenId,
                    @DescripcionSnapshot, @CantidadPrestada, @CantidadDevuelta,
                    @PrecioGarantiaUnitario, @SubtotalGarantia, @CreadoEn
                );";

                // Detail rows are inserted one statement per row, in the order the sequence yields
                // them.
                foreach (var det in detalles)
                {
                    await conexion.ExecuteAsync(sqlDetalle, det, transaction: tx);
                }

                await tx.CommitAsync();
                return ResultadoOperacion<string>.Exito(prestamo.FolioVale, "Prestamo de envases registrado correctamente");
            }
            catch (Exception ex)
            {
                // Rollback discards the header and any details already inserted, so a partial loan
                // is never left behind.
                await tx.RollbackAsync();
                return ResultadoOperacion<string>.Falla(
                    $"Error al registrar el préstamo de envases: {ex.Message}",
                    "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Finds a loan by voucher folio while ignoring case and surrounding spaces, so " ab12 "
        /// matches "AB12". A null sucursalId searches every branch. If several rows match, the
        /// first one returned is used and the query sets no order. The LEFT JOIN keeps loans
        /// without a sale ticket and leaves FolioTicketVenta null for them. TotalEnvases sums lent
        /// quantities and ignores returns.
        /// </summary>
        public async Task<PrestamoEnvase?> ObtenerPorFolioAsync(string folioVale, string? sucursalId = null)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT 
                p.prestamo_id          AS PrestamoId,
                p.negocio_id           AS NegocioId,
                p.sucursal_id          AS SucursalId,
                p.caja_id              AS CajaId,
                p.usuario_id           AS UsuarioId,
                p.folio_vale           AS FolioVale,
                p.ticket_venta_id      AS TicketVentaId,
                vt.folio               AS FolioTicketVenta,
                (SELECT COALESCE(SUM(d.cantidad_prestada), 0) FROM envases_prestamos_detalle d WHERE d.prestamo_id = p.prestamo_id) AS TotalEnvases,
                p.estado               AS Estado,
                p.total_garantia       AS TotalGarantia,
                p.dias_vigencia        AS DiasVigencia,
                p.fecha_prestamo       AS FechaPrestamo,
                p.fecha_limite         AS FechaLimite,
                p.fecha_devolucion     AS FechaDevolucion,
                p.cajero_devolucion_id AS CajeroDevolucionId,
                p.movimiento_caja_id   AS MovimientoCajaId,
                p.observaciones        AS Observaciones,
                p.creado_en            AS CreadoEn,
                p.modificado_en        AS ModificadoEn
            FROM envases_prestamos p
            LEFT JOIN ventas_tickets vt ON vt.ticket_id = p.ticket_venta_id
            WHERE UPPER(TRIM(p.folio_vale)) = UPPER(TRIM(@folioVale))
              AND (@sucursalId IS NULL OR p.sucursal_id = @sucursalId);";

            return await conexion.QueryFirstOrDefaultAsync<PrestamoEnvase>(sql, new { folioVale, sucursalId });
        }

        /// <summary>
        /// Same projection as the folio lookup, keyed by primary id; null when no row matches.
        /// </summary>
        public async Task<PrestamoEnvase?> ObtenerPorIdAsync(string prestamoId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT 
                p.prestamo_id          AS PrestamoId,
                p.negocio_id           AS NegocioId,
                p.sucursal_id          AS SucursalId,
                p.caja_id              AS CajaId,
                p.usuario_id           AS UsuarioId,
                p.folio_vale           AS FolioVale,
                p.ticket_venta_id      AS TicketVentaId,
                vt.folio               AS FolioTicketVenta,
                (SELECT COALESCE(SUM(d.cantidad_prestada), 0) FROM envases_prestamos_detalle d WHERE d.prestamo_id = p.prestamo_id) AS TotalEnvases,
                p.estado               AS Estado,
                p.total_garantia       AS TotalGarantia,
                p.dias_vigencia        AS DiasVigencia,
                p.fecha_prestamo       AS FechaPrestamo,
                p.fecha_limite         AS FechaLimite,
                p.fecha_devolucion     AS FechaDevolucion,
                p.cajero_devolucion_id AS CajeroDevolucionId,
                p.movimiento_caja_id   AS MovimientoCajaId,
                p.observaciones        AS Observaciones,
                p.creado_en            AS CreadoEn,
                p.modificado_en        AS ModificadoEn
            FROM envases_prestamos p
            LEFT JOIN ventas_tickets vt ON vt.ticket_id = p.ticket_venta_id
            WHERE p.prestamo_id = @prestamoId;";

            return await conexion.QueryFirstOrDefaultAsync<PrestamoEnvase>(sql, new { prestamoId });
        }

        /// <summary>
        /// Returns every detail line of one loan in no set order; an unknown id yields an empty
        /// sequence.
        /// </summary>
        public async Task<IEnumerable<DetallePrestamoEnvase>> ObtenerDetallesPorPrestamoIdAsync(string prestamoId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT 
                d.detalle_id               AS DetalleId,
                d.prestamo_id              AS PrestamoId,
                d.producto_envase_id       AS ProductoEnvaseId,
                d.producto_origen_id       AS ProductoOrigenId,
                d.descripcion_snapshot     AS DescripcionSnapshot,
                d.cantidad_prestada        AS CantidadPrestada,
                d.cantidad_devuelta        AS CantidadDevuelta,
                d.precio_garantia_unitario AS PrecioGarantiaUnitario,
                d.subtotal_garantia        AS SubtotalGarantia,
                d.creado_en                AS CreadoEn
            FROM envases_prestamos_detalle d
            WHERE d.prestamo_id = @prestamoId;";

            return await conexion.QueryAsync<DetallePrestamoEnvase>(sql, new { prestamoId });
        }

        /// <summary>
        /// Lists a branch's loans newest first, capped at limite rows by the FIRST clause. A blank
        /// estado adds no state filter.
        /// </summary>
        public async Task<IEnumerable<PrestamoEnvase>> ListarPorSucursalAsync(
            string sucursalId,
            string? estado = null,
            DateTime? fechaDesdeUtc = null,
            DateTime? fechaHastaUtc = null,
            int limite = 150,
            bool incluirPendientesHistoricos = false)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            string filtroFecha;
            // With incluirPendientesHistoricos and both dates, a pending loan is listed even when
            // it was created outside the range. Rows from inside the range are listed whatever
            // their state.
            if (incluirPendientesHistoricos && fechaDesdeUtc.HasValue && fechaHastaUtc.HasValue)
            {
                filtroFecha = "AND ((p.creado_en >= @fechaDesdeUtc AND p.creado_en <= @fechaHastaUtc) OR p.estado = 'pendiente') ";
            }
            else if (incluirPendientesHistoricos && fechaDesdeUtc.HasValue)
            {
                // Only a lower bound is given here: loans created on or after it are listed, plus
                // pending loans of any age.
                filtroFecha = "AND (p.creado_en >= @fechaDesdeUtc OR p.estado = 'pendiente') ";
            }
            else
            {
                // Plain range filtering, also reached when incluirPendientesHistoricos is true but
                // only fechaHastaUtc is set; older pending loans are then not added.
                filtroFecha = (fechaDesdeUtc.HasValue ? "AND p.creado_en >= @fechaDesdeUtc " : "") +
                              (fechaHastaUtc.HasValue ? "AND p.creado_en <= @fechaHastaUtc " : "");
            }

            // limite is placed into the SQL text itself, while every other value travels as a
            // parameter.
            var sql = @$"
            SELECT FIRST {limite}
                p.prestamo_id          AS PrestamoId,
                p.negocio_id           AS NegocioId,
                p.sucursal_id          AS SucursalId,
                p.caja_id              AS CajaId,
                p.usuario_id           AS UsuarioId,
                p.folio_vale           AS FolioVale,
                p.ticket_venta_id      AS TicketVentaId,
                vt.folio               AS FolioTicketVenta,
                (SELECT COALESCE(SUM(d.cantidad_prestada), 0) FROM envases_prestamos_detalle d WHERE d.prestamo_id = p.prestamo_id) AS TotalEnvases,
                p.estado               AS Estado,
                p.total_garantia       AS TotalGarantia,
                p.dias_vigencia        AS DiasVigencia,
                p.fecha_prestamo       AS FechaPrestamo,
                p.fecha_limite         AS FechaLimite,
                p.fecha_devolucion     AS FechaDevolucion,
                p.cajero_devolucion_id AS CajeroDevolucionId,
                p.movimiento_caja_id   AS MovimientoCajaId,
                p.observaciones        AS Observaciones,
                p.creado_en            AS CreadoEn,
                p.modificado_en        AS ModificadoEn
            FROM envases_prestamos p
            LEFT JOIN ventas_tickets vt ON vt.ticket_id = p.ticket_venta_id
            WHERE p.sucursal_id = @sucursalId " +
            (string.IsNullOrWhiteSpace(estado) ? "" : "AND p.estado = @estado ") +
            filtroFecha +
            @"ORDER BY p.creado_en DESC;";

            // estado and the dates are always sent even when their filter text is absent; unused
            // parameters do not change the result.
            return await conexion.QueryAsync<PrestamoEnvase>(sql,
                new { sucursalId, estado, fechaDesdeUtc, fechaHastaUtc });
        }

        /// <summary>
        /// Builds the branch's "in the street" summary from pending loans only, using two queries
        /// on the same connection.
        /// </summary>
        public async Task<DtoResumenEnvasesCalle> ObtenerResumenEnvasesEnCalleAsync(string sucursalId)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();
            // The state is compared by the text that ObtenerDescripcion returns, so the value
            // stored in the estado column must match it.
            string estadoPendiente = EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion();

            // Outstanding containers are lent minus returned per detail line; lent 6 and returned
            // 2 gives 4. The guarantee is summed in a subquery over headers because summing
            // p.total_garantia across the join would count a loan once per detail line. A loan
            // with 3 lines and a 500 guarantee would add 1500. COUNT DISTINCT avoids the same
            // repetition for the voucher count.
            const string sqlAgregado = @"
            SELECT 
                COALESCE(SUM(d.cantidad_prestada - d.cantidad_devuelta), 0) AS TotalEnvasesObj,
                (SELECT COALESCE(SUM(pg.total_garantia), 0)
                 FROM envases_prestamos pg
                 WHERE pg.sucursal_id = @sucursalId
                   AND pg.estado = @EstadoPendiente) AS TotalGarantiaObj,
                COUNT(DISTINCT p.prestamo_id) AS TotalValesObj
            FROM envases_prestamos p
            JOIN envases_prestamos_detalle d ON p.prestamo_id = d.prestamo_id
            WHERE p.sucursal_id = @sucursalId
              AND p.estado = @EstadoPendiente;";

            // A pending loan whose limit date has passed counts as overdue; the same condition
            // drives LiquidarValesVencidosAsync.
            const string sqlVencidos = @"
            SELECT COUNT(p.prestamo_id) AS VencidosObj
            FROM envases_prestamos p
            WHERE p.sucursal_id = @sucursalId
              AND p.estado = @EstadoPendiente
              AND p.fecha_limite < @ahoraUtc;";

            var row = await conexion.QueryFirstOrDefaultAsync<DtoFilaResumenSql>(sqlAgregado, new { sucursalId, EstadoPendiente = estadoPendiente });
            // The clock is read at call time, so the overdue count reflects the moment of the
            // query.
            var rowVencidos = await conexion.QueryFirstOrDefaultAsync<DtoFilaVencidosSql>(sqlVencidos, new { sucursalId, EstadoPendiente = estadoPendiente, ahoraUtc = DateTime.UtcNow });

            // A missing row or null aggregate becomes 0 through the converters. The guarantee
            // total is stored into a field named in cents as an int.
            return new DtoResumenEnvasesCalle
            {
                TotalEnvasesEnCalle = AConvertirDecimal(row?.TotalEnvasesObj),
                TotalGarantiaRetenidaCentavos = AConvertirInt(row?.TotalGarantiaObj),
                TotalValesPendientes = AConvertirInt(row?.TotalValesObj),
                TotalValesVencidos = AConvertirInt(rowVencidos?.VencidosObj)
            };
        }

        /// <summary>
        /// Turns any database numeric into decimal, with null and DBNull becoming 0. Other values
        /// are parsed from their text with the invariant culture and NumberStyles.Any, so "12.5"
        /// gives 12.5. Text that cannot be parsed gives 0.
        /// </summary>
        private static decimal AConvertirDecimal(object? val)
        {
            if (val == null || val is DBNull) return 0m;

            if (val is decimal d) return d;
            if (val is System.Numerics.BigInteger bi) return (decimal)bi;
            if (val is int i) return i;
            if (val is long l) return l;
            if (val is double db) return (decimal)db;
            if (val is float f) return (decimal)f;

            return decimal.TryParse(val.ToString(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsedD) ? parsedD : 0m;
        }

        /// <summary>
        /// Turns an aggregate into int, with null and DBNull becoming 0. A decimal is cast, so 3.9
        /// becomes 3. Other values go through int.TryParse on their text and give 0 when it fails.
        /// </summary>
        private static int AConvertirInt(object? val)
        {
            if (val == null || val is DBNull) return 0;

            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            if (val is decimal d) return (int)d;

            return int.TryParse(val.ToString(), out var parsedI) ? parsedI : 0;
        }

        /// <summary>
        /// Marks a pending loan as returned and pays out the guarantee, all in one transaction. The
        /// steps are: insert the cash movement, queue a sync event, switch the loan state, mark
        /// every line fully returned, then restock each container and log an inventory movement.
        /// Any exception rolls everything back and returns ERROR_INTERNO.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> RegistrarDevolucionAsync(string prestamoId, string cajeroDevolucionId, MovimientoCaja movimientoCaja, DateTime fechaDevolucionUtc)
        {
            // Both checks run before a connection is opened, so invalid input costs no database
            // round trip.
            if (string.IsNullOrWhiteSpace(prestamoId))
                return ResultadoOperacion<bool>.Falla("Identificador de préstamo no válido.", "DATOS_INVALIDOS");

            if (movimientoCaja == null)
                return ResultadoOperacion<bool>.Falla("La devolución de envases requiere un movimiento de caja para el desembolso.", "DATOS_INVALIDOS");

            await using var conexion = await _conexion.AbrirConexionAsync();
            await using var tx = await conexion.BeginTransactionAsync();

            try
            {
                // Both the motivo and concepto columns receive Concepto.
                const string sqlInsertarMovimiento = @"
                INSERT INTO caja_movimientos (
                    movimiento_id, turno_id, caja_id, usuario_id,
                    tipo, monto, motivo, concepto, ocurrido_en
                ) VALUES (
                    @MovimientoId, @TurnoId, @CajaId, @UsuarioId,
                    @Tipo, @Monto, @Concepto, @Concepto, @OcurridoEn
                );";

                // OcurridoEn comes from the return date passed in, not from the movement object.
                await conexion.ExecuteAsync(sqlInsertarMovimiento, new
                {
                    movimientoCaja.MovimientoId,
                    movimientoCaja.TurnoId,
                    movimientoCaja.CajaId,
                    movimientoCaja.UsuarioId,
                    movimientoCaja.Tipo,
                    movimientoCaja.Monto,
                    movimientoCaja.Concepto,
                    OcurridoEn = fechaDevolucionUtc
                }, transaction: tx);

                // The event is queued only when ObtenerDestinoSyncActual names a target. It
                // receives the open transaction and the whole movement serialized to JSON.
                var syncTarget = ObtenerDestinoSyncActual("cortes");
                if (!string.IsNullOrEmpty(syncTarget))
                {
                    string mjson = System.Text.Json.JsonSerializer.Serialize(movimientoCaja);
                    await GalneRen.Datos.Helpers.HelperSyncPendientes.EncolarEventoAsync(conexion, (System.Data.Common.DbTransaction?)tx, "caja_movimiento_creado", "caja_movimientos", movimientoCaja.MovimientoId, mjson, syncTarget!);
                }

                // The state guard makes the switch happen once. A second return attempt, or an
                // unknown id, updates no row.
                const string sqlPrestamo = @"
                UPDATE envases_prestamos
                SET estado = @EstadoDevuelto,
                    fecha_devolucion = @fechaDevolucionUtc,
                    cajero_devolucion_id = @cajeroDevolucionId,
                    movimiento_caja_id = @movimientoCajaId,
                    modificado_en = @fechaDevolucionUtc
                WHERE prestamo_id = @prestamoId
                  AND estado = @EstadoPendiente;";

                int rows = await conexion.ExecuteAsync(sqlPrestamo, new
                {
                    prestamoId,
                    cajeroDevolucionId,
                    EstadoDevuelto = EstadoPrestamoEnvase.Devuelto.ObtenerDescripcion(),
                    EstadoPendiente = EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion(),
                    fechaDevolucionUtc,
                    movimientoCajaId = movimientoCaja.MovimientoId
                }, transaction: tx);

                // No row updated means the loan is not pending. Rolling back here also undoes the
                // cash movement and anything written for the sync event.
                if (rows == 0)
                {
                    await tx.RollbackAsync();
                    return ResultadoOperacion<bool>.Falla("El vale ya fue devuelto o no se encuentra disponible.", "OPERACION_NO_PERMITIDA");
                }

                // Every line is treated as fully returned, so partial returns are not recorded by
                // this method.
                await conexion.ExecuteAsync(@"
                UPDATE envases_prestamos_detalle
                SET cantidad_devuelta = cantidad_prestada
                WHERE prestamo_id = @prestamoId;", new { prestamoId }, transaction: tx);

                // Lines with a null or blank container product id are left out, since they have no
                // stock row to replenish. The lent quantity is what goes back into stock.
                var itemsReingreso = await conexion.QueryAsync<DtoItemReingresoEnvaseSql>(@"
                SELECT p.sucursal_id AS SucursalId, p.folio_vale AS FolioVale, d.producto_envase_id AS ProductoEnvaseId, d.cantidad_prestada AS CantidadObj
                FROM envases_prestamos p
                JOIN envases_prestamos_detalle d ON p.prestamo_id = d.prestamo_id
                WHERE p.prestamo_id = @prestamoId
                  AND TRIM(COALESCE(d.producto_envase_id, '')) <> '';", new { prestamoId }, transaction: tx);

                foreach (var item in itemsReingreso)
                {
                    // Also skips zero, negative or unreadable quantities, which would otherwise
                    // log a movement that changes nothing.
                    if (string.IsNullOrWhiteSpace(item.ProductoEnvaseId) || item.Cantidad <= 0m)
                        continue;

                    // Reads the current stock before the update, only to fill the before and after
                    // values of the inventory log.
                    var cantActualObj = await conexion.ExecuteScalarAsync<object?>(@"
                    SELECT cantidad
                    FROM inventario_stock
                    WHERE producto_id = @ProductoEnvaseId
                      AND sucursal_id = @SucursalId;",
                        new { item.ProductoEnvaseId, item.SucursalId }, transaction: tx);

                    // A missing stock row yields null, which becomes 0. Stock 10 plus 6 returned
                    // gives cantNueva 16.
                    decimal cantActual = AConvertirDecimal(cantActualObj);
                    decimal cantNueva = cantActual + item.Cantidad;

                    // The increment is done in SQL on the stored value rather than by writing
                    // cantNueva back.
                    int stockFilas = await conexion.ExecuteAsync(@"
                    UPDATE inventario_stock
                    SET cantidad = cantidad + @Cantidad,
                        actualizado_en = @AhoraUtc
                    WHERE producto_id = @ProductoEnvaseId
                      AND sucursal_id = @SucursalId;",
                        new
                        {
                            item.Cantidad,
                            item.ProductoEnvaseId,
                            item.SucursalId,
                            AhoraUtc = fechaDevolucionUtc
                        }, transaction: tx);

                    // Zero rows means the branch had no stock row for this container, so one is
                    // created holding just the returned quantity. With a before-value of 0 the log
                    // then reads 0 to 6.
                    if (stockFilas == 0)
                    {
                        await conexion.ExecuteAsync(@"
                        INSERT INTO inventario_stock (
                            stock_id, producto_id, sucursal_id, cantidad, cantidad_min, actualizado_en
                        ) VALUES (
                            @StockId, @ProductoEnvaseId, @SucursalId, @Cantidad, 0, @AhoraUtc
                        );",
                            new
                            {
                                StockId = Guid.NewGuid().ToString("N"),
                                item.ProductoEnvaseId,
                                item.SucursalId,
                                item.Cantidad,
                                AhoraUtc = fechaDevolucionUtc
                            }, transaction: tx);
                    }

                    // Each inventory movement gets a new id without hyphens; the folio goes into
                    // referencia_id so the log points back to the voucher.
                    string movId = Guid.NewGuid().ToString("N");
                    string motivo = $"Devolución de envases en garantía (Vale {item.FolioVale})";
                    // A blank cashier id is stored as null instead of an empty string.
                    string? usuarioMov = string.IsNullOrWhiteSpace(cajeroDevolucionId) ? null : cajeroDevolucionId;

                    // The before and after values are written to both pairs of quantity columns,
                    // and motivo and nota both receive the same text.
                    await conexion.ExecuteAsync(@"
                    INSERT INTO inventario_movimientos (
                        movimiento_id, sucursal_id, producto_id, tipo,
                        cantidad, cantidad_antes, cantidad_despues,
                        cantidad_anterior, cantidad_nueva, motivo,
                        referencia_id, usuario_id, nota, ocurrido_en, creado_en
                    ) VALUES (
                        @movId, @SucursalId, @ProductoId, @Tipo,
                        @Cantidad, @cantAntes, @cantDespues,
                        @cantAntes, @cantDespues, @notaMov,
                        @FolioVale, @UsuarioId, @notaMov, @fechaDevolucionUtc, @fechaDevolucionUtc
                    );",
                        new
                        {
                            movId,
                            item.SucursalId,
                            ProductoId = item.ProductoEnvaseId,
                            Tipo = TipoMovimientoInventario.Devolucion.ObtenerDescripcion(),
                            item.Cantidad,
                            cantAntes = cantActual,
                            cantDespues = cantNueva,
                            notaMov = motivo,
                            item.FolioVale,
                            UsuarioId = usuarioMov,
                            fechaDevolucionUtc
                        }, transaction: tx);
                }

                // Commit happens only after every line has been restocked, so stock never shows a
                // partial return.
                await tx.CommitAsync();
                return ResultadoOperacion<bool>.Exito(true, "Devolución de envases registrada correctamente.");
            }
            catch (Exception ex)
            {
                await tx.RollbackAsync();
                return ResultadoOperacion<bool>.Falla($"Error al registrar devolución de envases: {ex.Message}", "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Switches a pending loan to sold in a single statement with no explicit transaction. The
        /// function returns false when the loan is unknown or not pending.
        /// </summary>
        public async Task<bool> RegistrarVentaDefinitivaAsync(string prestamoId, string usuarioId, DateTime fechaUtc)
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            UPDATE envases_prestamos
            SET estado = @EstadoVentaDefinitiva,
                modificado_en = @fechaUtc
            WHERE prestamo_id = @prestamoId
              AND estado = @EstadoPendiente;";

            int filas = await conexion.ExecuteAsync(sql, new
            {
                prestamoId,
                EstadoVentaDefinitiva = EstadoPrestamoEnvase.Vendido.ObtenerDescripcion(),
                EstadoPendiente = EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion(),
                fechaUtc
            });

            return filas > 0;
        }

        /// <summary>
        /// Bulk-marks as sold every pending loan of the branch whose limit date is before fechaUtc,
        /// and returns how many rows changed. A blank branch returns 0 without touching the
        /// database.
        /// </summary>
        public async Task<int> LiquidarValesVencidosAsync(string sucursalId, string usuarioId, DateTime fechaUtc)
        {
            if (string.IsNullOrWhiteSpace(sucursalId)) return 0;

            await using var conexion = await _conexion.AbrirConexionAsync();

            // A loan whose limit equals fechaUtc exactly is not yet liquidated, because the
            // comparison is strict.
            const string sql = @"
            UPDATE envases_prestamos
            SET estado = @EstadoVendido,
                modificado_en = @fechaUtc
            WHERE sucursal_id = @sucursalId
              AND estado = @EstadoPendiente
              AND fecha_limite < @fechaUtc;";

            return await conexion.ExecuteAsync(sql, new
            {
                EstadoVendido = EstadoPrestamoEnvase.Vendido.ObtenerDescripcion(),
                EstadoPendiente = EstadoPrestamoEnvase.Pendiente.ObtenerDescripcion(),
                sucursalId,
                fechaUtc
            });
        }
    }
}
