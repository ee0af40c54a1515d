/*
 * Stores and reads sales tickets: it issues per-register folios, loads tickets, lines and
 * payments, builds the branch sales history, cancels tickets and counts tickets for trial metrics,
 * each public call opening its own connection through IConexionBD. Registration and cancellation
 * sit behind loops that repeat the inner call, with a growing random delay, while the failure text
 * looks like a lock conflict. Cancellation runs in one transaction: state and drawer-cash checks,
 * ticket update, stock restore, credit and audit writes, and an optional sync event. Branch
 * prefixes and recipe components live in static caches shared by all instances, and static helpers
 * write row batches in chunks inside a caller's transaction.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Dapper;
using Serilog;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Datos.Helpers;

namespace GalneRen.Datos.Repositorios
{
    public partial class RepositorioVenta : IRepositorioVenta
    {
        /// <summary>
        /// Source of the connections that each public method opens and disposes on its own; the
        /// batch helpers instead receive the caller's connection and transaction.
        /// </summary>
        private readonly IConexionBD _conexion;
        /// <summary>
        /// Optional; when null, ObtenerDestinoSyncActual treats the terminal as not being a LAN
        /// client and goes on to the cloud-plan checks.
        /// </summary>
        private readonly IServicioEstadoConexion? _servicioEstado;
        /// <summary>
        /// Optional; when null, the cloud-plan checks are skipped and ObtenerDestinoSyncActual
        /// reaches "nube" for any terminal that is not a LAN client.
        /// </summary>
        private readonly IServicioPlanNube? _servicioPlan;

        /// <summary>
        /// Branch id to folio prefix, shared by every instance for the life of the process and
        /// matched case-insensitively, so "suc1" and "SUC1" hit the same entry; filled lazily by
        /// GenerarSiguienteFolioAsync.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> _cachePrefijosSucursal =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Recipe components keyed by parent product id, also static and case-insensitive;
        /// InvalidarCacheRecetas empties it whole or drops one parent, and the catalog-change event
        /// clears it completely.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<DtoComponenteRecetaSimpleSql>> _cacheRecetasPorPadre =
            new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the connection is required; the two services tune sync routing, and the notifier,
        /// when given, ties recipe-cache clearing to catalog edits.
        /// </summary>
        public RepositorioVenta(
            IConexionBD conexion,
            IServicioEstadoConexion? servicioEstado = null,
            IServicioPlanNube? servicioPlan = null,
            IServicioNotificacionCambios? notificador = null)
        {
            _conexion = conexion;
            _servicioEstado = servicioEstado;
            _servicioPlan = servicioPlan;

            if (notificador != null)
            {
                // The handler passes no id, so any catalog change clears the cached recipes of
                // every parent product, not only the edited one. Because the cache is static, a
                // subscription made by any instance clears it for all of them.
                notificador.CatalogoModificado += () => InvalidarCacheRecetas();
            }
        }

        /// <summary>
        /// Static so callers without an instance can reset the shared cache; a null, empty or
        /// whitespace id clears everything, while any other id removes only that parent's entry.
        /// </summary>
        public static void InvalidarCacheRecetas(string? productoPadreId = null)
        {
            if (string.IsNullOrWhiteSpace(productoPadreId))
            {
                _cacheRecetasPorPadre.Clear();
                return;
            }
            // TryRemove ignores ids that are not cached, so removing an unknown parent does
            // nothing; the lookup is case-insensitive like the dictionary.
            _cacheRecetasPorPadre.TryRemove(productoPadreId, out _);
        }

        /// <summary>
        /// Explicit interface implementation that forwards to the static method, so callers through
        /// IRepositorioVenta and static callers clear the same cache.
        /// </summary>
        void IRepositorioVenta.InvalidarCacheRecetas(string? productoPadreId) => InvalidarCacheRecetas(productoPadreId);

        /// <summary>
        /// Chooses where a sync event goes: "servidor_lan", "nube" or null for nothing to queue;
        /// modulo is checked against the cloud plan only on the non-LAN path. Example: a LAN client
        /// whose server is offline gets null even when cloud sync is enabled.
        /// </summary>
        private string? ObtenerDestinoSyncActual(string modulo = "ventas")
        {
            // An online LAN client sends to the LAN server before any plan check is made.
            if (_servicioEstado != null && _servicioEstado.EsClienteLan && _servicioEstado.EstadoActual == EstadoConexionServidor.EnLinea)
                return "servidor_lan";

            // A LAN client that is not online queues nothing instead of falling back to the cloud.
            if (_servicioEstado != null && _servicioEstado.EsClienteLan)
                return null;

            // Without a plan service both checks are skipped, so a plain terminal routes to the
            // cloud.
            if (_servicioPlan != null)
            {
                // Cloud sync turned off in the plan, or the module (default "ventas") not allowed
                // by it, means no event is queued.
                if (!_servicioPlan.EstaSincronizacionNubeHabilitada)
                    return null;

                if (!_servicioPlan.EsModuloPermitido(modulo))
                    return null;
            }

            // Reached only when the terminal is not a LAN client and no plan check refused.
            return "nube";
        }

        // ========================================================
        // CONSULTAS DE FOLIOS Y METADATOS
        // ========================================================

        public async Task<string> GenerarSiguienteFolioAsync(string cajaId, string sucursalId)
        {
            // Builds the folio as branch prefix, register prefix and a six-digit counter joined by
            // hyphens. Example: branch prefix "S02", register prefix "C03" and a counter returned
            // as 57 give "S02-C03-000057"; a counter of 1234567 prints all seven digits, since D6
            // only pads.
            using var conexion = await _conexion.AbrirConexionAsync();

            // 1. Usar caché para el prefijo de la sucursal (evita query innecesaria por cada venta)
            if (!_cachePrefijosSucursal.TryGetValue(sucursalId, out var prefijoSucursal))
            {
                // Cache miss: the branch prefix is read once, and later calls for the same branch
                // are served from the cache.
                var prefSuc = await conexion.ExecuteScalarAsync<string>(
                    "SELECT prefijo FROM config_sucursales WHERE sucursal_id = @sucursalId;",
                    new { sucursalId });
                // A missing branch row or a null prefix falls back to "S01", and that fallback is
                // cached like a real prefix.
                prefijoSucursal = prefSuc ?? "S01";
                _cachePrefijosSucursal[sucursalId] = prefijoSucursal;
            }

            // 2. Obtener prefijo de Caja y consumir la secuencial atómica en caja
            var dtoCaja = await conexion.QueryFirstOrDefaultAsync<DtoCajaFolioSql>(@"
            UPDATE config_cajas
            SET secuencial = secuencial + 1
            WHERE caja_id = @cajaId
            RETURNING prefijo AS Prefijo, secuencial AS Secuencial;",
               new { cajaId });

            // The UPDATE with RETURNING above increments and reads the counter in one statement,
            // so concurrent sales on the same register each get a different value. With no
            // register row, dtoCaja is null and the prefix falls back to "C01"; a blank prefix
            // does too, and a present one is trimmed.
            var prefijoCaja = string.IsNullOrWhiteSpace(dtoCaja?.Prefijo) ? "C01" : dtoCaja.Prefijo.Trim();
            // Secuencial arrives as object so the driver's integer type does not matter;
            // AConvertirInt normalizes it, and a missing row counts as 1.
            var contadorSeguro = dtoCaja?.Secuencial != null ? AConvertirInt(dtoCaja.Secuencial) : 1;
            // Zero or negative counters, including the 0 that AConvertirInt returns for unparsable
            // values, are clamped to 1.
            var valorEntero = contadorSeguro > 0 ? contadorSeguro : 1;

            return $"{prefijoSucursal}-{prefijoCaja}-{valorEntero:D6}";
        }

        // ========================================================
        // REGISTRO TRANSACCIONAL ATÓMICO (ACID ENTERPRISE LEVEL)
        // ========================================================

        private sealed class DtoMetricasTrialVentasSql
        {
            /// <summary>
            /// COUNT(*) is read as object and passed through AConvertirInt, so any integer width
            /// the driver returns is accepted.
            /// </summary>
            public object? TotalTickets { get; set; }
            /// <summary>
            /// Null when no tickets match, because MIN over no rows yields NULL.
            /// </summary>
            public DateTime? PrimerTicketUtc { get; set; }
        }

        /// <summary>
        /// One recipe component with its quantity per unit of the parent; the element type of the
        /// recipe cache and of the historical-recipe map built during cancellation.
        /// </summary>
        private class DtoComponenteRecetaSimpleSql
        {
            public string ProductoId { get; set; } = string.Empty;
            public decimal Cantidad { get; set; } = 1.0m;
        }

        /// <summary>
        /// Flat recipe row carrying its parent id, grouped by parent into
        /// DtoComponenteRecetaSimpleSql lists during cancellation.
        /// </summary>
        private class DtoComponenteRecetaPadreSql
        {
            public string ProductoPadreId { get; set; } = string.Empty;
            public string ProductoId { get; set; } = string.Empty;
            public decimal Cantidad { get; set; } = 1.0m;
        }

        // Clase privada para mapear el stock actual por producto
        private class DtoStockItemSql
        {
            public string ProductoId { get; set; } = string.Empty;
            public decimal Cantidad { get; set; }
        }

        // Clase privada para mapear la política de ventas sin stock por producto
        private class DtoPoliticaStockItemSql
        {
            public int PoliticaStock { get; set; }
            public string ProductoId { get; set; } = string.Empty;
            public string Nombre { get; set; } = string.Empty;
        }

        // Clase tipada para obtener de forma segura el prefijo y el número secuencial de caja via RETURNING
        private sealed class DtoCajaFolioSql
        {
            /// <summary>
            /// Null when config_cajas has no prefix, which GenerarSiguienteFolioAsync turns into
            /// "C01".
            /// </summary>
            public string? Prefijo { get; set; }
            /// <summary>
            /// Object so the RETURNING counter is accepted whatever integer type the driver maps it
            /// to.
            /// </summary>
            public object? Secuencial { get; set; }
        }



        /// <summary>
        /// Retry wrapper around EjecutarRegistroVentaInternoAsync: up to 12 attempts, retrying when
        /// either a failed result's message or a thrown exception looks like a transient lock
        /// conflict. Success and any other failure return at once; on the twelfth attempt a result
        /// is returned as is and an exception propagates, because both retry paths require intento
        /// &lt; maxIntentos.
        /// </summary>
        public async Task<ResultadoOperacion<string>> RegistrarVentaAsync(
            Ticket ticket, 
            IEnumerable<DetalleTicket> detalles, 
            IEnumerable<PagoTicket> pagos,
            bool permitirVentaSinStock = true)
        {
            // Waits grow linearly: attempt n sleeps n times a random 50–149 ms, so the eleven
            // waits add between 3.3 s and about 9.8 s before the last try.
            const int maxIntentos = 12;
            for (int intento = 1; intento <= maxIntentos; intento++)
            {
                try
                {
                    var resultado = await EjecutarRegistroVentaInternoAsync(ticket, detalles, pagos, permitirVentaSinStock);
                    // Failures that come back as results are classified by their message text, so
                    // only messages containing one of the markers in
                    // EsConflictoConcurrenciaTransitoria are retried.
                    if (!resultado.EsExitoso && EsConflictoConcurrenciaTransitoria(resultado.Mensaje) && intento < maxIntentos)
                    {
                        // Random.Shared spreads retries from competing registers apart, and
                        // multiplying by the attempt number lengthens each wait. Example: attempt
                        // 3 waits 150–447 ms.
                        await Task.Delay(System.Random.Shared.Next(50, 150) * intento);
                        continue;
                    }
                    return resultado;
                }
                catch (Exception ex) when (EsConflictoConcurrenciaTransitoria(ex) && intento < maxIntentos)
                {
                    // Same backoff for thrown conflicts; after the delay the loop starts the next
                    // attempt with the same arguments.
                    await Task.Delay(System.Random.Shared.Next(50, 150) * intento);
                }
            }
            
            return await EjecutarRegistroVentaInternoAsync(ticket, detalles, pagos, permitirVentaSinStock);
        }

        /// <summary>
        /// Tests the exception's full text and, separately, its direct inner exception's text
        /// against the conflict markers.
        /// </summary>
        private static bool EsConflictoConcurrenciaTransitoria(Exception ex)
        {
            // ToString includes the exception type, message and stack trace, so a marker anywhere
            // in that text counts.
            if (EsConflictoConcurrenciaTransitoria(ex.ToString()))
                return true;

            if (ex.InnerException != null && EsConflictoConcurrenciaTransitoria(ex.InnerException.ToString()))
                return true;

            return false;
        }

        /// <summary>
        /// Text-based conflict test shared by both retry wrappers; null or blank text is never
        /// treated as a conflict.
        /// </summary>
        private static bool EsConflictoConcurrenciaTransitoria(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return false;
            // The three phrases are matched case-insensitively and the numeric code as an ordinal
            // substring; one hit is enough.
            return msg.Contains("deadlock", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("concurrent update", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("lock conflict", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("335544336");
        }

        /// <summary>
        /// Recognizes primary-key or unique-constraint violations from the exception text, with the
        /// same substring approach as the conflict test.
        /// </summary>
        private static bool EsViolacionClavePrimaria(Exception ex)
        {
            var msg = ex.ToString();
            if (string.IsNullOrWhiteSpace(msg)) return false;
            return msg.Contains("violation of PRIMARY", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("violation of UNIQUE", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("335544665", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("unique constraint", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Loads one ticket by id with the customer name from a left join, so a ticket with no
        /// customer, or whose customer row is missing, still loads with a null ClienteNombre;
        /// returns null when no ticket matches.
        /// </summary>
        public async Task<Ticket?> ObtenerPorIdAsync(string ticketId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT 
                t.ticket_id       AS TicketId,
                t.caja_id         AS CajaId,
                t.sucursal_id     AS SucursalId,
                t.negocio_id      AS NegocioId,
                t.folio           AS Folio,
                t.usuario_id      AS UsuarioId,
                t.cliente_id      AS ClienteId,
                c.nombre          AS ClienteNombre,
                t.lista_precio_id AS ListaPrecioId,
                t.lista_precio_nombre AS ListaPrecioNombre,
                t.estado          AS Estado,
                t.subtotal        AS Subtotal,
                t.descuento       AS Descuento,
                t.impuestos       AS Impuestos,
                t.total           AS Total,
                t.origen          AS Origen,
                t.sincronizado    AS Sincronizado,
                t.creado_en       AS CreadoEn,
                t.cancelado_en    AS CanceladoEn,
                t.cancelado_por   AS CanceladoPor,
                t.motivo_cancelacion AS MotivoCancelacion
            FROM ventas_tickets t
            LEFT JOIN clientes_clientes c ON c.cliente_id = t.cliente_id
            WHERE t.ticket_id = @ticketId;";

            var ticket = await conexion.QueryFirstOrDefaultAsync<Ticket>(sql, new { ticketId });

            if (ticket != null)
            {
                // Dates are turned to local time through ManejadorFechasGalneRen before returning;
                // CanceladoEn is converted only when it is set.
                ticket.CreadoEn = ManejadorFechasGalneRen.AFechaLocal(ticket.CreadoEn);
                if (ticket.CanceladoEn.HasValue)
                    ticket.CanceladoEn = ManejadorFechasGalneRen.AFechaLocal(ticket.CanceladoEn.Value);
            }

            return ticket;
        }

        public async Task<Ticket?> ObtenerPorFolioAsync(string folio, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // A null folio becomes empty text, which matches only tickets stored with an empty
            // folio.
            string folioLimpio = folio?.Trim() ?? string.Empty;
            // Both the trimmed input and its upper-case form are tried, so " s02-c03-000057 "
            // finds a folio stored as "S02-C03-000057"; other mixes of case are not matched.
            string folioUpper = folioLimpio.ToUpperInvariant();

            const string sql = @"
            SELECT 
                t.ticket_id       AS TicketId,
                t.caja_id         AS CajaId,
                t.sucursal_id     AS SucursalId,
                t.negocio_id      AS NegocioId,
                t.folio           AS Folio,
                t.usuario_id      AS UsuarioId,
                t.cliente_id      AS ClienteId,
                c.nombre          AS ClienteNombre,
                t.lista_precio_id AS ListaPrecioId,
                t.lista_precio_nombre AS ListaPrecioNombre,
                t.estado          AS Estado,
                t.subtotal        AS Subtotal,
                t.descuento       AS Descuento,
                t.impuestos       AS Impuestos,
                t.total           AS Total,
                t.origen          AS Origen,
                t.sincronizado    AS Sincronizado,
                t.creado_en       AS CreadoEn,
                t.cancelado_en    AS CanceladoEn,
                t.cancelado_por   AS CanceladoPor,
                t.motivo_cancelacion AS MotivoCancelacion
            FROM ventas_tickets t
            LEFT JOIN clientes_clientes c ON c.cliente_id = t.cliente_id
            WHERE (t.folio = @folioLimpio OR t.folio = @folioUpper)
              AND (@sucursalId IS NULL OR t.sucursal_id = @sucursalId);";

            // Without a branch filter several branches can hold the same folio;
            // QueryFirstOrDefault then returns whichever row comes first, as the query has no
            // ORDER BY.
            var ticket = await conexion.QueryFirstOrDefaultAsync<Ticket>(sql, new { folioLimpio, folioUpper, sucursalId });

            if (ticket != null)
            {
                ticket.CreadoEn = ManejadorFechasGalneRen.AFechaLocal(ticket.CreadoEn);
                if (ticket.CanceladoEn.HasValue)
                    ticket.CanceladoEn = ManejadorFechasGalneRen.AFechaLocal(ticket.CanceladoEn.Value);
            }

            return ticket;
        }

        /// <summary>
        /// Loads a ticket's lines with the product's barcode and unit, plus one promotion per
        /// product. The promotion subquery groups by ticket and product and takes MAX of each
        /// column, so a line never repeats even when several promotion rows exist, and two lines of
        /// the same product show the same promotion values.
        /// </summary>
        public async Task<IEnumerable<DetalleTicket>> ObtenerDetallesAsync(string ticketId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // A missing cost reads as 0; the unit label falls back from the unit table's clave to
            // its nombre, then to the product's own unidad text, then to empty text.
            const string sql = @"
            SELECT 
                d.detalle_id      AS DetalleId,
                d.ticket_id       AS TicketId,
                d.producto_id     AS ProductoId,
                d.nombre_snapshot AS NombreSnapshot,
                d.cantidad        AS Cantidad,
                d.precio_unitario AS PrecioUnitario,
                COALESCE(d.costo_unitario, 0) AS CostoUnitario,
                d.descuento       AS Descuento,
                d.importe         AS Importe,
                d.es_granel       AS EsGranel,
                d.peso_kg         AS PesoKg,
                d.nota            AS Nota,
                d.lista_precio_id AS ListaPrecioId,
                d.lista_precio_nombre AS ListaPrecioNombre,
                d.tipo_precio     AS TipoPrecioTexto,
                p.promocion_id    AS PromocionId,
                p.nombre_promocion AS PromocionNombreSnapshot,
                p.regla_snapshot  AS PromocionReglaSnapshot,
                prod.codigo_barras AS CodigoBarras,
                COALESCE(um.clave, um.nombre, prod.unidad, '') AS UnidadMedida
            FROM ventas_detalle d
            LEFT JOIN catalogo_productos prod ON d.producto_id = prod.producto_id
            LEFT JOIN catalogo_unidades_medida um ON prod.unidad_id = um.unidad_id
            LEFT JOIN (
                SELECT ticket_id, producto_id, 
                       MAX(promocion_id) AS promocion_id, 
                       MAX(nombre_promocion) AS nombre_promocion, 
                       MAX(regla_snapshot) AS regla_snapshot
                FROM ventas_promociones_aplicadas
                WHERE ticket_id = @ticketId
                GROUP BY ticket_id, producto_id
            ) p ON p.ticket_id = d.ticket_id AND p.producto_id = d.producto_id
            WHERE d.ticket_id = @ticketId;";

            return await conexion.QueryAsync<DetalleTicket>(sql, new { ticketId });
        }

        /// <summary>
        /// Returns every payment row of the ticket with amounts as stored; an unknown ticket yields
        /// an empty sequence.
        /// </summary>
        public async Task<IEnumerable<PagoTicket>> ObtenerPagosAsync(string ticketId)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT 
                pago_id    AS PagoId,
                ticket_id  AS TicketId,
                forma_pago AS FormaPago,
                monto      AS Monto,
                cambio     AS Cambio,
                referencia AS Referencia,
                creado_en  AS CreadoEn
            FROM ventas_pagos
            WHERE ticket_id = @ticketId;";

            // CreadoEn is returned exactly as read, with no local-time conversion.
            return await conexion.QueryAsync<PagoTicket>(sql, new { ticketId });
        }

        public async Task<IEnumerable<Ticket>> ListarUltimasVentasAsync(string cajaId, int limite = 20)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            const string sql = @"
            SELECT 
                ticket_id       AS TicketId,
                caja_id         AS CajaId,
                sucursal_id     AS SucursalId,
                negocio_id      AS NegocioId,
                folio           AS Folio,
                usuario_id      AS UsuarioId,
                cliente_id      AS ClienteId,
                estado          AS Estado,
                subtotal        AS Subtotal,
                descuento       AS Descuento,
                impuestos       AS Impuestos,
                total           AS Total,
                origen          AS Origen,
                sincronizado    AS Sincronizado,
                creado_en       AS CreadoEn,
                cancelado_en    AS CanceladoEn,
                cancelado_por   AS CanceladoPor,
                motivo_cancelacion AS MotivoCancelacion
            FROM ventas_tickets
            WHERE caja_id = @cajaId
            ORDER BY creado_en DESC ROWS @limite;";

            // Materialized with ToList so the local-time conversion below changes the same objects
            // that are returned.
            var resultado = (await conexion.QueryAsync<Ticket>(sql, new { cajaId, limite })).ToList();

            foreach (var ticket in resultado)
            {
                ticket.CreadoEn = ManejadorFechasGalneRen.AFechaLocal(ticket.CreadoEn);
                if (ticket.CanceladoEn.HasValue)
                    ticket.CanceladoEn = ManejadorFechasGalneRen.AFechaLocal(ticket.CanceladoEn.Value);
            }

            return resultado;
        }

        /// <summary>
        /// Builds the branch history list with display names, amounts in currency units, item
        /// counts, a return-aware state and the payment methods used. The dates are optional: both
        /// bounds, only a start, only an end, or none at all.
        /// </summary>
        public async Task<IEnumerable<DtoResumenTicketVenta>> ListarTicketsHistorialAsync(
            string sucursalId,
            DateTime? fechaInicio = null,
            DateTime? fechaFin = null,
            int limite = 100)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // Both bounds end up as UTC instants compared against creado_en; each stays null when
            // its input was not given, and its condition is then left out.
            DateTime? inicioLocalConvertido = null;
            DateTime? finLocalConvertido = null;

            if (fechaInicio.HasValue && fechaFin.HasValue)
            {
                // With both dates, the helper supplies the UTC range covering the local days.
                var rango = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio.Value, fechaFin.Value);
                inicioLocalConvertido = rango.InicioUtc;
                finLocalConvertido = rango.FinUtc;
            }
            else if (fechaInicio.HasValue)
            {
                var inicio = fechaInicio.Value;
                // Only a start: local midnight of that date converted to UTC. Example: on a
                // machine at UTC−6, local midnight becomes 06:00 UTC of the same day.
                inicio = DateTime.SpecifyKind(inicio.Date, DateTimeKind.Local);
                inicioLocalConvertido = inicio.ToUniversalTime();
            }
            else if (fechaFin.HasValue)
            {
                var fin = fechaFin.Value;
                // Only an end: the last tick of that local day, 23:59:59.9999999, converted to
                // UTC, so the whole end day is included.
                var finDia = fin.Date.AddDays(1).AddTicks(-1);
                finDia = DateTime.SpecifyKind(finDia, DateTimeKind.Local);
                finLocalConvertido = finDia.ToUniversalTime();
            }

            // The branch is always filtered; the conditions are fixed strings and their values
            // travel as parameters, so only the shape of the WHERE clause changes.
            var condiciones = new List<string> { "t.sucursal_id = @sucursalId" };
            if (inicioLocalConvertido.HasValue)
                condiciones.Add("t.creado_en >= @fechaInicio");
            if (finLocalConvertido.HasValue)
                condiciones.Add("t.creado_en <= @fechaFin");

            string filtroSql = string.Join(" AND ", condiciones);

            // Money columns are cents divided by 100.0 as double, e.g. a total of 12345 becomes
            // 123.45. State: cancelled, voided, returned or partial states stay as stored;
            // otherwise a ticket with returns whose returned quantity reaches its sold quantity
            // shows as devuelto, and one with any other return as devolucion_parcial. Example: 3
            // units sold and 1 returned gives devolucion_parcial, 3 returned gives devuelto.
            string sql = @"SELECT FIRST @limite
                    t.ticket_id AS TicketId,
                    t.folio AS Folio,
                    t.caja_id AS CajaId,
                    COALESCE(cj.nombre, 'Caja') AS CajaNombre,
                    t.creado_en AS Fecha,
                    COALESCE(u.nombre, 'Cajero') AS CajeroNombre,
                    COALESCE(c.nombre, 'Público General') AS ClienteNombre,
                    CAST(t.subtotal AS DOUBLE PRECISION) / 100.0 AS Subtotal,
                    CAST(t.descuento AS DOUBLE PRECISION) / 100.0 AS Descuento,
                    CAST(t.impuestos AS DOUBLE PRECISION) / 100.0 AS Impuestos,
                    CAST(t.total AS DOUBLE PRECISION) / 100.0 AS Total,
                    (SELECT COALESCE(SUM(d.cantidad), 0) FROM ventas_detalle d WHERE d.ticket_id = t.ticket_id) AS CantidadArticulos,
                    CASE 
                        WHEN LOWER(t.estado) IN ('cancelado', 'anulado', 'devuelto', 'devolucion_parcial') THEN t.estado
                        WHEN (SELECT COALESCE(SUM(dd.cantidad), 0) 
                              FROM ventas_devoluciones_detalle dd 
                              INNER JOIN ventas_devoluciones vd ON dd.devolucion_id = vd.devolucion_id 
                              WHERE vd.ticket_id = t.ticket_id) >= (SELECT COALESCE(SUM(d.cantidad), 0) FROM ventas_detalle d WHERE d.ticket_id = t.ticket_id) 
                             AND (SELECT COUNT(*) FROM ventas_devoluciones vd WHERE vd.ticket_id = t.ticket_id) > 0 THEN 'devuelto'
                        WHEN (SELECT COUNT(*) FROM ventas_devoluciones vd WHERE vd.ticket_id = t.ticket_id) > 0 THEN 'devolucion_parcial'
                        ELSE t.estado
                    END AS Estado,
                    t.cancelado_en AS CanceladoEn,
                    uc.nombre AS CanceladoPorNombre,
                    t.motivo_cancelacion AS MotivoCancelacion,
                    (SELECT LIST(DISTINCT p.forma_pago, ', ') FROM ventas_pagos p WHERE p.ticket_id = t.ticket_id) AS FormasPago,
                    (SELECT LIST(DISTINCT tt.proveedor, ', ') FROM ventas_transacciones_terminal tt WHERE tt.ticket_id = t.ticket_id) AS ProveedoresTerminal,
                    t.lista_precio_id AS ListaPrecioId,
                    t.lista_precio_nombre AS ListaPrecioNombre
                FROM ventas_tickets t
                LEFT JOIN config_cajas cj ON cj.caja_id = t.caja_id
                LEFT JOIN auth_usuarios u ON u.usuario_id = t.usuario_id
                LEFT JOIN clientes_clientes c ON c.cliente_id = t.cliente_id
                LEFT JOIN auth_usuarios uc ON uc.usuario_id = t.cancelado_por
                WHERE " + filtroSql + @"
                ORDER BY t.creado_en DESC;";

            // fechaInicio and fechaFin carry the converted UTC values; when null they are still
            // sent but unused, since their conditions were not added.
            var filas = await conexion.QueryAsync<FilaHistorialTicketSql>(
                sql,
                new { sucursalId, fechaInicio = inicioLocalConvertido, fechaFin = finLocalConvertido, limite });

            // A blank state is shown as Cobrado, and a ticket with no payment rows is shown as
            // paid in cash.
            return filas.Select(f => new DtoResumenTicketVenta
            {
                TicketId = f.TicketId,
                Folio = f.Folio,
                CajaId = f.CajaId,
                CajaNombre = f.CajaNombre,
                Fecha = ManejadorFechasGalneRen.AFechaLocal(f.Fecha),
                CajeroNombre = f.CajeroNombre,
                ClienteNombre = f.ClienteNombre,
                Subtotal = (decimal)f.Subtotal,
                Descuento = (decimal)f.Descuento,
                Impuestos = (decimal)f.Impuestos,
                Total = (decimal)f.Total,
                CantidadArticulos = f.CantidadArticulos,
                Estado = string.IsNullOrWhiteSpace(f.Estado) ? EstadoTicket.Cobrado.ObtenerDescripcion() : f.Estado,
                CanceladoEn = f.CanceladoEn.HasValue ? ManejadorFechasGalneRen.AFechaLocal(f.CanceladoEn.Value) : null,
                CanceladoPorNombre = f.CanceladoPorNombre,
                MotivoCancelacion = f.MotivoCancelacion,
                FormasPago = string.IsNullOrWhiteSpace(f.FormasPago) ? FormaPago.Efectivo.ToString() : f.FormasPago,
                ProveedoresTerminal = f.ProveedoresTerminal,
                ListaPrecioId = f.ListaPrecioId,
                ListaPrecioNombre = f.ListaPrecioNombre
            }).ToList();
        }

        // ========================================================
        // OPERACIONES DE CANCELACION Y TRIAL
        // ========================================================

        private sealed class FilaHistorialTicketSql
        {
            public string TicketId { get; set; } = string.Empty;
            public string Folio { get; set; } = string.Empty;
            public string CajaId { get; set; } = string.Empty;
            /// <summary>
            /// Defaults match the COALESCE fallbacks of the history query.
            /// </summary>
            public string CajaNombre { get; set; } = "Caja";
            public DateTime Fecha { get; set; }
            public string CajeroNombre { get; set; } = "Cajero";
            public string ClienteNombre { get; set; } = "Público General";
            /// <summary>
            /// Money arrives as double from the query's division and is cast to decimal when the
            /// summary DTO is built.
            /// </summary>
            public double Subtotal { get; set; }
            public double Descuento { get; set; }
            public double Impuestos { get; set; }
            public double Total { get; set; }
            public int CantidadArticulos { get; set; }
            public string Estado { get; set; } = string.Empty;
            public DateTime? CanceladoEn { get; set; }
            public string? CanceladoPorNombre { get; set; }
            public string? MotivoCancelacion { get; set; }
            public string? FormasPago { get; set; }
            public string? ProveedoresTerminal { get; set; }
            public string? ListaPrecioId { get; set; }
            public string? ListaPrecioNombre { get; set; }
        }

        /// <summary>
        /// Retry wrapper for cancellation: up to 5 attempts with a wait of attempt × 25–74 ms, at
        /// most 740 ms in total, retried only when the failure message looks like a lock conflict.
        /// The inner method turns exceptions into failed results whose message includes ex.Message,
        /// so thrown conflicts are caught by this text test too.
        /// </summary>
        public async Task<ResultadoOperacion<bool>> CancelarVentaAsync(string ticketId, string usuarioId, string motivo, bool confirmoDevolucionEfectivo = false)
        {
            const int maxIntentos = 5;
            for (int intento = 1; intento <= maxIntentos; intento++)
            {
                var resultado = await EjecutarCancelarVentaInternoAsync(ticketId, usuarioId, motivo, confirmoDevolucionEfectivo);
                // Success, a failure that is not a conflict, or the fifth attempt returns
                // immediately.
                if (resultado.EsExitoso || !EsConflictoConcurrenciaTransitoria(resultado.Mensaje) || intento == maxIntentos)
                    return resultado;

                await Task.Delay(System.Random.Shared.Next(25, 75) * intento);
            }

            return await EjecutarCancelarVentaInternoAsync(ticketId, usuarioId, motivo, confirmoDevolucionEfectivo);
        }

        /// <summary>
        /// Cancels one ticket in a single transaction. The state checks and the cash check come
        /// first so any refusal rolls back before anything is written; the conditional UPDATE then
        /// claims the ticket, and only after it succeeds are the cash, stock, credit, audit and
        /// sync rows written.
        /// </summary>
        private async Task<ResultadoOperacion<bool>> EjecutarCancelarVentaInternoAsync(string ticketId, string usuarioId, string motivo, bool confirmoDevolucionEfectivo)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            // Every read below passes tx, so it sees the same transaction as the later writes.
            using var tx = await conexion.BeginTransactionAsync();
            try
            {
                // 1. Verificar que el ticket existe y siga Activo
                const string sqlTicket = @"
                SELECT ticket_id AS TicketId, folio AS Folio, caja_id AS CajaId, estado AS Estado, 
                       total AS Total, sucursal_id AS SucursalId, cliente_id AS ClienteId
                FROM ventas_tickets 
                WHERE ticket_id = @ticketId;";
                
                // Only the columns needed for the checks and restores are read; the other Ticket
                // fields keep their defaults.
                var ticket = await conexion.QueryFirstOrDefaultAsync<Ticket>(sqlTicket, new { ticketId }, tx);
                if (ticket == null)
                {
                    await tx.RollbackAsync();
                    return ResultadoOperacion<bool>.Falla("El ticket solicitado no fue encontrado en la base de datos.", "TICKET_NO_ENCONTRADO");
                }

                // Estado is compared case-insensitively with the enum descriptions; each refusal
                // rolls back and returns OPERACION_NO_PERMITIDA.
                if (ticket.Estado.Equals(EstadoTicket.Cancelado.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                {
                    await tx.RollbackAsync();
                    return ResultadoOperacion<bool>.Falla("Este ticket ya se encuentra cancelado previamente.", "OPERACION_NO_PERMITIDA");
                }

                if (ticket.Estado.Equals(EstadoTicket.Devuelto.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                {
                    await tx.RollbackAsync();
                    return ResultadoOperacion<bool>.Falla("Este ticket ya fue devuelto en su totalidad. No puede cancelarse.", "OPERACION_NO_PERMITIDA");
                }

                // Both the DevolucionParcial description and the literal "parcial" block
                // cancellation, sending partially returned tickets to the returns flow.
                if (ticket.Estado.Equals(EstadoTicket.DevolucionParcial.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) || ticket.Estado.Equals("parcial", StringComparison.OrdinalIgnoreCase))
                {
                    await tx.RollbackAsync();
                    return ResultadoOperacion<bool>.Falla("Este ticket tiene devoluciones parciales registradas. Utilice el módulo de Devolución para procesar los artículos restantes en lugar de cancelar el ticket.", "OPERACION_NO_PERMITIDA");
                }

                // Cash handed back for this ticket is the sum of amount minus change over its cash
                // payments, in cents. Example: a payment of 50000 with 12000 change counts 38000.
                // The payment type is trimmed and lower-cased, so " Efectivo " matches.
                const string sqlPagosEfectivoCancelacion = @"
                SELECT COALESCE(SUM(monto - cambio), 0)
                FROM ventas_pagos
                WHERE ticket_id = @ticketId AND LOWER(TRIM(forma_pago)) = 'efectivo';";
                // Read as object and normalized by AConvertirDecimal, so any numeric type, or
                // NULL, becomes a decimal.
                var efectivoCentavosScalar = await conexion.ExecuteScalarAsync<object?>(sqlPagosEfectivoCancelacion, new { ticketId }, tx);
                var efectivoCentavos = AConvertirDecimal(efectivoCentavosScalar);

                // Stay null and 0 when the ticket had no cash; the refund movement below is
                // written only when turnoAbierto was set here.
                TurnoActivoCancelacionSql? turnoAbierto = null;
                decimal efectivoDisponibleCentavos = 0m;
                if (efectivoCentavos > 0m)
                {
                    // The caller must confirm the refund through confirmoDevolucionEfectivo; a
                    // cash ticket without it is refused before anything changes.
                    if (!confirmoDevolucionEfectivo)
                    {
                        await tx.RollbackAsync();
                        return ResultadoOperacion<bool>.Falla("Confirme que el efectivo fue devuelto al cliente antes de cancelar el ticket.", "OPERACION_NO_PERMITIDA");
                    }

                    // The newest open shift of the ticket's own register receives the refund,
                    // whatever register the cancelling user is on.
                    const string sqlTurnoAbiertoCancelacion = @"
                    SELECT turno_id AS TurnoId, abierto_en AS AbiertoEn, fondo_inicial AS FondoInicialCentavos
                    FROM caja_turnos
                    WHERE caja_id = @cajaId AND estado = 'abierto'
                    ORDER BY abierto_en DESC ROWS 1;";
                    turnoAbierto = await conexion.QueryFirstOrDefaultAsync<TurnoActivoCancelacionSql>(sqlTurnoAbiertoCancelacion, new { cajaId = ticket.CajaId }, tx);
                    // No open shift, or one with a blank id, refuses the cancellation since there
                    // is no shift to book the cash leaving the drawer.
                    if (turnoAbierto == null || string.IsNullOrWhiteSpace(turnoAbierto.TurnoId))
                    {
                        await tx.RollbackAsync();
                        return ResultadoOperacion<bool>.Falla("No se puede cancelar este ticket en efectivo porque su caja no tiene un turno abierto para registrar la devolución.", "OPERACION_NO_PERMITIDA");
                    }

                    DateTime abiertoEn = turnoAbierto.AbiertoEn;
                    // The opening float is read as object; a NULL float counts as 0.
                    decimal fondoCentavos = AConvertirDecimal(turnoAbierto.FondoInicialCentavos);

                    // Cash sales of this register since the shift opened, leaving out tickets
                    // already cancelled or voided; the ticket being cancelled is still active, so
                    // it is included when it was created in this shift.
                    const string sqlVentasEfectivoTurno = @"
                    SELECT COALESCE(SUM(p.monto - p.cambio), 0)
                    FROM ventas_pagos p
                    INNER JOIN ventas_tickets t ON p.ticket_id = t.ticket_id
                    WHERE t.caja_id = @cajaId
                      AND t.creado_en >= @abiertoEn
                      AND LOWER(t.estado) NOT IN ('cancelado', 'anulado')
                      AND LOWER(TRIM(p.forma_pago)) = 'efectivo';";
                    var ventasEfectivoScalar = await conexion.ExecuteScalarAsync<object?>(sqlVentasEfectivoTurno, new { cajaId = ticket.CajaId, abiertoEn }, tx);
                    var ventasEfectivoCentavos = AConvertirDecimal(ventasEfectivoScalar);

                    // Manual cash in and out of the shift are summed separately, matched on the
                    // lower-cased movement type.
                    const string sqlEntradasTurno = @"
                    SELECT COALESCE(SUM(monto), 0)
                    FROM caja_movimientos
                    WHERE turno_id = @turnoId AND LOWER(tipo) = 'entrada';";
                    var entradasScalar = await conexion.ExecuteScalarAsync<object?>(sqlEntradasTurno, new { turnoId = turnoAbierto.TurnoId }, tx);
                    var entradasCentavos = AConvertirDecimal(entradasScalar);

                    const string sqlSalidasTurno = @"
                    SELECT COALESCE(SUM(monto), 0)
                    FROM caja_movimientos
                    WHERE turno_id = @turnoId AND LOWER(tipo) = 'salida';";
                    var salidasScalar = await conexion.ExecuteScalarAsync<object?>(sqlSalidasTurno, new { turnoId = turnoAbierto.TurnoId }, tx);
                    var salidasCentavos = AConvertirDecimal(salidasScalar);

                    // Cash of tickets cancelled during this shift. Each earlier cancellation
                    // booked a salida for its refund, and its sale is already left out of the
                    // sales total above, so that salida is taken back out of the outflows to avoid
                    // counting the refund twice.
                    const string sqlCancelacionesEfectivoTurno = @"
                    SELECT COALESCE(SUM(p.monto - p.cambio), 0)
                    FROM ventas_pagos p
                    INNER JOIN ventas_tickets t ON p.ticket_id = t.ticket_id
                    WHERE t.caja_id = @cajaId
                      AND t.creado_en >= @abiertoEn
                      AND LOWER(t.estado) IN ('cancelado', 'anulado')
                      AND LOWER(TRIM(p.forma_pago)) = 'efectivo';";
                    var cancelacionesVentasScalar = await conexion.ExecuteScalarAsync<object?>(sqlCancelacionesEfectivoTurno, new { cajaId = ticket.CajaId, abiertoEn }, tx);
                    var cancelacionesVentasCentavos = AConvertirDecimal(cancelacionesVentasScalar);
                    // Floored at 0 so cancellations larger than the recorded outflows never raise
                    // the available cash.
                    var salidasEfectivoReales = Math.Max(0m, salidasCentavos - cancelacionesVentasCentavos);

                    // Available cash = float + cash sales + inflows − real outflows. Example:
                    // float 100000, sales 250000, inflows 0 and outflows 50000 of which 38000 were
                    // refunds give 100000 + 250000 + 0 − 12000 = 338000 cents.
                    efectivoDisponibleCentavos = fondoCentavos + ventasEfectivoCentavos + entradasCentavos - salidasEfectivoReales;

                    // A refund larger than the computed drawer cash is refused; the message shows
                    // both amounts converted from cents and formatted, with a negative available
                    // amount shown as 0.
                    if (efectivoCentavos > efectivoDisponibleCentavos)
                    {
                        await tx.RollbackAsync();
                        var disponible = GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.ACantidadPesos((long)Math.Max(0m, efectivoDisponibleCentavos));
                        var devolver = GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.ACantidadPesos((long)efectivoCentavos);
                        return ResultadoOperacion<bool>.Falla(
                            $"No hay suficiente efectivo en la caja para realizar esta devolución. " +
                            $"Efectivo disponible en cajón: {GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.AFormatoMoneda(disponible)} · " +
                            $"Monto a devolver: {GalneRen.Nucleo.Utilidades.ManejadorMonedaGalneRen.AFormatoMoneda(devolver)}. " +
                            $"Si aportará dinero de otra fuente, registre primero una 'Entrada de Efectivo (+)' antes de cancelar.",
                            "SALDO_INSUFICIENTE");
                    }
                }

                // 2. Actualizar estado del ticket a Anulado ('cancelado')
                var ahoraUtc = DateTime.UtcNow;
                // The NOT IN guard lets the update claim the ticket only if no concurrent call
                // cancelled it first; estado becomes the literal 'cancelado', and ahoraUtc is the
                // same instant used for every later row.
                const string sqlUpdTicket = @"
                UPDATE ventas_tickets 
                SET estado = 'cancelado',
                    cancelado_en = @ahoraUtc,
                    cancelado_por = @usuarioId,
                    motivo_cancelacion = @motivo
                WHERE ticket_id = @ticketId AND LOWER(estado) NOT IN ('cancelado', 'anulado');";
                
                int filasAfectadas = await conexion.ExecuteAsync(sqlUpdTicket, new { ticketId, usuarioId, motivo, ahoraUtc }, tx);
                // Zero rows means another operation got there first; rolling back here leaves
                // stock, cash and credit untouched.
                if (filasAfectadas != 1)
                {
                    await tx.RollbackAsync();
                    return ResultadoOperacion<bool>.Falla("El ticket ya fue cancelado por otra operación. No se modificó inventario.", "OPERACION_NO_PERMITIDA");
                }

                // Books the refund as a salida in the open shift of the ticket's register, in
                // whole cents, with the same text in motivo and concepto.
                if (efectivoCentavos > 0m && turnoAbierto != null)
                {
                    var movimientoId = Guid.NewGuid().ToString("N");
                    var conceptoEfectivo = $"Devolución de efectivo por cancelación del ticket {ticket.Folio}";
                    const string sqlMovimientoEfectivo = @"
                    INSERT INTO caja_movimientos
                        (movimiento_id, turno_id, caja_id, usuario_id, tipo, monto, motivo, concepto, ocurrido_en)
                    VALUES
                        (@movimientoId, @turnoId, @cajaId, @usuarioId, 'salida', @monto,
                         @concepto, @concepto, @ahoraUtc);";
                    await conexion.ExecuteAsync(sqlMovimientoEfectivo, new
                    {
                        movimientoId,
                        turnoId = turnoAbierto.TurnoId,
                        cajaId = ticket.CajaId,
                        usuarioId,
                        monto = (long)efectivoCentavos,
                        concepto = conceptoEfectivo,
                        ahoraUtc
                    }, tx);
                }

                // 3. Buscar detalles originales de la venta para restituir el inventario
                const string sqlDetalles = @"
                SELECT d.detalle_id AS DetalleId, d.producto_id AS ProductoId, d.cantidad AS Cantidad,
                       COALESCE(d.componentes_json, '') AS ComponentesJson, COALESCE(p.nombre, '') AS NombreSnapshot
                FROM ventas_detalle d
                LEFT JOIN catalogo_productos p ON d.producto_id = p.producto_id
                WHERE d.ticket_id = @ticketId;";
                // Lines are read again inside the transaction with their component snapshot; a
                // NULL snapshot becomes empty text, which sends the line to the recipe fallback.
                var detalles = (await conexion.QueryAsync<DetalleTicket>(sqlDetalles, new { ticketId }, tx)).ToList();

                // 4. Desglosar descuentos de insumos de componentes guardados de forma determinista desde el snapshot JSON
                var restituciones = new List<(string Prod, decimal Cant, string Motivo)>();
                // Product ids of lines whose snapshot was missing, unreadable or empty; their
                // recipes are queried in one batch below.
                var faltantesJson = new List<string>();
                var detallesSinJson = new List<DetalleTicket>();

                // First pass: lines with a usable component snapshot restore each component at
                // component quantity × line quantity. Example: a line of 2 whose snapshot holds
                // 0.25 of an ingredient restores 0.5 of it.
                foreach (var det in detalles)
                {
                    // "prod_comun" is the generic article that AsegurarProductoComunAsync creates
                    // with controla_stock 0; it and lines without a product restore nothing.
                    if (det.ProductoId == "prod_comun" || string.IsNullOrEmpty(det.ProductoId)) continue;

                    bool usoJson = false;
                    if (!string.IsNullOrWhiteSpace(det.ComponentesJson))
                    {
                        try
                        {
                            // Invalid JSON throws and is swallowed by the empty catch, and an
                            // empty list is ignored; in both cases usoJson stays false and the
                            // line takes the recipe path.
                            var componentesVendidos = JsonSerializer.Deserialize<List<DtoComponenteSeleccionado>>(det.ComponentesJson);
                            if (componentesVendidos != null && componentesVendidos.Count > 0)
                            {
                                foreach (var cVendido in componentesVendidos)
                                {
                                    if (string.IsNullOrEmpty(cVendido.ProductoId)) continue;
                                    restituciones.Add((cVendido.ProductoId, cVendido.Cantidad * det.Cantidad, $"Insumo de receta cancelación {ticket.Folio}"));
                                }
                                // A snapshot with entries counts as used even if every entry was
                                // skipped for an empty id, so that line is not restored from the
                                // recipe as well.
                                usoJson = true;
                            }
                        }
                        catch { }
                    }

                    if (!usoJson)
                    {
                        faltantesJson.Add(det.ProductoId!);
                        detallesSinJson.Add(det);
                    }
                }

                // 5. Consultar en bloque las recetas faltantes (retrocompatibilidad con registros sin snapshot JSON)
                if (faltantesJson.Count > 0)
                {
                    // Fallback for lines without a snapshot: reads the current recipe rows,
                    // leaving out soft-deleted rows and rows without an ingredient; the id list is
                    // de-duplicated before it is bound to IN.
                    const string sqlRecetasHistoricas = @"
                    SELECT producto_padre_id AS ProductoPadreId, producto_insumo_id AS ProductoId, cantidad AS Cantidad
                    FROM catalogo_productos_recetas
                    WHERE producto_padre_id IN @idsFaltantes AND producto_insumo_id IS NOT NULL AND eliminado_en IS NULL;";
                    
                    var filasHistoricas = await conexion.QueryAsync<DtoComponenteRecetaPadreSql>(sqlRecetasHistoricas, new { idsFaltantes = faltantesJson.Distinct().ToList() }, tx);
                    
                    // Groups the rows by parent so each line can look up its ingredient list; a
                    // parent missing from the result has no current recipe.
                    var recetasHistoricasMapShadow = filasHistoricas.GroupBy(r => r.ProductoPadreId)
                        .ToDictionary(
                            g => g.Key,
                            g => g.Select(r => new DtoComponenteRecetaSimpleSql { ProductoId = r.ProductoId, Cantidad = r.Cantidad }).ToList()
                        );

                    foreach (var det in detallesSinJson)
                    {
                        if (det.ProductoId == "prod_comun" || string.IsNullOrEmpty(det.ProductoId)) continue;
                        // With a recipe, each ingredient is restored at recipe quantity × line
                        // quantity; without one, the sold product itself is restored at the line
                        // quantity with the plain cancellation note.
                        if (recetasHistoricasMapShadow.TryGetValue(det.ProductoId, out var recetaHist) && recetaHist != null && recetaHist.Count > 0)
                        {
                            foreach (var cHist in recetaHist)
                            {
                                if (string.IsNullOrEmpty(cHist.ProductoId)) continue;
                                restituciones.Add((cHist.ProductoId, cHist.Cantidad * det.Cantidad, $"Insumo de receta cancelación {ticket.Folio}"));
                            }
                        }
                        else
                        {
                            restituciones.Add((det.ProductoId!, det.Cantidad, $"Cancelación ticket {ticket.Folio}"));
                        }
                    }
                }

                // Consolidates by product so each product gets one stock update and one movement;
                // quantities are summed and the note of the first entry is kept. Example: 0.5 and
                // 1 of the same ingredient from two lines become one restore of 1.5.
                var consolidado = restituciones
                    .GroupBy(r => r.Prod)
                    .Select(g => new { 
                        ProductoId = g.Key,
                        TotalCantidad = g.Sum(x => x.Cant),
                        Motivo = g.First().Motivo
                    }).ToList();

                foreach (var rest in consolidado)
                {
                    // Reads the current quantity before the update, in the same transaction, for
                    // the movement's before and after values; a missing row reads as 0.
                    var stockActualScalar = await conexion.ExecuteScalarAsync<object?>(
                        "SELECT cantidad FROM inventario_stock WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;",
                        new { ProductoId = rest.ProductoId, SucursalId = ticket.SucursalId }, tx);

                    // efectivo here holds the stock quantity before the restore.
                    var efectivo = AConvertirDecimal(stockActualScalar);

                    var filasUpd = await conexion.ExecuteAsync(@"
                    UPDATE inventario_stock
                    SET cantidad = cantidad + @Cantidad,
                        actualizado_en = @ActualizadoEn
                    WHERE producto_id = @ProductoId AND sucursal_id = @SucursalId;",
                        new { ProductoId = rest.ProductoId, SucursalId = ticket.SucursalId, Cantidad = rest.TotalCantidad, ActualizadoEn = ahoraUtc }, tx);

                    // No stock row yet for this product and branch: one is created holding the
                    // restored quantity, with a minimum of 0.
                    if (filasUpd == 0)
                    {
                        var stockIdTmp = Guid.NewGuid().ToString("N");
                        await conexion.ExecuteAsync(@"
                        INSERT INTO inventario_stock (stock_id, producto_id, sucursal_id, cantidad, cantidad_min, actualizado_en)
                        VALUES (@stockId, @ProductoId, @SucursalId, @Cantidad, 0, @ActualizadoEn);",
                            new { stockId = stockIdTmp, ProductoId = rest.ProductoId, SucursalId = ticket.SucursalId, Cantidad = rest.TotalCantidad, ActualizadoEn = ahoraUtc }, tx);
                    }

                    // Trazabilidad de Movimiento de Retorno de Ingreso a Inventario (Kardex Físico)
                    var movimientoId = Guid.NewGuid().ToString("N");
                    // Each restore writes one movement of the return type with before and after
                    // quantities, the folio as reference and the note in both motivo and nota.
                    // Example: stock 4 plus 1.5 gives before 4 and after 5.5.
                    await conexion.ExecuteAsync(@"INSERT INTO inventario_movimientos (
                            movimiento_id, sucursal_id, producto_id, tipo,
                            cantidad, cantidad_antes, cantidad_despues,
                            cantidad_anterior, cantidad_nueva, motivo,
                            referencia_id, usuario_id, nota, ocurrido_en, creado_en
                        ) VALUES (
                            @movId, @SucursalId, @ProductoId, @Tipo,
                            @Cantidad, @cantAntes, @cantDespues,
                            @cantAntes, @cantDespues, @nota,
                            @Folio, @usuarioId, @nota, @ocurridoEn, @ocurridoEn
                        );",
                        new
                        {
                            movId = movimientoId,
                            SucursalId = ticket.SucursalId,
                            ProductoId = rest.ProductoId,
                            Tipo     = EnumExtensiones.ObtenerDescripcion(TipoMovimientoInventario.Devolucion),
                            Cantidad = rest.TotalCantidad,
                            cantAntes  = efectivo,
                            cantDespues = efectivo + rest.TotalCantidad,
                            Folio    = ticket.Folio,
                            usuarioId,
                            nota     = rest.Motivo,
                            ocurridoEn = ahoraUtc
                        }, tx);
                }

                // 5. Si hubo venta a crédito, abatir el saldo vigente del cliente
                if (!string.IsNullOrEmpty(ticket.ClienteId))
                {
                    // Customer credit is lowered by the ticket's credit payments, matched on the
                    // exact text 'credito'.
                    var montoCreditoReal = await conexion.ExecuteScalarAsync<int>(
                        "SELECT COALESCE(SUM(monto), 0) FROM ventas_pagos WHERE ticket_id = @ticketId AND forma_pago = 'credito';",
                        new { ticketId }, tx);

                    // No credit payments, or no customer at all, leave the balance untouched.
                    if (montoCreditoReal > 0)
                    {
                        await conexion.ExecuteAsync(@"
                        UPDATE clientes_clientes
                        SET saldo_actual = saldo_actual - @montoCredito,
                            modificado_en = @ModificadoEn
                        WHERE cliente_id = @ClienteId;",
                            new { montoCredito = montoCreditoReal, ClienteId = ticket.ClienteId, ModificadoEn = ahoraUtc }, tx);
                    }
                }

                // 6. Registrar Evento en Bitácora/Auditoría
                var auditoriaId = System.Guid.NewGuid().ToString("N");
                // The same JSON serves as audit detail and, further down, as the sync payload;
                // ConfirmadoDevolucionEfectivo is true whenever no cash was involved.
                string detalleJson = JsonSerializer.Serialize(new
                {
                    TicketId = ticketId,
                    Folio = ticket.Folio,
                    MontoAnulado = ticket.Total,
                    Motivo = motivo,
                    UsuarioAutorizador = usuarioId,
                    EfectivoDevueltoCentavos = efectivoCentavos,
                    ConfirmadoDevolucionEfectivo = efectivoCentavos == 0m || confirmoDevolucionEfectivo
                });

                var p = new DynamicParameters();
                p.Add("auditoriaId", auditoriaId);
                p.Add("usuarioId", usuarioId);
                p.Add("ticketId", ticketId);
                p.Add("detalleJson", detalleJson);
                p.Add("ocurridoEn", ahoraUtc);

                await conexion.ExecuteAsync(@"
                INSERT INTO auth_auditoria (
                    auditoria_id, usuario_id, accion, entidad, entidad_id, detalle, ocurrido_en
                ) VALUES (
                    @auditoriaId, @usuarioId, 'venta_cancelada', 'ventas_tickets', @ticketId, @detalleJson, @ocurridoEn
                );", p, tx);

                // 7. Encolamiento a SyncPendientes condicionado al destino de sincronización
                var destinoNube = ObtenerDestinoSyncActual("ventas");
                // Routing is evaluated per cancellation; with a null destination nothing is
                // queued, and a queued event shares tx, so it commits or rolls back with the
                // cancellation.
                if (!string.IsNullOrEmpty(destinoNube))
                {
                    await HelperSyncPendientes.EncolarEventoAsync(
                        conexion, tx,
                        tipoEvento: "ticket_cancelado",
                        entidad: "ventas_tickets",
                        entidadId: ticketId,
                        payloadJson: detalleJson,
                        destino: destinoNube
                    );
                }

                // Commit comes after every write; an exception anywhere before it lands in the
                // catch and rolls all of them back.
                await tx.CommitAsync();
                return ResultadoOperacion<bool>.Exito(true, $"El ticket {ticket.Folio} fue cancelado exitosamente y su stock fue restituido.");
            }
            catch (Exception ex)
            {
                // Exceptions become ERROR_INTERNO results whose message embeds ex.Message, which
                // is what lets CancelarVentaAsync spot a lock conflict and retry.
                await tx.RollbackAsync();
                Log.Error(ex, "Error al cancelar ticket {TicketId}", ticketId);
                return ResultadoOperacion<bool>.Falla($"Error interno al cancelar venta: {ex.Message}", "ERROR_INTERNO");
            }
        }

        /// <summary>
        /// Counts tickets and finds the first ticket time, for one register or for all; any failure
        /// is logged as a warning and reported as (0, null) instead of thrown.
        /// </summary>
        public async Task<(int TotalVentas, DateTime? FechaPrimeraVenta)> ObtenerMetricasTrialVentasAsync(string? cajaId = null)
        {
            try
            {
                using var conexion = await _conexion.AbrirConexionAsync();
                string sql;
                object parametros;
                // A null or blank cajaId counts the tickets of every register.
                if (!string.IsNullOrWhiteSpace(cajaId))
                {
                    sql = @"SELECT COUNT(*) AS TotalTickets, MIN(creado_en) AS PrimerTicketUtc
                        FROM ventas_tickets
                        WHERE caja_id = @CajaId";
                    parametros = new { CajaId = cajaId };
                }
                else
                {
                    sql = @"SELECT COUNT(*) AS TotalTickets, MIN(creado_en) AS PrimerTicketUtc
                        FROM ventas_tickets";
                    parametros = new { };
                }
                var fila = await conexion.QueryFirstOrDefaultAsync<DtoMetricasTrialVentasSql>(sql, parametros);
                // An aggregate query returns one row, but a null row is still mapped to (0, null).
                if (fila == null) return (0, null);
                int totalEntero = AConvertirInt(fila.TotalTickets);
                // A timestamp read with Unspecified or Local kind is relabeled as UTC without
                // shifting its value.
                DateTime? primerUtc = fila.PrimerTicketUtc.HasValue
                    ? (fila.PrimerTicketUtc.Value.Kind != DateTimeKind.Utc
                        ? DateTime.SpecifyKind(fila.PrimerTicketUtc.Value, DateTimeKind.Utc)
                        : fila.PrimerTicketUtc.Value)
                    : (DateTime?)null;
                return (totalEntero, primerUtc);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "[RepositorioVenta] No se pudieron obtener las métricas de trial de ventas.");
                return (0, null);
            }
        }

        /// <summary>
        /// Normalizes a database scalar to decimal: null and DBNull give 0, known numeric types
        /// convert directly, and anything else goes through its text, parsed first with invariant
        /// and then with current culture. Example: the text "12.5" gives 12.5, and unparsable text
        /// gives 0.
        /// </summary>
        private static decimal AConvertirDecimal(object? val)
        {
            if (val == null || val is System.DBNull) return 0m;
            if (val is decimal d) return d;
            // BigInteger to decimal throws OverflowException when the value is beyond decimal's
            // range.
            if (val is System.Numerics.BigInteger bi) return (decimal)bi;
            if (val is int i) return i;
            if (val is long l) return l;
            // Double and float conversions throw OverflowException for values outside decimal's
            // range, NaN and infinities included.
            if (val is double db) return (decimal)db;
            if (val is float f) return (decimal)f;
            if (val is short s) return s;
            
            string raw = val.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return 0m;
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            if (decimal.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var parsedCurrent))
                return parsedCurrent;
            return 0m;
        }

        /// <summary>
        /// Integer counterpart: null, DBNull and unparsable text give 0. Long is cast without a
        /// range check, so a value above int.MaxValue wraps in the default unchecked context, while
        /// BigInteger's explicit conversion throws OverflowException when out of range.
        /// </summary>
        private static int AConvertirInt(object? val)
        {
            if (val == null || val is System.DBNull) return 0;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            if (val is short s) return s;

            string raw = val.ToString();
            if (string.IsNullOrWhiteSpace(raw)) return 0;
            // Other types, decimal among them, are parsed from their text with invariant culture;
            // text with a non-zero fraction does not parse as int and yields 0.
            if (int.TryParse(raw, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
                return parsed;
            return 0;
        }

        /// <summary>
        /// Promotion row whose active flag is read as object, so whatever type the column maps to
        /// can be converted, with an optional end time.
        /// </summary>
        private sealed class DtoPromoVigenciaSql
        {
            public string PromocionId { get; set; } = string.Empty;
            public object? Activo { get; set; }
            public DateTime? FechaFin { get; set; }
        }

        /// <summary>
        /// Open-shift row read during cancellation; the float is object and goes through
        /// AConvertirDecimal.
        /// </summary>
        private sealed class TurnoActivoCancelacionSql
        {
            public string TurnoId { get; set; } = string.Empty;
            public DateTime AbiertoEn { get; set; }
            public object? FondoInicialCentavos { get; set; }
        }

        /// <summary>
        /// Static flag shared by all instances: once set, AsegurarProductoComunAsync skips its
        /// check for the rest of the process.
        /// </summary>
        private static bool _productoComunAsegurado = false;

        /// <summary>
        /// Ensures the generic "prod_comun" product row exists, inside the caller's transaction,
        /// inserting it when missing with cost 0, stock control off, active, and barcode "0".
        /// </summary>
        private async Task AsegurarProductoComunAsync(DbConnection conexion, DbTransaction tx, string negocioId)
        {
            if (_productoComunAsegurado) return;
            
            var existe = await conexion.ExecuteScalarAsync<int>(
                "SELECT COUNT(1) FROM catalogo_productos WHERE producto_id = @id;",
                new { id = "prod_comun" }, tx);
            
            if (existe == 0)
            {
                var creado = DateTime.UtcNow;
                await conexion.ExecuteAsync(@"INSERT INTO catalogo_productos (
                    producto_id, negocio_id, nombre, codigo_barras, precio_costo, controla_stock, activo, creado_en
                ) VALUES (
                    @id, @negocioId, @nombre, @codigo, 0, 0, 1, @creadoEn
                );", new { id = "prod_comun", negocioId, nombre = "Artículo Común", codigo = "0", creadoEn = creado }, tx);
            }

            // Set whether the row was found or inserted.
            _productoComunAsegurado = true;
        }

        /// <summary>
        /// Splits lines into chunks of 25 and writes each with InsertarDetallesBloqueAsync, in
        /// order, inside the caller's transaction. Example: 60 lines become chunks of 25, 25 and
        /// 10.
        /// </summary>
        private static async Task InsertarDetallesLoteAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<DetalleTicket> listaDetalles)
        {
            if (listaDetalles.Count == 0) return;
            int chunkSize = 25;
            for (int i = 0; i < listaDetalles.Count; i += chunkSize)
            {
                var chunk = listaDetalles.Skip(i).Take(chunkSize).ToList();
                await InsertarDetallesBloqueAsync(conexion, tx, chunk);
            }
        }

        /// <summary>
        /// Writes one chunk, either as a single INSERT or as one EXECUTE BLOCK. The block path
        /// writes every row with the first line's TicketId, so a chunk must belong to one ticket.
        /// </summary>
        private static async Task InsertarDetallesBloqueAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<DetalleTicket> listaDetalles)
        {
            if (listaDetalles.Count == 0) return;

            // OPTIMIZACIÓN V6.7: Si contiene únicamente un ítem, utiliza el INSERT parametrizado ultra-rápido (Sin overhead de PSQL)
            if (listaDetalles.Count == 1)
            {
                var det = listaDetalles[0];
                var pSingle = new DynamicParameters();
                pSingle.Add("DetalleId", det.DetalleId);
                pSingle.Add("TicketId", det.TicketId);
                pSingle.Add("ProductoId", det.ProductoId);
                // A missing snapshot name is stored as "Producto".
                pSingle.Add("NombreSnapshot", string.IsNullOrEmpty(det.NombreSnapshot) ? "Producto" : det.NombreSnapshot);
                pSingle.Add("Cantidad", det.Cantidad);
                pSingle.Add("PrecioUnitario", det.PrecioUnitario);
                pSingle.Add("CostoUnitario", det.CostoUnitario);
                // Subtotal is rebuilt as amount plus discount, impuesto is written as 0 and total
                // equals the amount. Example: importe 90 and descuento 10 give subtotal 100 and
                // total 90.
                pSingle.Add("Subtotal", det.Importe + det.Descuento);
                pSingle.Add("Descuento", det.Descuento);
                pSingle.Add("Importe", det.Importe);
                pSingle.Add("Total", det.Importe);
                // The bulk flag is stored as SMALLINT 1 or 0.
                pSingle.Add("EsGranel", det.EsGranel ? (short)1 : (short)0);
                pSingle.Add("PesoKg", det.PesoKg);
                pSingle.Add("Nota", det.Nota);
                pSingle.Add("ComponentesJson", det.ComponentesJson);
                pSingle.Add("ListaPrecioId", det.ListaPrecioId);
                pSingle.Add("ListaPrecioNombre", det.ListaPrecioNombre);
                pSingle.Add("TipoPrecio", det.TipoPrecioTexto);

                await conexion.ExecuteAsync(@"INSERT INTO ventas_detalle (
                detalle_id, ticket_id, producto_id, nombre_snapshot,
                cantidad, precio_unitario, costo_unitario, subtotal, descuento, impuesto, importe, total, es_granel, peso_kg, nota, componentes_json,
                lista_precio_id, lista_precio_nombre, tipo_precio
            ) VALUES (
                @DetalleId, @TicketId, @ProductoId, @NombreSnapshot,
                @Cantidad, @PrecioUnitario, @CostoUnitario, @Subtotal, @Descuento, 0, @Importe, @Total, @EsGranel, @PesoKg, @Nota, @ComponentesJson,
                @ListaPrecioId, @ListaPrecioNombre, @TipoPrecio
            );",
            pSingle, tx);
                return;
            }

            // Block path: sb collects the block's input declarations, each bound to a Dapper
            // parameter of the same name, and blockSb collects the INSERT statements that read
            // them as :name. A full chunk of 25 lines declares 1 + 25 × 16 = 401 inputs.
            var sb = new System.Text.StringBuilder("EXECUTE BLOCK (\n");
            sb.AppendLine("  p_tkt VARCHAR(36) = @TicketId,");

            var blockSb = new System.Text.StringBuilder("AS BEGIN\n");

            var dp = new DynamicParameters();
            dp.Add("TicketId", listaDetalles[0].TicketId);

            for (int i = 0; i < listaDetalles.Count; i++)
            {
                var det = listaDetalles[i];
                // The last declaration of the last line omits the comma so the input list closes
                // cleanly.
                var comma = (i == listaDetalles.Count - 1) ? "" : ",";

                // Names carry the line index, e.g. p_det_0 and p_det_1, so each line's values stay
                // apart; the declared types bound what each value may hold.
                sb.AppendLine($"  p_det_{i} VARCHAR(36) = @p_det_{i},");
                sb.AppendLine($"  p_prd_{i} VARCHAR(36) = @p_prd_{i},");
                sb.AppendLine($"  p_nom_{i} VARCHAR(200) = @p_nom_{i},");
                sb.AppendLine($"  p_cnt_{i} NUMERIC(15,4) = @p_cnt_{i},");
                sb.AppendLine($"  p_pun_{i} NUMERIC(15,4) = @p_pun_{i},");
                sb.AppendLine($"  p_cun_{i} INT = @p_cun_{i},");
                sb.AppendLine($"  p_sub_{i} NUMERIC(15,4) = @p_sub_{i},");
                sb.AppendLine($"  p_des_{i} NUMERIC(15,4) = @p_des_{i},");
                sb.AppendLine($"  p_imp_{i} NUMERIC(15,4) = @p_imp_{i},");
                sb.AppendLine($"  p_gra_{i} SMALLINT = @p_gra_{i},");
                sb.AppendLine($"  p_pes_{i} NUMERIC(15,4) = @p_pes_{i},");
                sb.AppendLine($"  p_not_{i} VARCHAR(300) = @p_not_{i},");
                sb.AppendLine($"  p_cmp_{i} VARCHAR(4000) = @p_cmp_{i},");
                sb.AppendLine($"  p_lpr_{i} VARCHAR(36) = @p_lpr_{i},");
                sb.AppendLine($"  p_lnm_{i} VARCHAR(80) = @p_lnm_{i},");
                sb.AppendLine($"  p_tpr_{i} VARCHAR(20) = @p_tpr_{i}{comma}");

                // Each INSERT uses the shared :p_tkt and writes :p_imp_i to both importe and
                // total, matching the single-row path.
                blockSb.AppendLine($"  INSERT INTO ventas_detalle (\r\n                detalle_id, ticket_id, producto_id, nombre_snapshot,\r\n                cantidad, precio_unitario, costo_unitario, subtotal, descuento, impuesto, importe, total, es_granel, peso_kg, nota, componentes_json,\r\n                lista_precio_id, lista_precio_nombre, tipo_precio\r\n            ) VALUES (\r\n                :p_det_{i}, :p_tkt, :p_prd_{i}, :p_nom_{i},\r\n                :p_cnt_{i}, :p_pun_{i}, :p_cun_{i}, :p_sub_{i}, :p_des_{i}, 0, :p_imp_{i}, :p_imp_{i}, :p_gra_{i}, :p_pes_{i}, :p_not_{i}, :p_cmp_{i},\r\n                :p_lpr_{i}, :p_lnm_{i}, :p_tpr_{i}\r\n            );");

                dp.Add($"p_det_{i}", det.DetalleId);
                dp.Add($"p_prd_{i}", det.ProductoId);
                dp.Add($"p_nom_{i}", string.IsNullOrEmpty(det.NombreSnapshot) ? "Producto" : det.NombreSnapshot);
                dp.Add($"p_cnt_{i}", det.Cantidad);
                dp.Add($"p_pun_{i}", det.PrecioUnitario);
                dp.Add($"p_cun_{i}", det.CostoUnitario);
                dp.Add($"p_sub_{i}", det.Importe + det.Descuento);
                dp.Add($"p_des_{i}", det.Descuento);
                dp.Add($"p_imp_{i}", det.Importe);
                dp.Add($"p_gra_{i}", det.EsGranel ? (short)1 : (short)0);
                dp.Add($"p_pes_{i}", det.PesoKg);
                dp.Add($"p_not_{i}", det.Nota);
                dp.Add($"p_cmp_{i}", det.ComponentesJson);
                dp.Add($"p_lpr_{i}", det.ListaPrecioId);
                dp.Add($"p_lnm_{i}", det.ListaPrecioNombre);
                dp.Add($"p_tpr_{i}", det.TipoPrecioTexto);
            }

            sb.AppendLine(")");
            blockSb.AppendLine("END;");

            // Declarations and body are joined into one statement and executed with all parameters
            // in the caller's transaction.
            var sqlFinal = sb.ToString() + "\n" + blockSb.ToString();
            await conexion.ExecuteAsync(sqlFinal, dp, tx);
        }

        /// <summary>
        /// One applied-promotion row; its property names match the single-row INSERT parameters, so
        /// Dapper binds the record directly.
        /// </summary>
        private readonly record struct PromocionAplicadaLote(
            string AplicacionId,
            string PromocionId,
            string TicketId,
            string FolioTicket,
            string NombrePromocion,
            string ReglaSnapshot,
            string ProductoId,
            string NombreProducto,
            decimal CantidadVendida,
            decimal DescuentoOtorgado,
            decimal TotalLinea,
            string SucursalId,
            string UsuarioId,
            DateTime CreadoEn);

        /// <summary>
        /// Chunks of 25 promotion rows, written in order by
        /// InsertarPromocionesAplicadasBloqueAsync.
        /// </summary>
        private static async Task InsertarPromocionesAplicadasLoteAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<PromocionAplicadaLote> promosAplicadas)
        {
            if (promosAplicadas.Count == 0) return;
            int chunkSize = 25;
            for (int i = 0; i < promosAplicadas.Count; i += chunkSize)
            {
                var chunk = promosAplicadas.Skip(i).Take(chunkSize).ToList();
                await InsertarPromocionesAplicadasBloqueAsync(conexion, tx, chunk);
            }
        }

        /// <summary>
        /// A single row binds the record itself; a block shares ticket, folio, branch, user and
        /// time and declares 9 inputs per row, 5 + 25 × 9 = 230 for a full chunk.
        /// </summary>
        private static async Task InsertarPromocionesAplicadasBloqueAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<PromocionAplicadaLote> promosAplicadas)
        {
            if (promosAplicadas.Count == 0) return;

            // OPTIMIZACIÓN V6.7: Ejecución parametrizada directa para lote unitario (Sin overhead PSQL)
            if (promosAplicadas.Count == 1)
            {
                await conexion.ExecuteAsync(@"INSERT INTO ventas_promociones_aplicadas (
                aplicacion_id, promocion_id, ticket_id, folio_ticket,
                nombre_promocion, regla_snapshot, producto_id,
                nombre_producto, cantidad_vendida, descuento_otorgado, total_linea,
                sucursal_id, usuario_id, creado_en
            ) VALUES (
                @AplicacionId, @PromocionId, @TicketId, @FolioTicket,
                @NombrePromocion, @ReglaSnapshot, @ProductoId,
                @NombreProducto, @CantidadVendida, @DescuentoOtorgado, @TotalLinea,
                @SucursalId, @UsuarioId, @CreadoEn
            );",
            promosAplicadas[0],
            tx);
                return;
            }

            var sb = new System.Text.StringBuilder("EXECUTE BLOCK (\n");
            sb.AppendLine("  p_tkt VARCHAR(36) = @TicketId,");
            sb.AppendLine("  p_fol VARCHAR(50) = @FolioTicket,");
            sb.AppendLine("  p_suc VARCHAR(36) = @SucursalId,");
            sb.AppendLine("  p_usr VARCHAR(36) = @UsuarioId,");
            sb.AppendLine("  p_fec TIMESTAMP = @CreadoEn,");

            var blockSb = new System.Text.StringBuilder("AS BEGIN\n");

            var dp = new DynamicParameters();
            // The shared values come from the first row only, so every row of the chunk is written
            // with them.
            dp.Add("TicketId", promosAplicadas[0].TicketId);
            dp.Add("FolioTicket", promosAplicadas[0].FolioTicket);
            dp.Add("SucursalId", promosAplicadas[0].SucursalId);
            dp.Add("UsuarioId", promosAplicadas[0].UsuarioId);
            dp.Add("CreadoEn", promosAplicadas[0].CreadoEn);

            for (int i = 0; i < promosAplicadas.Count; i++)
            {
                var apl = promosAplicadas[i];
                var comma = (i == promosAplicadas.Count - 1) ? "" : ",";

                sb.AppendLine($"  p_apl_{i} VARCHAR(36) = @p_apl_{i},");
                sb.AppendLine($"  p_pro_{i} VARCHAR(36) = @p_pro_{i},");
                sb.AppendLine($"  p_npr_{i} VARCHAR(100) = @p_npr_{i},");
                sb.AppendLine($"  p_reg_{i} VARCHAR(200) = @p_reg_{i},");
                sb.AppendLine($"  p_prd_{i} VARCHAR(36) = @p_prd_{i},");
                sb.AppendLine($"  p_npd_{i} VARCHAR(200) = @p_npd_{i},");
                sb.AppendLine($"  p_cnt_{i} NUMERIC(15,4) = @p_cnt_{i},");
                sb.AppendLine($"  p_des_{i} NUMERIC(15,4) = @p_des_{i},");
                sb.AppendLine($"  p_tot_{i} NUMERIC(15,4) = @p_tot_{i}{comma}");

                blockSb.AppendLine($"  INSERT INTO ventas_promociones_aplicadas (\r\n                aplicacion_id, promocion_id, ticket_id, folio_ticket,\r\n                nombre_promocion, regla_snapshot, producto_id,\r\n                nombre_producto, cantidad_vendida, descuento_otorgado, total_linea,\r\n                sucursal_id, usuario_id, creado_en\r\n            ) VALUES (\r\n                :p_apl_{i}, :p_pro_{i}, :p_tkt, :p_fol,\r\n                :p_npr_{i}, :p_reg_{i}, :p_prd_{i},\r\n                :p_npd_{i}, :p_cnt_{i}, :p_des_{i}, :p_tot_{i},\r\n                :p_suc, :p_usr, :p_fec\r\n            );");

                dp.Add($"p_apl_{i}", apl.AplicacionId);
                dp.Add($"p_pro_{i}", apl.PromocionId);
                dp.Add($"p_npr_{i}", apl.NombrePromocion);
                dp.Add($"p_reg_{i}", apl.ReglaSnapshot);
                dp.Add($"p_prd_{i}", apl.ProductoId);
                dp.Add($"p_npd_{i}", apl.NombreProducto);
                dp.Add($"p_cnt_{i}", apl.CantidadVendida);
                dp.Add($"p_des_{i}", apl.DescuentoOtorgado);
                dp.Add($"p_tot_{i}", apl.TotalLinea);
            }

            sb.AppendLine(")");
            blockSb.AppendLine("END;");

            var sqlFinal = sb.ToString() + "\n" + blockSb.ToString();
            await conexion.ExecuteAsync(sqlFinal, dp, tx);
        }

        /// <summary>
        /// One stock deduction; StockId is used only when the product has no stock row yet in the
        /// branch.
        /// </summary>
        private readonly record struct DeduccionStockLote(
            string StockId,
            string InsumoId,
            string SucursalId,
            decimal CantDeducir,
            DateTime ActualizadoEn);

        /// <summary>
        /// Chunks of 40 deductions, each applied by ActualizarStockBloqueAsync in order.
        /// </summary>
        private static async Task ActualizarStockLoteAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<DeduccionStockLote> listaStockUpsert)
        {
            if (listaStockUpsert.Count == 0) return;
            int chunkSize = 40;
            for (int i = 0; i < listaStockUpsert.Count; i += chunkSize)
            {
                var chunk = listaStockUpsert.Skip(i).Take(chunkSize).ToList();
                await ActualizarStockBloqueAsync(conexion, tx, chunk);
            }
        }

        private static async Task ActualizarStockBloqueAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<DeduccionStockLote> listaStockUpsert)
        {
            if (listaStockUpsert.Count == 0) return;

            // OPTIMIZACIÓN V6.7: Si contiene únicamente un ítem, actualiza directamente (Sin overhead de PSQL)
            if (listaStockUpsert.Count == 1)
            {
                // Subtracts the quantity from the existing row; without one, a row is created
                // holding the negative quantity. Example: deducting 2 from a product with no row
                // leaves a new row at −2, and no check stops stock from going below zero.
                var filasUpd = await conexion.ExecuteAsync(@"
                UPDATE inventario_stock
                SET cantidad = cantidad - @CantDeducir,
                    actualizado_en = @ActualizadoEn
                WHERE sucursal_id = @SucursalId AND producto_id = @InsumoId;",
                listaStockUpsert[0], tx);

                if (filasUpd == 0)
                {
                    await conexion.ExecuteAsync(@"
                    INSERT INTO inventario_stock (stock_id, sucursal_id, producto_id, cantidad, cantidad_min, actualizado_en)
                    VALUES (@StockId, @SucursalId, @InsumoId, -@CantDeducir, 0, @ActualizadoEn);",
                    listaStockUpsert[0], tx);
                }
                return;
            }

            // Block path does the same per row: UPDATE, then ROW_COUNT = 0 triggers the INSERT;
            // branch and time come from the first deduction, and a full chunk declares 2 + 40 × 3
            // = 122 inputs.
            var sb = new System.Text.StringBuilder("EXECUTE BLOCK (\n");
            sb.AppendLine("  p_suc VARCHAR(36) = @SucursalId,");
            sb.AppendLine("  p_fec TIMESTAMP = @ActualizadoEn,");

            var blockSb = new System.Text.StringBuilder("AS BEGIN\n");

            var dp = new DynamicParameters();
            dp.Add("SucursalId", listaStockUpsert[0].SucursalId);
            dp.Add("ActualizadoEn", listaStockUpsert[0].ActualizadoEn);

            for (int i = 0; i < listaStockUpsert.Count; i++)
            {
                var sUpsert = listaStockUpsert[i];
                var comma = (i == listaStockUpsert.Count - 1) ? "" : ",";

                sb.AppendLine($"  p_stk_{i} VARCHAR(36) = @p_stk_{i},");
                sb.AppendLine($"  p_prd_{i} VARCHAR(36) = @p_prd_{i},");
                sb.AppendLine($"  p_cnt_{i} NUMERIC(15,4) = @p_cnt_{i}{comma}");

                blockSb.AppendLine($@"  UPDATE inventario_stock
                SET cantidad = cantidad - :p_cnt_{i}, actualizado_en = :p_fec
                WHERE sucursal_id = :p_suc AND producto_id = :p_prd_{i};

                IF (ROW_COUNT = 0) THEN
                    INSERT INTO inventario_stock (stock_id, sucursal_id, producto_id, cantidad, cantidad_min, actualizado_en)
                    VALUES (:p_stk_{i}, :p_suc, :p_prd_{i}, -:p_cnt_{i}, 0, :p_fec);");

                dp.Add($"p_stk_{i}", sUpsert.StockId);
                dp.Add($"p_prd_{i}", sUpsert.InsumoId);
                dp.Add($"p_cnt_{i}", sUpsert.CantDeducir);
            }

            sb.AppendLine(")");
            blockSb.AppendLine("END;");

            var sqlFinal = sb.ToString() + "\n" + blockSb.ToString();
            await conexion.ExecuteAsync(sqlFinal, dp, tx);
        }

        /// <summary>
        /// One sale movement with quantities before and after; TicketId is written as
        /// referencia_id.
        /// </summary>
        private readonly record struct MovimientoInventarioLote(
            string MovimientoId,
            string SucursalId,
            string InsumoId,
            decimal CantDeducir,
            decimal CantAntes,
            decimal CantDespues,
            string TicketId,
            string UsuarioId,
            string Motivo,
            DateTime OcurridoEn);

        /// <summary>
        /// Chunks of 30 movements, written in order by InsertarMovimientosInventarioBloqueAsync.
        /// </summary>
        private static async Task InsertarMovimientosInventarioLoteAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<MovimientoInventarioLote> listaMovimientos)
        {
            if (listaMovimientos.Count == 0) return;
            int chunkSize = 30;
            for (int i = 0; i < listaMovimientos.Count; i += chunkSize)
            {
                var chunk = listaMovimientos.Skip(i).Take(chunkSize).ToList();
                await InsertarMovimientosInventarioBloqueAsync(conexion, tx, chunk);
            }
        }

        private static async Task InsertarMovimientosInventarioBloqueAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<MovimientoInventarioLote> listaMovimientos)
        {
            if (listaMovimientos.Count == 0) return;

            // OPTIMIZACIÓN V6.7: Si contiene únicamente un ítem, inserta directamente (Sin overhead de PSQL)
            if (listaMovimientos.Count == 1)
            {
                // Single path: tipo is the literal 'venta', Motivo fills both motivo and nota, and
                // OcurridoEn fills both time columns.
                await conexion.ExecuteAsync(@"INSERT INTO inventario_movimientos (
                movimiento_id, sucursal_id, producto_id, tipo,
                cantidad, cantidad_antes, cantidad_despues,
                cantidad_anterior, cantidad_nueva, motivo,
                referencia_id, usuario_id, nota, ocurrido_en, creado_en
            ) VALUES (
                @MovimientoId, @SucursalId, @InsumoId, 'venta',
                @CantDeducir, @CantAntes, @CantDespues,
                @CantAntes, @CantDespues, @Motivo,
                @TicketId, @UsuarioId, @Motivo, @OcurridoEn, @OcurridoEn
            );",
            listaMovimientos[0], tx);
                return;
            }

            // Block path: branch, ticket, user and time come from the first movement, and a full
            // chunk declares 4 + 30 × 6 = 184 inputs.
            var sb = new System.Text.StringBuilder("EXECUTE BLOCK (\n");
            sb.AppendLine("  p_suc VARCHAR(36) = @SucursalId,");
            sb.AppendLine("  p_ref VARCHAR(50) = @TicketId,");
            sb.AppendLine("  p_usr VARCHAR(36) = @UsuarioId,");
            sb.AppendLine("  p_fec TIMESTAMP = @OcurridoEn,");

            var blockSb = new System.Text.StringBuilder("AS BEGIN\n");

            var dp = new DynamicParameters();
            dp.Add("SucursalId", listaMovimientos[0].SucursalId);
            dp.Add("TicketId", listaMovimientos[0].TicketId);
            dp.Add("UsuarioId", listaMovimientos[0].UsuarioId);
            dp.Add("OcurridoEn", listaMovimientos[0].OcurridoEn);

            for (int i = 0; i < listaMovimientos.Count; i++)
            {
                var mov = listaMovimientos[i];
                var comma = (i == listaMovimientos.Count - 1) ? "" : ",";

                sb.AppendLine($"  p_mov_{i} VARCHAR(36) = @p_mov_{i},");
                sb.AppendLine($"  p_prd_{i} VARCHAR(36) = @p_prd_{i},");
                sb.AppendLine($"  p_cnt_{i} NUMERIC(15,4) = @p_cnt_{i},");
                sb.AppendLine($"  p_ant_{i} NUMERIC(15,4) = @p_ant_{i},");
                sb.AppendLine($"  p_des_{i} NUMERIC(15,4) = @p_des_{i},");
                sb.AppendLine($"  p_mot_{i} VARCHAR(300) = @p_mot_{i}{comma}");

                blockSb.AppendLine($@"  INSERT INTO inventario_movimientos (
                movimiento_id, sucursal_id, producto_id, tipo,
                cantidad, cantidad_antes, cantidad_despues,
                cantidad_anterior, cantidad_nueva, motivo,
                referencia_id, usuario_id, nota, ocurrido_en, creado_en
            ) VALUES (
                :p_mov_{i}, :p_suc, :p_prd_{i}, 'venta',
                :p_cnt_{i}, :p_ant_{i}, :p_des_{i},
                :p_ant_{i}, :p_des_{i}, :p_mot_{i},
                :p_ref, :p_usr, :p_mot_{i}, :p_fec, :p_fec
            );");

                dp.Add($"p_mov_{i}", mov.MovimientoId);
                dp.Add($"p_prd_{i}", mov.InsumoId);
                dp.Add($"p_cnt_{i}", mov.CantDeducir);
                dp.Add($"p_ant_{i}", mov.CantAntes);
                dp.Add($"p_des_{i}", mov.CantDespues);
                dp.Add($"p_mot_{i}", mov.Motivo);
            }

            sb.AppendLine(")");
            blockSb.AppendLine("END;");

            var sqlFinal = sb.ToString() + "\n" + blockSb.ToString();
            await conexion.ExecuteAsync(sqlFinal, dp, tx);
        }

        /// <summary>
        /// Chunks of 40 payments, written in order by InsertarPagosBloqueAsync.
        /// </summary>
        private static async Task InsertarPagosLoteAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<PagoTicket> listaPagos)
        {
            if (listaPagos.Count == 0) return;
            int chunkSize = 40;
            for (int i = 0; i < listaPagos.Count; i += chunkSize)
            {
                var chunk = listaPagos.Skip(i).Take(chunkSize).ToList();
                await InsertarPagosBloqueAsync(conexion, tx, chunk);
            }
        }

        /// <summary>
        /// monto_recibido is computed as Monto + Cambio, e.g. 100 with 20 change stores 120, and
        /// creado_en is the UTC time of this write, not a value taken from the PagoTicket.
        /// </summary>
        private static async Task InsertarPagosBloqueAsync(DbConnection conexion, DbTransaction tx, IReadOnlyList<PagoTicket> listaPagos)
        {
            if (listaPagos.Count == 0) return;

            // OPTIMIZACIÓN V6.7: Si contiene únicamente un ítem, inserta directamente (Sin overhead de PSQL)
            if (listaPagos.Count == 1)
            {
                var pPago = listaPagos[0];
                await conexion.ExecuteAsync(@"INSERT INTO ventas_pagos (
                pago_id, ticket_id, forma_pago, monto, monto_recibido, cambio, referencia, creado_en
            ) VALUES (
                @PagoId, @TicketId, @FormaPago, @Monto, @MontoRecibido, @Cambio, @Referencia, @CreadoEn
            );",
            new
            {
                PagoId = pPago.PagoId,
                TicketId = pPago.TicketId,
                FormaPago = pPago.FormaPago,
                Monto = pPago.Monto,
                MontoRecibido = pPago.Monto + pPago.Cambio,
                Cambio = pPago.Cambio,
                Referencia = pPago.Referencia,
                CreadoEn = DateTime.UtcNow
            }, tx);
                return;
            }

            var sb = new System.Text.StringBuilder("EXECUTE BLOCK (\n");
            sb.AppendLine("  p_tkt VARCHAR(36) = @TicketId,");
            sb.AppendLine("  p_fec TIMESTAMP = @CreadoEn,");

            var blockSb = new System.Text.StringBuilder("AS BEGIN\n");

            // Block path: ticket id from the first payment and one shared timestamp for all rows;
            // a full chunk declares 2 + 40 × 6 = 242 inputs.
            var dp = new DynamicParameters();
            dp.Add("TicketId", listaPagos[0].TicketId);
            dp.Add("CreadoEn", DateTime.UtcNow);

            for (int i = 0; i < listaPagos.Count; i++)
            {
                var pago = listaPagos[i];
                var comma = (i == listaPagos.Count - 1) ? "" : ",";

                sb.AppendLine($"  p_pag_{i} VARCHAR(36) = @p_pag_{i},");
                sb.AppendLine($"  p_fpg_{i} VARCHAR(30) = @p_fpg_{i},");
                sb.AppendLine($"  p_mon_{i} NUMERIC(15,4) = @p_mon_{i},");
                sb.AppendLine($"  p_rec_{i} NUMERIC(15,4) = @p_rec_{i},");
                sb.AppendLine($"  p_cam_{i} NUMERIC(15,4) = @p_cam_{i},");
                sb.AppendLine($"  p_ref_{i} VARCHAR(100) = @p_ref_{i}{comma}");

                blockSb.AppendLine($"  INSERT INTO ventas_pagos (\r\n                pago_id, ticket_id, forma_pago, monto, monto_recibido, cambio, referencia, creado_en\r\n            ) VALUES (\r\n                :p_pag_{i}, :p_tkt, :p_fpg_{i}, :p_mon_{i}, :p_rec_{i}, :p_cam_{i}, :p_ref_{i}, :p_fec\r\n            );");

                dp.Add($"p_pag_{i}", pago.PagoId);
                dp.Add($"p_fpg_{i}", pago.FormaPago);
                dp.Add($"p_mon_{i}", pago.Monto);
                dp.Add($"p_rec_{i}", pago.Monto + pago.Cambio);
                dp.Add($"p_cam_{i}", pago.Cambio);
                dp.Add($"p_ref_{i}", pago.Referencia);
            }

            sb.AppendLine(")");
            blockSb.AppendLine("END;");

            var sqlFinal = sb.ToString() + "\n" + blockSb.ToString();
            await conexion.ExecuteAsync(sqlFinal, dp, tx);
        }
    }
}
