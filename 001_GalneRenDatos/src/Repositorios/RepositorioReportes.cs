/*
 * Builds sales reports for one business over a local date range. Each public method opens its own
 * connection from the injected IConexionBD, converts the range to UTC, runs one or two
 * parameterized SQL queries through Dapper and turns the rows into report DTOs. Every ticket-based
 * query skips tickets whose estado is 'cancelado' and filters by branch only when sucursalId is
 * non-null. Money is read as integer cents and divided by 100 on the way out. Raw columns land in
 * object-typed helper classes so AConvertirDecimal and AConvertirInt can absorb whatever numeric
 * type the provider returns.
 */
using System.Data;
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Datos.Repositorios
{
    /// <summary>
    /// Keeps no per-call state in fields. Each method opens a connection, and its using declaration
    /// disposes it when the method returns, including when a query throws.
    /// </summary>
    public class RepositorioReportes : IRepositorioReportes
    {
        /// <summary>
        /// Source of connections; only AbrirConexionAsync is used, once per report call.
        /// </summary>
        private readonly IConexionBD _conexion;

        public RepositorioReportes(IConexionBD conexion)
        {
            _conexion = conexion;
        }

        /// <summary>
        /// Combines three separate queries on one connection: ticket totals and count, article
        /// count and cost from detail lines, and customer payments (abonos). Each part falls back
        /// to zeros when its query yields nothing.
        /// </summary>
        public async Task<DtoKpisReporte> ObtenerKpisAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            // 1. Total Ventas y Número de Tickets activos de los tickets en el rango de fechas locales converidas a UTC
            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            // One anonymous object serves all three queries. A null sucursalId makes each query's
            // branch test pass for every row, so the figures cover all branches.
            var parametros = new
            {
                negocioId,
                fechaInicio = inicioUtc,
                fechaFin = finUtc,
                sucursalId
            };

            // SUM over zero rows is NULL, so COALESCE turns an empty range into 0; COUNT already
            // yields 0. Both date bounds are inclusive.
            const string sqlTickets = @"
            SELECT 
                COALESCE(SUM(total), 0) AS TotalVentasCentavos,
                COUNT(ticket_id) AS NumeroTickets
            FROM ventas_tickets
            WHERE negocio_id = @negocioId 
              AND estado <> 'cancelado'
              AND creado_en >= @fechaInicio 
              AND creado_en <= @fechaFin
              AND (@sucursalId IS NULL OR sucursal_id = @sucursalId);";

            // An aggregate without GROUP BY returns one row even when nothing matches, so the ??
            // fallback covers a null result from the provider.
            var resTickets = await conexion.QueryFirstOrDefaultAsync<KpiTicketsSqlDto>(sqlTickets, parametros)
                             ?? new KpiTicketsSqlDto();

            // 2. Costo total y cantidad de artículos vendidos (usando ventas_detalle correlacionado con ventas_tickets y catalogo_productos)
            const string sqlDetalles = @"
            WITH t AS (
                SELECT ticket_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado'
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS TotalArticulos,
                CAST(COALESCE(SUM(CAST(d.cantidad * COALESCE(p.precio_costo, 0) AS BIGINT)), 0) AS BIGINT) AS CostoTotalCentavos
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            LEFT JOIN catalogo_productos p ON d.producto_id = p.producto_id;";

            // Cost per line is cantidad times the catalog precio_costo, converted to BIGINT per
            // line before summing. Through the LEFT JOIN, lines whose product has no catalog row
            // count with cost 0. The CTE limits details to the same tickets counted in step 1.
            var resDetalles = await conexion.QueryFirstOrDefaultAsync<KpiDetallesSqlDto>(sqlDetalles, parametros)
                              ?? new KpiDetallesSqlDto();

            // 3. Abonos cobrados (cuentas por cobrar pagadas de clientes cobradas en el rango)
            const string sqlAbonos = @"
            SELECT COALESCE(SUM(a.monto), 0)
            FROM clientes_abonos a
            JOIN clientes_clientes c ON a.cliente_id = c.cliente_id
            WHERE a.creado_en >= @fechaInicio 
              AND a.creado_en <= @fechaFin
              AND c.negocio_id = @negocioId 
              AND (@sucursalId IS NULL OR a.sucursal_id = @sucursalId);";

            // Abonos are tied to the business through the customer's negocio_id and to the branch
            // through the abono's own sucursal_id. ExecuteScalar returns the single summed value,
            // and AConvertirDecimal maps a null to 0.
            var totalAbonosCentavos = AConvertirDecimal(await conexion.ExecuteScalarAsync<object>(sqlAbonos, parametros));

            // Every cents figure is divided by 100m, e.g. 1234550 cents gives 12345.50.
            // TotalArticulosVendidos casts the summed quantity to int, dropping the fraction: 7.5
            // articles become 7.
            return new DtoKpisReporte
            {
                TotalVentas = AConvertirDecimal(resTickets.TotalVentasCentavos) / 100m,
                NumeroTickets = AConvertirInt(resTickets.NumeroTickets),
                CostoTotal = AConvertirDecimal(resDetalles.CostoTotalCentavos) / 100m,
                TotalArticulosVendidos = (int)AConvertirDecimal(resDetalles.TotalArticulos),
                TotalAbonosCobrados = totalAbonosCentavos / 100m
            };
        }

        /// <summary>
        /// Returns up to limite products ranked by quantity sold, optionally narrowed by branch,
        /// product and category. Rows are grouped by product id together with the name snapshot,
        /// barcode and category name, so one product sold under two snapshot names yields two rows.
        /// This query selects neither NumeroTickets nor DescuentoTotalCentavos, so those fields of
        /// the shared TopProductoSqlDto stay null here.
        /// </summary>
        public async Task<IEnumerable<DtoTopProductoReporte>> ObtenerTopProductosAsync(
            string negocioId, DateTime fechaInicio, DateTime fechaFin, int limite = 10, string? sucursalId = null, string? productoId = null, string? categoriaId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            // ROWS @limite caps the result after ORDER BY. The category filter tests
            // p.categoria_id, so a non-null categoriaId drops lines whose product has no catalog
            // row.
            const string sql = @"
            WITH t AS (
                SELECT ticket_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado'
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                d.producto_id AS ProductoId,
                COALESCE(p.codigo_barras, '') AS CodigoBarras,
                d.nombre_snapshot AS Nombre,
                COALESCE(c.nombre, 'Sin Categoría') AS Categoria,
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS CantidadVendida,
                CAST(COALESCE(SUM(d.importe), 0) AS BIGINT) AS TotalVendidoCentavos,
                CAST(COALESCE(SUM(CAST(d.cantidad * COALESCE(p.precio_costo, 0) AS BIGINT)), 0) AS BIGINT) AS CostoTotalCentavos
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            LEFT JOIN catalogo_productos p ON d.producto_id = p.producto_id
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            WHERE (@productoId IS NULL OR d.producto_id = @productoId)
              AND (@categoriaId IS NULL OR p.categoria_id = @categoriaId)
            GROUP BY d.producto_id, d.nombre_snapshot, p.codigo_barras, c.nombre
            ORDER BY CantidadVendida DESC
            ROWS @limite;";

            var filas = await conexion.QueryAsync<TopProductoSqlDto>(sql, new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, limite, sucursalId, productoId, categoriaId });

            // Null text columns become empty strings, and the category label gets its default
            // again in C# in case the provider returns null.
            var reporte = filas.Select(r => new DtoTopProductoReporte
            {
                ProductoId = r.ProductoId ?? string.Empty,
                CodigoBarras = r.CodigoBarras ?? string.Empty,
                Nombre = r.Nombre ?? string.Empty,
                Categoria = r.Categoria ?? "Sin Categoría",
                CantidadVendida = AConvertirDecimal(r.CantidadVendida),
                TotalVendido = AConvertirDecimal(r.TotalVendidoCentavos) / 100m,
                CostoTotal = AConvertirDecimal(r.CostoTotalCentavos) / 100m
            }).ToList();

            // Percentages are relative to the rows returned after the ROWS cap, not to all sales
            // in the range. With limite 2 and totals 300 and 100, the shares are 75.0 and 25.0 no
            // matter what other products sold.
            decimal granTotal = reporte.Sum(p => p.TotalVendido);
            // When the total is zero or the list is empty, the division is skipped and
            // PorcentajeParticipacion keeps the DTO's default.
            if (granTotal > 0)
            {
                foreach (var item in reporte)
                {
                    // Math.Round on a decimal with a digit count rounds halves to even: a share of
                    // 12.25 becomes 12.2 and 12.35 becomes 12.4.
                    item.PorcentajeParticipacion = Math.Round((item.TotalVendido / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }

        /// <summary>
        /// Groups payments of the qualifying tickets by their stored forma_pago text, reports net
        /// amounts, and then maps each text to the FormaPago enum. Grouping happens on the raw
        /// text. Two spellings that ParsearFormaPago maps to the same value, or any unknown texts,
        /// which all map to Efectivo, stay as separate entries sharing one FormaPago.
        /// </summary>
        public async Task<IEnumerable<DtoVentaPorFormaPago>> ObtenerVentasPorFormaPagoAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            // monto minus cambio gives the amount kept after change is handed back, and a null
            // cambio counts as 0. Transactions are counted per ventas_pagos row, so a ticket paid
            // in two parts adds two.
            const string sql = @"
            WITH t AS (
                SELECT ticket_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado'
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                p.forma_pago AS FormaPagoStr,
                CAST(COALESCE(SUM(p.monto - COALESCE(p.cambio, 0)), 0) AS BIGINT) AS MontoTotalCentavos,
                COUNT(p.pago_id) AS NumeroTransacciones
            FROM t
            JOIN ventas_pagos p ON p.ticket_id = t.ticket_id
            GROUP BY p.forma_pago
            ORDER BY MontoTotalCentavos DESC;";

            var filas = await conexion.QueryAsync<VentaFormaPagoSqlDto>(sql, new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, sucursalId });

            var reporte = new List<DtoVentaPorFormaPago>();
            decimal granTotal = 0;

            foreach (var r in filas)
            {
                // A null payment-type string is treated as cash, since ParsearFormaPago cannot
                // take null.
                var metodo = ParsearFormaPago(r.FormaPagoStr ?? "efectivo");
                decimal monto = AConvertirDecimal(r.MontoTotalCentavos) / 100m;
                int transacciones = AConvertirInt(r.NumeroTransacciones);

                // granTotal accumulates in the same pass, so the percentage loop needs no second
                // sum.
                granTotal += monto;
                reporte.Add(new DtoVentaPorFormaPago
                {
                    FormaPago = metodo,
                    MontoTotal = monto,
                    NumeroTransacciones = transacciones
                });
            }

            if (granTotal > 0)
            {
                foreach (var r in reporte)
                {
                    r.PorcentajeParticipacion = Math.Round((r.MontoTotal / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }
        /// <summary>
        /// Sums line importe and quantity per catalog category. Lines whose product has no catalog
        /// row or no category fall into one bucket with id 'sin_cat' and name 'Sin Categoría'.
        /// </summary>
        public async Task<IEnumerable<DtoVentaPorCategoria>> ObtenerVentasPorCategoriaAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null, string? categoriaId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            // The category filter tests c.categoria_id, which is NULL for the uncategorized
            // bucket, so any non-null categoriaId excludes that bucket.
            const string sql = @"
            WITH t AS (
                SELECT ticket_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado'
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                COALESCE(c.categoria_id, 'sin_cat') AS CategoriaId,
                COALESCE(c.nombre, 'Sin Categoría') AS CategoriaNombre,
                CAST(COALESCE(SUM(d.importe), 0) AS BIGINT) AS TotalVendidoCentavos,
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS CantidadArticulos
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            LEFT JOIN catalogo_productos p ON d.producto_id = p.producto_id
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            WHERE (@categoriaId IS NULL OR c.categoria_id = @categoriaId)
            GROUP BY c.categoria_id, c.nombre
            ORDER BY TotalVendidoCentavos DESC;";

            var filas = await conexion.QueryAsync<VentaCategoriaSqlDto>(sql, new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, sucursalId, categoriaId });

            var reporte = new List<DtoVentaPorCategoria>();
            decimal granTotal = 0;

            foreach (var r in filas)
            {
                decimal total = AConvertirDecimal(r.TotalVendidoCentavos) / 100m;
                // Quantities stay decimal here, so fractional amounts are kept, unlike the int
                // article count in the KPIs.
                decimal cantidad = AConvertirDecimal(r.CantidadArticulos);

                granTotal += total;
                reporte.Add(new DtoVentaPorCategoria
                {
                    CategoriaId = r.CategoriaId ?? string.Empty,
                    CategoriaNombre = r.CategoriaNombre ?? "Sin Categoría",
                    TotalVendido = total,
                    CantidadArticulos = cantidad
                });
            }

            if (granTotal > 0)
            {
                foreach (var r in reporte)
                {
                    r.PorcentajeParticipacion = Math.Round((r.TotalVendido / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }

        /// <summary>
        /// Fetches every qualifying ticket's timestamp and total instead of aggregating in SQL. It
        /// then groups in memory by the hour of the value returned by
        /// ManejadorFechasGalneRen.AFechaLocal, so the data moved grows with the ticket count.
        /// Hours with no sales produce no entry, so the result can have fewer than 24 items, each
        /// with Hora from 0 to 23.
        /// </summary>
        public async Task<IEnumerable<DtoVentaPorHora>> ObtenerVentasPorHoraAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();

            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            const string sql = @"
            SELECT 
                t.creado_en AS Fecha,
                t.total AS TotalCentavos
            FROM ventas_tickets t
            WHERE t.negocio_id = @negocioId 
              AND t.estado <> 'cancelado'
              AND t.creado_en >= @fechaInicio 
              AND t.creado_en <= @fechaFin
              AND (@sucursalId IS NULL OR t.sucursal_id = @sucursalId);";

            var rawTickets = await conexion.QueryAsync<TicketHoraSqlDto>(sql, new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, sucursalId });

            // Example: tickets at local 09:10 for 5000 cents and at 09:55 for 2500 cents form one
            // group with Hora 9, TotalVendido 75.00 and NumeroTickets 2. Cents are summed first
            // and divided once.
            return rawTickets
                .Select(r => new
                {
                    HoraLocal = ManejadorFechasGalneRen.AFechaLocal(r.Fecha).Hour,
                    Total = AConvertirDecimal(r.TotalCentavos)
                })
                .GroupBy(x => x.HoraLocal)
                .Select(g => new DtoVentaPorHora
                {
                    Hora = g.Key,
                    TotalVendido = g.Sum(x => x.Total) / 100m,
                    NumeroTickets = g.Count()
                })
                .OrderBy(h => h.Hora)
                .ToList();
        }

        /// <summary>
        /// Combines two queries keyed by lista_precio_id: one for ticket counts and totals per
        /// price list, and one for article quantities from the detail lines. The two are joined in
        /// C# through a dictionary. A null list id becomes '' in both queries, so tickets without a
        /// list match each other.
        /// </summary>
        public async Task<IEnumerable<DtoVentaPorListaPrecio>> ObtenerVentasPorListaPrecioAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            var parametros = new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, sucursalId };

            // Grouping is by id and stored name, so one list id recorded under two names gives two
            // rows, and each of them gets the list's full article count from the dictionary.
            const string sqlVentas = @"
            SELECT 
                COALESCE(t.lista_precio_id, '') AS ListaPrecioId,
                COALESCE(t.lista_precio_nombre, 'Tarifa General') AS ListaPrecioNombre,
                COUNT(t.ticket_id) AS NumeroTickets,
                CAST(COALESCE(SUM(t.total), 0) AS BIGINT) AS TotalVendidoCentavos
            FROM ventas_tickets t
            WHERE t.negocio_id = @negocioId 
              AND t.estado <> 'cancelado'
              AND t.creado_en >= @fechaInicio 
              AND t.creado_en <= @fechaFin
              AND (@sucursalId IS NULL OR t.sucursal_id = @sucursalId)
            GROUP BY t.lista_precio_id, t.lista_precio_nombre
            ORDER BY TotalVendidoCentavos DESC;";

            var rawVentas = await conexion.QueryAsync<VentaListaPrecioSqlDto>(sqlVentas, parametros);

            const string sqlArticulos = @"
            WITH t AS (
                SELECT ticket_id, lista_precio_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado' 
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                COALESCE(t.lista_precio_id, '') AS Clave,
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS TotalArticulos
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            GROUP BY t.lista_precio_id;";

            var rawArticulos = await conexion.QueryAsync<ArticulosPorClaveSqlDto>(sqlArticulos, parametros);
            // ToDictionary throws on a repeated key, so this relies on the query yielding one row
            // per Clave. The null-coalesce mirrors the SQL COALESCE.
            var dictArticulos = rawArticulos.ToDictionary(a => a.Clave ?? string.Empty, a => AConvertirDecimal(a.TotalArticulos));

            var reporte = new List<DtoVentaPorListaPrecio>();
            decimal granTotal = 0;

            foreach (var r in rawVentas)
            {
                decimal total = AConvertirDecimal(r.TotalVendidoCentavos) / 100m;
                int tickets = AConvertirInt(r.NumeroTickets);
                // A list with tickets but no detail lines gets 0 articles.
                decimal cantidad = dictArticulos.TryGetValue(r.ListaPrecioId ?? string.Empty, out var tmp) ? tmp : 0;

                granTotal += total;
                // An empty id maps back to null, and a blank name becomes 'Tarifa General', the
                // same label the SQL uses for a null name.
                reporte.Add(new DtoVentaPorListaPrecio
                {
                    ListaPrecioId = string.IsNullOrWhiteSpace(r.ListaPrecioId) ? null : r.ListaPrecioId,
                    ListaPrecioNombre = string.IsNullOrWhiteSpace(r.ListaPrecioNombre) ? "Tarifa General" : r.ListaPrecioNombre,
                    NumeroTickets = tickets,
                    TotalVendido = total,
                    TotalArticulosVendidos = cantidad
                });
            }

            if (granTotal > 0)
            {
                foreach (var r in reporte)
                {
                    r.PorcentajeParticipacion = Math.Round((r.TotalVendido / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }

        /// <summary>
        /// Groups detail lines by their tipo_precio, and NumeroOperaciones counts detail lines, not
        /// tickets. A null type and a stored 'general' stay separate rows even though both show as
        /// 'general'.
        /// </summary>
        public async Task<IEnumerable<DtoVentaPorTipoPrecio>> ObtenerVentasPorTipoPrecioAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            const string sql = @"
            WITH t AS (
                SELECT ticket_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado' 
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                COALESCE(d.tipo_precio, 'general') AS TipoPrecio,
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS CantidadArticulos,
                CAST(COALESCE(SUM(d.importe), 0) AS BIGINT) AS TotalVendidoCentavos,
                COUNT(d.detalle_id) AS NumeroOperaciones
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            GROUP BY d.tipo_precio
            ORDER BY TotalVendidoCentavos DESC;";

            var raw = await conexion.QueryAsync<VentaTipoPrecioSqlDto>(sql, new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, sucursalId });

            var reporte = new List<DtoVentaPorTipoPrecio>();
            decimal granTotal = 0;

            foreach (var r in raw)
            {
                decimal total = AConvertirDecimal(r.TotalVendidoCentavos) / 100m;
                decimal cantidad = AConvertirDecimal(r.CantidadArticulos);
                int operaciones = AConvertirInt(r.NumeroOperaciones);

                granTotal += total;
                reporte.Add(new DtoVentaPorTipoPrecio
                {
                    TipoPrecio = string.IsNullOrWhiteSpace(r.TipoPrecio) ? "general" : r.TipoPrecio,
                    NumeroOperaciones = operaciones,
                    CantidadArticulos = cantidad,
                    TotalVendido = total
                });
            }

            if (granTotal > 0)
            {
                foreach (var r in reporte)
                {
                    r.PorcentajeParticipacion = Math.Round((r.TotalVendido / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }

        /// <summary>
        /// Like ObtenerTopProductosAsync, but ranked by amount sold, with discounts, distinct
        /// ticket counts and a cost taken from the line when present. The row cap depends on the
        /// arguments.
        /// </summary>
        public async Task<IEnumerable<DtoProductoVendidoDetalle>> ObtenerProductosVendidosDetalleAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null, string? productoId = null, string? categoriaId = null, int? limite = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            // A positive limite wins; otherwise the cap is 300 when neither productoId nor
            // categoriaId is given, else 0, meaning no cap. For example: limite 50 gives 50; null
            // with no filters gives 300; 0 with productoId 'X' gives no cap; -5 with no filters
            // gives 300. A whitespace-only productoId counts as absent here but is still sent to
            // SQL as a value, where it filters by that text.
            var filtro = limite.HasValue && limite.Value > 0
                ? limite.Value
                : (string.IsNullOrWhiteSpace(productoId) && string.IsNullOrWhiteSpace(categoriaId) ? 300 : 0);

            // Only this fixed fragment is concatenated into the SQL. The limit value stays a bound
            // parameter and is passed even when the fragment leaves it out.
            var limiteSql = filtro > 0 ? "ROWS @limite;" : ";";

            // Cost prefers the cost stored on the detail line: NULLIF turns a zero costo_unitario
            // into NULL, so COALESCE falls back to the catalog precio_costo and then to 0.
            // COUNT(DISTINCT d.ticket_id) counts tickets, not lines, containing the product.
            var sql = @"
            WITH t AS (
                SELECT ticket_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado' 
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                d.producto_id AS ProductoId,
                COALESCE(p.codigo_barras, '') AS CodigoBarras,
                d.nombre_snapshot AS Nombre,
                COALESCE(c.nombre, 'Sin Categoría') AS Categoria,
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS CantidadVendida,
                CAST(COALESCE(SUM(d.importe), 0) AS BIGINT) AS TotalVendidoCentavos,
                CAST(COALESCE(SUM(CAST(d.cantidad * COALESCE(NULLIF(d.costo_unitario, 0), p.precio_costo, 0) AS BIGINT)), 0) AS BIGINT) AS CostoTotalCentavos,
                COUNT(DISTINCT d.ticket_id) AS NumeroTickets,
                CAST(COALESCE(SUM(d.descuento), 0) AS BIGINT) AS DescuentoTotalCentavos
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            LEFT JOIN catalogo_productos p ON d.producto_id = p.producto_id
            LEFT JOIN catalogo_categorias c ON p.categoria_id = c.categoria_id
            WHERE (@productoId IS NULL OR d.producto_id = @productoId)
              AND (@categoriaId IS NULL OR p.categoria_id = @categoriaId)
            GROUP BY d.producto_id, d.nombre_snapshot, p.codigo_barras, c.nombre
            ORDER BY TotalVendidoCentavos DESC
            " + limiteSql;

            // Reuses TopProductoSqlDto; this query fills every one of its properties.
            var filas = await conexion.QueryAsync<TopProductoSqlDto>(sql, new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, limite = filtro, sucursalId, productoId, categoriaId });

            var reporte = filas.Select(r => new DtoProductoVendidoDetalle
            {
                ProductoId = r.ProductoId ?? string.Empty,
                CodigoBarras = r.CodigoBarras ?? string.Empty,
                Nombre = r.Nombre ?? string.Empty,
                Categoria = r.Categoria ?? "Sin Categoría",
                CantidadVendida = AConvertirDecimal(r.CantidadVendida),
                TotalVendido = AConvertirDecimal(r.TotalVendidoCentavos) / 100m,
                CostoTotal = AConvertirDecimal(r.CostoTotalCentavos) / 100m,
                DescuentoTotal = AConvertirDecimal(r.DescuentoTotalCentavos) / 100m,
                NumeroTickets = AConvertirInt(r.NumeroTickets)
            }).ToList();

            // As in the top list, shares are relative only to the returned rows, so under the 300
            // cap they can exceed each product's share of the whole range.
            decimal granTotal = reporte.Sum(p => p.TotalVendido);
            if (granTotal > 0)
            {
                foreach (var item in reporte)
                {
                    item.PorcentajeParticipacion = Math.Round((item.TotalVendido / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }

        /// <summary>
        /// Reports per user the ticket count, total, smallest and largest ticket and ticket-level
        /// discounts. Article quantities come from a second query and are merged by usuario_id.
        /// </summary>
        public async Task<IEnumerable<DtoVentaPorCajero>> ObtenerVentasPorCajeroAsync(string negocioId, DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            using var conexion = await _conexion.AbrirConexionAsync();
            var (inicioUtc, finUtc) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(fechaInicio, fechaFin);

            var parametros = new { negocioId, fechaInicio = inicioUtc, fechaFin = finUtc, sucursalId };

            // The LEFT JOIN keeps tickets whose user has no auth_usuarios row; their name falls
            // back to the raw usuario_id.
            const string sqlVentas = @"
            SELECT 
                t.usuario_id AS UsuarioId,
                COALESCE(u.nombre, t.usuario_id) AS UsuarioNombre,
                COUNT(t.ticket_id) AS NumeroTickets,
                CAST(COALESCE(SUM(t.total), 0) AS BIGINT) AS TotalVendidoCentavos,
                CAST(COALESCE(MIN(t.total), 0) AS BIGINT) AS TicketMinimoCentavos,
                CAST(COALESCE(MAX(t.total), 0) AS BIGINT) AS TicketMaximoCentavos,
                CAST(COALESCE(SUM(t.descuento), 0) AS BIGINT) AS TotalDescuentosCentavos
            FROM ventas_tickets t
            LEFT JOIN auth_usuarios u ON t.usuario_id = u.usuario_id
            WHERE t.negocio_id = @negocioId 
              AND t.estado <> 'cancelado' 
              AND t.creado_en >= @fechaInicio 
              AND t.creado_en <= @fechaFin
              AND (@sucursalId IS NULL OR t.sucursal_id = @sucursalId)
            GROUP BY t.usuario_id, u.nombre
            ORDER BY TotalVendidoCentavos DESC;";

            var raw = await conexion.QueryAsync<VentaCajeroSqlDto>(sqlVentas, parametros);

            const string sqlArticulos = @"
            WITH t AS (
                SELECT ticket_id, usuario_id
                FROM ventas_tickets
                WHERE negocio_id = @negocioId 
                  AND estado <> 'cancelado' 
                  AND creado_en >= @fechaInicio 
                  AND creado_en <= @fechaFin
                  AND (@sucursalId IS NULL OR sucursal_id = @sucursalId)
            )
            SELECT 
                t.usuario_id AS Clave,
                CAST(COALESCE(SUM(d.cantidad), 0) AS DOUBLE PRECISION) AS TotalArticulos
            FROM t
            JOIN ventas_detalle d ON d.ticket_id = t.ticket_id
            GROUP BY t.usuario_id;";

            var rawArticulos = await conexion.QueryAsync<ArticulosPorClaveSqlDto>(sqlArticulos, parametros);
            // Same lookup pattern as the price-list report; a user whose tickets have no detail
            // lines gets 0 articles.
            var dictArticulos = rawArticulos.ToDictionary(a => a.Clave ?? string.Empty, a => AConvertirDecimal(a.TotalArticulos));

            var reporte = new List<DtoVentaPorCajero>();
            decimal granTotal = 0;

            foreach (var r in raw)
            {
                decimal total = AConvertirDecimal(r.TotalVendidoCentavos) / 100m;
                int tickets = AConvertirInt(r.NumeroTickets);
                decimal cantidad = dictArticulos.TryGetValue(r.UsuarioId ?? string.Empty, out var tmp) ? tmp : 0;
                decimal descuentos = AConvertirDecimal(r.TotalDescuentosCentavos) / 100m;
                // Minimum and maximum are whole-ticket totals in cents, converted like the other
                // money columns.
                decimal min = AConvertirDecimal(r.TicketMinimoCentavos) / 100m;
                decimal max = AConvertirDecimal(r.TicketMaximoCentavos) / 100m;

                granTotal += total;
                // UsuarioNombre becomes 'Sin Nombre' only when the SQL fallback still yields null
                // or whitespace.
                reporte.Add(new DtoVentaPorCajero
                {
                    UsuarioId = r.UsuarioId ?? string.Empty,
                    UsuarioNombre = string.IsNullOrWhiteSpace(r.UsuarioNombre) ? "Sin Nombre" : r.UsuarioNombre,
                    NumeroTickets = tickets,
                    TotalVendido = total,
                    TotalArticulosVendidos = cantidad,
                    TotalDescuentos = descuentos,
                    TicketMinimo = min,
                    TicketMaximo = max
                });
            }

            if (granTotal > 0)
            {
                foreach (var r in reporte)
                {
                    r.PorcentajeParticipacion = Math.Round((r.TotalVendido / granTotal) * 100m, 1);
                }
            }

            return reporte;
        }

        /// <summary>
        /// Matches case-insensitively via ToLowerInvariant. Any text not listed, including
        /// 'efectivo' and misspellings, yields FormaPago.Efectivo. A null argument would throw at
        /// ToLowerInvariant.
        /// </summary>
        private static FormaPago ParsearFormaPago(string formaStr)
        {
            return formaStr.ToLowerInvariant() switch
            {
                "tarjeta" => FormaPago.Tarjeta,
                "tarjeta_debito" => FormaPago.TarjetaDebito,
                "tarjeta_credito" => FormaPago.TarjetaCredito,
                "transferencia" => FormaPago.Transferencia,
                "credito" => FormaPago.Credito,
                "vales" => FormaPago.Vales,
                _ => FormaPago.Efectivo
            };
        }

        /// <summary>
        /// Turns whatever the provider returns for aggregates into decimal. Null and DBNull give 0,
        /// listed numeric types are converted directly, and anything else is parsed from its
        /// ToString text, first with the invariant culture, then with the current one, returning 0
        /// if both fail. The explicit conversions from BigInteger, double and float throw
        /// OverflowException for values outside decimal's range or for NaN and infinity, and that
        /// exception reaches the report caller.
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
            if (val is short s) return s;
            var strVal = val.ToString();
            if (string.IsNullOrWhiteSpace(strVal)) return 0m;
            if (decimal.TryParse(strVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var resultado)) return resultado;
            if (decimal.TryParse(strVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.CurrentCulture, out var resultado2)) return resultado2;
            return 0m;
        }

        /// <summary>
        /// Integer counterpart used for counts. BigInteger's explicit conversion throws
        /// OverflowException beyond int range. Unlisted types such as decimal go through the text
        /// path, where NumberStyles.Any accepts '12.0' as 12 but rejects '12.5', which returns 0.
        /// </summary>
        private static int AConvertirInt(object? val)
        {
            if (val == null || val is DBNull) return 0;
            if (val is int i) return i;
            if (val is long l) return (int)l;
            if (val is System.Numerics.BigInteger bi) return (int)bi;
            if (val is short s) return s;
            var strVal = val.ToString();
            if (string.IsNullOrWhiteSpace(strVal)) return 0;
            if (int.TryParse(strVal, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var resultado)) return resultado;
            return 0;
        }

        // Helper classes para Dapper
        private sealed class KpiTicketsSqlDto
        {
            /// <summary>
            /// Properties are object? so Dapper can assign whatever CLR type the provider produces
            /// for SUM and COUNT. The names match the SQL column aliases.
            /// </summary>
            public object? TotalVentasCentavos { get; set; }
            public object? NumeroTickets { get; set; }
        }

        private sealed class KpiDetallesSqlDto
        {
            public object? TotalArticulos { get; set; }
            public object? CostoTotalCentavos { get; set; }
        }

        /// <summary>
        /// Shared by the top-products and product-detail queries. Columns a query does not select
        /// stay null and convert to 0.
        /// </summary>
        private sealed class TopProductoSqlDto
        {
            public string? ProductoId { get; set; }
            public string? CodigoBarras { get; set; }
            public string? Nombre { get; set; }
            public string? Categoria { get; set; }
            public object? CantidadVendida { get; set; }
            public object? TotalVendidoCentavos { get; set; }
            public object? CostoTotalCentavos { get; set; }
            public object? NumeroTickets { get; set; }
            public object? DescuentoTotalCentavos { get; set; }
        }

        /// <summary>
        /// FormaPagoStr receives the forma_pago alias, which ParsearFormaPago interprets.
        /// </summary>
        private sealed class VentaFormaPagoSqlDto
        {
            public string? FormaPagoStr { get; set; }
            public object? MontoTotalCentavos { get; set; }
            public object? NumeroTransacciones { get; set; }
        }

        /// <summary>
        /// Filled from the price-list totals query; the article count comes from
        /// ArticulosPorClaveSqlDto.
        /// </summary>
        private sealed class VentaListaPrecioSqlDto
        {
            public string? ListaPrecioId { get; set; }
            public string? ListaPrecioNombre { get; set; }
            public object? NumeroTickets { get; set; }
            public object? TotalVendidoCentavos { get; set; }
            public object? TotalArticulos { get; set; }
        }

        /// <summary>
        /// TipoPrecio arrives already coalesced to 'general' when the stored type is null.
        /// </summary>
        private sealed class VentaTipoPrecioSqlDto
        {
            public string? TipoPrecio { get; set; }
            public object? CantidadArticulos { get; set; }
            public object? TotalVendidoCentavos { get; set; }
            public object? NumeroOperaciones { get; set; }
        }

        private sealed class VentaCategoriaSqlDto
        {
            public string? CategoriaId { get; set; }
            public string? CategoriaNombre { get; set; }
            public object? TotalVendidoCentavos { get; set; }
            public object? CantidadArticulos { get; set; }
        }

        private sealed class VentaHoraSqlDto
        {
            public object? Hora { get; set; }
            public object? TotalVendidoCentavos { get; set; }
            public object? NumeroTickets { get; set; }
        }

        /// <summary>
        /// Receives raw per-ticket rows for the hourly report; Fecha is handed to AFechaLocal as
        /// the provider returned it.
        /// </summary>
        private sealed class TicketHoraSqlDto
        {
            public object? Fecha { get; set; }
            public object? TotalCentavos { get; set; }
        }

        /// <summary>
        /// Ticket minimum, maximum and discounts arrive in cents like the other money columns.
        /// </summary>
        private sealed class VentaCajeroSqlDto
        {
            public string? UsuarioId { get; set; }
            public string? UsuarioNombre { get; set; }
            public object? NumeroTickets { get; set; }
            public object? TotalVendidoCentavos { get; set; }
            public object? TotalArticulos { get; set; }
            public object? TotalDescuentosCentavos { get; set; }
            public object? TicketMinimoCentavos { get; set; }
            public object? TicketMaximoCentavos { get; set; }
        }

        /// <summary>
        /// Key and quantity pair for the secondary article queries; Clave holds a price-list id or
        /// a user id, depending on the query.
        /// </summary>
        private sealed class ArticulosPorClaveSqlDto
        {
            public string? Clave { get; set; }
            public object? TotalArticulos { get; set; }
        }
    }
}
