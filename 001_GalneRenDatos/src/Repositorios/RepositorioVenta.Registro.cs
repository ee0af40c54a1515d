/*
 * Places one sale in the database through a series of steps inside a single transaction. Ids and
 * the folio are fixed on the caller's objects before the connection opens, and the writes follow
 * in order: validate promotions, turn each line into ingredient deductions, check stock policy,
 * then insert rows, adjust stock and credit, and queue the sync event. Promotion and stock checks
 * read inside the same transaction they later write in. _cacheRecetasPorPadre lives on the
 * repository instance and carries recipes across sales. The catch block sorts every exception into
 * one of three results: a lock conflict, an already stored ticket, or an internal error.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Dapper;
using Serilog;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Datos.Helpers;

namespace GalneRen.Datos.Repositorios
{
    public partial class RepositorioVenta
    {
        /// <summary>
        /// Lines with this product id never deduct stock. Their presence only makes sure the
        /// catalogue row exists, through AsegurarProductoComunAsync. The backup counts also leave
        /// this id out.
        /// </summary>
        private const string IdProductoComun = "prod_comun";

        /// <summary>
        /// One attempt at writing a whole sale: header, lines, applied promotions, stock deduction
        /// with its kardex rows, payments, the customer's credit balance and the sync event, all in
        /// one transaction. A refused sale (stock policy, expired promotion) rolls everything back.
        /// Lock conflicts come back as a failed result whose message RegistrarVentaAsync recognises
        /// and retries. A ticket id that is already stored (a repeated idempotency key) returns the
        /// stored folio as success. On success the data is the ticket's folio.
        /// </summary>
        private async Task<ResultadoOperacion<string>> EjecutarRegistroVentaInternoAsync(
            Ticket ticket,
            IEnumerable<DetalleTicket> detalles,
            IEnumerable<PagoTicket> pagos,
            bool permitirVentaSinStock)
        {
            // The id is written onto the caller's ticket, so a retry with the same object sends
            // the same primary key. That is what lets the duplicate-key branch in the catch block
            // recognise a repeated sale.
            if (string.IsNullOrWhiteSpace(ticket.TicketId))
                ticket.TicketId = Guid.NewGuid().ToString("N");

            // The folio is taken from the register's sequence only when the caller did not bring
            // one. It is kept on the ticket, so a retried attempt reuses it.
            if (string.IsNullOrWhiteSpace(ticket.Folio))
                ticket.Folio = await GenerarSiguienteFolioAsync(ticket.CajaId, ticket.SucursalId);

            // Both sequences are materialised once so that the ids assigned below stick to the
            // same objects that are later inserted and serialised into the sync payload.
            var listaDetalles = detalles.ToList();
            var listaPagos = pagos.ToList();
            foreach (var det in listaDetalles)
            {
                det.TicketId = ticket.TicketId;
                // An existing detail id is kept, so a retried attempt inserts the same detail ids;
                // only missing ones are generated.
                if (string.IsNullOrWhiteSpace(det.DetalleId)) det.DetalleId = Guid.NewGuid().ToString("N");
            }
            foreach (var pago in listaPagos)
            {
                pago.TicketId = ticket.TicketId;
                if (string.IsNullOrWhiteSpace(pago.PagoId)) pago.PagoId = Guid.NewGuid().ToString("N");
            }

            // Every query and write below passes tx, so any early return or exception leaves no
            // partial sale behind.
            using var conexion = await _conexion.AbrirConexionAsync();
            using var tx = await conexion.BeginTransactionAsync();
            try
            {
                // A single UTC instant is shared by the applied promotions, stock rows, kardex
                // rows, credit update and sync event of this sale. The header instead stores the
                // ticket's own CreadoEn and ModificadoEn.
                var ahoraUtc = DateTime.UtcNow;

                // 1. Artículo común
                if (listaDetalles.Any(d => d.ProductoId == IdProductoComun))
                    await AsegurarProductoComunAsync(conexion, tx, ticket.NegocioId);

                // 2. Vigencia de promociones aplicadas
                var idsPromo = listaDetalles
                    .Where(d => !string.IsNullOrWhiteSpace(d.PromocionId))
                    .Select(d => d.PromocionId!)
                    .Distinct()
                    .ToList();
                // The lookup runs only when some line carries a promotion. Dapper expands idsPromo
                // into one parameter per id for the IN list.
                if (idsPromo.Count > 0)
                {
                    var vigencias = (await conexion.QueryAsync<DtoPromoVigenciaSql>(@"
                    SELECT promocion_id AS PromocionId, activo AS Activo, fecha_fin AS FechaFin
                    FROM ventas_promociones
                    WHERE promocion_id IN @idsPromo;", new { idsPromo }, tx)).ToList();

                    // Promotion end dates are compared against the local clock here, not against
                    // ahoraUtc.
                    var ahoraLocal = DateTime.Now;
                    foreach (var promoId in idsPromo)
                    {
                        var vig = vigencias.FirstOrDefault(v => v.PromocionId == promoId);
                        // A stored end date without a time of day counts until the end of that
                        // day, the same reading Promocion.EstaVigente gives it.
                        var fin = vig?.FechaFin;
                        // An end stored exactly at midnight becomes the last tick of that same
                        // day, one tick before the next midnight. An end with a time of day is
                        // used unchanged. A null end never expires.
                        var finEvaluado = fin.HasValue && fin.Value.TimeOfDay == TimeSpan.Zero ? fin.Value.Date.AddDays(1).AddTicks(-1) : fin;
                        // A promotion is refused when its row is missing, when Activo does not
                        // convert to 1, or when the local time is past the evaluated end. The
                        // first refused id aborts the whole sale.
                        if (vig == null || AConvertirInt(vig.Activo) != 1 || (finEvaluado.HasValue && ahoraLocal > finEvaluado.Value))
                        {
                            await tx.RollbackAsync();
                            // The message uses the name snapshot of the first line that carries
                            // this promotion, falling back to the raw id.
                            var nombre = listaDetalles.First(d => d.PromocionId == promoId).PromocionNombreSnapshot ?? promoId;
                            return ResultadoOperacion<string>.Falla($"La promoción '{nombre}' aplicada en el ticket ya no está vigente o activa en el sistema.", "PROMOCION_INVALIDA");
                        }
                    }
                }

                // 3. Desglose de insumos: componentes elegidos (snapshot JSON), receta vigente o el
                // propio producto. Es el mismo desglose que la cancelación restituye.
                var deducciones = new List<(string Prod, decimal Cant, string Motivo)>();
                // This collects the lines that have no usable component snapshot; they are
                // resolved through recipes or the product itself below.
                var sinSnapshot = new List<DetalleTicket>();
                foreach (var det in listaDetalles)
                {
                    // Common-article lines and lines without a product contribute no deductions.
                    if (det.ProductoId == IdProductoComun || string.IsNullOrEmpty(det.ProductoId)) continue;

                    bool usoJson = false;
                    if (!string.IsNullOrWhiteSpace(det.ComponentesJson))
                    {
                        try
                        {
                            // Each component deducts its quantity times the line quantity; for
                            // example, 0.5 per unit on a line of 3 gives 1.5. A JsonException or
                            // an empty list sends the line to the recipe path instead.
                            var componentes = JsonSerializer.Deserialize<List<DtoComponenteSeleccionado>>(det.ComponentesJson);
                            if (componentes != null && componentes.Count > 0)
                            {
                                foreach (var comp in componentes)
                                {
                                    if (string.IsNullOrEmpty(comp.ProductoId)) continue;
                                    deducciones.Add((comp.ProductoId, comp.Cantidad * det.Cantidad, $"Insumo de receta venta {ticket.Folio}"));
                                }
                                usoJson = true;
                            }
                        }
                        catch (JsonException) { }
                    }

                    if (!usoJson) sinSnapshot.Add(det);
                }

                if (sinSnapshot.Count > 0)
                {
                    // Only parents not already cached are queried, so repeated products across
                    // sales cost one lookup per instance.
                    var faltantesCache = sinSnapshot.Select(d => d.ProductoId).Distinct()
                        .Where(id => !_cacheRecetasPorPadre.ContainsKey(id)).ToList();
                    if (faltantesCache.Count > 0)
                    {
                        var filas = await conexion.QueryAsync<DtoComponenteRecetaPadreSql>(@"
                        SELECT producto_padre_id AS ProductoPadreId, producto_insumo_id AS ProductoId, cantidad AS Cantidad
                        FROM catalogo_productos_recetas
                        WHERE producto_padre_id IN @faltantesCache AND producto_insumo_id IS NOT NULL AND eliminado_en IS NULL;",
                            new { faltantesCache }, tx);
                        // The rows are grouped case-insensitively by parent id; each parent maps
                        // to its list of ingredient ids and quantities.
                        var porPadre = filas.GroupBy(r => r.ProductoPadreId, StringComparer.OrdinalIgnoreCase)
                            .ToDictionary(g => g.Key, g => g.Select(r => new DtoComponenteRecetaSimpleSql { ProductoId = r.ProductoId, Cantidad = r.Cantidad }).ToList(), StringComparer.OrdinalIgnoreCase);
                        // Products without a recipe are cached as an empty list, so they are not
                        // looked up again until the catalogue changes.
                        foreach (var id in faltantesCache)
                            _cacheRecetasPorPadre[id] = porPadre.TryGetValue(id, out var receta) ? receta : new List<DtoComponenteRecetaSimpleSql>();
                    }

                    foreach (var det in sinSnapshot)
                    {
                        // A cached recipe with components deducts each ingredient times the line
                        // quantity. An empty cached list deducts the sold product itself by the
                        // line quantity, with the "Venta ticket" reason.
                        if (_cacheRecetasPorPadre.TryGetValue(det.ProductoId, out var receta) && receta.Count > 0)
                        {
                            foreach (var comp in receta)
                            {
                                if (string.IsNullOrEmpty(comp.ProductoId)) continue;
                                deducciones.Add((comp.ProductoId, comp.Cantidad * det.Cantidad, $"Insumo de receta venta {ticket.Folio}"));
                            }
                        }
                        else
                        {
                            deducciones.Add((det.ProductoId, det.Cantidad, $"Venta ticket {ticket.Folio}"));
                        }
                    }
                }

                // Deductions of the same product from several lines are summed with the default,
                // case-sensitive comparer, and the reason of the first one is kept. For example,
                // two lines each using 1 of the same ingredient give one deduction of 2.
                var consolidado = deducciones
                    .GroupBy(d => d.Prod)
                    .Select(g => (ProductoId: g.Key, Cantidad: g.Sum(x => x.Cant), Motivo: g.First().Motivo))
                    .ToList();
                var idsInsumos = consolidado.Select(c => c.ProductoId).ToList();

                // 4. Existencias actuales y política de venta sin stock
                var stockActual = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
                // With no deductions at all, for instance a ticket of only common articles, the
                // stock checks and the stock and kardex batches all work on empty lists.
                if (idsInsumos.Count > 0)
                {
                    var filasStock = await conexion.QueryAsync<DtoStockItemSql>(@"
                    SELECT producto_id AS ProductoId, cantidad AS Cantidad
                    FROM inventario_stock
                    WHERE sucursal_id = @SucursalId AND producto_id IN @idsInsumos;",
                        new { ticket.SucursalId, idsInsumos }, tx);
                    // Products without a stock row at this branch are absent from the dictionary;
                    // TryGetValue below reads them as 0.
                    foreach (var fila in filasStock)
                        stockActual[fila.ProductoId] = fila.Cantidad;

                    // Services carry no stock and are never refused. Policy 1 always blocks a sale
                    // beyond stock; policy 0 follows the caller's general rule; any other policy
                    // allows it.
                    var politicas = await conexion.QueryAsync<DtoPoliticaStockItemSql>(@"
                    SELECT COALESCE(politica_stock, 0) AS PoliticaStock, producto_id AS ProductoId, nombre AS Nombre
                    FROM catalogo_productos
                    WHERE producto_id IN @idsInsumos AND COALESCE(es_servicio, 0) = 0;",
                        new { idsInsumos }, tx);
                    // Only products that are in the catalogue and are not services come back, so
                    // only those can block the sale.
                    foreach (var pol in politicas)
                    {
                        // Policy 0 with permitirVentaSinStock false blocks the sale; the same
                        // policy with true lets it through.
                        bool bloquea = pol.PoliticaStock == 1 || (pol.PoliticaStock == 0 && !permitirVentaSinStock);
                        if (!bloquea) continue;

                        var necesario = consolidado.First(c => string.Equals(c.ProductoId, pol.ProductoId, StringComparison.OrdinalIgnoreCase)).Cantidad;
                        stockActual.TryGetValue(pol.ProductoId, out var disponible);
                        // For example, with policy 1, stock 2 and 3 needed, the sale is refused
                        // with an excess of 1.00 and the whole transaction is rolled back.
                        if (disponible < necesario)
                        {
                            await tx.RollbackAsync();
                            return ResultadoOperacion<string>.Falla(
                                $"El producto '{pol.Nombre}' excede el stock disponible. Stock: {disponible:F2}, Cantidad: {necesario:F2}, Exceso: {necesario - disponible:F2}. Operación bloqueada.",
                                CodigosError.StockInsuficiente);
                        }
                    }
                }

                // 5. Encabezado del ticket
                await conexion.ExecuteAsync(@"
                INSERT INTO ventas_tickets (
                    ticket_id, negocio_id, sucursal_id, caja_id, folio, usuario_id, cliente_id,
                    lista_precio_id, lista_precio_nombre, estado, subtotal, descuento, impuestos, total,
                    origen, sincronizado, creado_en, modificado_en, sincronizado_en
                ) VALUES (
                    @TicketId, @NegocioId, @SucursalId, @CajaId, @Folio, @UsuarioId, @ClienteId,
                    @ListaPrecioId, @ListaPrecioNombre, @Estado, @Subtotal, @Descuento, @Impuestos, @Total,
                    @Origen, @Sincronizado, @CreadoEn, @ModificadoEn, @SincronizadoEn
                );",
                new
                {
                    ticket.TicketId,
                    ticket.NegocioId,
                    ticket.SucursalId,
                    ticket.CajaId,
                    ticket.Folio,
                    ticket.UsuarioId,
                    ClienteId = string.IsNullOrWhiteSpace(ticket.ClienteId) ? null : ticket.ClienteId,
                    ticket.ListaPrecioId,
                    ticket.ListaPrecioNombre,
                    ticket.Estado,
                    ticket.Subtotal,
                    ticket.Descuento,
                    ticket.Impuestos,
                    ticket.Total,
                    ticket.Origen,
                    Sincronizado = ticket.Sincronizado ? (short)1 : (short)0,
                    ticket.CreadoEn,
                    ticket.ModificadoEn,
                    ticket.SincronizadoEn
                }, tx);

                // 6. Partidas y promociones aplicadas
                await InsertarDetallesLoteAsync(conexion, tx, listaDetalles);

                // One row is written per line that carries a promotion, not per promotion, so the
                // same promotion on two lines yields two rows with their own quantities and
                // amounts.
                var promosAplicadas = listaDetalles
                    .Where(d => !string.IsNullOrWhiteSpace(d.PromocionId))
                    .Select(d => new PromocionAplicadaLote(
                        Guid.NewGuid().ToString("N"),
                        d.PromocionId!,
                        ticket.TicketId,
                        ticket.Folio,
                        d.PromocionNombreSnapshot ?? string.Empty,
                        d.PromocionReglaSnapshot ?? string.Empty,
                        d.ProductoId,
                        d.NombreSnapshot,
                        d.Cantidad,
                        d.Descuento,
                        d.Importe,
                        ticket.SucursalId,
                        ticket.UsuarioId!,
                        ahoraUtc))
                    .ToList();
                await InsertarPromocionesAplicadasLoteAsync(conexion, tx, promosAplicadas);

                // 7. Descuento de existencias y kardex
                var listaStock = consolidado
                    .Select(c => new DeduccionStockLote(Guid.NewGuid().ToString("N"), c.ProductoId, ticket.SucursalId, c.Cantidad, ahoraUtc))
                    .ToList();
                // One stock update per consolidated product, using the summed quantity.
                await ActualizarStockLoteAsync(conexion, tx, listaStock);

                var listaMovimientos = consolidado
                    .Select(c =>
                    {
                        // The kardex "before" value is the stock read earlier in this transaction,
                        // and "after" is that value minus the sold quantity: 5 before and 2 sold
                        // gives 3. A product with no stock row starts from 0 and goes negative.
                        stockActual.TryGetValue(c.ProductoId, out var antes);
                        return new MovimientoInventarioLote(
                            Guid.NewGuid().ToString("N"), ticket.SucursalId, c.ProductoId, c.Cantidad,
                            antes, antes - c.Cantidad, ticket.TicketId, ticket.UsuarioId!, c.Motivo, ahoraUtc);
                    })
                    .ToList();
                await InsertarMovimientosInventarioLoteAsync(conexion, tx, listaMovimientos);

                // 8. Pagos
                await InsertarPagosLoteAsync(conexion, tx, listaPagos);

                // 9. Venta a crédito: el saldo del cliente crece con lo pagado a crédito
                if (!string.IsNullOrWhiteSpace(ticket.ClienteId))
                {
                    // Only payments whose form, trimmed and compared case-insensitively, is
                    // "credito" raise the balance. For example, 100 paid in cash plus 50 on credit
                    // adds 50, and only when the ticket names a customer.
                    var montoCredito = listaPagos
                        .Where(p => string.Equals(p.FormaPago?.Trim(), "credito", StringComparison.OrdinalIgnoreCase))
                        .Sum(p => p.Monto);
                    if (montoCredito > 0)
                    {
                        await conexion.ExecuteAsync(@"
                        UPDATE clientes_clientes
                        SET saldo_actual = COALESCE(saldo_actual, 0) + @montoCredito,
                            modificado_en = @ModificadoEn
                        WHERE cliente_id = @ClienteId;",
                            new { montoCredito, ticket.ClienteId, ModificadoEn = ahoraUtc }, tx);
                    }
                }

                // 10. Evento de sincronización, dentro de la misma transacción
                var destino = ObtenerDestinoSyncActual("ventas");
                // The event is queued only when a sync destination is configured. Because it is
                // written in the same transaction, it rolls back with the sale.
                if (!string.IsNullOrEmpty(destino))
                {
                    // The payload is serialised after the ids and folio are assigned, so it
                    // carries the same keys that were inserted.
                    var payload = JsonSerializer.Serialize(new { Ticket = ticket, Detalles = listaDetalles, Pagos = listaPagos });
                    await HelperSyncPendientes.EncolarEventoAsync(
                        conexion, tx,
                        tipoEvento: "ticket_creado",
                        entidad: "ventas_tickets",
                        entidadId: ticket.TicketId,
                        payloadJson: payload,
                        destino: destino,
                        creadoEn: ahoraUtc);
                }

                // The folio returned is the one on the ticket, whether the caller supplied it or
                // it was generated above.
                await tx.CommitAsync();
                return ResultadoOperacion<string>.Exito(ticket.Folio, $"Venta registrada con éxito. Folio: {ticket.Folio}");
            }
            catch (Exception ex)
            {
                // Every exception rolls back first; classification happens only afterwards.
                await tx.RollbackAsync();

                // The lock-conflict test runs before the duplicate-key test, so a conflict always
                // returns ConflictoDeRegistro with the technical detail attached.
                if (EsConflictoConcurrenciaTransitoria(ex))
                {
                    Log.Warning(ex, "Conflicto de concurrencia al registrar ticket {TicketId}", ticket.TicketId);
                    return ResultadoOperacion<string>.Falla($"Conflicto de concurrencia (lock conflict) al registrar la venta: {ex.Message}", CodigosError.ConflictoDeRegistro, detalleTecnico: ex.ToString());
                }

                if (EsViolacionClavePrimaria(ex))
                {
                    // The same ticket id was committed by an earlier attempt, so this sale is
                    // already stored.
                    using var conexionLectura = await _conexion.AbrirConexionAsync();
                    // The read uses a fresh connection without a transaction, because tx has
                    // already been rolled back. When no row with this ticket id exists, the key
                    // clash came from elsewhere and the code falls through to the internal-error
                    // result.
                    var folioExistente = await conexionLectura.ExecuteScalarAsync<string?>(
                        "SELECT folio FROM ventas_tickets WHERE ticket_id = @TicketId;", new { ticket.TicketId });
                    if (folioExistente != null)
                        return ResultadoOperacion<string>.Exito(folioExistente, $"La venta ya estaba registrada. Folio: {folioExistente}");
                }

                // Any error that is neither a lock conflict nor a recognised repeat is logged and
                // reported as ErrorInterno, with the exception text in the message.
                Log.Error(ex, "Error al registrar ticket {TicketId}", ticket.TicketId);
                return ResultadoOperacion<string>.Falla($"Error interno al registrar venta: {ex.Message}", CodigosError.ErrorInterno, detalleTecnico: ex.ToString());
            }
        }
    }
}
