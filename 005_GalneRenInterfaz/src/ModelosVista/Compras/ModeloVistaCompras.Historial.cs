/*
 * Backs two flows of the purchases screen: the purchase history with its detail modal, and a
 * wizard that builds a purchase order from the catalog. The wizard loads products into
 * _todosLosProductosPedido. AplicarFiltrosPedido projects them into ProductosFiltradosPedido, and
 * each item calls RecalcularTotalesPedido back when its selection or quantity changes.
 * AgregarProductosSeleccionadosAlPedido then merges the selection into Partidas. History summaries
 * go into HistorialCompras, AplicarFiltroHistorial derives HistorialFiltrado and the dashboard
 * metrics, and VerDetalleCompraAsync sets CompraDetalleSeleccionada, which drives computed flags
 * that are only refreshed through NotificarEstadosModalDetalle.
 */
#nullable disable
using System;
using System.Linq;
using System.Windows;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Interfaz.ModelosVista.Comun;

namespace GalneRen.Interfaz.ModelosVista.Compras
{
    public partial class ModeloVistaCompras : ModeloVistaBase, IActivableVista
    {
        // History runtime states
        public bool EstaDentroDelPlazoModificacion =>
            CompraDetalleSeleccionada != null &&
            (DateTime.UtcNow - CompraDetalleSeleccionada.FechaCompra).TotalDays <= 30;

        /// <summary>
        /// The modification window above measures elapsed UTC time since FechaCompra, so a purchase
        /// made 30.5 days ago is already outside it; a completed purchase outside the window counts
        /// as closed by age.
        /// </summary>
        public bool EsCompraCerradaPorAntiguedad =>
            EsCompletada && !EstaDentroDelPlazoModificacion;

        /// <summary>
        /// Needs the permission and a selected purchase; a draft can be cancelled at any age, while
        /// any other non-cancelled purchase can only be cancelled inside the 30-day window.
        /// </summary>
        public bool PuedeCancelarCompra =>
            PermisoCancelarCompra && CompraDetalleSeleccionada != null &&
            !EsCancelada && (EsBorrador || EstaDentroDelPlazoModificacion);

        /// <summary>
        /// Receiving applies only to drafts, and editing reuses exactly the same rule.
        /// </summary>
        public bool PuedeRecibirPedido =>
            PermisoRegistrarCompra && CompraDetalleSeleccionada != null && EsBorrador;

        public bool PuedeEditarPedido => PuedeRecibirPedido;

        // Wizard logic
        [RelayCommand]
        public async Task AbrirModalGenerarPedidoAsync()
        {
            // The busy flag is raised before any await and cleared in finally, so it drops even
            // after a failed load or an exception.
            EstaProcesando = true;
            try
            {
                // Cargar categorías y marcas si están vacías
                if (!CategoriasPedido.Any())
                {
                    // Categories are fetched only while the collection is empty; if the call fails
                    // the collection stays empty and the next opening retries.
                    var resCat = await _servicioCatalogo.ListarCategoriasAsync();
                    if (resCat.IsExito && resCat.Datos != null)
                    {
                        CategoriasPedido.Clear();
                        // The entry with an empty CategoriaId acts as "all", because
                        // AplicarFiltrosPedido skips the category filter for a blank id.
                        CategoriasPedido.Add(new Categoria { CategoriaId = string.Empty, Nombre = "Todas las categorías" });
                        foreach (var cat in resCat.Datos) CategoriasPedido.Add(cat);
                    }
                }

                if (!MarcasPedido.Any())
                {
                    // Brands follow the same load-once rule, with an empty MarcaId entry meaning
                    // "all".
                    var resMarca = await _servicioMarca.ListarMarcasAsync();
                    if (resMarca.IsExito && resMarca.Datos != null)
                    {
                        MarcasPedido.Clear();
                        MarcasPedido.Add(new Marca { MarcaId = string.Empty, Nombre = "Todas las marcas" });
                        foreach (var marca in resMarca.Datos) MarcasPedido.Add(marca);
                    }
                }

                // Products are requested for the receiving branch, or with a null branch when none
                // is selected; unlike categories they are reloaded on every opening, so earlier
                // selections and quantities are discarded.
                var sucursalId = SucursalReceptoraSeleccionada?.SucursalId;
                var respProductos = await _servicioCatalogo.ListarProductosAsync(null, sucursalId);
                if (respProductos.IsExito && respProductos.Datos != null)
                {
                    _todosLosProductosPedido.Clear();
                    // Services and inactive products never reach the wizard.
                    var productos = respProductos.Datos.Where(x => !x.EsServicio && x.Activo);
                    foreach (var item in productos)
                    {
                        // Cantidad sugerida: mínimo de mayoreo o 1 por defecto
                        decimal cantidadSugerida = item.MinimoMayoreo > 0 ? item.MinimoMayoreo : 1;

                        // Suggested quantity is MinimoMayoreo when positive, else 1. Cost falls
                        // back from PrecioCosto to CostoPromedio to 70% of PrecioVenta: with both
                        // costs at 0 and a price of 100 the cost is 70. StockMinimo is fixed at 5
                        // for every item, and the callback wires the item back to the totals.
                        var itemSeleccion = new ItemSeleccionPedido
                        {
                            ProductoId = item.ProductoId,
                            CodigoBarras = item.CodigoBarras ?? string.Empty,
                            CodigoInterno = item.CodigoInterno,
                            Nombre = item.Nombre,
                            CategoriaNombre = string.IsNullOrWhiteSpace(item.CategoriaNombre) ? "Sin Categoría" : item.CategoriaNombre,
                            MarcaNombre = string.IsNullOrWhiteSpace(item.MarcaNombre) ? "Sin Marca" : item.MarcaNombre,
                            CategoriaId = item.CategoriaId,
                            MarcaId = item.MarcaId,
                            StockActual = item.StockActual,
                            StockMinimo = 5, // Estándar de referencia
                            UnidadId = item.UnidadId,
                            Unidad = item.Unidad,
                            EsGranel = item.EsGranel,
                            CostoUnitario = item.PrecioCosto > 0 ? item.PrecioCosto : (item.CostoPromedio > 0 ? item.CostoPromedio : item.PrecioVenta * 0.7m),
                            PrecioVentaActual = item.PrecioVenta,
                            CantidadSugerida = cantidadSugerida,
                            EstaSeleccionado = false,
                            ImpuestoCompraPorcentaje = item.ImpuestoCompraPorcentaje,
                            ImpuestoIepsPorcentaje = item.ImpuestoIepsPorcentaje,
                            OnCambioSeleccionOCantidad = RecalcularTotalesPedido
                        };
                        _todosLosProductosPedido.Add(itemSeleccion);
                    }

                    // Limpiar filtros y aplicar estado inicial
                    FiltroArticuloPedido = string.Empty;
                    CategoriaIdPedidoSeleccionada = string.Empty;
                    MarcaIdPedidoSeleccionada = string.Empty;
                    FiltroStockPedido = "todos";

                    // Filtering and then recalculating before showing the modal means the grid
                    // shows every loaded product and the summary starts at zero, since no item is
                    // selected yet.
                    AplicarFiltrosPedido();
                    RecalcularTotalesPedido();

                    // The modal opens only when products loaded; otherwise the service message, or
                    // a default, is shown as an error.
                    MostrarModalGenerarPedido = true;
                }
                else
                {
                    MostrarAviso(respProductos.Mensaje ?? "No se pudieron cargar los productos del catálogo", true);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are reported as an error notice instead of propagating out of the
                // command.
                MostrarAviso("Error al abrir asistente de pedidos: " + ex.Message, true);
            }
            finally
            {
                EstaProcesando = false;
            }
        }

        [RelayCommand]
        public void CerrarModalGenerarPedido()
        {
            // Closing only hides the modal; loaded items stay in memory until the next opening
            // replaces them.
            MostrarModalGenerarPedido = false;
        }

        public void AplicarFiltrosPedido()
        {
            // Conditions stack lazily on the full list, so every active filter must hold for an
            // item to appear.
            var origen = _todosLosProductosPedido.AsEnumerable();

            if (!string.IsNullOrWhiteSpace(FiltroArticuloPedido))
            {
                // Case-insensitive substring search on name or barcode; barcode was coerced from
                // null to empty during loading.
                var termino = FiltroArticuloPedido.Trim().ToLowerInvariant();
                origen = origen.Where(p => p.Nombre.ToLowerInvariant().Contains(termino) || p.CodigoBarras.ToLowerInvariant().Contains(termino));
            }

            if (!string.IsNullOrWhiteSpace(CategoriaIdPedidoSeleccionada))
            {
                // A blank category id, such as the "all" entry, leaves this filter out.
                origen = origen.Where(p => p.CategoriaId == CategoriaIdPedidoSeleccionada);
            }

            if (!string.IsNullOrWhiteSpace(MarcaIdPedidoSeleccionada))
            {
                origen = origen.Where(p => p.MarcaId == MarcaIdPedidoSeleccionada);
            }

            // "bajo" also includes out-of-stock items, and "suficiente" is everything that is
            // neither low nor out of stock; any other value adds no stock condition.
            if (FiltroStockPedido == "bajo")
            {
                origen = origen.Where(p => p.EsStockBajo || p.EsAgotado);
            }
            else if (FiltroStockPedido == "agotado")
            {
                origen = origen.Where(p => p.EsAgotado);
            }
            else if (FiltroStockPedido == "suficiente")
            {
                origen = origen.Where(p => !p.EsStockBajo && !p.EsAgotado);
            }

            // The same collection instance is cleared and refilled, and the count property is
            // notified by hand because it is computed.
            ProductosFiltradosPedido.Clear();
            foreach (var item in origen)
            {
                ProductosFiltradosPedido.Add(item);
            }

            OnPropertyChanged(nameof(TotalProductosFiltradosPedido));
        }

        [RelayCommand]
        public void SeleccionarTodosProductosPedido(object param)
        {
            // Accepts a bool or a string parsed as bool; null or anything unparsable selects. Only
            // visible rows change, so items hidden by filters keep their selection.
            bool seleccionar = true;
            if (param is bool b) seleccionar = b;
            else if (param is string s && bool.TryParse(s, out var pb)) seleccionar = pb;

            foreach (var item in ProductosFiltradosPedido)
            {
                item.EstaSeleccionado = seleccionar;
            }
            RecalcularTotalesPedido();
        }

        [RelayCommand]
        public void RecalcularTotalesPedido()
        {
            // Totals come from the full list, not the filtered view, so selected items hidden by a
            // filter still count; items with quantity zero or below are ignored.
            var seleccionados = _todosLosProductosPedido.Where(p => p.EstaSeleccionado && p.CantidadSugerida > 0).ToList();
            TotalProductosSeleccionadosPedido = seleccionados.Count;
            // The article count truncates the decimal sum: bulk quantities of 2.5 and 1.75 give
            // 4.25, shown as 4.
            TotalArticulosSeleccionadosPedido = (int)seleccionados.Sum(p => p.CantidadSugerida);
            TotalMontoEstimadoPedido = seleccionados.Sum(p => p.SubtotalEstimado);

            // These computed properties depend on the totals just set, so they are notified
            // explicitly.
            OnPropertyChanged(nameof(TieneProductosSeleccionadosPedido));
            OnPropertyChanged(nameof(TotalMontoEstimadoPedidoFormato));
            OnPropertyChanged(nameof(TextoResumenPedido));
        }

        [RelayCommand]
        public void AgregarProductosSeleccionadosAlPedido()
        {
            // Uses the same selection criteria as RecalcularTotalesPedido, so what gets added
            // matches the summary the user saw.
            var seleccionados = _todosLosProductosPedido.Where(p => p.EstaSeleccionado && p.CantidadSugerida > 0).ToList();
            if (!seleccionados.Any())
            {
                MostrarAviso("Debes seleccionar al menos un producto para añadir a la compra", true);
                return;
            }

            int añadidos = 0;
            int actualizados = 0;

            foreach (var item in seleccionados)
            {
                // Lines are matched by ProductoId. A new line starts with CostoAnterior equal to
                // CostoUnitario and without applying a new sale price.
                var partidaExistente = Partidas.FirstOrDefault(p => p.ProductoId == item.ProductoId);
                if (partidaExistente == null)
                {
                    var nuevaPartida = new DtoItemCompra
                    {
                        ProductoId = item.ProductoId,
                        ProductoNombre = item.Nombre,
                        CodigoBarras = item.CodigoBarras,
                        UnidadId = item.UnidadId,
                        UnidadBase = item.Unidad,
                        Cantidad = item.CantidadSugerida,
                        CostoUnitario = item.CostoUnitario,
                        CostoAnterior = item.CostoUnitario,
                        PrecioVentaActual = item.PrecioVentaActual,
                        StockActual = item.StockActual,
                        EsGranel = item.EsGranel,
                        AplicarNuevoPrecioVenta = false,
                        ImpuestoCompraPorcentaje = item.ImpuestoCompraPorcentaje,
                        ImpuestoIepsPorcentaje = item.ImpuestoIepsPorcentaje
                    };
                    // The new line is handed to SuscribirItemCompra before it joins Partidas.
                    SuscribirItemCompra(nuevaPartida);
                    Partidas.Add(nuevaPartida);
                    añadidos++;
                }
                else
                {
                    // Producto ya está, incrementar
                    partidaExistente.Cantidad += item.CantidadSugerida;
                    // An existing line keeps its cost and only grows in quantity: 3 already
                    // present plus a suggestion of 6 gives 9.
                    actualizados++;
                }
            }

            // Purchase totals and empty-state flags are notified once, after all lines are merged.
            OnPropertyChanged(nameof(TotalCompra));
            OnPropertyChanged(nameof(TotalCompraFormato));
            OnPropertyChanged(nameof(SinPartidas));
            OnPropertyChanged(nameof(TienePartidas));

            // The modal closes only here; an empty selection returns earlier and leaves it open.
            MostrarModalGenerarPedido = false;
            MostrarAviso($"Pedido generado: {añadidos} productos nuevos añadidos, {actualizados} actualizados.", false);
        }

        [RelayCommand]
        private void RestablecerColumnasHistorial()
        {
            // Restores the default layout: all main columns visible and notes hidden.
            MostrarColumnaFolio = true;
            MostrarColumnaFecha = true;
            MostrarColumnaProveedor = true;
            MostrarColumnaPartidas = true;
            MostrarColumnaTotal = true;
            MostrarColumnaEstado = true;
            MostrarColumnaNotas = false;
        }

        // Runtime status props
        public string TotalCorregidoCostosFormato => TotalCorregidoCostos.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>
        /// Amounts are formatted as currency with the es-MX culture, whatever the machine's culture
        /// is.
        /// </summary>
        public string TotalMontoHistoricoFormato => TotalMontoHistorico.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string PromedioPorCompraFormato => PromedioPorCompra.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        /// <summary>
        /// These two flags tell an empty history apart from filters that hide every row; both stay
        /// false while loading.
        /// </summary>
        public bool SinHistorial => !EstaCargando && HistorialCompras.Count == 0;
        public bool SinResultadosFiltro => !EstaCargando && HistorialCompras.Count > 0 && HistorialFiltrado.Count == 0;

        /// <summary>
        /// Status is matched trimmed and case-insensitively against the enum description; a null
        /// status gives false.
        /// </summary>
        public bool EsBorrador =>
            CompraDetalleSeleccionada != null &&
            string.Equals(
                CompraDetalleSeleccionada.Estado?.Trim(),
                EstadoOrdenCompra.Borrador.ObtenerDescripcion(),
                StringComparison.OrdinalIgnoreCase);

        public bool EsCompletada =>
            CompraDetalleSeleccionada != null &&
            string.Equals(
                CompraDetalleSeleccionada.Estado?.Trim(),
                EstadoOrdenCompra.Completada.ObtenerDescripcion(),
                StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both correction flags use the same rule: permission, completed, not cancelled, and
        /// inside the 30-day window.
        /// </summary>
        public bool PuedeCorregirCompra =>
            PermisoCorregirCostos && EsCompletada && !EsCancelada && !EsBorrador && EstaDentroDelPlazoModificacion;

        public bool PuedeCorregirCostos =>
            PermisoCorregirCostos &&
            EsCompletada &&
            !EsCancelada &&
            !EsBorrador &&
            EstaDentroDelPlazoModificacion;

        /// <summary>
        /// A purchase counts as cancelled either by the enum description or by the literal
        /// "cancelado".
        /// </summary>
        public bool EsCancelada =>
            CompraDetalleSeleccionada != null &&
            (string.Equals(
                CompraDetalleSeleccionada.Estado?.Trim(),
                EstadoOrdenCompra.Cancelada.ObtenerDescripcion(),
                StringComparison.OrdinalIgnoreCase) ||
             string.Equals(
                CompraDetalleSeleccionada.Estado?.Trim(),
                "cancelado",
                StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The fiscal breakdown needs the setting and a selected purchase that has taxes; no
        /// selection gives false.
        /// </summary>
        public bool MostrarDesgloseFiscalEnDetalle =>
            MostrarDesgloseFiscalCompra && (CompraDetalleSeleccionada?.TieneImpuestos ?? false);
        /// <summary>
        /// Counts drafts across the whole loaded history, ignoring every filter.
        /// </summary>
        public int TotalPedidosPendientes =>
            HistorialCompras.Count(c =>
                string.Equals(
                    c.Estado?.Trim(),
                    EstadoOrdenCompra.Borrador.ObtenerDescripcion(),
                    StringComparison.OrdinalIgnoreCase));

        [RelayCommand]
        public async Task CargarHistorialAsync()
        {
            // On failure nothing is cleared or reported, so the previous history and filtered view
            // stay as they were.
            var respHistorial = await _servicioCompras.ListarHistorialComprasAsync(500);
            if (respHistorial.IsExito && respHistorial.Datos != null)
            {
                HistorialCompras.Clear();
                foreach (var item in respHistorial.Datos)
                {
                    HistorialCompras.Add(item);
                }
                AplicarFiltroHistorial();
            }
        }

        public void AplicarFiltroHistorial()
        {
            // The filtered list is rebuilt from scratch on every call.
            HistorialFiltrado.Clear();
            
            // 1. Filtrar por Periodo Temporal
            DateTime hoy = DateTime.Today;
            IEnumerable<DtoResumenCompra> queryPeriodo;
            
            // Periods compare the purchase's local date with today's local date. In January,
            // "mes_anterior" resolves to December of the previous year through AddMonths(-1).
            // "ultimos_30" starts at local midnight 30 days back, unlike the elapsed-UTC rule of
            // the modification window.
            switch (FiltroPeriodoHistorial)
            {
                case "este_mes":
                    queryPeriodo = HistorialCompras.Where(c => {
                        var fechaLocal = c.FechaCompra.AFechaLocal();
                        return fechaLocal.Year == hoy.Year && fechaLocal.Month == hoy.Month;
                    });
                    break;
                case "mes_anterior":
                    queryPeriodo = HistorialCompras.Where(c => {
                        var fechaLocal = c.FechaCompra.AFechaLocal();
                        var mesAnterior = hoy.AddMonths(-1);
                        return fechaLocal.Year == mesAnterior.Year && fechaLocal.Month == mesAnterior.Month;
                    });
                    break;
                case "ultimos_30":
                    queryPeriodo = HistorialCompras.Where(c => c.FechaCompra.AFechaLocal() >= hoy.AddDays(-30));
                    break;
                case "este_ano":
                    queryPeriodo = HistorialCompras.Where(c => {
                        var fechaLocal = c.FechaCompra.AFechaLocal();
                        return fechaLocal.Year == hoy.Year;
                    });
                    break;
                default: // "todos"
                    queryPeriodo = HistorialCompras;
                    break;
            }

            // The period list is materialized for the metrics, while queryPeriodo stays lazy and
            // is enumerated again below.
            var listaTemporal = queryPeriodo.ToList();
            
            // 2. Calcular métricas del Dashboard del período filtrado inicial (antes de estado y búsqueda textual refinada)
            TotalComprasHistorico = listaTemporal.Count;
            // The count includes cancelled purchases, but amount and average exclude those
            // matching the enum's cancelled description. With valid totals of 100, 200 and 301 the
            // amount is 601 and the average 200.33.
            var validas = listaTemporal.Where(c => !string.Equals(c.Estado?.Trim(), EstadoOrdenCompra.Cancelada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)).ToList();
            TotalMontoHistorico = validas.Sum(c => c.Total);
            PromedioPorCompra = validas.Count > 0 ? Math.Round(TotalMontoHistorico / validas.Count, 2) : 0;

            // Subtítulo descriptivo
            switch (FiltroPeriodoHistorial)
            {
                case "este_mes": SubtextoPeriodo = "en este mes"; break;
                case "mes_anterior": SubtextoPeriodo = "en el mes anterior"; break;
                case "ultimos_30": SubtextoPeriodo = "en los últimos 30 días"; break;
                case "este_ano": SubtextoPeriodo = "en este año"; break;
                default: SubtextoPeriodo = "en todo el historial"; break;
            }

            // Metrics are notified at this point because they reflect only the period, not the
            // status or text filters applied next.
            OnPropertyChanged(nameof(TotalMontoHistoricoFormato));
            OnPropertyChanged(nameof(PromedioPorCompraFormato));

            // 3. Filtrar por Estado seleccionado
            var queryEstado = queryPeriodo;
            if (!string.IsNullOrWhiteSpace(FiltroEstadoHistorial) && FiltroEstadoHistorial != "todos")
            {
                queryEstado = queryEstado.Where(c => string.Equals(c.Estado?.Trim(), FiltroEstadoHistorial, StringComparison.OrdinalIgnoreCase));
            }

            // 4. Filtrar por Texto Libre con Tokens Múltiples
            var termino = TextoFiltroHistorial?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(termino))
            {
                // The term goes through the same normalizer as the fields, then is lowercased and
                // split on spaces. Every token must appear in at least one field, and different
                // tokens may match different fields: "acme 0012" matches a provider containing
                // "acme" on a folio containing "0012".
                var normalizado = NormalizadorTextoGalneRen.NormalizarParaBusqueda(termino).ToLowerInvariant();
                var tokens = normalizado.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length > 0)
                {
                    queryEstado = queryEstado.Where(h =>
                    {
                        // Each row's fields are normalized again for every row each time the
                        // filter runs.
                        var folioNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(h.Folio ?? string.Empty).ToLowerInvariant();
                        var provNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(h.ProveedorNombre ?? string.Empty).ToLowerInvariant();
                        var notasNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(h.Notas ?? string.Empty).ToLowerInvariant();
                        var fechaNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(h.FechaFormato ?? string.Empty).ToLowerInvariant();

                        return tokens.All(tok =>
                            folioNorm.Contains(tok, StringComparison.Ordinal) ||
                            provNorm.Contains(tok, StringComparison.Ordinal) ||
                            notasNorm.Contains(tok, StringComparison.Ordinal) ||
                            fechaNorm.Contains(tok, StringComparison.Ordinal));
                    });
                }
            }

            // The query is materialized before ReemplazarTodo, and the empty-state flags are
            // refreshed to match the new result.
            HistorialFiltrado.ReemplazarTodo(queryEstado.ToList());
            OnPropertyChanged(nameof(SinHistorial));
            OnPropertyChanged(nameof(SinResultadosFiltro));
        }

        [RelayCommand]
        public async Task VerDetalleCompraAsync(DtoResumenCompra resumen)
        {
            // Summaries without an order id are ignored, leaving the current detail untouched.
            if (resumen == null || string.IsNullOrWhiteSpace(resumen.OrdenId))
                return;

            CargandoDetalle = true;
            try
            {
                // The full detail is fetched from the service rather than built from the summary
                // row.
                var resp = await _servicioCompras.ObtenerDetalleCompraAsync(resumen.OrdenId);
                if (resp.IsExito && resp.Datos != null)
                {
                    // Flags are notified before the modal opens so its buttons reflect the new
                    // purchase; on failure the previous selection stays.
                    CompraDetalleSeleccionada = resp.Datos;
                    NotificarEstadosModalDetalle();
                    MostrarModalDetalle = true;
                }
                else
                {
                    MostrarAviso(resp.Mensaje ?? "No se pudo cargar el detalle de la compra", true);
                }
            }
            catch (Exception ex)
            {
                MostrarAviso("Error al consultar el detalle: " + ex.Message, true);
            }
            finally
            {
                // The loading flag is cleared in finally, covering success, service failure and
                // exceptions.
                CargandoDetalle = false;
            }
        }

        private void NotificarEstadosModalDetalle()
        {
            // Every flag computed from CompraDetalleSeleccionada is listed here; a new flag that
            // depends on it must be added or its bindings will not refresh.
            OnPropertyChanged(nameof(EstaDentroDelPlazoModificacion));
            OnPropertyChanged(nameof(EsCompraCerradaPorAntiguedad));
            OnPropertyChanged(nameof(PuedeCancelarCompra));
            OnPropertyChanged(nameof(PuedeRecibirPedido));
            OnPropertyChanged(nameof(PuedeEditarPedido));
            OnPropertyChanged(nameof(EsBorrador));
            OnPropertyChanged(nameof(EsCompletada));
            OnPropertyChanged(nameof(PuedeCorregirCompra));
            OnPropertyChanged(nameof(PuedeCorregirCostos));
            OnPropertyChanged(nameof(EsCancelada));
            OnPropertyChanged(nameof(MostrarDesgloseFiscalEnDetalle));
        }

        [RelayCommand]
        public void CerrarModalDetalle()
        {
            MostrarModalDetalle = false;
            // With no selection every flag evaluates to false, and the notification pushes that to
            // the view.
            CompraDetalleSeleccionada = null;
            NotificarEstadosModalDetalle();
        }
    }
}
