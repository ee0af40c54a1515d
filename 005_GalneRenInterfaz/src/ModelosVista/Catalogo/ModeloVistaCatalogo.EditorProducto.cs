/*
 * Partial view-model logic for the catalog product editor. It covers custom price lists, the
 * special and offer price text boxes, wholesale quantity tiers with a readable counter guide, and
 * the offer warnings. AbrirEditarProductoAsync is the entry point: it refreshes the product from
 * the catalog service, copies it into the Editor* properties, decides whether it may become a
 * recipe, rebuilds the tiers and offer state, recomputes the margin, and then shows the editor.
 * Many values here are computed properties, so each setter or command raises change notifications
 * for the other properties that depend on the same backing values.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Nucleo.Contratos;
using Microsoft.Win32;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo
    {
        /// <summary>
        /// Removes a custom price list from the product being edited. The list's id is queued in
        /// _listasEliminadasParaGuardar, so the deletion is only staged here.
        /// </summary>
        [RelayCommand]
        private void QuitarTarifaPersonalizada(TarifaProductoEditorItem? item)
        {
            if (item == null) return;

            // The list that serves as the branch's main tariff cannot be removed, so the user gets
            // an error toast and nothing changes.
            if (item.EsTarifaSucursalActiva)
            {
                MostrarNotificacion(
                    $"No se puede quitar '{item.NombreLista}' porque es la tarifa principal de esta sucursal.",
                    esError: true
                );
                return;
            }

            TarifasPersonalizadasProducto.Remove(item);
            _listasEliminadasParaGuardar.Add(item.ListaId);

            // Puts the list back among those that can be assigned. The Any check prevents a second
            // copy when the list is already offered there.
            var lp = _todasLasListasNegocio.FirstOrDefault(l => l.ListaId == item.ListaId);
            if (lp != null && !ListasPreciosDisponiblesParaAsignar.Any(x => x.ListaId == lp.ListaId))
            {
                ListasPreciosDisponiblesParaAsignar.Add(lp);
            }

            // The collections changed without any property setter running, so the visibility flags
            // bound to them have to be raised by hand.
            NotificarCambiosTarifasPersonalizadas();
        }

        /// <summary>
        /// These three properties are computed from the custom-list collections. Call this after
        /// any add or remove so the bound sections refresh.
        /// </summary>
        private void NotificarCambiosTarifasPersonalizadas()
        {
            OnPropertyChanged(nameof(TieneTarifasPersonalizadas));
            OnPropertyChanged(nameof(HayListasDisponiblesParaAsignar));
            OnPropertyChanged(nameof(MuestraSeccionListasPrecios));
        }
        /// <summary>
        /// Text wrapper over the nullable special price. It always displays two decimals with a
        /// dot, for example 12.5 becomes "12.50". A null price shows as empty.
        /// </summary>
        public string EditorPrecioEspecialTexto
        {
            get => EditorPrecioEspecial.HasValue
                ? EditorPrecioEspecial.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            set
            {
                // Blank input clears the special price. Text that fails both parses leaves the
                // previous value untouched.
                if (string.IsNullOrWhiteSpace(value))
                {
                    EditorPrecioEspecial = null;
                }
                else if (decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dec))
                {
                    EditorPrecioEspecial = dec;
                }
                else if (decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), out dec))
                {
                    EditorPrecioEspecial = dec;
                }

                // This is raised even when parsing fails, so the bound box re-reads and shows the
                // last valid stored price.
                OnPropertyChanged(nameof(EditorPrecioEspecialTexto));
            }
        }

        /// <summary>
        /// Margin over the selling price, rounded to one decimal. For example, a special price of
        /// 120 with a cost of 90 gives (120 − 90) / 120 × 100 = 25.0. A missing or non-positive
        /// price returns 0, which avoids dividing by zero. A cost above the price gives a negative
        /// result.
        /// </summary>
        public decimal EditorMargenEspecialPorcentaje
        {
            get
            {
                if (!EditorPrecioEspecial.HasValue || EditorPrecioEspecial.Value <= 0) return 0m;
                return Math.Round(((EditorPrecioEspecial.Value - EditorPrecioCosto) / EditorPrecioEspecial.Value) * 100m, 1);
            }
        }
        /// <summary>
        /// Text wrapper over the wholesale minimum quantity. Zero displays as empty, so blank and 0
        /// mean the same thing.
        /// </summary>
        public string EditorMinimoMayoreoTexto
        {
            get => EditorMinimoMayoreo > 0 ? EditorMinimoMayoreo.ToString() : string.Empty;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    EditorMinimoMayoreo = 0;
                }
                else if (int.TryParse(value.Trim(), out var entero))
                {
                    EditorMinimoMayoreo = entero >= 0 ? entero : 0;
                }
                OnPropertyChanged(nameof(EditorMinimoMayoreoTexto));
            }
        }

        /// <summary>
        /// Adds a wholesale tier with a suggested quantity and price. It passes
        /// ActualizarGuiaEscalasMayoreo to the new row as a callback.
        /// </summary>
        [RelayCommand]
        private void AgregarEscalaMayoreo()
        {
            // Calculamos una cantidad sugerida (3 la primera vez; después 6, 12 y luego +6 incrementales)
            int cantidadSugerida = 3;
            if (EscalasMayoreoEditor.Count > 0)
            {
                int ultimaCantidad = EscalasMayoreoEditor.Max(e => e.CantidadMinima);
                // The step is based on the largest existing minimum. Tracing it: no tiers gives 3,
                // a maximum of 3 gives 6, 6 gives 12, 12 gives 18, and 18 gives 24.
                cantidadSugerida = ultimaCantidad >= 12 ? ultimaCantidad + 6 : ultimaCantidad >= 6 ? 12 : 6;
            }

            // Precio sugerido: descuento del 10% sobre el precio de venta
            decimal precioSugerido = 0m;
            if (EditorPrecioVenta > 0)
            {
                // With a sale price of 100 this suggests 90.00. If the sale price is zero or
                // negative, the suggestion stays at 0.
                precioSugerido = Math.Max(0m, Math.Round(EditorPrecioVenta * 0.90m, 2));
            }

            // Si ya existe una escala previa, proponemos bajar un poco más respecto a la última escala creada
            if (EscalasMayoreoEditor.Count > 0)
            {
                // The reference tier is the one with the highest minimum quantity. If it has a
                // positive price, its price times 0.95 replaces the suggestion from the sale
                // price. For example, 90.00 becomes 85.50.
                var ultimaEscala = EscalasMayoreoEditor.OrderBy(e => e.CantidadMinima).Last();
                if (ultimaEscala.PrecioUnitario > 0)
                {
                    precioSugerido = Math.Max(0m, Math.Round(ultimaEscala.PrecioUnitario * 0.95m, 2));
                }
            }

            var nuevaEscala = new EscalaMayoreoItemVM(ActualizarGuiaEscalasMayoreo, cantidadSugerida, precioSugerido);
            EscalasMayoreoEditor.Add(nuevaEscala);
            // The guide is rebuilt explicitly because adding to the collection does not trigger
            // the row callback.
            ActualizarGuiaEscalasMayoreo();
        }

        [RelayCommand]
        private void EliminarEscalaMayoreo(EscalaMayoreoItemVM? escala)
        {
            // The Contains check ignores null or foreign rows, so a stale command parameter does
            // not rebuild the guide.
            if (escala != null && EscalasMayoreoEditor.Contains(escala))
            {
                EscalasMayoreoEditor.Remove(escala);
                ActualizarGuiaEscalasMayoreo();
            }
        }

        /// <summary>
        /// Builds the multi-line text that tells the cashier which unit price applies for each
        /// quantity range. The text is empty when multiple tiers are disabled or there are none.
        /// </summary>
        public void ActualizarGuiaEscalasMayoreo()
        {
            if (!TieneEscalasMayoreoMultiples || EscalasMayoreoEditor.Count == 0)
            {
                GuiaEscalasMayoreoTexto = string.Empty;
                return;
            }

            // Only tiers with a minimum above 1 and a positive price are shown, ordered by
            // quantity. Incomplete rows therefore drop out of the preview instead of producing odd
            // ranges.
            var escalasOrdenadas = EscalasMayoreoEditor
                .Where(e => e.CantidadMinima > 1 && e.PrecioUnitario > 0)
                .OrderBy(e => e.CantidadMinima)
                .ToList();

            if (escalasOrdenadas.Count == 0)
            {
                GuiaEscalasMayoreoTexto = "ℹ️ Configura al menos un precio por cantidad para previsualizar cómo se cobrará en mostrador.";
                return;
            }

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("Guía de cobro en mostrador según piezas vendidas:");

            // Quantities below the first tier are charged at the regular price. A first tier at 2
            // yields a single "1 pieza" line, and a first tier at 5 yields "De 1 a 4 piezas".
            var primeraEscala = escalasOrdenadas[0].CantidadMinima;
            if (primeraEscala > 1)
            {
                var precioRegularStr = EditorPrecioVenta > 0
                    ? EditorPrecioVenta.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                    : "Precio regular";

                if (primeraEscala == 2)
                {
                    sb.AppendLine($"  • 1 pieza: se cobrará a precio normal ({precioRegularStr})");
                }
                else
                {
                    sb.AppendLine($"  • De 1 a {primeraEscala - 1} piezas: se cobrará a precio normal ({precioRegularStr} c/u)");
                }
            }

            for (int i = 0; i < escalasOrdenadas.Count; i++)
            {
                var escala = escalasOrdenadas[i];
                var precioStr = escala.PrecioUnitario.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
                // The discount is relative to the regular sale price. A tier at 90 against a price
                // of 100 gives 1 − 0.9 = 0.10, shown as "(-10.0%)". It is omitted when the tier
                // price is not lower than the regular price.
                var descuentoPctStr = EditorPrecioVenta > escala.PrecioUnitario && EditorPrecioVenta > 0
                    ? $" (-{Math.Round(((decimal.One - (escala.PrecioUnitario / EditorPrecioVenta)) * 100m), 1)}%)"
                    : "";

                // Every tier except the last ends one unit before the next tier's minimum. With
                // tiers at 3 and 6, the first line reads "De 3 a 5 piezas".
                if (i < escalasOrdenadas.Count - 1)
                {
                    var siguienteCantidadMinima = escalasOrdenadas[i + 1].CantidadMinima;
                    var cantidadFinTramo = siguienteCantidadMinima - 1;

                    // A range of exactly one quantity, as with tiers at 3 and 4, is worded as "3
                    // piezas".
                    if (cantidadFinTramo == escala.CantidadMinima)
                    {
                        sb.AppendLine($"  • {escala.CantidadMinima} piezas: se cobrará a {precioStr} c/u{descuentoPctStr}");
                    }
                    else if (cantidadFinTramo > escala.CantidadMinima)
                    {
                        sb.AppendLine($"  • De {escala.CantidadMinima} a {cantidadFinTramo} piezas: se cobrará a {precioStr} c/u{descuentoPctStr}");
                    }
                    else
                    {
                        // The end falls below the start only when two tiers share the same minimum
                        // quantity. Such tiers are flagged as conflicting and show no discount.
                        sb.AppendLine($"  • A partir de {escala.CantidadMinima} piezas: {precioStr} c/u (Conflicto con siguiente precio)");
                    }
                }
                else
                {
                    // The highest tier has no upper bound.
                    sb.AppendLine($"  • A partir de {escala.CantidadMinima} piezas en adelante: se cobrará a {precioStr} c/u{descuentoPctStr}");
                }
            }

            // TrimEnd removes the newline that the last AppendLine leaves behind.
            GuiaEscalasMayoreoTexto = sb.ToString().TrimEnd();
        }
        /// <summary>
        /// Text wrapper over the nullable offer price. Zero or null displays as empty.
        /// </summary>
        public string EditorPrecioOfertaTexto
        {
            get => EditorPrecioOferta.HasValue && EditorPrecioOferta.Value > 0
                ? EditorPrecioOferta.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)
                : string.Empty;
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    EditorPrecioOferta = null;
                }
                else if (decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var dec))
                {
                    // A zero or negative offer is stored as null, meaning no offer, rather than as
                    // a free price.
                    EditorPrecioOferta = dec > 0 ? dec : null;
                }
                else if (decimal.TryParse(value.Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.GetCultureInfo("es-MX"), out dec))
                {
                    EditorPrecioOferta = dec > 0 ? dec : null;
                }

                // The offer flags and warning texts are computed from EditorPrecioOferta. They
                // must be re-raised here, or the warnings would stay stale after typing.
                OnPropertyChanged(nameof(EditorPrecioOfertaTexto));
                OnPropertyChanged(nameof(EditorTieneOfertaActiva));
                OnPropertyChanged(nameof(TieneDatosOferta));
                NotificarValidacionOferta();
            }
        }

        /// <summary>
        /// An offer counts as active only with a positive price and valid dates. The date check is
        /// delegated to ManejadorFechasGalneRen.EstaOfertaVigente.
        /// </summary>
        public bool EditorTieneOfertaActiva =>
            EditorPrecioOferta.HasValue &&
            EditorPrecioOferta.Value > 0 &&
            ManejadorFechasGalneRen.EstaOfertaVigente(EditorOfertaDesde, EditorOfertaHasta);

        /// <summary>
        /// This is true when any part of an offer has been entered, even a date alone without a
        /// price.
        /// </summary>
        public bool TieneDatosOferta => (EditorPrecioOferta.HasValue && EditorPrecioOferta.Value > 0) || EditorOfertaDesde.HasValue || EditorOfertaHasta.HasValue;

        /// <summary>
        /// The warning requires a known positive cost. Products with cost 0 never trigger it.
        /// </summary>
        public bool EditorOfertaTieneMargenNegativo =>
            EditorPrecioOferta.HasValue && EditorPrecioOferta.Value > 0 && EditorPrecioCosto > 0 &&
            EditorPrecioOferta.Value < EditorPrecioCosto;

        /// <summary>
        /// Builds the below-cost warning. For example, an offer of 80 against a cost of 90 reports
        /// $10.00 below cost per unit. If EditorUnidad is blank, "unidad" is used as the unit word.
        /// </summary>
        public string EditorOfertaMargenNegativoTexto
        {
            get
            {
                if (!EditorOfertaTieneMargenNegativo || !EditorPrecioOferta.HasValue) return string.Empty;
                var diferenciaPerdida = EditorPrecioCosto - EditorPrecioOferta.Value;
                var unidad = string.IsNullOrWhiteSpace(EditorUnidad) ? "unidad" : EditorUnidad.Trim();
                return $"El precio de oferta ({EditorPrecioOferta.Value.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}) es menor que su costo ({EditorPrecioCosto.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}). Estarías cobrando {diferenciaPerdida.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))} por debajo de lo que cuesta cada {unidad}. Si se trata de una oferta de liquidación o remate, puedes guardarlo con tranquilidad.";
            }
        }

        /// <summary>
        /// Flags an offer that does not undercut the regular price, such as an offer of 100 against
        /// a regular price of 100. A sale price of 0 disables the check.
        /// </summary>
        public bool EditorOfertaMayorOIgualAlRegular =>
            EditorPrecioOferta.HasValue && EditorPrecioOferta.Value > 0 && EditorPrecioVenta > 0 &&
            EditorPrecioOferta.Value >= EditorPrecioVenta;

        public string EditorOfertaMayorOIgualAlRegularTexto
        {
            get
            {
                if (!EditorOfertaMayorOIgualAlRegular || !EditorPrecioOferta.HasValue) return string.Empty;
                return $"El precio de oferta ({EditorPrecioOferta.Value.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}) es mayor o igual al precio regular ({EditorPrecioVenta.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}). Normalmente una oferta debe tener un precio menor para incentivar la venta.";
            }
        }

        /// <summary>
        /// Raises change notifications for the two warning flags and their texts together. Call it
        /// whenever the offer, cost or sale price may have changed.
        /// </summary>
        private void NotificarValidacionOferta()
        {
            OnPropertyChanged(nameof(EditorOfertaTieneMargenNegativo));
            OnPropertyChanged(nameof(EditorOfertaMargenNegativoTexto));
            OnPropertyChanged(nameof(EditorOfertaMayorOIgualAlRegular));
            OnPropertyChanged(nameof(EditorOfertaMayorOIgualAlRegularTexto));
        }

        /// <summary>
        /// Clears the offer price and both dates. It then raises the same notifications as the text
        /// setter, since the text, flags and warnings all derive from these fields.
        /// </summary>
        [RelayCommand]
        private void LimpiarOferta()
        {
            EditorPrecioOferta = null;
            EditorOfertaDesde = null;
            EditorOfertaHasta = null;
            OnPropertyChanged(nameof(EditorPrecioOfertaTexto));
            OnPropertyChanged(nameof(EditorTieneOfertaActiva));
            OnPropertyChanged(nameof(TieneDatosOferta));
            NotificarValidacionOferta();
        }


        /// <summary>
        /// Checks the file system on every read, so a path whose file has been deleted reports no
        /// image.
        /// </summary>
        public bool EditorTieneImagen =>
            !string.IsNullOrWhiteSpace(EditorImagenPath) && System.IO.File.Exists(EditorImagenPath);
        /// <summary>
        /// The tab index arrives as an object from the view. ToString plus TryParse accepts both an
        /// integer and a numeric string, and anything else leaves the current tab.
        /// </summary>
        [RelayCommand]
        private void SeleccionarPestanaEditor(object? parametro)
        {
            if (parametro != null && int.TryParse(parametro.ToString(), out var indice))
            {
                PestanaEditorActiva = indice;
            }
        }

        /// <summary>
        /// Opens the editor for an existing product. The permission check comes first, then the
        /// reserved-record check, then units are loaded if none exist yet.
        /// </summary>
        [RelayCommand]
        private async Task AbrirEditarProductoAsync(DtoProductoCatalogo? producto)
        {
            if (producto == null) return;
            if (!PermisoEditarProducto)
            {
                MostrarNotificacion("[AVISO] No cuentas con permisos para editar productos del catálogo.", esError: true);
                return;
            }

            // The product with id "prod_comun", or any product with PuedeEditar false, is refused.
            if (producto.ProductoId == "prod_comun" || !producto.PuedeEditar)
            {
                MostrarNotificacion("[AVISO] El 'Articulo Comun' es un registro reservado del sistema para ventas libres en caja y no puede editarse.", esError: true);
                return;
            }

            if (!UnidadesMedida.Any()) await CargarUnidadesAsync();

            try
            {
                // Fetches the full product for the selected branch, falling back to the session's
                // branch. On failure or empty data, the DTO received from the list is used
                // instead.
                var resultadoDetalle = await _servicioCatalogo.ObtenerProductoPorIdAsync(
                    producto.ProductoId,
                    SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId);

                if (resultadoDetalle.IsExito && resultadoDetalle.Datos != null)
                {
                    producto = resultadoDetalle.Datos;
                }
            }
            catch (Exception ex)
            {
                // An exception only logs a warning. Editing continues with the list DTO rather
                // than aborting.
                Serilog.Log.Warning(ex, "No se pudo refrescar el producto {ProductoId} antes de editarlo", producto.ProductoId);
            }

            // The flag stays raised while the fields are copied and is cleared in finally, even if
            // loading throws.
            _sincronizandoCostoEmpaque = true;

            try
            {
                ProductoSeleccionado = producto;
                EditorEsNuevo = false;
                EditorProductoId = producto.ProductoId;

                // Containers are loaded on first use. Later openings only refresh the
                // already-loaded set.
                if (_todosLosEnvases.Count == 0)
                {
                    await CargarEnvasesDisponiblesAsync();
                }
                else
                {
                    RefrescarEnvasesDisponibles();
                }

                EditorNombre = producto.Nombre;
                EditorDescripcion = producto.Descripcion;
                EditorCodigoBarras = producto.CodigoBarras;
                EditorCodigoInterno = producto.CodigoInterno;
                EditorCategoriaId = producto.CategoriaId;
                EditorMarcaId = producto.MarcaId;
                EditorProveedorId = producto.ProveedorId;
                EditorUnidadId = producto.UnidadId;
                EditorUnidad = producto.Unidad;
                // The unit is matched first by id, then by its key, then by its name, both
                // compared case-insensitively. The first hit normalizes EditorUnidadId and the
                // displayed unit, preferring the key over the name.
                EditorUnidadSeleccionada = UnidadesMedida.FirstOrDefault(u => u.UnidadId == producto.UnidadId)
                    ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, producto.Unidad, StringComparison.OrdinalIgnoreCase))
                    ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Nombre, producto.Unidad, StringComparison.OrdinalIgnoreCase));

                if (EditorUnidadSeleccionada != null)
                {
                    EditorUnidadId = EditorUnidadSeleccionada.UnidadId;
                    EditorUnidad = string.IsNullOrWhiteSpace(EditorUnidadSeleccionada.Clave)
                        ? EditorUnidadSeleccionada.Nombre
                        : EditorUnidadSeleccionada.Clave;
                }

                EditorEsGranel = producto.EsGranel;

                // These _…Original fields record the values as loaded. When no unit matched, the
                // original unit falls back to the product's text, or "Pieza" if that is blank.
                _esGranelOriginal = producto.EsGranel;
                _unidadMedidaOriginal = EditorUnidadSeleccionada?.Nombre
                    ?? (!string.IsNullOrWhiteSpace(producto.Unidad) ? producto.Unidad : "Pieza");

                // Packaging counts as enabled if any packaging data exists. That means a quantity
                // above 1, a positive package price, a package barcode or a purchase package name.
                EditorHabilitarEmpaque = producto.CantidadPorEmpaque > 1.0m ||
                                        (producto.PrecioEmpaque.HasValue && producto.PrecioEmpaque.Value > 0) ||
                                        !string.IsNullOrWhiteSpace(producto.CodigoBarrasEmpaque) ||
                                        !string.IsNullOrWhiteSpace(producto.EmpaqueCompra);

                _empaqueHabilitadoOriginal = EditorHabilitarEmpaque;
                EditorEmpaqueCompra = producto.EmpaqueCompra ?? string.Empty;
                _empaqueTipoOriginal = !string.IsNullOrWhiteSpace(producto.EmpaqueCompra)
                    ? producto.EmpaqueCompra
                    : "Empaque";

                // A quantity of zero or less is treated as 1, so the package cost below is never
                // zeroed by bad data.
                EditorCantidadPorEmpaque = producto.CantidadPorEmpaque > 0 ? producto.CantidadPorEmpaque : 1.0m;
                _empaqueCantidadOriginal = EditorCantidadPorEmpaque;
                EditorCodigoBarrasEmpaque = producto.CodigoBarrasEmpaque;
                EditorPermiteVentaEmpaque = producto.PermiteVentaEmpaque;
                _empaquePermiteVentaOriginal = producto.PermiteVentaEmpaque;
                EditorPrecioEmpaque = producto.PrecioEmpaque;

                EditorPrecioCosto = producto.PrecioCosto;

                EditorPrecioVenta = producto.PrecioVenta;
                // Cost per package is unit cost times quantity. For example, 12.50 × 12 = 150.00.
                EditorCostoPorEmpaque = Math.Round(producto.PrecioCosto * EditorCantidadPorEmpaque, 2);
                // A stored positive sale price counts as set by hand.
                _precioVentaModificadoManualmente = producto.PrecioVenta > 0;

                EditorEsServicio = producto.EsServicio;
                EditorEsFavorito = producto.EsFavorito;
                EditorEsCompuesto = producto.EsCompuesto;
                EditorEsEnvase = producto.EsEnvase;
                EditorEsRetornable = producto.EsRetornable;
                EditorEnvaseProductoId = producto.EnvaseProductoId;

                EditorActivo = producto.Activo;
                EditorDisponibleParaVenta = producto.DisponibleParaVenta;
                EditorStockActual = producto.StockActual;
                EditorStockFormato = producto.StockFormato;

                // The sales tax falls back to the default tax, then to the first available one.
                // The purchase tax follows the same chain but is always null for compound
                // products.
                EditorImpuestoVentaId = producto.ImpuestoVentaId ?? ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado)?.ImpuestoId ?? ImpuestosDisponibles.FirstOrDefault()?.ImpuestoId;
                EditorImpuestoCompraId = producto.EsCompuesto ? null : producto.ImpuestoCompraId ?? ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado)?.ImpuestoId ?? ImpuestosDisponibles.FirstOrDefault()?.ImpuestoId;
                EditorImpuestoIepsId = producto.ImpuestoIepsId;
                // Blank fiscal codes receive fixed defaults. The unit code prefers the matched
                // unit's own code before the fixed default.
                EditorClaveProdServSat = string.IsNullOrWhiteSpace(producto.ClaveProdServSat) ? "01010101" : producto.ClaveProdServSat;
                EditorObjetoImpuestoSat = string.IsNullOrWhiteSpace(producto.ObjetoImpuestoSat) ? "02" : producto.ObjetoImpuestoSat;
                EditorClaveUnidadSat = !string.IsNullOrWhiteSpace(producto.ClaveUnidadSat) ? producto.ClaveUnidadSat : (EditorUnidadSeleccionada?.ClaveSat ?? "H87");

                EditorPoliticaStock = producto.PoliticaStock;
                EditorStockMinimo = producto.StockMinimo;
                EditorStockMaximo = producto.StockMaximo;
                EditorUbicacion = producto.Ubicacion;
                EditorPrecioMayoreo = producto.PrecioMayoreo;
                EditorMinimoMayoreo = producto.MinimoMayoreo;
            }
            finally
            {
                _sincronizandoCostoEmpaque = false;
            }

            OnPropertyChanged(nameof(EditorTieneEmpaqueMultiple));
            OnPropertyChanged(nameof(EditorMuestraPrecioEmpaque));
            NotificarPropiedadesEmpaque();
            SincronizarOpcionesTipoEmpaque();
            OnPropertyChanged(nameof(ResumenPoliticaStockTexto));
            OnPropertyChanged(nameof(EditorMuestraControlStock));

            // The margin is computed into the backing field and then raised, using the configured
            // calculation method.
            _editorMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(
                EditorPrecioCosto,
                EditorPrecioVenta,
                MetodoCalculoMargenActivo
            );
            OnPropertyChanged(nameof(EditorMargen));
            OnPropertyChanged(nameof(EditorMargenPorcentaje));
            OnPropertyChanged(nameof(EditorGananciaEstimada));
            OnPropertyChanged(nameof(EditorGananciaTexto));


            // Compound products may always stay compound. Their theoretical recipe cost is
            // calculated and becomes the cost only if no cost was stored.
            if (producto.EsCompuesto)
            {
                PuedeConvertirACompuesto = true;
                TieneBloqueoCompuesto = false;
                MotivoBloqueoCompuesto = string.Empty;

                if (_servicioProductoCompuesto != null)
                {
                    if (!GruposOpcionesDisponibles.Any())
                    {
                        await CargarGruposOpcionesDisponiblesAsync();
                    }

                    var costoTeorico = await CalcularCostoRecetaPreviewAsync(producto.ProductoId);
                    CostoRecetaCalculado = costoTeorico;

                    if (costoTeorico > 0 && EditorPrecioCosto <= 0)
                    {
                        EditorPrecioCosto = costoTeorico;
                    }
                }
            }
            else
            {
                // A plain product is blocked from becoming a recipe if it has stock, or if the
                // history query succeeds and reports history. If the query fails, only stock
                // decides.
                var historialDto = await _servicioCatalogo.ProductoTieneHistorialOperativoAsync(producto.ProductoId);
                if ((historialDto.IsExito && historialDto.Datos) || producto.StockActual > 0)
                {
                    PuedeConvertirACompuesto = false;
                    TieneBloqueoCompuesto = true;
                    MotivoBloqueoCompuesto = "Este artículo no puede convertirse a receta porque ya cuenta con historial operativo registrado (stock físico, compras a proveedor, ventas o inventario). Las recetas solo aplican para artículos sin movimientos o creados directamente como recetas.";
                }
                else
                {
                    PuedeConvertirACompuesto = true;
                    TieneBloqueoCompuesto = false;
                    MotivoBloqueoCompuesto = string.Empty;
                }
            }

            // Tiers are rebuilt from the product, keeping each EscalaId. The same guide callback
            // is passed as in AgregarEscalaMayoreo.
            EscalasMayoreoEditor.Clear();
            if (producto.TieneEscalasMayoreo)
            {
                TieneEscalasMayoreoMultiples = true;
                foreach (var e in producto.EscalasMayoreo)
                {
                    EscalasMayoreoEditor.Add(new EscalaMayoreoItemVM(ActualizarGuiaEscalasMayoreo, e.CantidadMinima, e.PrecioUnitario)
                    {
                        EscalaId = e.EscalaId
                    });
                }
                ActualizarGuiaEscalasMayoreo();
            }
            else
            {
                TieneEscalasMayoreoMultiples = false;
                GuiaEscalasMayoreoTexto = string.Empty;
            }

            EditorPrecioOferta = producto.PrecioOferta;
            EditorOfertaDesde = producto.OfertaDesde;
            EditorOfertaHasta = producto.OfertaHasta;

            // Branch replication of the offer always starts unchecked for each product opened.
            ReplicarOfertaATodasLasSucursales = false;
            SincronizarSucursalesOferta();

            OnPropertyChanged(nameof(EditorPrecioMayoreoTexto));
            OnPropertyChanged(nameof(EditorMinimoMayoreoTexto));
            OnPropertyChanged(nameof(EditorPrecioOfertaTexto));
            OnPropertyChanged(nameof(EditorTieneOfertaActiva));
            // Image state is reset before the stored image path is resolved. The previous path is
            // remembered in _editorImagenAnteriorPath.
            EditorImagenPath = null;
            _editorImagenBytesParaGuardar = null;
            _editorImagenFueModificada = false;
            _editorImagenAnteriorPath = producto.ImagenPath;

            ResolverImagenEditorAsync(producto.ImagenPath);

            // Custom price lists load in the background. The editor opens without waiting for
            // them.
            _ = CargarTarifasPersonalizadasParaProductoAsync(producto.ProductoId);
            EditorTieneError = false;
            EditorMensajeError = string.Empty;
            // Each opening starts on the first tab with errors cleared and fiscal options
            // collapsed.
            PestanaEditorActiva = 0;

            MostrarOpcionesFiscales = false;
            OnPropertyChanged(nameof(ResumenImpuestosTexto));

            // The margin is computed again because the recipe branch above may have replaced
            // EditorPrecioCosto after the first calculation.
            _editorMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(
                EditorPrecioCosto,
                EditorPrecioVenta,
                MetodoCalculoMargenActivo
            );
            OnPropertyChanged(nameof(EditorMargen));
            OnPropertyChanged(nameof(EditorMargenPorcentaje));
            OnPropertyChanged(nameof(EditorGananciaEstimada));
            OnPropertyChanged(nameof(EditorGananciaTexto));
            OnPropertyChanged(nameof(EditorTieneMargenNegativo));
            NotificarValidacionOferta();
            // The editor is shown only after all fields, tiers and flags are in place.
            MostrarEditor = true;
        }
    }
}
