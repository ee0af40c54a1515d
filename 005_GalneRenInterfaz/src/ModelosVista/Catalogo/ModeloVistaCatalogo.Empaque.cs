/*
 * Partial view-model logic for a product editor's packaging, tax and price-list sections. A new
 * packaging type is persisted through the catalog service before it enters the local options.
 * Per-unit cost and price texts are derived from the package quantity. Package cost is kept in
 * step with unit cost under a re-entrancy flag. Tax rates are resolved from ImpuestosDisponibles
 * for cost and sale breakdowns and for commands that add tax to cost. Tariff rows are linked back
 * to EditorPrecioVenta through a guarded callback.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    /// <summary>
    /// Lógica de empaques, resúmenes de compra/venta y tarifas para el catálogo de productos.
    /// </summary>
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Persists the name from the modal through the catalog service. Local options and
        /// selection change only after success. An unsuccessful result or an exception is logged
        /// and notified, then the method returns with the modal still open and the typed text kept.
        /// </summary>
        [RelayCommand]
        public async Task GuardarNuevoEmpaqueAsync()
        {
            if (string.IsNullOrWhiteSpace(NuevoEmpaqueNombre))
            {
                MostrarNotificacion("Escribe el nombre del tipo de empaque", esError: true);
                return;
            }

            // The trimmed name is used for saving, the duplicate check and the selection, so "
            // Caja " is saved and selected as "Caja".
            var nombre = NuevoEmpaqueNombre.Trim();

            try
            {
                var resultado = await _servicioCatalogo.GuardarTipoEmpaqueAsync(nombre);

                if (!resultado.IsExito)
                {
                    Serilog.Log.Warning("No se pudo persistir el empaque en el catálogo: {Mensaje}", resultado.Mensaje);
                    MostrarNotificacion("[ERROR] No se guardó el empaque: " + resultado.Mensaje, esError: true);
                    return;
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error al persistir tipo de empaque a través de IServicioCatalogo.");
                MostrarNotificacion("[ERROR] No se pudo guardar el tipo de empaque.", esError: true);
                return;
            }

            // Si el empaque aún no estaba en la lista local, añadirlo
            if (!OpcionesTipoEmpaque.Any(o => o.Equals(nombre, StringComparison.OrdinalIgnoreCase)))
                OpcionesTipoEmpaque.Add(nombre);

            // The saved name becomes the purchase packaging, and the modal is reset only on this
            // success path.
            EditorEmpaqueCompra     = nombre;
            MostrarModalNuevoEmpaque = false;
            NuevoEmpaqueNombre      = string.Empty;
            MostrarNotificacion($"Empaque '{nombre}' guardado correctamente");
        }

        // ── Propiedades calculadas de empaque para la UI ───────────────────────

        /// <summary>True cuando el empaque seleccionado tiene cantidad mayor a 1 (compra ≠ venta).</summary>
        public bool EditorTieneEmpaqueMultiple =>
            EditorCantidadPorEmpaque > 1.0m;

        /// <summary>True cuando el empaque está habilitado y se permite venderlo cerrado.</summary>
        public bool EditorMuestraPrecioEmpaque =>
            EditorHabilitarEmpaque && EditorPermiteVentaEmpaque;

        /// <summary>
        /// Rounds up to the next multiple of 0.50 by doubling, taking the ceiling and halving. For
        /// example, 8.3333 becomes ceiling(16.67)=17, then 8.50. A value of 12.50 stays 12.50.
        /// </summary>
        private static decimal RedondearAPrecioComercial(decimal precio)
        {
            // Redondea siempre hacia arriba al 0.50 cerrado comercial
            return Math.Ceiling(precio * 2m) / 2m;
        }

        /// <summary>
        /// Divides package cost by quantity and rounds to two decimals with Math.Round's default
        /// to-even midpoint rule. For example, 150 / 12 = 12.50 and shows as "(12.50
        /// currency/unit)" in the current culture. Returns empty when either value is zero or
        /// negative, which also avoids dividing by zero.
        /// </summary>
        public string CostoUnitarioCalculadoTexto
        {
            get
            {
                if (EditorCantidadPorEmpaque > 0 && EditorCostoPorEmpaque > 0)
                {
                    var unitario = Math.Round(EditorCostoPorEmpaque / EditorCantidadPorEmpaque, 2);
                    return $"({unitario:C2}/{EditorUnidad})";
                }
                return string.Empty;
            }
        }
        /// <summary>
        /// Divides the package sale price by quantity and rounds it up with
        /// RedondearAPrecioComercial. For example, 100 / 12 = 8.33 shows as 8.50. Returns empty
        /// when quantity is not positive or the price is null or not positive.
        /// </summary>
        public string PrecioVentaCalculadoTexto
        {
            get
            {
                if (EditorCantidadPorEmpaque > 0 && EditorPrecioEmpaque.HasValue && EditorPrecioEmpaque.Value > 0)
                {
                    var unitario = RedondearAPrecioComercial(EditorPrecioEmpaque.Value / EditorCantidadPorEmpaque);
                    return $"({unitario:C2}/{EditorUnidad})";
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// Texto legible del resumen de compra/venta según la configuración actual.
        /// </summary>
        public string ResumenEmpaqueTexto
        {
            get
            {
                // A quantity of 1 or less, including zero, is treated as buying and selling in the
                // same unit.
                if (!EditorTieneEmpaqueMultiple)
                    return "Se compra y se vende en la misma unidad.";

                var empaque = string.IsNullOrWhiteSpace(EditorEmpaqueCompra)
                    ? "Empaque"
                    : EditorEmpaqueCompra.Trim();

                // The 0.### format shows up to three decimals and drops trailing zeros, so 12.500
                // prints as 12.
                var texto = $"1 {empaque} = {EditorCantidadPorEmpaque:0.###} {EditorUnidad}.";

                if (EditorCostoPorEmpaque > 0)
                    texto += $" Costo por {empaque}: {EditorCostoPorEmpaque:C2} ({EditorPrecioCosto:C2}/{EditorUnidad}).";

                if (EditorPermiteVentaEmpaque && EditorPrecioEmpaque.HasValue && EditorPrecioEmpaque.Value > 0)
                {
                    // Here the unit price uses plain two-decimal rounding, so 100 / 12 reads 8.33
                    // in this summary, while PrecioVentaCalculadoTexto shows 8.50.
                    var unitario = EditorCantidadPorEmpaque > 0
                        ? Math.Round(EditorPrecioEmpaque.Value / EditorCantidadPorEmpaque, 2) : 0m;
                    texto += $" Venta {empaque} cerrado: {EditorPrecioEmpaque.Value:C2} ({unitario:C2}/{EditorUnidad}).";
                }
                else
                {
                    // Reached both when package sale is off and when no positive package price is
                    // set; both cases read as disabled.
                    texto += $" Venta de {empaque} cerrado en mostrador: Desactivada (solo se vende por {EditorUnidad}).";
                }

                return texto;
            }
        }

        /// <summary>
        /// Sets package cost to unit cost times quantity, rounded to two decimals; for example,
        /// 2.50 × 12 = 30.00. With a quantity of zero or less, it copies the unit cost. The flag
        /// makes a nested call return at once while the assignment runs, so a change handler that
        /// calls back in cannot loop. The finally block clears the flag even if the setter throws.
        /// </summary>
        public void ActualizarCostoPorEmpaqueDesdeUnitario()
        {
            if (_sincronizandoCostoEmpaque)
                return;

            _sincronizandoCostoEmpaque = true;

            try
            {
                if (EditorCantidadPorEmpaque > 0)
                {
                    EditorCostoPorEmpaque = Math.Round(EditorPrecioCosto * EditorCantidadPorEmpaque, 2);
                }
                else
                {
                    EditorCostoPorEmpaque = EditorPrecioCosto;
                }
            }
            finally
            {
                _sincronizandoCostoEmpaque = false;
            }

            // Notifies after the flag is cleared, so listeners see the finished value.
            NotificarPropiedadesEmpaque();
        }

        /// <summary>
        /// These are computed getters with no backing field, so bindings refresh only when
        /// notified. The tax breakdown is included because it reads the same cost fields.
        /// </summary>
        private void NotificarPropiedadesEmpaque()
        {
            OnPropertyChanged(nameof(ResumenEmpaqueTexto));
            OnPropertyChanged(nameof(CostoUnitarioCalculadoTexto));
            OnPropertyChanged(nameof(PrecioVentaCalculadoTexto));
            NotificarDesgloseImpuestosPrecios();
        }

        // ── Envases vinculados ──────────────────────────────────────────
        public void RefrescarEnvasesDisponibles()
        {
            // Rebuilds EnvasesDisponibles from the cached _todosLosEnvases and leaves out the
            // product being edited, so it cannot be linked to itself. With no product id, every
            // cached container is listed. The selection is captured before Clear and reassigned
            // only if the same id is still listed.
            var seleccionado = EditorEnvaseProductoId;
            EnvasesDisponibles.Clear();
            foreach (var e in _todosLosEnvases)
            {
                if (string.IsNullOrEmpty(EditorProductoId) || e.ProductoId != EditorProductoId)
                    EnvasesDisponibles.Add(e);
            }
            // Restaurar selección si sigue visible.
            if (!string.IsNullOrEmpty(seleccionado) && EnvasesDisponibles.Any(e => e.ProductoId == seleccionado))
                EditorEnvaseProductoId = seleccionado;
            // Raised explicitly for the collection property in addition to the collection's own
            // change events.
            OnPropertyChanged(nameof(EnvasesDisponibles));
        }

        public async Task CargarEnvasesDisponiblesAsync()
        {
            try
            {
                // Uses the branch chosen in the editor first and falls back to the session's
                // branch; both may be null.
                var sucursalId = SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId;
                var resultado = await _servicioCatalogo.ListarEnvasesAsync(sucursalId);

                // The cache is replaced only on success with data, so a failed or null result
                // keeps the previous list. Exceptions are logged as warnings and not rethrown.
                if (resultado.IsExito && resultado.Datos != null)
                {
                    _todosLosEnvases.Clear();
                    _todosLosEnvases.AddRange(resultado.Datos);
                    RefrescarEnvasesDisponibles();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Error al cargar envases disponibles para el catalogo");
            }
        }

        // ── Resúmenes legibles: Stock y Fiscal ──────────────────────────────
        public string ResumenPoliticaStockTexto
        {
            get
            {
                // Only values 1 and 2 have their own text; every other value, including 0, is
                // described as following the global setting.
                return EditorPoliticaStock switch
                {
                    1 => "[BLOQUEO] No permitir venta sin stock: Requiere inventario disponible para venderse. Si no hay existencias registradas en la sucursal, el punto de venta impedirá agregarlo al ticket o cobrar.",
                    2 => "[PERMITIDO] Permitir venta sin stock: Se puede vender libremente en cualquier momento, descontando inventario aunque la existencia llegue a cero o números negativos.",
                    _ => "Según configuración general: Aplica la regla global de la tienda configurada en Ajustes -> Ventas (Permitir o prohibir vender sin stock)."
                };
            }
        }

        [RelayCommand]
        private void AlternarOpcionesFiscales()
        {
            // Flips the visibility flag of the fiscal options panel.
            MostrarOpcionesFiscales = !MostrarOpcionesFiscales;
        }

        public string ResumenImpuestosTexto
        {
            get
            {
                // 1. Buscar descripción del impuesto de VENTA
                var ivaVenta = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoVentaId);
                // When no tax matches the sale id, this text shows a fixed "16%" rather than the
                // EsPredeterminado tax used by the rate properties below.
                var tasaVenta = ivaVenta != null ? $"{ivaVenta.Porcentaje:0.##}%" : "16%";

                // 2. Clave SAT de productos
                var claveProd = string.IsNullOrWhiteSpace(EditorClaveProdServSat) ? "01010101" : EditorClaveProdServSat.Trim();
                // Used as stored; a null value interpolates as empty parentheses.
                var unidadSat = EditorClaveUnidadSat;

                // 3. Desglose de IEPS si aplica
                string iepsDesc = string.Empty;
                // IEPS is appended only when an id is set and it matches an entry in
                // ImpuestosDisponibles.
                if (!string.IsNullOrWhiteSpace(EditorImpuestoIepsId))
                {
                    var ieps = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoIepsId);
                    if (ieps != null)
                        iepsDesc = $" + IEPS {ieps.Porcentaje:0.##}%";
                }

                // Composite products return early, so their summary never mentions a purchase
                // rate.
                if (EditorEsCompuesto)
                {
                    return $"IVA {tasaVenta}{iepsDesc} • Sin Compra (Receta) • SAT {claveProd} ({unidadSat})";
                }

                // 4. Impuesto de Compra
                var ivaCompra = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoCompraId);
                var tasaCompra = ivaCompra != null ? $"{ivaCompra.Porcentaje:0.##}%" : "16%";

                // Compares the formatted strings, so 16 and 16.00 both render "16%" and produce
                // the combined label.
                var tasaCompraDescripcion = (tasaVenta == tasaCompra) ? $"IVA {tasaVenta} (Vta/Cmp)" : $"Vta {tasaVenta} • Cmp {tasaCompra}";
                return $"{tasaCompraDescripcion}{iepsDesc} • SAT {claveProd} ({unidadSat})";
            }
        }

        /// <summary>
        /// Returns 0 for composite products and services. Otherwise it uses the purchase IVA
        /// matched by id, then the default tax, then 0, and adds the IEPS rate if one is set. For
        /// example, 16 + 8 = 24.
        /// </summary>
        public decimal TasaImpuestoCompraTotalPorcentaje
        {
            get
            {
                if (EditorEsCompuesto || EditorEsServicio)
                    return 0;

                var iva = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoCompraId)
                          ?? ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado);
                decimal ivaPct = iva?.Porcentaje ?? 0m;

                decimal iepsPct = 0m;
                if (!string.IsNullOrWhiteSpace(EditorImpuestoIepsId))
                {
                    iepsPct = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoIepsId)?.Porcentaje ?? 0m;
                }

                return ivaPct + iepsPct;
            }
        }

        /// <summary>
        /// Uses the same lookup as the purchase rate but does not zero composite products or
        /// services. Blank codes fall back to "IVA". For example, IVA 16 with IEPS 8 yields
        /// "IVA+IEPS 24%", and IEPS alone yields "IEPS 8%".
        /// </summary>
        public string EtiquetaImpuestoCompraCorto
        {
            get
            {
                var iva = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoCompraId)
                          ?? ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado);
                decimal ivaPct = iva?.Porcentaje ?? 0m;
                var ivaCode = string.IsNullOrWhiteSpace(iva?.Codigo) ? "IVA" : iva.Codigo;

                decimal iepsPct = 0m;
                if (!string.IsNullOrWhiteSpace(EditorImpuestoIepsId))
                {
                    iepsPct = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoIepsId)?.Porcentaje ?? 0m;
                }

                if (iepsPct > 0 && ivaPct > 0)
                    return $"{ivaCode}+IEPS {ivaPct + iepsPct:0.##}%";
                if (iepsPct > 0)
                    return $"IEPS {iepsPct:0.##}%";
                return $"{ivaCode} {ivaPct:0.##}%";
            }
        }

        /// <summary>
        /// Gates SumarImpuestoAlCosto; the command returns early when this is false.
        /// </summary>
        public bool PuedeSumarImpuestoAlCosto =>
            EditorPrecioCosto > 0 && TasaImpuestoCompraTotalPorcentaje > 0 && !EditorEsCompuesto && !EditorEsServicio;

        /// <summary>
        /// Previews the exact formula SumarImpuestoAlCosto applies. For example, a cost of 100 at
        /// 16% shows 116.00, with midpoints rounded away from zero.
        /// </summary>
        public string TextoBotonSumarImpuestoCosto
        {
            get
            {
                var tasa = TasaImpuestoCompraTotalPorcentaje;
                var calculado = Math.Round(EditorPrecioCosto * (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
                return $"+ Sumar {EtiquetaImpuestoCompraCorto} ({calculado:C2})";
            }
        }

        public bool TieneDesgloseCostoVisible =>
            EditorPrecioCosto > 0 && !EditorEsServicio;

        /// <summary>
        /// Treats the current cost as tax-inclusive and splits out the base. For example, 116 /
        /// 1.16 gives a base of 100.00 and tax of 16.00. Pressing the add-tax button and then
        /// reading this text returns the old cost as base. The tax amount is clamped at zero.
        /// </summary>
        public string DesgloseCostoImpuestoTexto
        {
            get
            {
                if (EditorPrecioCosto <= 0)
                    return string.Empty;

                var tasa = TasaImpuestoCompraTotalPorcentaje;
                if (tasa > 0 && !EditorEsCompuesto && !EditorEsServicio)
                {
                    var costoBase = Math.Round(EditorPrecioCosto / (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
                    var montoImp = Math.Max(0m, EditorPrecioCosto - costoBase);
                    return $"Incluye imp.: Base {costoBase:C2} + {EtiquetaImpuestoCompraCorto} ({montoImp:C2})";
                }
                return "Costo neto (Exento / 0% impuesto de compra)";
            }
        }

        /// <summary>
        /// Same conditions as for unit cost, but the packaging section must be enabled and the
        /// package cost must be positive.
        /// </summary>
        public bool PuedeSumarImpuestoAlCostoEmpaque =>
            EditorHabilitarEmpaque && EditorCostoPorEmpaque > 0 && TasaImpuestoCompraTotalPorcentaje > 0 && !EditorEsCompuesto && !EditorEsServicio;

        public string TextoBotonSumarImpuestoCostoEmpaque
        {
            get
            {
                var tasa = TasaImpuestoCompraTotalPorcentaje;
                var calculado = Math.Round(EditorCostoPorEmpaque * (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
                return $"+ Sumar {EtiquetaImpuestoCompraCorto} ({calculado:C2})";
            }
        }

        /// <summary>
        /// Object codes "01" and "04" return 0. Unlike the purchase rate, composite products and
        /// services are not zeroed here. The IVA is found by sale id, then the default, and IEPS is
        /// added on top.
        /// </summary>
        public decimal TasaImpuestoVentaTotalPorcentaje
        {
            get
            {
                if (EditorObjetoImpuestoSat == "01" || EditorObjetoImpuestoSat == "04")
                    return 0m;

                var iva = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoVentaId)
                          ?? ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado);
                decimal ivaPct = iva?.Porcentaje ?? 0m;

                decimal iepsPct = 0m;
                if (!string.IsNullOrWhiteSpace(EditorImpuestoIepsId))
                {
                    iepsPct = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoIepsId)?.Porcentaje ?? 0m;
                }

                return ivaPct + iepsPct;
            }
        }

        /// <summary>
        /// Mirrors EtiquetaImpuestoCompraCorto with the sale tax id. It does not check the object
        /// code, so the label can show a rate while the total rate is 0.
        /// </summary>
        public string EtiquetaImpuestoVentaCorto
        {
            get
            {
                var iva = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoVentaId)
                          ?? ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado);
                decimal ivaPct = iva?.Porcentaje ?? 0m;
                var ivaCode = string.IsNullOrWhiteSpace(iva?.Codigo) ? "IVA" : iva.Codigo;

                decimal iepsPct = 0m;
                if (!string.IsNullOrWhiteSpace(EditorImpuestoIepsId))
                {
                    iepsPct = ImpuestosDisponibles.FirstOrDefault(i => i.ImpuestoId == EditorImpuestoIepsId)?.Porcentaje ?? 0m;
                }

                if (iepsPct > 0 && ivaPct > 0)
                    return $"{ivaCode}+IEPS {ivaPct + iepsPct:0.##}%";
                if (iepsPct > 0)
                    return $"IEPS {iepsPct:0.##}%";
                return $"{ivaCode} {ivaPct:0.##}%";
            }
        }

        public bool TieneDesgloseVentaVisible => EditorPrecioVenta > 0;

        /// <summary>
        /// Treats the sale price as tax-inclusive. For example, 58 at 16% gives a base of 50.00 and
        /// tax of 8.00. With a zero total rate, it shows the exempt text instead.
        /// </summary>
        public string DesgloseVentaImpuestoTexto
        {
            get
            {
                if (EditorPrecioVenta <= 0)
                    return string.Empty;

                var tasaTotal = TasaImpuestoVentaTotalPorcentaje;
                if (tasaTotal > 0)
                {
                    var precioBase = Math.Round(EditorPrecioVenta / (1m + (tasaTotal / 100m)), 2, MidpointRounding.AwayFromZero);
                    var montoImp = Math.Max(0m, EditorPrecioVenta - precioBase);
                    return $"CFDI 4.0: Base {precioBase:C2} + {EtiquetaImpuestoVentaCorto} ({montoImp:C2})";
                }
                return "CFDI 4.0: Tasa 0% / Exento de impuestos trasladados";
            }
        }

        /// <summary>
        /// Applies tax on top of the current cost. Each call compounds, so 100 becomes 116.00 and
        /// then 134.56.
        /// </summary>
        [RelayCommand]
        private void SumarImpuestoAlCosto()
        {
            if (!PuedeSumarImpuestoAlCosto) return;
            var tasa = TasaImpuestoCompraTotalPorcentaje;
            EditorPrecioCosto = Math.Round(EditorPrecioCosto * (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Same formula on the package cost. Unit cost is not recomputed here.
        /// </summary>
        [RelayCommand]
        private void SumarImpuestoAlCostoEmpaque()
        {
            if (!PuedeSumarImpuestoAlCostoEmpaque) return;
            var tasa = TasaImpuestoCompraTotalPorcentaje;
            EditorCostoPorEmpaque = Math.Round(EditorCostoPorEmpaque * (1m + (tasa / 100m)), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Every property read by the cost and sale breakdown bindings is notified, because none of
        /// them has a backing field.
        /// </summary>
        private void NotificarDesgloseImpuestosPrecios()
        {
            OnPropertyChanged(nameof(TasaImpuestoCompraTotalPorcentaje));
            OnPropertyChanged(nameof(EtiquetaImpuestoCompraCorto));
            OnPropertyChanged(nameof(PuedeSumarImpuestoAlCosto));
            OnPropertyChanged(nameof(TextoBotonSumarImpuestoCosto));
            OnPropertyChanged(nameof(TieneDesgloseCostoVisible));
            OnPropertyChanged(nameof(DesgloseCostoImpuestoTexto));
            OnPropertyChanged(nameof(PuedeSumarImpuestoAlCostoEmpaque));
            OnPropertyChanged(nameof(TextoBotonSumarImpuestoCostoEmpaque));

            OnPropertyChanged(nameof(TasaImpuestoVentaTotalPorcentaje));
            OnPropertyChanged(nameof(EtiquetaImpuestoVentaCorto));
            OnPropertyChanged(nameof(TieneDesgloseVentaVisible));
            OnPropertyChanged(nameof(DesgloseVentaImpuestoTexto));
        }

        public bool PuedeEditarImpuestoCompra => !EditorEsCompuesto;

        public bool EditorMuestraControlStock => !EditorEsServicio && !EditorEsCompuesto;

        /// <summary>
        /// Always formats with the es-MX culture, while the other C2 texts use the current culture.
        /// </summary>
        public string CostoRecetaCalculadoTexto =>
            CostoRecetaCalculado.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

        [RelayCommand]
        private void SincronizarCostoDesdeReceta()
        {
            // A recipe cost of zero or less leaves the cost untouched and shows no notification.
            if (CostoRecetaCalculado > 0)
            {
                EditorPrecioCosto = CostoRecetaCalculado;
                // Margin properties are raised explicitly because they depend on the new cost.
                OnPropertyChanged(nameof(EditorMargen));
                OnPropertyChanged(nameof(EditorMargenPorcentaje));
                OnPropertyChanged(nameof(EditorTieneMargenNegativo));
                MostrarNotificacion($"Costo de receta ({CostoRecetaCalculadoTexto}) sincronizado.");
            }
        }

        // ── Sincronización tarifa sucursal ↔ EditorPrecioVenta (evita bucles) ─

        private void OnTarifaPersonalizadaPrecioModificado(TarifaProductoEditorItem item)
        {
            // Callback wired as AlCambiarPrecio on each tariff row. A price edited on the branch's
            // default list is copied into EditorPrecioVenta. The flag stops a re-entrant call
            // while that setter runs, so a round trip back into the tariff rows cannot loop.
            if (_sincronizandoTarifas)
                return;

            _sincronizandoTarifas = true;

            try
            {
                // Without a selected branch or a default list id, no tariff is mirrored.
                var idSucursal = SucursalSeleccionada?.ListaPrecioDefaultId;
                if (!string.IsNullOrEmpty(idSucursal) && item.ListaId == idSucursal)
                {
                    // Null and negative prices are ignored; zero is copied.
                    if (item.Precio.HasValue && item.Precio.Value >= 0m)
                    {
                        EditorPrecioVenta = item.Precio.Value;
                    }
                }
            }
            finally
            {
                _sincronizandoTarifas = false;
            }
        }

        // ── Precio mayoreo editable text ─────────────────

        public string EditorPrecioMayoreoTexto
        {
            // Formats two invariant decimals, so 12.5 reads "12.50"; null reads as empty.
            get => EditorPrecioMayoreo.HasValue
                ? EditorPrecioMayoreo.Value.ToString("0.00", CultureInfo.InvariantCulture)
                : string.Empty;
            // Blank text clears the price to null. Otherwise invariant parsing is tried first, and
            // es-MX only if that fails. NumberStyles.Any accepts symbols and separators. Text that
            // fails both parses leaves the previous value unchanged.
            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    EditorPrecioMayoreo = null;
                }
                else if (decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
                         || decimal.TryParse(value.Trim(), NumberStyles.Any, CultureInfo.GetCultureInfo("es-MX"), out d))
                {
                    EditorPrecioMayoreo = d;
                }
                // Raised in every case so bindings re-read the normalized text, or the previous
                // value after an unparsable entry.
                OnPropertyChanged(nameof(EditorPrecioMayoreoTexto));
            }
        }

        /// <summary>True cuando el producto tiene tarifas personalizadas.</summary>
        public bool TieneTarifasPersonalizadas => TarifasPersonalizadasProducto.Count > 0;

        /// <summary>
        /// The section stays visible while any list can still be assigned, even before any tariff
        /// exists.
        /// </summary>
        public bool HayListasDisponiblesParaAsignar => ListasPreciosDisponiblesParaAsignar.Count > 0;

        public bool MuestraSeccionListasPrecios =>
            TieneTarifasPersonalizadas || HayListasDisponiblesParaAsignar;

        /// <summary>
        /// Does nothing when no list is available; otherwise it preselects the first one and opens
        /// the selector.
        /// </summary>
        [RelayCommand]
        private void IniciarAgregarTarifa()
        {
            if (ListasPreciosDisponiblesParaAsignar.Count == 0)
                return;

            ListaPrecioSeleccionadaParaAgregar = ListasPreciosDisponiblesParaAsignar.FirstOrDefault();
            MostrarSelectorAgregarTarifa = true;
        }

        [RelayCommand]
        private void CancelarAgregarTarifa()
        {
            // Closing also clears the pending choice, so a later confirm without a new selection
            // returns early.
            MostrarSelectorAgregarTarifa = false;
            ListaPrecioSeleccionadaParaAgregar = null;
        }

        /// <summary>
        /// Builds a tariff row from the chosen list and marks it as the branch tariff when its id
        /// equals the branch's default list. The price is seeded from the current sale price only
        /// when that price is positive, otherwise null. The row is wired to
        /// OnTarifaPersonalizadaPrecioModificado.
        /// </summary>
        [RelayCommand]
        private void ConfirmarAgregarTarifa()
        {
            if (ListaPrecioSeleccionadaParaAgregar is null)
                return;

            var lista = ListaPrecioSeleccionadaParaAgregar;
            var idSucursal = SucursalSeleccionada?.ListaPrecioDefaultId;
            var esTarifaSucursal = !string.IsNullOrEmpty(idSucursal) && lista.ListaId == idSucursal;

            var item = new TarifaProductoEditorItem
            {
                ListaId = lista.ListaId,
                NombreLista = lista.Nombre,
                DescripcionLista = lista.Descripcion,
                EsSistema = lista.EsSistema,
                EsTarifaSucursalActiva = esTarifaSucursal,
                Precio = EditorPrecioVenta > 0 ? EditorPrecioVenta : null,
                CostoBase = EditorPrecioCosto,
                AlCambiarPrecio = OnTarifaPersonalizadaPrecioModificado
            };

            TarifasPersonalizadasProducto.Add(item);
            // The list moves from the available set to the assigned rows, so it cannot be added
            // twice.
            ListasPreciosDisponiblesParaAsignar.Remove(lista);

            // Re-adding a list in the same session removes its id from the pending removal set.
            _listasEliminadasParaGuardar.Remove(lista.ListaId);

            MostrarSelectorAgregarTarifa = false;
            ListaPrecioSeleccionadaParaAgregar = null;
            // Refreshes the dependent tariff properties, such as the visibility flags above.
            NotificarCambiosTarifasPersonalizadas();
        }
    }
}
