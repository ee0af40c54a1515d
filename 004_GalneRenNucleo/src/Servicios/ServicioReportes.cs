/*
 * Serves sales analytics by wrapping each report repository query in the same pattern: it takes
 * the business from the session, narrows the requested branch through ResolverSucursalEfectiva,
 * calls the repository, and wraps either the data or the exception message in a
 * ResultadoOperacion. Every method that reaches a repository sends the resolved branch rather than
 * the raw caller value, so the scope rule lives in one place. ExportarVentasCsvAsync runs six
 * repository reads in sequence and turns them into one comma-separated text file.
 * ImprimirResumenEjecutivoAsync pairs KPIs and the top five products with business and branch
 * master data before handing them to the printing service.
 */
using System.Globalization;
using System.Text;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Implementación de operaciones de reportes y analítica de GalneRen.
    /// </summary>
    public class ServicioReportes : IServicioReportes
    {
        /// <summary>
        /// Source of every aggregate in this class; each call receives the business id from the
        /// session and the branch already narrowed by ResolverSucursalEfectiva.
        /// </summary>
        private readonly IRepositorioReportes _repositorioReportes;
        /// <summary>
        /// Used only by the printing path, to load the business record and to find the branch whose
        /// header goes on the printed summary.
        /// </summary>
        private readonly IRepositorioNegocio _repositorioNegocio;
        /// <summary>
        /// Receives already-computed KPIs and top products and reports success as a bool; this
        /// class turns a false into a failure result.
        /// </summary>
        private readonly IServicioImpresion _servicioImpresion;
        /// <summary>
        /// Shared by all methods: it supplies NegocioId and the role, permission and active branch
        /// that decide the report scope.
        /// </summary>
        private readonly IAppSesion _sesion;

        /// <summary>
        /// Construye el servicio de reportes con las dependencias necesarias.
        /// </summary>
        public ServicioReportes(
            IRepositorioReportes repositorioReportes,
            IRepositorioNegocio repositorioNegocio,
            IServicioImpresion servicioImpresion,
            IAppSesion sesion)
        {
            // The dependencies are stored as given, with no null checks here. A null session is
            // tolerated only inside ResolverSucursalEfectiva; the public methods read
            // _sesion.NegocioId directly, so that case would end in their catch blocks.
            _repositorioReportes = repositorioReportes;
            _repositorioNegocio = repositorioNegocio;
            _servicioImpresion = servicioImpresion;
            _sesion = sesion;
        }

        /// <summary>
        /// Resuelve la sucursal efectiva según la política de alcance: un no-Admin sin evidencia de
        /// privilegio de consolidación se confina a su sucursal activa; un Admin, o quien lo tenga
        /// concedido, puede consolidar (pasa <paramref name="sucursalId"/> tal cual, incluido null).
        /// </summary>
        private string ResolverSucursalEfectiva(string sucursalId)
        {
            // With no session, or an unauthenticated one, no scope rule applies and the caller's
            // branch passes through untouched, including null.
            if (_sesion != null && _sesion.EstaAutenticado)
            {
                // The Admin role alone is enough. Because of the short-circuit in the next line,
                // the permission check runs only for non-admins.
                var esAdministrador = _sesion.TieneRol(RolUsuario.Admin);
                // Example: a cashier whose active branch is "S1" and who lacks
                // ReportesCambiarSucursal asks for "S2" or for null, and gets "S1" either way. An
                // admin asking for null gets null, which the repositories receive as the branch
                // filter.
                var permiteConsolidar = esAdministrador || _sesion.TienePermiso(ConstantesPermisos.ReportesCambiarSucursal);
                if (!permiteConsolidar)
                {
                    // El alcance del reporte (servicio o presentacion) no permite consolidar:
                    // se confina SIEMPRE a la sucursal activa de la sesion, ignorando cualquier
                    // sucursalId recibido del llamador. Un `??` dejaria escapar la peticion a la
                    // consolidacion cuando el llamador explicita sucursalId=null.
                    return _sesion.SucursalId;
                }
            }

            // Reached both by users allowed to consolidate and by the no-session case. Either way
            // the value is returned exactly as received, so null means "no branch restriction" to
            // whatever consumes it.
            return sucursalId;
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<DtoKpisReporte>> ObtenerKpisAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null)
        {
            // Any exception from the session, scope resolution or repository is turned into a
            // SYS_003 failure that carries the exception message, so callers never see a thrown
            // error from this method.
            try
            {
                // Equal dates are accepted, which covers a single-day report. This is the only
                // method here that checks range order; the other queries forward the dates
                // unchecked.
                if (fechaFin < fechaInicio)
                {
                    // Validation failures use VAL_001 and return before the session or repository
                    // is touched.
                    return ResultadoOperacion<DtoKpisReporte>.Falla("La fecha fin no puede ser anterior a la fecha inicio.", codigoError: "VAL_001");
                }

                // The business always comes from the session and is never a parameter, so a caller
                // can only move between branches of its own business.
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // The resolved branch is passed, so a confined user's KPIs cover only their active
                // branch even when the caller passed another id.
                var kpis = await _repositorioReportes.ObtenerKpisAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                return ResultadoOperacion<DtoKpisReporte>.Exito(kpis);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<DtoKpisReporte>.Falla($"Error al generar los KPIs: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoTopProductoReporte>>> ObtenerTopProductosAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            int limite = 10,
            string? sucursalId = null,
            string? productoId = null,
            string? categoriaId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // The limit (default 10) and the product and category filters are forwarded
                // unchanged. Only the branch goes through the scope rule, so these filters are not
                // checked against the session here.
                var productos = await _repositorioReportes.ObtenerTopProductosAsync(
                    negocioId,
                    fechaInicio,
                    fechaFin,
                    limite,
                    sucursalEfectivaId,
                    productoId,
                    categoriaId);
                // An empty ranking is still a success; only an exception produces a failure.
                return ResultadoOperacion<IEnumerable<DtoTopProductoReporte>>.Exito(productos);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoTopProductoReporte>>.Falla($"Error al obtener el ranking de productos: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoVentaPorFormaPago>>> ObtenerVentasPorFormaPagoAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Per-payment-method totals for the period, already limited to the resolved
                // branch.
                var formasPago = await _repositorioReportes.ObtenerVentasPorFormaPagoAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                return ResultadoOperacion<IEnumerable<DtoVentaPorFormaPago>>.Exito(formasPago);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoVentaPorFormaPago>>.Falla($"Error al obtener ventas por forma de pago: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoVentaPorCategoria>>> ObtenerVentasPorCategoriaAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null,
            string? categoriaId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // The category filter is optional and forwarded as given; with null, the
                // repository receives no category restriction from this layer.
                var categorias = await _repositorioReportes.ObtenerVentasPorCategoriaAsync(
                    negocioId,
                    fechaInicio,
                    fechaFin,
                    sucursalEfectivaId,
                    categoriaId);
                return ResultadoOperacion<IEnumerable<DtoVentaPorCategoria>>.Exito(categorias);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoVentaPorCategoria>>.Falla($"Error al obtener ventas por categoría: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoVentaPorHora>>> ObtenerVentasPorHoraAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Hour-of-day buckets come from the repository; this method adds only scoping and
                // error wrapping.
                var horas = await _repositorioReportes.ObtenerVentasPorHoraAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                return ResultadoOperacion<IEnumerable<DtoVentaPorHora>>.Exito(horas);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoVentaPorHora>>.Falla($"Error al obtener ventas por hora: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoVentaPorListaPrecio>>> ObtenerVentasPorListaPrecioAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Aggregated by the price list that was applied at checkout, within the resolved
                // branch.
                var listas = await _repositorioReportes.ObtenerVentasPorListaPrecioAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                return ResultadoOperacion<IEnumerable<DtoVentaPorListaPrecio>>.Exito(listas);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoVentaPorListaPrecio>>.Falla($"Error al obtener ventas por lista de precio: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoVentaPorTipoPrecio>>> ObtenerVentasPorTipoPrecioAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Grouped by price type (normal, wholesale, default, according to the catalog text
                // below).
                var tipos = await _repositorioReportes.ObtenerVentasPorTipoPrecioAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                return ResultadoOperacion<IEnumerable<DtoVentaPorTipoPrecio>>.Exito(tipos);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoVentaPorTipoPrecio>>.Falla($"Error al obtener ventas por tipo de precio: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoProductoVendidoDetalle>>> ObtenerProductosVendidosDetalleAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null,
            string? productoId = null,
            string? categoriaId = null,
            int? limite = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Here the limit is nullable and forwarded as null when omitted, unlike the
                // top-products method, whose limit defaults to 10.
                var detalles = await _repositorioReportes.ObtenerProductosVendidosDetalleAsync(
                    negocioId,
                    fechaInicio,
                    fechaFin,
                    sucursalEfectivaId,
                    productoId,
                    categoriaId,
                    limite);
                return ResultadoOperacion<IEnumerable<DtoProductoVendidoDetalle>>.Exito(detalles);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoProductoVendidoDetalle>>.Falla($"Error al obtener el detalle de productos vendidos: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<IEnumerable<DtoVentaPorCajero>>> ObtenerVentasPorCajeroAsync(
            DateTime fechaInicio,
            DateTime fechaFin,
            string? sucursalId = null)
        {
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Per-cashier totals, scoped like the other queries, so a confined user sees only
                // the cashiers of their active branch.
                var cajeros = await _repositorioReportes.ObtenerVentasPorCajeroAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                return ResultadoOperacion<IEnumerable<DtoVentaPorCajero>>.Exito(cajeros);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<IEnumerable<DtoVentaPorCajero>>.Falla($"Error al obtener ventas por cajero: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public IEnumerable<OpcionReporteCatalogo> ObtenerCatalogoReportesDisponibles()
        {
            // Builds a fresh list of eight entries on every call with no I/O or session use. Each
            // Tipo appears once, and Grupo sorts the entries into three groups: tickets and sales,
            // products, and price lists.
            return
            [
                new() { Tipo = TipoReporteAnalitico.ResumenEjecutivo, Titulo = "Resumen ejecutivo y KPIs", Descripcion = "Indicadores principales, tickets, promedio, utilidad y cuentas por cobrar/pagar.", Icono = "📈", Grupo = "Tickets y ventas" },
                new() { Tipo = TipoReporteAnalitico.ProductosVendidosDetalle, Titulo = "Productos vendidos", Descripcion = "Detalle por producto: cantidad, promedio, costo, utilidad, margen y descuentos.", Icono = "🛒", Grupo = "Productos" },
                new() { Tipo = TipoReporteAnalitico.ListasDePrecios, Titulo = "Listas de precios", Descripcion = "Ventas agrupadas por lista de precios aplicada en caja.", Icono = "💵", Grupo = "Listas" },
                new() { Tipo = TipoReporteAnalitico.TiposDePrecio, Titulo = "Tipos de precio", Descripcion = "Comparativo de venta normal, mayoreo y precio por defecto.", Icono = "🏷️", Grupo = "Listas" },
                new() { Tipo = TipoReporteAnalitico.VentasPorCajero, Titulo = "Ventas por usuario/cajero", Descripcion = "Total vendido, tickets, ticket promedio y participación por cajero.", Icono = "👤", Grupo = "Tickets y ventas" },
                new() { Tipo = TipoReporteAnalitico.FormasDePago, Titulo = "Formas de pago", Descripcion = "Distribución del cobro por efectivo, tarjeta, transferencia, crédito, etc.", Icono = "💳", Grupo = "Tickets y ventas" },
                new() { Tipo = TipoReporteAnalitico.Categorias, Titulo = "Categorías", Descripcion = "Venta agregada por categoría de productos.", Icono = "📁", Grupo = "Productos" },
                new() { Tipo = TipoReporteAnalitico.VentasPorHora, Titulo = "Ventas por hora", Descripcion = "Distribución de tickets y total vendido por hora del día.", Icono = "⏰", Grupo = "Tickets y ventas" }
            ];
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<string>> ExportarVentasCsvAsync(DateTime fechaInicio, DateTime fechaFin, string rutaDestino, string? sucursalId = null)
        {
            // All six reads run before anything is written, so a failure in any query returns
            // SYS_003 without touching the destination file.
            try
            {
                var negocioId = _sesion.NegocioId;
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);

                // Obtenemos los KPIs del periodo seleccionado
                var kpis = await _repositorioReportes.ObtenerKpisAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                
                // Obtenemos productos vendidos para exportar el detalle
                var productos = await _repositorioReportes.ObtenerProductosVendidosDetalleAsync(
                    negocioId,
                    fechaInicio,
                    fechaFin,
                    sucursalEfectivaId,
                    limite: 1000);

                // The remaining reads use the same business, dates and resolved branch as the
                // KPIs, so every section of the file describes the same scope.
                var formasPago = await _repositorioReportes.ObtenerVentasPorFormaPagoAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                var listasPrecio = await _repositorioReportes.ObtenerVentasPorListaPrecioAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                var tiposPrecio = await _repositorioReportes.ObtenerVentasPorTipoPrecioAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                var cajeros = await _repositorioReportes.ObtenerVentasPorCajeroAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);

                // The file holds several sections, each with its own header row, separated by
                // blank lines. It is a sectioned report, not a single table.
                var sb = new StringBuilder();
                sb.AppendLine("REPORTE ANALÍTICO DE VENTAS - GalneRen Enterprise Edition");
                // The period dates and the export timestamp are formatted with the current
                // culture; only the numeric cells below use the invariant culture.
                sb.AppendLine($"Periodo: {fechaInicio:dd/MM/yyyy} al {fechaFin:dd/MM/yyyy}");
                sb.AppendLine($"Exportado: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                sb.AppendLine();

                sb.AppendLine("--- INDICADORES PRINCIPALES (KPIs) ---");
                sb.AppendLine("Concepto,Valor");
                // Amounts are formatted with InvariantCulture so the decimal separator is always a
                // point. Under a comma-decimal culture, 1234.5 would print as "1234,5" and split
                // into two CSV columns.
                sb.AppendLine($"Total Ventas Brutas (Subtotal),{kpis.TotalVentas.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"Número de Tickets Cerrados,{kpis.NumeroTickets}");
                sb.AppendLine($"Ticket Promedio,{kpis.TicketPromedio.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"Costo Total de Venta,{kpis.CostoTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine($"Utilidad Bruta,{kpis.UtilidadBruta.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                // A literal % is appended after the number, so this cell is text such as "35.2%"
                // rather than a bare number.
                sb.AppendLine($"Margen de Utilidad,{kpis.MargenUtilidadPorcentaje.ToString(System.Globalization.CultureInfo.InvariantCulture)}%");
                sb.AppendLine($"Total Abonos Cobrados,{kpis.TotalAbonosCobrados.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                sb.AppendLine();

                sb.AppendLine("--- COBRO POR FORMA DE PAGO ---");
                sb.AppendLine("Forma de pago,Total,Transacciones,Participación(%)");
                foreach (var formaPago in formasPago)
                {
                    // Integer counts like NumeroTransacciones are interpolated directly. They
                    // print without separators, so they need no culture handling.
                    sb.AppendLine($"{formaPago.FormaPagoNombre},{formaPago.MontoTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)},{formaPago.NumeroTransacciones},{formaPago.PorcentajeParticipacion.ToString(System.Globalization.CultureInfo.InvariantCulture)}%");
                }
                sb.AppendLine();

                sb.AppendLine("--- VENTAS POR LISTA DE PRECIOS ---");
                sb.AppendLine("Lista,Tickets,Total,Participación(%),Artículos,Ticket Promedio");
                foreach (var listaPrecio in listasPrecio)
                {
                    // Commas inside the list name are replaced with spaces so the name stays in
                    // one column. For example, "Mayoreo, A" becomes "Mayoreo  A".
                    var listaTexto = listaPrecio.ListaPrecioNombre.Replace(",", " ");
                    sb.AppendLine($"{listaTexto},{listaPrecio.NumeroTickets},{listaPrecio.TotalVendido.ToString(System.Globalization.CultureInfo.InvariantCulture)},{listaPrecio.PorcentajeParticipacion.ToString(System.Globalization.CultureInfo.InvariantCulture)}%,{listaPrecio.TotalArticulosVendidos.ToString(System.Globalization.CultureInfo.InvariantCulture)},{listaPrecio.TicketPromedio.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }
                sb.AppendLine();

                sb.AppendLine("--- VENTAS POR TIPO DE PRECIO ---");
                sb.AppendLine("Tipo de precio,Artículos,Total,Participación(%),Operaciones,Precio Promedio");
                foreach (var tipoPrecio in tiposPrecio)
                {
                    // The same comma-to-space replacement keeps the price-type label in its single
                    // column.
                    var tipoTexto = tipoPrecio.TipoPrecioTexto.Replace(",", " ");
                    sb.AppendLine($"{tipoTexto},{tipoPrecio.CantidadArticulos.ToString(System.Globalization.CultureInfo.InvariantCulture)},{tipoPrecio.TotalVendido.ToString(System.Globalization.CultureInfo.InvariantCulture)},{tipoPrecio.PorcentajeParticipacion.ToString(System.Globalization.CultureInfo.InvariantCulture)}%,{tipoPrecio.NumeroOperaciones},{tipoPrecio.PrecioPromedio.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }
                sb.AppendLine();

                sb.AppendLine("--- VENTAS POR USUARIO/CAJERO ---");
                sb.AppendLine("Cajero,Tickets,Total,Ticket Promedio,Participación(%),Artículos,Ticket Mínimo,Ticket Máximo,Descuentos");
                foreach (var cajero in cajeros)
                {
                    // The cashier's display name is sanitized the same way before it becomes the
                    // first cell of the row.
                    var cajeroTexto = cajero.UsuarioNombre.Replace(",", " ");
                    sb.AppendLine($"{cajeroTexto},{cajero.NumeroTickets},{cajero.TotalVendido.ToString(System.Globalization.CultureInfo.InvariantCulture)},{cajero.TicketPromedio.ToString(System.Globalization.CultureInfo.InvariantCulture)},{cajero.PorcentajeParticipacion.ToString(System.Globalization.CultureInfo.InvariantCulture)}%,{cajero.TotalArticulosVendidos.ToString(System.Globalization.CultureInfo.InvariantCulture)},{cajero.TicketMinimo.ToString(System.Globalization.CultureInfo.InvariantCulture)},{cajero.TicketMaximo.ToString(System.Globalization.CultureInfo.InvariantCulture)},{cajero.TotalDescuentos.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
                }
                sb.AppendLine();

                sb.AppendLine("--- DETALLE DE PRODUCTOS VENDIDOS ---");
                // Thirteen header columns. The row below writes exactly thirteen values in the
                // same order, so the two must be changed together.
                sb.AppendLine("Código de Barras,Nombre,Categoría,Cantidad Vendida,Precio Promedio,Total Vendido,Costo Unitario,Costo Total,Utilidad,Margen(%),Descuentos,Tickets,Participación(%)");
                foreach (var prod in productos)
                {
                    // Name and category get the comma-to-space treatment because they are free
                    // text. The barcode is written as returned.
                    var nombreLimpio = prod.Nombre.Replace(",", " ");
                    var categoriaLimpia = prod.Categoria.Replace(",", " ");
                    sb.AppendLine($"{prod.CodigoBarras},{nombreLimpio},{categoriaLimpia},{prod.CantidadVendida.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.PrecioPromedio.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.TotalVendido.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.CostoUnitario.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.CostoTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.UtilidadGenerada.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.MargenPorcentaje.ToString(System.Globalization.CultureInfo.InvariantCulture)}%,{prod.DescuentoTotal.ToString(System.Globalization.CultureInfo.InvariantCulture)},{prod.NumeroTickets},{prod.PorcentajeParticipacion.ToString(System.Globalization.CultureInfo.InvariantCulture)}%");
                }

                // Writes the whole report at once with the UTF-8 encoding instance, which
                // overwrites any existing file at the path. An invalid or unwritable path ends in
                // the catch as SYS_003.
                await File.WriteAllTextAsync(rutaDestino, sb.ToString(), Encoding.UTF8);
                // On success the result carries the destination path, so the caller can open or
                // announce the file.
                return ResultadoOperacion<string>.Exito(rutaDestino);
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<string>.Falla($"Error al exportar el reporte a CSV: {ex.Message}", codigoError: "SYS_003");
            }
        }

        /// <inheritdoc />
        public async Task<ResultadoOperacion<bool>> ImprimirResumenEjecutivoAsync(DateTime fechaInicio, DateTime fechaFin, string? sucursalId = null)
        {
            try
            {
                // The branch is resolved first, so a confined user's printout names and covers
                // their active branch even if the caller asked for another.
                var sucursalEfectivaId = ResolverSucursalEfectiva(sucursalId);
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                
                // Si se solicita consolidado o no se envía ID, obtenemos la sucursal principal
                Sucursal? sucursal;
                // A blank or null effective branch means a consolidated report. That case takes
                // the else branch, and the principal branch's data fills the printout header.
                if (!string.IsNullOrWhiteSpace(sucursalEfectivaId))
                {
                    var sucursales = await _repositorioNegocio.ListarSucursalesAsync();
                    // The id is matched against the full branch list. An id with no match leaves
                    // sucursal null and leads to the master-data failure below.
                    sucursal = sucursales.FirstOrDefault(s => s.SucursalId == sucursalEfectivaId);
                }
                else
                {
                    sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
                }

                // Printing needs both records. A missing business or an unmatched branch stops
                // here with VAL_001, before any KPI query runs.
                if (negocio == null || sucursal == null)
                {
                    return ResultadoOperacion<bool>.Falla("No se encontraron los datos maestros del negocio o sucursal para imprimir el reporte.", "VAL_001");
                }

                var negocioId = _sesion.NegocioId;
                // The null or blank branch from the consolidated case is passed on as is. The
                // principal branch was used only for the header, not as a data filter.
                var kpis = await _repositorioReportes.ObtenerKpisAsync(negocioId, fechaInicio, fechaFin, sucursalEfectivaId);
                // The printed ranking is fixed at five products, independent of the default of 10
                // used by ObtenerTopProductosAsync.
                var topProductos = await _repositorioReportes.ObtenerTopProductosAsync(negocioId, fechaInicio, fechaFin, 5, sucursalEfectivaId);

                // The business and branch records are passed along with the figures so the
                // printing service can build the ticket header.
                var impreso = await _servicioImpresion.ImprimirResumenEjecutivoAsync(kpis, topProductos, fechaInicio, fechaFin, negocio, sucursal);

                // A false from the printer is reported as a SYS_003 failure with a printing
                // message; only true yields Exito(true).
                return impreso
                    ? ResultadoOperacion<bool>.Exito(true)
                    : ResultadoOperacion<bool>.Falla("Hubo un problema al intentar imprimir el reporte térmico.", "SYS_003");
            }
            catch (Exception ex)
            {
                return ResultadoOperacion<bool>.Falla($"Error al imprimir el reporte: {ex.Message}", codigoError: "SYS_003");
            }
        }
    }
}
