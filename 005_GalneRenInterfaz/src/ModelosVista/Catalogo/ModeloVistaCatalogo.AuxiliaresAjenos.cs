/*
 * Keeps the catalog screen's product list, option groups, units, taxes, options and price lists in
 * step with use-case results scoped by the session's business and branch. AplicarFiltroBusqueda
 * narrows the in-memory _todosLosProductos by category, selected tags and search term, building
 * the tag checklist from _todasEtiquetas on first use. Variant selections are encoded as sorted
 * "GrupoId:OpcionId" pairs joined by "|"; that string drives price-evolution queries and the
 * auto-save of pending variants. ObtenerEvolucionPrecioCatalogoAsync stores the dates of its last
 * successful request, and FilaPorClaveDescendenteOrdenFechas builds rows from them, so it must run
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Threading;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.DTOs.Filtros;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Servicios;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using Serilog;
using GalneRen.Interfaz.CasosUso.Catalogo;
using System.Windows.Threading;
using System.Threading;
using System.ComponentModel;

// Aliases para disambiguar los tipos en conflicto entre Datos y Nucleo
using EntidadComboOpcion = GalneRen.Nucleo.Dominio.Entidades.ComboOpcion;
using DtoImportRow = GalneRen.Nucleo.Dominio.DTOs.DtoItemImportacionAnalizado;
using EntidadDescuentoItem = GalneRen.Nucleo.Dominio.Entidades.DescuentoLineaDetalle;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Fills the tag checklist once. It does nothing when the checklist already has items or
        /// _todasEtiquetas is empty, so tags added to _todasEtiquetas later only show up after the
        /// checklist is emptied. Entries with a null tag or a blank id are skipped.
        /// </summary>
        private void InicializarSeleccionCatalogoEtiquetas()
        {
            if (_etiquetasSeleccionCatalogo.Count > 0)
                return;
            if (_todasEtiquetas.Count == 0)
                return;
            foreach (var e in _todasEtiquetas.Where(t => t != null && !string.IsNullOrWhiteSpace(t.EtiquetaId)))
            {
                // Duplicates are detected by id ignoring case, so "ABC" and "abc" give a single
                // checkbox (the first one met).
                if (_etiquetasSeleccionCatalogo.Any(x => string.Equals(x.EtiquetaId, e.EtiquetaId, StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Missing colors fall back to fixed defaults and are trimmed; every new item
                // starts unselected.
                _etiquetasSeleccionCatalogo.Add(new ItemSeleccionEtiqueta
                {
                    EtiquetaId = e.EtiquetaId,
                    Nombre = e.Nombre,
                    ColorFondo = (e.ColorFondo ?? "#607D8B").Trim(),
                    ColorTexto = (e.ColorTexto ?? "#FFFFFF").Trim(),
                    EstaSeleccionada = false,
                });
            }
        }

        /// <summary>
        /// Recomputes the view's Source from the full in-memory list in three steps: category, then
        /// tags, then search term. Nothing happens while the view is null. Each call replaces
        /// Source with a new materialized list, so later changes to _todosLosProductos only show
        /// after another call.
        /// </summary>
        private void AplicarFiltroBusqueda()
        {
            if (ProductosFiltradosView == null)
                return;

            // Building the checklist here means a selection can be read before the tag UI was ever
            // opened; if there are still no items, no tag filter applies.
            if (_etiquetasSeleccionCatalogo.Count == 0)
                InicializarSeleccionCatalogoEtiquetas();

            var termino = (TerminoBusqueda ?? string.Empty).Trim();
            var idsFiltro = _etiquetasSeleccionCatalogo
                .Where(x => x.EstaSeleccionada)
                .Select(x => x.EtiquetaId)
                .ToList();
            // Only the exact value "O" means "at least one"; any other value, including null,
            // requires every selected tag.
            var modoEtiq = ModoFiltroEtiquetasSeleccion == "O" ? ModoFiltroEtiquetas.AlMenosUno : ModoFiltroEtiquetas.Todas;

            IEnumerable<DtoProductoCatalogo> origen = _todosLosProductos;
            // An empty or null category id means no category filter.
            if (!string.IsNullOrEmpty(CategoriaSeleccionadaId))
                origen = origen.Where(p => p.CategoriaId == CategoriaSeleccionadaId);

            // With no tag selected this step is skipped entirely, so products without tags still
            // appear.
            if (idsFiltro.Count > 0)
                origen = origen.Where(p => ProductoCoincideEtiquetasCatalogo(p, idsFiltro, modoEtiq));

            // A blank term gives plain alphabetical order. A real term hands ordering to
            // MotorBusquedaProductos.BuscarYOrdenar, and that order is kept as is, with no re-sort
            // by name.
            if (string.IsNullOrWhiteSpace(termino))
            {
                ProductosFiltradosView.Source = origen.OrderBy(p => p.Nombre).ToList();
                return;
            }

            var resultados = MotorBusquedaProductos.BuscarYOrdenar(origen, termino).
                ToList();
            ProductosFiltradosView.Source = resultados;
        }

        /// <summary>
        /// Maps each import column key to the label shown to the user; each call replaces the whole
        /// dictionary. The asterisk on the name label matches the Requerido flag that
        /// InicializarColumnasMapeoProductos sets on the same "Name" key.
        /// </summary>
        private void InicializarColumnasImportacion()
        {
            ColumnasImportacionDisponibles = new Dictionary<string, string>
            {
                { "Name", "Nombre del producto *" },
                { "SaleMode", "Venta (PIEZA | PESO)" },
                { "BasePrice", "Precio base" },
                { "ListPrice_Default", "Lista precio predeterminada" },
                { "Category", "Categoría" },
                { "Tax", "Impuesto" },
                { "TaxExempt", "Exento de impuesto (S|N)" },
                { "InventoryTracking", "Rastrear inventario (S|N)" },
                { "CurrentInventory", "Inventario actual" },
                { "InventoryAlertLevel", "Inventario alerta mínima" },
                { "ActivatePurchasePrice", "Activar precio de compra (S|N)" },
                { "PurchasePriceWithoutTax", "Precio de compra sin impuestos" },
                { "UnitKey", "Clave de unidad (pieza, kg, l…)" },
                { "UnitName", "Nombre detallado de la unidad" },
                { "BarcodeKey", "Clave del producto/SKU" },
                { "BarcodeValue", "Código de barras" },
                { "BarcodeUnitKey", "Unidad del código / SKU" },
                { "BarcodeSaleMode", "Tipo (PIEZA | PESO) del código" },
                { "Description", "Descripción del producto" },
                { "Supplier", "Clave de usuario del proveedor" },
                { "Batch_Lote", "Lote de producción" },
                { "Batch_Fabricado", "Fabricado (dd/MM/yyyy)" },
                { "Batch_Caducidad", "Caducidad (dd/MM/yyyy)" },
                { "VolumeDiscounts", "Forma 1: 'Mín x Precio | Mín x Precio | ...' (en Piezas)" },
                { "VolumeDiscountsJson", "Forma 2: 'Lista | Mín x Precio | Lista2 | Mín x Precio'" },
             };
        }

        /// <summary>
        /// Waits on the thread pool, then runs the callback synchronously on the WPF dispatcher.
        /// The returned task completes after the callback, and an exception from the callback
        /// faults that task. If the token is cancelled during the wait or before the check, the
        /// callback is skipped without error. The callback is also skipped when there is no current
        /// Application or dispatcher.
        /// </summary>
        private static Task RetrasoUi(int duracionMs, CancellationToken token, Action callback)
        {
            return Task.Run(async () =>
            {
                // A cancelled Task.Delay throws TaskCanceledException; catching it turns
                // cancellation into a quiet return instead of a faulted task.
                try { await Task.Delay(duracionMs, token); } catch (TaskCanceledException) { return; }
                if (!token.IsCancellationRequested)
                    System.Windows.Application.Current?.Dispatcher?.Invoke(callback);
            });
        }
        // ── servicios (inyectados) ────────────────────────────────────────
        private async Task<decimal> CalcularCostoRecetaAsync(string productoPadreId)
        {
            // Adds up the PrecioCompra of the components of the product's first active fixed-mode
            // recipe. It returns 0 when the call fails, returns no data, or finds no such recipe.
            // Each component found in _todosLosProductos adds its purchase price once; for
            // example, components priced 12.50 and 3.00 give 15.50. Components missing from the
            // loaded list add nothing.
            decimal costoTotal = 0;

            var resRecetas = await _casoUsoObtenerRecetas.EjecutarAsync(new DtoObtenerRecetas
            {
                NegocioId = _sesionActual.NegocioId,
                SucursalId = _sesionActual.SucursalId,
                ProductoPadreId = productoPadreId
            });

            if (!resRecetas.EsExitoso || resRecetas.Datos is null)
                return 0;

            // The recipe mode is compared with the enum's name as text, so TipoModoStr must hold
            // exactly "Fija".
            var receta = resRecetas.Datos
                .FirstOrDefault(r => r.Activa && r.TipoModoStr == TipoModoReceta.Fija.ToString());

            if (receta is null)
                return 0;

            foreach (var comp in receta.Componentes)
            {
                // Prices come from the product list already in memory, so the result depends on
                // what was last loaded.
                var p = _todosLosProductos.FirstOrDefault(p => p.ProductoId == comp.ProductoInsumoId);
                if (p != null)
                    costoTotal += p.PrecioCompra;
            }

            return costoTotal;
        }
        /// <summary>
        /// Used by GuardarListaAsync to store a new price list.
        /// </summary>
        protected readonly ICasoUsoGuardarListaPrecio _casoUsoGuardarListaPrecio;
        protected readonly ICasoUsoListaPrecioDetalle _casoUsoUpsertListaPrecioDetalle;
        protected readonly ICasoUsoCombo _casoUsoCombo;
        /// <summary>
        /// String-keyed dictionaries created empty with the instance. Being readonly, the reference
        /// never changes, but entries can.
        /// </summary>
        protected readonly Dictionary<string, DtoProductoCatalogo> _copiasProductos = new();
        private readonly Dictionary<string, DtoComboSlot> _copiasSlots = new();
        private readonly Dictionary<string, EntidadComboOpcion> _copiasOpciones = new();

        // ── selecciones ──────────────────────────────────────────────────
        private UnidadMedida? _unidadSeleccionada;

        // ── edición del producto seleccionado ────────────────────────────
        private string _nombreEdicion = string.Empty;

        // ── producto seleccionado ─────────────────────────────────────────
        private DtoProductoCatalogo? _productoSeleccionado;

        // ── combo — edición ──────────────────────────────────────────────
        private string _textoNuevoSlot = string.Empty;

        protected readonly ICasoUsoEtiquetaProducto _casoUsoEtiquetaProducto;
        /// <summary>
        /// Full product list in memory. AplicarFiltroBusqueda filters it, CalcularCostoRecetaAsync
        /// prices recipe components from it, and AutoGuardarVariantesPendientesSiHay reads
        /// CargadorSincronizadorId from its first entry.
        /// </summary>
        private List<DtoProductoCatalogo> _todosLosProductos = new();
        private decimal _consumoCatalogo;
        /// <summary>
        /// Tag checklist filled by InicializarSeleccionCatalogoEtiquetas; the EstaSeleccionada
        /// flags of its items decide the tag filter.
        /// </summary>
        private List<ItemSeleccionEtiqueta> _etiquetasSeleccionCatalogo = new();
        private List<EtiquetaColorCard> _etiquetasCatalogoCards = new();
        private EtiquetaColorCard? _etiquetaCatalogoSeleccionada;
        private List<DtoGrupoReceta>? _gruposExportarActivos;
        private bool _horizontalLeyendaExportEspaniol;
        private bool _maximizado;
        private UnidadMedida? _unidadSeleccionadaAlta;
        private decimal _unidadMaximizadaAltura;
        private decimal _unidadMaximizadaAncho;

        /// <summary>
        /// Collection views created in RecargarGruposDisponiblesAsync and refreshed by
        /// AplicarFiltroGrupos; while they are null, Refresh is simply skipped.
        /// </summary>
        private ICollectionView? _vistaGrupos;
        private ICollectionView? _vistaOpcionesDisponibles;

        /// <summary>
        /// Makes sure both collections exist, then asks each view to re-evaluate its filter and
        /// sort. It does nothing more before RecargarGruposDisponiblesAsync has created the views.
        /// </summary>
        private void AplicarFiltroGrupos()
        {
            MetodosPADisponibles ??= new();
            ProductosCatalogoDisponibles ??= new();

            _vistaGrupos?.Refresh();
            _vistaOpcionesDisponibles?.Refresh();
        }

        /// <summary>
        /// Compares the product's tag ids with the selected ids using plain string equality
        /// (case-sensitive). Example: product tags {A}, filter {A, B}: "Todas" gives false, while
        /// "AlMenosUno" gives true. A product with null Etiquetas is treated as having no tags.
        /// </summary>
        private bool ProductoCoincideEtiquetasCatalogo(DtoProductoCatalogo p, List<string> idsFiltro, ModoFiltroEtiquetas modo)
        {
            var ids = p.Etiquetas?.Select(e => e.EtiquetaId)
                        ?? (IEnumerable<string>)Array.Empty<string>();
            return modo == ModoFiltroEtiquetas.Todas
                ? idsFiltro.All(id => ids.Contains(id))
                : idsFiltro.Any(id => ids.Contains(id));
        }

        /// <summary>
        /// Server-side alternative to AplicarFiltroBusqueda. It sends category, tags and term in a
        /// single request and sorts the result by name. The tags come from
        /// EtiquetasSeleccionadasIds, not from the local checklist. The request passes
        /// CancellationToken.None, so it cannot be cancelled.
        /// </summary>
        private async Task<List<DtoProductoCatalogo>> ObtenerProductosPorFiltrosAsync(string? termino)
        {
            var (etiquetasBuscar, modoEtiq) = VmListaPrecioHelper.ConstruirFiltrosEtiquetas(
                SoloRapida: false, // catálogo no usa esta pestaña
                    EtiquetasSeleccionadasIds: EtiquetasSeleccionadasIds,
                ModoSeleccion: ModoFiltroEtiquetasSeleccion);

            // 1 solo query a BD con categoría + etiquetas + búsqueda combinadas
            var productos = await _casoUsoObtenerCatalogo.EjecutarAsync(new DtoObtenerCatalogo
            {
                NegocioId = _sesionActual.NegocioId,
                CategoriaId = string.IsNullOrEmpty(CategoriaSeleccionadaId) ? null : CategoriaSeleccionadaId,
                SucursalId = _sesionActual.SucursalId,
                MostrarTodos = true,
                EtiquetasIncluir = etiquetasBuscar,
                ModoEtiquetas = modoEtiq,
                Busqueda = termino,
            }, CancellationToken.None);

            return productos.OrderBy(p => p.Nombre).ToList();
        }

        /// <summary>
        /// Requests one product's price series at the given level over _fechasEvolucionPreciosTrio.
        /// A failure or missing data gives two empty lists, and null inner lists become empty
        /// lists, so callers never receive null. The lengths of the two lists are not compared.
        /// </summary>
        private async Task<(List<decimal> Valores, List<string> Etiquetas)> ObtenerSerieEvolucionPreciosTrioAsync(
            string productoId,
            NivelEvolucionPrecioVenta nivel,
            string? varianteOpcionContenidoId,
            string? varianteOpcionExclusionId)
        {
            var req = new DtoObtenerEvolucionPrecioVenta
            {
                NegocioId = _sesionActual.NegocioId,
                SucursalId = _sesionActual.SucursalId,
                CajaId = _sesionActual.CajaId,
                ProductoId = productoId,
                Fechas = _fechasEvolucionPreciosTrio,
                Nivel = nivel,
                VarianteOpcionContenidoId = varianteOpcionContenidoId,
                VarianteOpcionExclusionId = varianteOpcionExclusionId,
            };
            var res = await _casoUsoEvolucionPrecios.EjecutarAsync(req);
            if (!res.EsExitoso || res.Datos is null)
                return (new List<decimal>(), new List<string>());
            return (res.Datos.Valores ?? new List<decimal>(), res.Datos.EtiquetasEje ?? new List<string>());
        }

        /// <summary>
        /// Builds one value per date in _fechasEvolucionPreciosTrioOrdenDescendente, looked up in
        /// the map by its "yyyy-MM-dd" key; dates missing from the map give 0, and the gain key
        /// always yields zeros. Returns an empty list before
        /// any dates are loaded.
        /// </summary>
        private List<decimal> FilaPorClaveDescendenteOrdenFechas(
            string clavePedidaDescendente,
            Dictionary<string, decimal>? mapa)
        {
            var res = new List<decimal>();
            if (_fechasEvolucionPreciosTrioOrdenDescendente == null)
                return res;
            foreach (var f in _fechasEvolucionPreciosTrioOrdenDescendente)
            {
                // The gain key is checked on every pass, so the row still has one zero per date
                // and its length stays equal to the date count.
                if (string.Equals(clavePedidaDescendente, VmListaPrecioHelper.ClaveEvolucionPreciosGanancia, StringComparison.Ordinal))
                    res.Add(0m);
                else
                    res.Add(mapa != null && mapa.TryGetValue(f.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), out var v) ? v : 0m);
            }

            return res;
        }

        /// <summary>
        /// Encodes the chosen variant options as "GrupoId:OpcionId" pairs, sorted and joined by
        /// "|". It returns null outside per-variant mode. It returns "-" when there are no groups,
        /// when any group has more than one selection, or when nothing is selected. Example: G2
        /// with O1 and G1 with O7 give "G1:O7|G2:O1".
        /// </summary>
        protected string? ConstruirVarianteOpcionContenidoFiltro()
        {
            if (ModoPrecioCapturaProducto != ModoPrecioCaptura.PorVariante)
                return null;

            if (GruposDisponiblesProducto == null || GruposDisponiblesProducto.Count == 0)
            {
                DebugLog.Variantes(
                    "GuardarProductoAsync: modo por variante, pero GruposDisponiblesProducto vacío ({Guid}).",
                    _guidDebugVariantesCatalogo);
                return "-";
            }

            var partes = new List<string>();
            // Collects "GrupoId|OpcionId|price" for options that carry an applied sale price. The
            // price is formatted with at most three decimals (12.5 becomes "12.5"), and the
            // decimal separator follows the current culture.
            var trust = new List<string>();
            foreach (var grupo in GruposDisponiblesProducto)
            {
                // Groups without options are skipped and do not count as an error.
                if (grupo.Opciones == null || grupo.Opciones.Count == 0)
                    continue;
                var n = grupo.Opciones.Count(o => o.EstaSeleccionada);
                // A single group with two or more marked options cancels the whole string, even if
                // other groups are valid.
                if (n > 1)
                {
                    DebugLog.Variantes(
                        "GuardarProductoAsync: grupo por variante con {Cup} seleccionadas (max 1). Se envía opcionVariante '-' y s453 no aplica dinero por subset. {Info}",
                        n,
                        _guidDebugVariantesCatalogo);
                    return "-";
                }
                var opSel = grupo.Opciones.FirstOrDefault(o => o.EstaSeleccionada);
                if (opSel == null)
                    continue;
                partes.Add($"{grupo.GrupoId}:{opSel.OpcionId}");
                if (opSel.PrecioAplicadoEnVenta != null)
                    trust.Add($"{grupo.GrupoId}|{opSel.OpcionId}|{opSel.PrecioAplicadoEnVenta.Value:0.###}");
            }

            if (partes.Count == 0)
            {
                DebugLog.Variantes(
                    "GuardarProductoAsync: modo por variante sin ninguna opción elegida → opcionVariante '-'. Grupos en VM: {Cnt} {Guid}",
                    GruposDisponiblesProducto.Count,
                    _guidDebugVariantesCatalogo);
                return "-";
            }

            // Pieces are joined with "||", or null is stored when no selected option has a price.
            // This is set only on the success path, so the "-" returns above leave the earlier
            // value in place.
            _fingerprintVarianteVentaTrusteadaParaGuardar = trust.Count > 0 ? string.Join("||", trust) : null;

            // Sorting makes the result independent of group order, so two identical selections
            // always produce the same string.
            partes.Sort(StringComparer.Ordinal);
            var crudo = string.Join("|", partes);
            DebugLog.Variantes(
                "GuardarProductoAsync opcionVariante (catálogo) → {0}. DTO opcionVariante enviado = contenido(precio) '-' + esta cadena exclusión. Reporte sab.461 Variante igual solo si exclusión(fila vendida) == esta cadena. {Guid}",
                string.IsNullOrEmpty(crudo) ? "'-'" : crudo,
                _guidDebugVariantesCatalogo);
            return crudo;
        }

        /// <summary>
        /// Empty virtual hook; derived classes may override it.
        /// </summary>
        protected virtual void CargarUnidadesEnoficina() { }
        /// <summary>
        /// Points UnidadSeleccionada at an instance inside Unidades. A unit matches by the selected
        /// unit's id, or by the product's UnidadId, ClaveBase (ignoring case) or UnidadBase name.
        /// Because FirstOrDefault tests the whole condition on each unit in turn, the first unit in
        /// list order that meets any of these wins, not the best-ranked criterion. Nothing happens
        /// when no unit is selected.
        /// </summary>
        private void IntentarReenlazarUnidadSeleccionada()
        {
            if (_unidadSeleccionada == null) return;

            var encontrada = Unidades.FirstOrDefault(u =>
                !string.IsNullOrEmpty(_unidadSeleccionada.UnidadId) && u.UnidadId == _unidadSeleccionada.UnidadId
                || (!string.IsNullOrEmpty(_productoSeleccionado?.UnidadId) && u.UnidadId == _productoSeleccionado.UnidadId)
                || (!string.IsNullOrEmpty(_productoSeleccionado?.ClaveBase) && u.Clave.Equals(_productoSeleccionado.ClaveBase, StringComparison.OrdinalIgnoreCase))
                || (!string.IsNullOrEmpty(_productoSeleccionado?.UnidadBase) && u.Nombre.Equals(_productoSeleccionado.UnidadBase, StringComparison.OrdinalIgnoreCase))
            );

            if (encontrada != null)
            {
                UnidadEditable = encontrada;
                UnidadSeleccionada = encontrada;
                return;
            }

            // When nothing matched and the product has a key absent from Unidades, a unit is made
            // up from the product's data. Its id is the product's UnidadId or a new Guid, and its
            // name falls back to the key. With a blank key, the selection stays as it was.
            var productoClave = _productoSeleccionado?.ClaveBase;
            var productoUnidad = _productoSeleccionado?.UnidadBase;
            if (!string.IsNullOrWhiteSpace(productoClave))
            {
                if (!Unidades.Any(u => u.Clave.Equals(productoClave, StringComparison.OrdinalIgnoreCase)))
                {
                    var agregada = new UnidadMedida
                    {
                        UnidadId = _productoSeleccionado?.UnidadId ?? Guid.NewGuid().ToString(),
                        Clave = productoClave,
                        Nombre = productoUnidad ?? productoClave
                    };
                    Unidades.Add(agregada);
                    UnidadEditable = agregada;
                    UnidadSeleccionada = agregada;
                }
            }
        }

        /// <summary>
        /// Limits the dropdown to units whose Clave is exactly "pza" or "PZA", so "Pza" is left
        /// out. When none exist, a new "pza" unit without an id is added and selected.
        /// UnidadesDisponibles is always replaced by a new collection.
        /// </summary>
        private void ActualizarOpcionesMaximizado()
        {
            DebugLog.Medidas("--- ActualizarOpcionesMaximizado iniciado ---");

            // ── REGLA: Solo mostrar estas dos opciones ──
            var clavesAMostrar = new[] { "pza", "PZA" };

            // 1. Filtrar y crear la colección final
            var disponibles = Unidades.Where(u => clavesAMostrar.Contains(u.Clave)).ToList();

            // 2. Lógica de reemplazo: Solo si no hay una PZA (en pruebas o BD) seleccionada
            // Esto obliga al sistema a mostrar "pza" (minúsculas) como la opción principal
            if (disponibles.Count == 0)
            {
                var respaldo = new UnidadMedida { Clave = "pza", Nombre = "Pieza" };
                disponibles.Add(respaldo);
                UnidadMaximizada = respaldo;
            }
            else
            {
                // REEMPLAZO: Forzamos que la unidad en el VM sea la de pruebas (pza)
                // en lugar de la que venga de la BD (PZA).
                var piezaFija = disponibles.FirstOrDefault(u => u.Clave == "pza");
                // If only "PZA" is present, UnidadMaximizada is not changed here.
                if (piezaFija != null)
                {
                    UnidadMaximizada = piezaFija;
                }
            }

            // 3. Asignar a la propiedad que usará el ComboBox
            UnidadesDisponibles = new ObservableCollection<UnidadMedida>(disponibles);

            DebugLog.Medidas(
                "ActualizarOpcionesMaximizado completado — Unidades: {Cantidad}. Seleccionada: {Sel}",
                UnidadesDisponibles.Count,
                UnidadMaximizada?.Clave ?? "ninguna");
        }
        #region Combo

        #endregion Combo

        #region Productos

        /// <summary>
        /// Turns the chosen consumption period into a list of decimal amounts. "semana" covers 7
        /// days from _iniciarSemana and "mes" one calendar month from _iniciarMes. "hoy" and any
        /// other value return null, so callers must check for null. Both queries use _cts.Token, so
        /// cancelling _cts aborts them.
        /// </summary>
        private async Task<List<decimal>> ObtenerConsumoCatalogoAsync()
        {
            switch (ConsumoSeleccionado.Trim().ToLower())
            {
                case "hoy": return null!;

                case "semana": return (await _casoUsoObtenerConsumoHoy.ObtenerDesdeHastaAsync(
                        _iniciarSemana, _iniciarSemana.AddDays(7), _cts.Token))
                        .Select(v => (decimal)v.Consumo).ToList();

                case "mes": return (await _casoUsoObtenerConsumoHoy.ObtenerDesdeHastaAsync(
                        _iniciarMes, _iniciarMes.AddMonths(1), _cts.Token))
                        .Select(v => (decimal)v.Consumo).ToList();

                default: return null!;
            }
        }

        private async Task<List<string>> CargarOMaterialAsync()
        {
            var req = new DtoObtenerUnidades { NegocioId = _sesionActual.NegocioId };
            var datos = await _casoUsoObtenerUnidades.EjecutarAsync(req);
            // Names are deduplicated by exact text (case-sensitive), keeping the order in which
            // each first appears.
            return datos.Select(u => u.Nombre).Distinct().ToList()!;
        }

        /// <summary>
        /// Rebuilds the option groups offered while editing a product. Per-variant mode offers all
        /// groups. A ClaveBase of "pza", "pieza" or "pzas" (after trimming and lowercasing) also
        /// offers all groups. Anything else offers only groups with AfectaPrecio; for example, " KG
        /// " becomes "kg" and shows only price-affecting groups.
        /// </summary>
        private async Task RecargarGruposDisponiblesAsync()
        {
            var clave = (ProductoEditando?.ClaveBase ?? string.Empty).Trim().ToLowerInvariant();
            var esPieza = string.Equals(clave, "pza", StringComparison.Ordinal)
                || string.Equals(clave, "pieza", StringComparison.Ordinal)
                || string.Equals(clave, "pzas", StringComparison.Ordinal);

            IEnumerable<GrupoOpcion> origen;

            if (ModoPrecioCapturaProducto == ModoPrecioCaptura.PorVariante)
            {
                origen = _gruposOpciones;
                DebugLog.Variantes(
                    "RecargarGruposDisponiblesAsync (modoPorVariante): se cargan todos los grupos del negocio ({N}) + backdrop desde ConsumoSeleccionado ({Cons})",
                    _gruposOpciones?.Count ?? 0,
                    ConsumoSeleccionado ?? "");
            }
            else if (esPieza)
            {
                // Piezas o fraccionados: todos los grupos activos
                origen = _gruposOpciones ?? new List<GrupoOpcion>();
            }
            else
            {
                // Por peso o volumen: solo grupos que afecten precio
                origen = (_gruposOpciones ?? new List<GrupoOpcion>())
                    .Where(g => g.AfectaPrecio);
            }

            // Items are created anew, unselected and with only active options. Any selections made
            // earlier in the UI are therefore lost on every reload.
            GruposDisponiblesProducto = origen
                .Select(g => new GrupoDisponibleItem
                {
                    GrupoId = g.GrupoId,
                    Nombre = g.Nombre,
                    EstaSeleccionado = false,
                    Opciones = g.Opciones?
                        .Where(o => o.Activa)
                        .Select(o => new OpcionDisponibleItem
                        {
                            OpcionId = o.OpcionId,
                            Nombre = o.Nombre,
                            EstaSeleccionada = false
                        }).ToList() ?? new List<OpcionDisponibleItem>()
                }).ToList();

            if (ModoPrecioCapturaProducto == ModoPrecioCaptura.PorVariante)
            {
                try
                {
                    var consumo = ConsumoSeleccionado?.Trim().ToLowerInvariant() ?? "";
                    // The consumption period chooses which option text and unit price to sync
                    // from: hoy uses slot 1, semana slot 2, mes slot 3. Any other value gives ("",
                    // 0), which leads to the no-sync branch.
                    var (preCont, precio) = consumo switch
                    {
                        "hoy" => (TextoOpcionPrecio1 ?? "", PrecioUnitarioHoy),
                        "semana" => (TextoOpcionPrecio2 ?? "", PrecioUnitarioSemana),
                        "mes" => (TextoOpcionPrecio3 ?? "", PrecioUnitarioMes),
                        _ => ("", 0m),
                    };
                    // A "-" content or a price of zero or less means there is nothing to mark; the
                    // options are only counted for the log.
                    if (string.Equals((preCont ?? "").Trim(), "-", StringComparison.Ordinal) || precio <= 0)
                    {
                        var nOpMp = 0;
                        if (GruposDisponiblesProducto != null)
                            foreach (var gMp in GruposDisponiblesProducto)
                                nOpMp += gMp.Opciones?.Count ?? 0;
                        DebugLog.Variantes(
                            "RecargarGruposDisponiblesAsync: modo por variante, sin seleccionar contiguo (precio 0, contenido '-' o precios editados aún) → no se marcan variantes ({Op} opciones, {Cons}).",
                            nOpMp,
                            _guidDebugVariantesCatalogo);
                    }
                    else
                    {
                        ProductoEditando ??= _productoSeleccionado?.Clonar();
                        // The chosen period's text and price are written onto the edited product
                        // before the helper runs, because the helper reads them from that product.
                        ProductoEditando!.TextoOpcion = preCont;
                        ProductoEditando!.PrecioUnitario = precio;
                        // par is the same list object as _gruposOpciones. The reset therefore
                        // clears the selection and applied price of every business-wide option
                        // before the helper marks them again.
                        var par = _gruposOpciones;
                        foreach (var opga in par.SelectMany(g => g.Opciones ?? Enumerable.Empty<OpcionGrupo>()))
                        {
                            opga.EstaSeleccionada = false;
                            opga.PrecioAplicadoEnVenta = null;
                        }

                        var nAplic = VmListaPrecioHelper.SincronizarOpcionesEstadoSegunProducto(
                            ProductoEditando,
                            _gruposOpciones,
                            _etiquetasRapidasDisponibles,
                            par,
                            Unidades.ToList());

                        // Copies the selection flags from the domain options to the new UI items
                        // by matching group id and option id. Items with no match stay unselected.
                        foreach (var g in GruposDisponiblesProducto)
                        {
                            var g2 = par.FirstOrDefault(x => x.GrupoId == g.GrupoId);
                            if (g2 is null || g.Opciones is null)
                                continue;
                            foreach (var o in g.Opciones)
                            {
                                var op2 = g2.Opciones?.FirstOrDefault(x => x.OpcionId == o.OpcionId);
                                if (op2 != null)
                                    o.EstaSeleccionada = op2.EstaSeleccionada;
                            }
                        }

                        // Stores how many options ended up marked across all groups.
                        g2077_ConteoVariantesUiTrasRecarga = GruposDisponiblesProducto?.Sum(
                            gq => gq.Opciones?.Count(oq => oq.EstaSeleccionada) ?? 0)
                            ?? 0;
                        DebugLog.Variantes(
                            "RecargarGruposDisponiblesAsync (modoPorVariante): sincronizado desde contenido '{0}' ({1},{2}) → {3} opción(es) UI marcadas. {Guid}",
                            ProductoEditando.TextoOpcion,
                            precio.ToString("N2"),
                            ConsumoSeleccionado ?? "",
                            nAplic,
                            _guidDebugVariantesCatalogo);
                    }
                }
                catch (Exception ex)
                {
                    // Any sync error is only logged. The method then goes on to notify, rebind the
                    // views and refresh them.
                    Log.Warning("RecargarGruposDisponiblesAsync modoPorVariante SinSync: {Msg}", ex.Message);
                    DebugLog.Variantes("RecargarGruposDisponiblesAsync modo por variante EXCEPCION: {Msg} {Guid}", ex.Message, _guidDebugVariantesCatalogo);
                }

                // Runs in per-variant mode whether or not the sync above succeeded.
                NotificarDineroCatalogoModoVariante();
            }

            // GetDefaultView returns the view of a specific collection instance.
            // GruposDisponiblesProducto was just replaced, so the views must be fetched again or
            // they would keep showing the old list.
            _vistaGrupos = CollectionViewSource.GetDefaultView(GruposDisponiblesProducto);
            _vistaOpcionesDisponibles = CollectionViewSource.GetDefaultView(ProductosCatalogoDisponibles);
            AplicarFiltroGrupos();

            // The deferred check for duplicates runs only in per-variant mode.
            if (ModoPrecioCapturaProducto == ModoPrecioCaptura.PorVariante)
                DiferirRevisarDoblesTrasSync();
        }

        /// <summary>
        /// Builds and sends the price-evolution request for the chosen level. The label "Órden"
        /// (with the accent) maps to Orden, "Producto" to Producto, and anything else to Global. On
        /// success, it stores the axis labels and a copy of the request dates, which
        /// FilaPorClaveDescendenteOrdenFechas needs. On failure it returns an empty list and leaves
        /// both stored values unchanged.
        /// </summary>
        private async Task<List<decimal>> ObtenerEvolucionPrecioCatalogoAsync()
        {
            var nivel = NivelEvolucionPrecioSeleccionado switch
            {
                "Órden" => NivelEvolucionPrecioVenta.Orden,
                "Producto" => NivelEvolucionPrecioVenta.Producto,
                _ => NivelEvolucionPrecioVenta.Global
            };

            string? varianteOpcionContenidoId = null;
            string? varianteOpcionExclusionId = null;

            if (nivel == NivelEvolucionPrecioVenta.Producto && ProductoSeleccionado != null)
            {
                try
                {
                    // For product level, the product is fetched again so the variant filters come
                    // from stored data, not from the possibly stale selected item.
                    var productoRefrescado = await _casoUsoProducto.EjecutarAsync(
                        new DtoObtenerProducto
                        {
                            NegocioId = _sesionActual.NegocioId,
                            SucursalId = _sesionActual.SucursalId,
                            CajaId = _sesionActual.CajaId,
                            ProductoId = ProductoSeleccionado.ProductoId
                        }, CancellationToken.None);
                    if (productoRefrescado.EsExitoso && productoRefrescado.Datos is not null)
                    {
                        // The content id prefers DineroIdOpcionVariante and falls back to
                        // OpcionVarianteId; the exclusion id is always OpcionVarianteId. Example:
                        // a blank money id with OpcionVarianteId "X" gives content "X" and
                        // exclusion "X".
                        var idOpT = string.IsNullOrWhiteSpace(productoRefrescado.Datos.DineroIdOpcionVariante)
                            ? productoRefrescado.Datos.OpcionVarianteId
                            : productoRefrescado.Datos.DineroIdOpcionVariante;
                        if (!string.IsNullOrWhiteSpace(idOpT))
                        {
                            varianteOpcionContenidoId = idOpT;
                            varianteOpcionExclusionId = productoRefrescado.Datos.OpcionVarianteId;
                        }
                        else
                        {
                            // When both ids are blank, the selected product's cached ids are
                            // aligned with the fetched values.
                            _productoSeleccionado!.DineroIdOpcionVariante = null;
                            _productoSeleccionado!.OpcionVarianteId = productoRefrescado.Datos.OpcionVarianteId;
                        }
                    }

                    if (ModoPrecioCapturaProducto == ModoPrecioCaptura.PorVariante
                        && string.IsNullOrWhiteSpace(varianteOpcionContenidoId)
                        && GruposDisponiblesProducto != null)
                    {
                        // Fallback from the UI chips: the first marked option of each group,
                        // sorted and joined in the same "GrupoId:OpcionId" form. Unlike
                        // ConstruirVarianteOpcionContenidoFiltro, groups with several marks are
                        // not rejected. The exclusion id stays null.
                        var selsCasinoE = new List<string>();
                        foreach (var gE in GruposDisponiblesProducto)
                        {
                            var opE = gE.Opciones?.FirstOrDefault(o => o.EstaSeleccionada);
                            if (opE != null)
                                selsCasinoE.Add($"{gE.GrupoId}:{opE.OpcionId}");
                        }
                        if (selsCasinoE.Count > 0)
                        {
                            selsCasinoE.Sort(StringComparer.Ordinal);
                            varianteOpcionContenidoId = string.Join("|", selsCasinoE);
                            DebugLog.Variantes("evolución casa-cara fallback desde chips ({N} grupos) {G}", selsCasinoE.Count, _guidDebugVariantesCatalogo);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors while choosing filters are only logged, and the request is still sent
                    // with whatever filters were set.
                    DebugLog.Variantes("evolución casa-cara EXCEPCION: {Msg} {G}", ex.Message, _guidDebugVariantesCatalogo);
                }
            }

            var req = new DtoObtenerEvolucionPrecioVenta
            {
                NegocioId = _sesionActual.NegocioId,
                SucursalId = _sesionActual.SucursalId,
                CajaId = _sesionActual.CajaId,
                ProductoId = ProductoSeleccionado?.ProductoId,
                Fechas = _fechasEvolucionPreciosTrio,
                Nivel = nivel,
                VarianteOpcionContenidoId = varianteOpcionContenidoId,
                VarianteOpcionExclusionId = varianteOpcionExclusionId,
            };
            var datos = await _casoUsoEvolucionPrecios.EjecutarAsync(req);
            if (!datos.EsExitoso || datos.Datos is null)
                return new List<decimal>();
            EtiquetasEjeEvolucionPreciosTrio = datos.Datos.EtiquetasEje ?? new List<string>();
            // A new list copies the dates, so later changes to _fechasEvolucionPreciosTrio do not
            // change the stored copy.
            _fechasEvolucionPreciosTrioOrdenDescendente = new List<DateTime>(req.Fechas);
            return datos.Datos.Valores;
        }

        protected void AutoGuardarVariantesPendientesSiHay()
        {
            // Goes on only if there are pending variants or pending groups, or the product is in
            // per-variant mode. It also needs a non-empty pending-register stack and a use case,
            // edited product and tag list.
            if ((VariantesPendientesPorGrupo == null || VariantesPendientesPorGrupo.Count == 0)
                && (GruposVariantesPendientesPorGrupo == null || GruposVariantesPendientesPorGrupo.Count == 0)
                && ModoPrecioCapturaProducto != ModoPrecioCaptura.PorVariante)
                return;
            if (StackRegistroPendienteVariante.Count == 0)
                return;
            if (_casoUsoRegistroVariante == null || ProductoEditando == null || ProductoEditando.Etiquetas == null)
                return;
            try
            {
                // A temporary copy of the edited product is sent, with TipoVenta fixed to
                // "Unidad", MetodoCupsos 0, and PrecioPublico equal to PrecioUnitario.
                var dtoTemporal = new DtoProductoCatalogo
                {
                    ProductoId = ProductoEditando.ProductoId,
                    Nombre = ProductoEditando.Nombre,
                    Descripcion = ProductoEditando.Descripcion,
                    CategoriaId = ProductoEditando.CategoriaId,
                    TipoVenta = "Unidad",
                    PrecioUnitario = ProductoEditando.PrecioUnitario,
                    PrecioUnitarioHoy = ProductoEditando.PrecioUnitarioHoy,
                    PrecioUnitarioSemana = ProductoEditando.PrecioUnitarioSemana,
                    PrecioUnitarioMes = ProductoEditando.PrecioUnitarioMes,
                    OpcionImpuestoId = ProductoEditando.OpcionImpuestoId,
                    ImpuestoIncluidoEnPrecio = ProductoEditando.ImpuestoIncluidoEnPrecio,
                    MetodoCupsos = 0,
                    PrecioPublico = ProductoEditando.PrecioUnitario,
                    EstaActivo = ProductoEditando.EstaActivo,
                    CadUltimaActualizacion = ProductoEditando.CadUltimaActualizacion
                };
                // Besides returning the variant string, this call refreshes
                // _fingerprintVarianteVentaTrusteadaParaGuardar when it succeeds.
                dtoTemporal.OpcionContenidoDinero = ConstruirVarianteOpcionContenidoFiltro();
                // Trust de reglas: si el usuario tipeó el precio del CHIP a mano (Sobreescribe/Cambia),
                // persistir ese precio como si fuera el CCG (sab.309) o usar el marcador [PrecioVarianteContenido]
                // (sab.2057). Igual que cambiar el contenido: la edición manual prevalece.
                var fingerprintPendiente = ObtenerOgBaseFingerprintPendienteProducto();
                // The first branch needs a pending fingerprint, the "[PrecioVarianteContenido]"
                // marker in the free-text list names, and the helper's acceptance of that text. It
                // then adds one line priced at PrecioUnitario with the base-unit discount type.
                if (!string.IsNullOrWhiteSpace(fingerprintPendiente)
                    && !string.IsNullOrWhiteSpace(dtoTemporal.ListasConDescuentoNombresTextoLibre)
                    && dtoTemporal.ListasConDescuentoNombresTextoLibre
                        .Contains("[PrecioVarianteContenido]", StringComparison.OrdinalIgnoreCase)
                    && VmListaPrecioHelper
                        .EstaListaPrecioBasePorVarianteRetroCompatibilidad((dtoTemporal.ListasConDescuentoNombresTextoLibre ?? string.Empty).Trim()))
                {
                    if (dtoTemporal.ListasPreciosTipoDescuentoRedondeo == null)
                        dtoTemporal.ListasPreciosTipoDescuentoRedondeo = new List<DtoListaPrecioInsertarVenta>();
                    dtoTemporal.ListasPreciosTipoDescuentoRedondeo.Add(new DtoListaPrecioInsertarVenta
                    {
                        ListaPrecioTexto = null,
                        NuevoPrecioLinea = dtoTemporal.PrecioUnitario,
                        TipoDescuento = VmListaPrecioHelper.TipoDescuentoPrecioCatalogoBaseUnidad
                    });
                }
                else if (!string.IsNullOrWhiteSpace(fingerprintPendiente)
                         && !dtoTemporal.ValorEnCrecimiento
                         && !dtoTemporal.ValorEnTemporada)
                {
                    dtoTemporal.ValorEnTemporada = false;
                    dtoTemporal.ValorEnTemporadaNombre = null;
                    dtoTemporal.ValorEnCrecimiento = false;
                    dtoTemporal.ValorEnCrecimientoNombre = null;
                    // Splits the fingerprint on "||", keeping pieces that contain "|", and reads
                    // the fourth "|" field of each. Example: "G1|O1|10|0||G2|O3|8|0" has "0" in
                    // both pieces and sets the growth flag; all "1" sets the season flag; a mix or
                    // a missing field sets neither.
                    var segsCcg = (fingerprintPendiente ?? string.Empty)
                        .Split(new[] { "||" }, StringSplitOptions.RemoveEmptyEntries)
                        .Where(s => s.Contains("|"))
                        .ToList();
                    var todoCrecimiento = segsCcg.Count > 0
                        && segsCcg.All(it => string.Equals(
                            it.Split('|').ElementAtOrDefault(3)?.Trim() ?? "", "0", StringComparison.Ordinal));
                    var todoTemporada = segsCcg.Count > 0
                        && segsCcg.All(it => string.Equals(
                            it.Split('|').ElementAtOrDefault(3)?.Trim() ?? "", "1", StringComparison.Ordinal));
                    if (todoCrecimiento)
                    {
                        dtoTemporal.ValorEnCrecimiento = true;
                        dtoTemporal.ValorEnCrecimientoNombre = "ValorEnCrecimiento";
                    }
                    else if (todoTemporada)
                    {
                        dtoTemporal.ValorEnTemporada = true;
                        dtoTemporal.ValorEnTemporadaNombre = "ValorEnTemporada";
                    }
                }
                // The season flag and its name are then taken from ProductoEditando, whatever the
                // branch above set. The name is resolved through ObtenerNombreDesdeFlagStatic.
                dtoTemporal.ValorEnTemporada = ProductoEditando.ValorEnTemporada;
                dtoTemporal.ValorEnTemporadaNombre = ObtenerNombreDesdeFlagStatic(
                    dtoTemporal.ValorEnTemporada,
                    ProductoEditando.ValorEnTemporadaNombre,
                    ParsearNombresPreciosEspecialesCatalogoDesdeProducto(ProductoEditando, "ValorEnTemporada"),
                    "ValorEnTemporada");

                dtoTemporal.Etiquetas = ProductoEditando.Etiquetas ;
                // Only groups marked as selected that also have a chosen option are registered.
                var gruposReg = GruposDisponiblesProducto?
                    .Where(g => g.EstaSeleccionado &&
                                g.OpcionSeleccionada != null)
                    .Select(g => new DtoOpcionSeleccionadaVenta
                    {
                        GrupoId = g.GrupoId!,
                        OpcionId = g.OpcionSeleccionada!.OpcionId
                    })
                    .ToList() ?? new List<DtoOpcionSeleccionadaVenta>();
                dtoTemporal.OpcionesAplicadasVenta = AEfectoDescuentoOpcionesAplicadasVentaCatalogo(
                    ModoPrecioCapturaProducto, gruposReg);
                // Waits synchronously for the use case. The registration id comes from the first
                // loaded product and the list fingerprint from the last pending entry. Without a
                // selected unit, a "Pieza" unit is sent with the quick-label "Pieza" id or an
                // empty string.
                var resVariante = _casoUsoRegistroVariante
                    .EjecutarAsync(new DtoRegistrarVarianteProducto
                    {
                        NegocioId = _sesionActual.NegocioId,
                        CargadorSincronizadorId = _todosLosProductos.FirstOrDefault()?.CargadorSincronizadorId,
                        Producto = dtoTemporal,
                        Medida = UnidadSeleccionada ?? new UnidadMedida
                        {
                            Clave = "Pieza",
                            Nombre = "",
                            UnidadId = _etiquetasRapidasDisponibles.FirstOrDefault(v => v.Etiqueta == "Pieza")?.Id ?? string.Empty,
                            Habilitado = true
                        },
                        GruposSeleccionados = gruposReg,
                        GruposPendientes = ObtenerGruposPendientesParaRegistro(),
                        Etiquetas = dtoTemporal.Etiquetas,
                        FingerPrintListasPreciosTem = _listaPreciosTipoPendienteProducto.LastOrDefault()?.Fingerprint,
                        FingerPrintDescuento = fingerprintPendiente
                    }).ConfigureAwait(false).GetAwaiter().GetResult();
                // On success, the returned product replaces both the edited and the selected
                // product, and a snackbar shows the message.
                if (resVariante.EsExitoso && resVariante.Datos!.ProductoActualizado is not null)
                {
                    ProductoEditando = resVariante.Datos.ProductoActualizado;
                    InicializarSugerenciasAltaConfCatalogoSiProcede(ProductoEditando);
                    ProductoSeleccionado = ProductoEditando;
                    SnackbarService.Mostrar(resVariante.Mensaje ?? "Variante guardada", TipoSnackbar.Exito);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the method here, so the pending collections below are kept for
                // another try.
                Log.Warning("AutoGuardarVariantesPendientesSiHay: {Msg}", ex.Message);
                return;
            }
            // Without an exception, the pending state is cleared even when the use case reported a
            // failure.
            VariantesPendientesPorGrupo = new();
            GruposVariantesPendientesPorGrupo = new();
            TextoOpcionSeleccionada = null;
            Log.Debug("[PASO10] AutoGuardar completado.");
        }
        #endregion Productos
        #region Impuestos

        // ── métodos de carga ──────────────────────────────────────────────

        private async Task CargarImpuestos()
        {
            // Replaces Impuestos with the non-historic taxes and selects the first one, or null
            // when there are none. The value is written to the backing field and the change is
            // raised by hand, so the property's setter is not run.
            var req = new DtoObtenerImpuestos { NegocioId = _sesionActual.NegocioId };
            var datos = await _casoUsoObtenerImpuestos.EjecutarAsync(req);
            Impuestos.Clear();
            foreach (var i in datos.Where(i => !i.EsHistorico))
                Impuestos.Add(i);

            _impuestoSeleccionado = Impuestos.FirstOrDefault();
            OnPropertyChanged(nameof(ImpuestoSeleccionado));
        }
        #endregion Impuestos

        #region Opciones

        private async Task FiltrarOpciones(string? textoBusqueda)
        {
            // Works only on an existing list; while ListaOpcionesFiltrable is null nothing is
            // loaded.
            if (ListaOpcionesFiltrable == null) return;

            var req = new DtoObtenerOpciones
            {
                NegocioId = _sesionActual.NegocioId
            };
            var filtro = textoBusqueda?.Trim() ?? string.Empty;

            // Blank or whitespace search text is sent as null rather than as an empty string.
            if (!string.IsNullOrEmpty(filtro))
            {
                req.Textobusqueda = filtro;
            }
            else
            {
                req.Textobusqueda = null;
            }

            var retorno = await _casoUsoObtenerOpciones.EjecutarAsync(req);

            // The result becomes a new collection instance instead of updating the old one in
            // place.
            ListaOpcionesFiltrable = new ObservableCollection<OpcionGrupo>(
                retorno);
        }
        #endregion Opciones
        #region Unidades
        private async Task CargarUnidadesAsync()
        {
            // Clears and refills Unidades, keeping the first unit for each UnidadId, then selects
            // the first unit. With no units, UnidadSeleccionada becomes null.
            var req = new DtoObtenerUnidades { NegocioId = _sesionActual.NegocioId };
            var datos = await _casoUsoObtenerUnidades.EjecutarAsync(req);
            Unidades.Clear();

            var unidadesParaAgregar = datos.DistinctBy(u => u.UnidadId).ToList();

            foreach (var unidad in unidadesParaAgregar)
                if (!Unidades.Any(u => u.UnidadId == unidad.UnidadId))
                    Unidades.Add(unidad);

            UnidadSeleccionada = Unidades.FirstOrDefault()!;
        }
        #endregion Unidades
        #region Etiquetas

        private void InicializarColumnasMapeoProductos()
        {
            // Column definitions for the product mapping grid. Each Binding uses a key from
            // ColumnasImportacionDisponibles; only "Name" is required and serves as identifier.
            // The list is replaced on every call.
            ColumnasProductosDisponibles = new List<ColumnaMapeo>
    {
       new() { Header = "Nombre del producto *", Binding = "Name", Requerido = true, EsIdentificador = true },
        new() { Header = "Clave del producto/SKU", Binding = "BarcodeKey" },
        new() { Header = "Código de barras", Binding = "BarcodeValue" },
        new() { Header = "Precio base", Binding = "BasePrice" },
        new() { Header = "Clave, unidad principal (pieza, kg, l…)", Binding = "UnitKey"},
        new() { Header = "Clave, unidad de medida codigos (pieza, kg, l…)", Binding = "BarcodeUnitKey"},
        new() { Header = "Impuesto", Binding = "Tax" },
        new() { Header = "Categoría", Binding = "Category" },
        new() { Header = "Rastrear inventario (S|N)", Binding = "InventoryTracking" },
        new() { Header = "Inventario actual", Binding = "CurrentInventory" },
        new() { Header = "Inventario alerta mínima", Binding = "InventoryAlertLevel" },
        new() { Header = "Exento de impuesto (S|N)", Binding = "TaxExempt" },
        new() { Header = "Activar precio de compra (S|N)", Binding = "ActivatePurchasePrice" },
        new() { Header = "Proveedor (sube si no existe)", Binding = "Supplier" }
        };
        }

        private void InvalidarCacheItemsTabProductos()
        {
            // Drops the cached list of filtered items for the products tab; call it after changes
            // that affect what that tab shows.
            _cacheItemsFiltradosTabProductos = null;
        }

        #endregion Etiquetas

        #region Listas de precio

        private async Task<bool> EliminarListaAsync(string id)
        {
            // Only the success flag is returned; any message from the result is discarded.
            var req = new DtoEliminarListaPrecio { NegocioId = _sesionActual.NegocioId, ListaId = id };
            var retorno = await _casoUsoEliminarListaPrecio.EjecutarAsync(req);

            return retorno.EsExitoso;
        }
        /// <summary>
        /// Returns the new list's id, or null when there is no list, its name is blank, or saving
        /// fails.
        /// </summary>
        private async Task<string?> GuardarListaAsync()
        {
            // 1. Validaciones básicas
            if (NuevaListaPrecio == null || string.IsNullOrWhiteSpace(NuevaListaPrecio.Nombre))
                return null ;

            // 2. Preparar la entidad para la capa de Negocio
            var request = new DtoGuardarListaPrecio { NegocioId = _sesionActual.NegocioId, ListaPrecio = NuevaListaPrecio };
            var id = await _casoUsoGuardarListaPrecio.EjecutarAsync(request);

            // 3. Manejar el resultado
            if (id.EsExitoso)
            {
                return id.Datos.Id;
            }
            return null;
        }
        private async Task CargarEtiquetasDesdeBdAsync()
        {
            // The list is cleared before the request, so a failure, a cancellation through
            // _ctsEtiquetas or any caught exception leaves it empty and the branch selection
            // unchanged.
            ListasSeleccionCatalogo.Clear();
            try
            {
                var r = await _casoUsoObtenerListasPrecio.EjecutarAsync(
                     new DtoObtenerListaPrecio
                     {
                         NegocioId = _sesionActual.NegocioId,
                     }, _ctsEtiquetas.Token);
                if (r is null || !r.EsExitoso)
                    return;
                // The session's default price list is placed first, then the rest in returned
                // order. Removing it from r.Datos changes the result's own list so it is not added
                // twice.
                var principal = r.Datos.FirstOrDefault(v => v.ListaId == _sesionActual.ListaPrecioId);
                if (principal != null)
                    ListasSeleccionCatalogo.Add(principal);
                if (principal != null)
                    r.Datos.Remove(principal);
                foreach (var item in r.Datos)
                {
                    ListasSeleccionCatalogo.Add(item);
                }

                // Branch choices are built from the default list, which may be null when that list
                // was not returned.
                SucursalesSeleccionablesProductoCatalogo = ComponerSucursalesSelCatalogo(principal);
            }
            catch  
            {
            }
        }

        #endregion

    }
}
