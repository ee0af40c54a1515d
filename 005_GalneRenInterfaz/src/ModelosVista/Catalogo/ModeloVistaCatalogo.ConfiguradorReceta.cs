/*
 * Opens and drives the recipe configurator for a composite product in the catalog view model, and
 * computes the cost and profit figures the modal shows. Opening resolves the parent product,
 * saving a new one from the editor if needed. It then loads candidate supplies, the business's
 * option groups and the stored recipe, in that order, so recipe lines can fall back on catalog
 * data. The add and remove commands edit InsumosFijosReceta. The cost properties have no backing
 * fields and are recomputed from InsumosFijosReceta and GruposOpcionesReceta on each read, so
 * every change to those lists must be followed by NotificarCambiosDeCosto for the bindings to
 * refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Threading.Tasks;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using GalneRen.Interfaz.Vistas;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// The toolkit generates a bindable command from this method, which takes the grid row as
        /// its parameter; the row may be null when the command comes from the editor.
        /// </summary>
        [RelayCommand]
        public async Task AbrirConfiguradorRecetaAsync(DtoProductoCatalogo? producto)
        {
            try
            {
                // When the editor is open, its id and name win over the row passed in; otherwise
                // the row is used, falling back to the editor fields when the row is null.
                var prodId = MostrarEditor
                    ? EditorProductoId
                    : producto?.ProductoId ?? EditorProductoId;
                var prodNombre = MostrarEditor
                    ? EditorNombre
                    : producto?.Nombre ?? EditorNombre;

                // Si no hay ID (producto nuevo), intentar guardarlo primero de forma automática e invisible
                if (string.IsNullOrEmpty(prodId))
                {
                    // Only the editor path can save automatically; a product without an id opened
                    // from outside the editor gets an error message and the modal stays closed.
                    if (MostrarEditor)
                    {
                        if (string.IsNullOrWhiteSpace(EditorNombre))
                        {
                            EditorTieneError = true;
                            EditorMensajeError = "Ingresa el nombre del producto para guardar y abrir la receta.";
                            return;
                        }

                        // Flags the editor product as composite before the save DTO is built from
                        // the editor.
                        EditorEsCompuesto = true;
                        var dto = ConstruirDtoGuardarProducto();
                        var resGuardar = await _servicioCatalogo.GuardarProductoAsync(dto, true);
                        
                        // On a failed save the service message goes into the editor's error area
                        // and nothing else changes.
                        if (!resGuardar.IsExito)
                        {
                            EditorTieneError = true;
                            EditorMensajeError = resGuardar.Mensaje;
                            return;
                        }
                        
                        // The new id from the save result is written back to the editor and
                        // EditorEsNuevo is cleared, so the editor now treats this product as one
                        // that already exists.
                        EditorProductoId = resGuardar.Datos;
                        EditorEsNuevo = false;
                        prodId = resGuardar.Datos;
                        prodNombre = EditorNombre;

                        // Recargar lista para que quede actualizado en el grid de fondo
                        await CargarProductosAsync();
                        
                        if (!string.IsNullOrEmpty(prodId))
                        {
                            // Re-selects the saved product in the reloaded grid; if it is not
                            // found, the previous selection is kept instead of being set to null.
                            ProductoSeleccionado = Productos.FirstOrDefault(p => p.ProductoId == prodId) ?? ProductoSeleccionado;
                        }
                    }
                    else
                    {
                        MostrarError("Primero guarda el producto para poder asignarle una receta o componentes.");
                        return;
                    }
                }

                // Guards the case where a save succeeded but returned no id, and the case where
                // the grid row itself had no id.
                if (string.IsNullOrEmpty(prodId)) return;

                // Sale price comes from the editor when it is open, otherwise from the row; a zero
                // or negative price is then looked up in Productos. Example: an editor price of 0
                // for a product listed at 45.00 yields 45.00.
                decimal precioVenta = 0m;
                if (MostrarEditor)
                {
                    precioVenta = EditorPrecioVenta;
                }
                else if (producto != null)
                {
                    precioVenta = producto.PrecioVenta;
                }

                if (precioVenta <= 0 && !string.IsNullOrEmpty(prodId))
                {
                    var pFetched = Productos.FirstOrDefault(p => p.ProductoId == prodId);
                    if (pFetched != null)
                    {
                        precioVenta = pFetched.PrecioVenta;
                    }
                }

                // 1. Limpiar y preparar estados
                RecetaProductoPadreId = prodId;
                // A null name is stored as an empty string so the confirmation texts that
                // interpolate it never print null.
                RecetaProductoPadreNombre = prodNombre ?? string.Empty;
                RecetaProductoPadrePrecioVenta = precioVenta;
                RecetaModalTieneError = false;
                RecetaModalMensajeError = string.Empty;
                MostrarPanelNuevoGrupo = false;
                
                // Both recipe lists are cleared before reloading, so reopening for another product
                // does not mix in the previous product's lines.
                InsumosFijosReceta.Clear();
                GruposOpcionesReceta.Clear();

                RecetaInsumoSeleccionado = null;
                RecetaInsumoCantidad = 1m;
                RecetaGrupoCantidadRequerida = 1m;
                AsegurarUnidadesEstandarEnMemoria();
                
                // Garantizar que las unidades de medida estén sincronizadas /
                // Guarantee that the units of measurement are synchronized
                // 確保計量單位已同步 /
                // 単位が同期されていることを保証する
                if (!UnidadesMedida.Any())
                {
                    // Units are fetched from the service only when the in-memory list is still
                    // empty after the standard units have been ensured.
                    await CargarUnidadesAsync();
                }

                // Resets the list of compatible units, because no supply is selected yet.
                ActualizarUnidadesCompatiblesInsumo(null);

                // 2. Cargar catálogo de insumos candidatos (productos activos, excluyendo el propio producto)
                await CargarCatalogoInsumosDisponiblesAsync(prodId);

                // 3. Cargar catálogo de grupos de opciones del negocio
                await CargarGruposOpcionesDisponiblesAsync();

                // 4. Cargar configuración actual de la receta del producto si existe
                await CargarRecetaDelProductoAsync(prodId);

                // 5. Mostrar modal de configuración
                MostrarModalRecetaCompuesto = true;
            }
            catch (Exception ex)
            {
                // The modal flag is set only as the last step of the try block, so any exception
                // leaves the modal closed; the full exception text is shown to the user.
                Serilog.Log.Error(ex, "Error al abrir configurador de receta.");
                VentanaError.Mostrar(
                    "Error al abrir receta",
                    "Ocurrió un error inesperado al cargar la configuración de la receta del producto.",
                    ex.ToString());
            }
        }

        /// <summary>
        /// Lists products for the selected branch (null when none is selected) and keeps only
        /// active ones, excluding the parent so a product cannot be added to its own recipe. The
        /// list is cleared only after a successful call, so a failure keeps the previous contents
        /// and is only logged.
        /// </summary>
        private async Task CargarCatalogoInsumosDisponiblesAsync(string? excludeProductoId = null)
        {
            if (_servicioCatalogo == null) return;
            try
            {
                var sId = SucursalSeleccionada?.SucursalId;
                var res = await _servicioCatalogo.ListarProductosAsync(null, sId);
                if (res.IsExito && res.Datos != null)
                {
                    CatalogoInsumosDisponibles.Clear();
                    // Se incluyen los productos activos, excepto el propio producto de la receta.
                    var filtrados = res.Datos
                        .Where(p => p.Activo && (excludeProductoId == null || p.ProductoId != excludeProductoId));
                    
                    foreach (var ins in filtrados)
                    {
                        CatalogoInsumosDisponibles.Add(ins);
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error al cargar catálogo completo de insumos y materiales para recetas.");
            }
        }

        /// <summary>
        /// Resolves synchronously from the session and returns a completed task. It yields null and
        /// logs a warning when the session has no business id, and callers then stop.
        /// </summary>
        private Task<string?> ResolverNegocioIdAsync()
        {
            var negocioId = _sesion?.NegocioId;
            if (string.IsNullOrWhiteSpace(negocioId))
            {
                Serilog.Log.Warning(
                    "No se resolvió el negocio activo de la sesión; se canceló la operación de grupos de opciones.");
                return Task.FromResult<string?>(null);
            }

            return Task.FromResult<string?>(negocioId);
        }

        /// <summary>
        /// Unlike the supply catalog, this list is cleared before the result is checked, so a
        /// failed call leaves it empty.
        /// </summary>
        private async Task CargarGruposOpcionesDisponiblesAsync()
        {
            if (_servicioProductoCompuesto == null) return;
            var negocioId = await ResolverNegocioIdAsync();
            if (string.IsNullOrWhiteSpace(negocioId)) return;
            var res = await _servicioProductoCompuesto.ListarGruposOpcionesAsync(negocioId);
            GruposOpcionesDisponibles.Clear();
            if (res.IsExito && res.Datos != null)
            {
                foreach (var gr in res.Datos)
                {
                    GruposOpcionesDisponibles.Add(gr);
                }
            }
        }

        /// <summary>
        /// Rebuilds the recipe lines from the stored components. A component with a supply id
        /// becomes a fixed supply line; one with a group id becomes an option group line; one with
        /// neither is skipped. It depends on both catalogs being loaded first for fallbacks, and it
        /// notifies once at the end.
        /// </summary>
        private async Task CargarRecetaDelProductoAsync(string productoPadreId)
        {
            if (_servicioProductoCompuesto == null) return;
            var res = await _servicioProductoCompuesto.ObtenerRecetaPorProductoAsync(productoPadreId);
            if (!res.IsExito || res.Datos == null) return;

            foreach (var comp in res.Datos)
            {
                if (!string.IsNullOrEmpty(comp.ProductoInsumoId))
                {
                    // Falls back to Productos because the candidate catalog excludes inactive
                    // products and the parent, and a stored supply may be one of those.
                    var insumoPoblado = CatalogoInsumosDisponibles.FirstOrDefault(p => p.ProductoId == comp.ProductoInsumoId)
                                        ?? Productos.FirstOrDefault(p => p.ProductoId == comp.ProductoInsumoId);
                    // El componente lleva nombre, código, unidad y costo poblados;
                    // los datos del catálogo se usan solo como respaldo y se priorizan los datos del componente.
                    var nombre = string.IsNullOrWhiteSpace(comp.InsumoNombre)
                        ? insumoPoblado?.Nombre ?? "Insumo"
                        : comp.InsumoNombre;
                    // Code falls back to the catalog barcode, then the internal code, then an
                    // empty string.
                    var codigo = string.IsNullOrWhiteSpace(comp.InsumoCodigo)
                        ? insumoPoblado?.CodigoBarras ?? insumoPoblado?.CodigoInterno ?? ""
                        : comp.InsumoCodigo;
                    var unidadClave = string.IsNullOrWhiteSpace(comp.InsumoUnidad)
                        ? insumoPoblado?.Unidad ?? string.Empty
                        : comp.InsumoUnidad;
                    // The component cost is used only when it is positive; otherwise the catalog
                    // cost is used, or 0 when the supply is not found in either list.
                    var costo = comp.InsumoPrecioCosto > 0m ? comp.InsumoPrecioCosto : insumoPoblado?.PrecioCosto ?? 0m;

                    // Unit id prefers the catalog value over the component's, the reverse of the
                    // name, code, unit key and cost, which prefer the component.
                    InsumosFijosReceta.Add(new DtoInsumoRecetaItem
                    {
                        ProductoId = comp.ProductoInsumoId,
                        Nombre = nombre,
                        Codigo = codigo,
                        Cantidad = comp.Cantidad,
                        UnidadId = insumoPoblado?.UnidadId ?? comp.InsumoUnidadId,
                        Unidad = unidadClave,
                        PrecioCosto = costo,
                        PoliticaStock = insumoPoblado?.PoliticaStock ?? 0
                    });
                }
                else if (!string.IsNullOrEmpty(comp.GrupoId))
                {
                    var grupoCatalog = GruposOpcionesDisponibles.FirstOrDefault(g => g.GrupoId == comp.GrupoId);
                    var nombreGrupo = string.IsNullOrWhiteSpace(comp.GrupoNombre)
                        ? grupoCatalog?.Nombre ?? "Grupo de Opciones"
                        : comp.GrupoNombre;
                    
                    // Quantity is rounded away from zero (2.5 becomes 3, 0.4 becomes 0). A
                    // positive result fixes both min and max to it; otherwise the component's min
                    // and max, then the catalog's, then 1 are used. Example: quantity 0, GrupoMin
                    // 1, GrupoMax 3 gives a range of 1 to 3.
                    var cantidadExacta = (int)Math.Round(comp.Cantidad, MidpointRounding.AwayFromZero);
                    var min = cantidadExacta > 0 ? cantidadExacta : (comp.GrupoMin > 0 ? comp.GrupoMin : (grupoCatalog?.CantidadMin ?? 1));
                    var max = cantidadExacta > 0 ? cantidadExacta : (comp.GrupoMax > 0 ? comp.GrupoMax : (grupoCatalog?.CantidadMax ?? 1));

                    // Groups are costed one at a time. An exception here escapes this method and
                    // is caught by the opening command, so one group whose options cannot be
                    // listed stops the modal from opening.
                    var (costoMin, costoMax, unidadMed) = await CalcularCostosDeGrupoAsync(comp.GrupoId, min, max);

                    // The line keeps the unrounded stored quantity when positive, and uses min
                    // only when the quantity is zero or negative.
                    GruposOpcionesReceta.Add(new DtoGrupoRecetaItem
                    {
                        GrupoId = comp.GrupoId,
                        Nombre = nombreGrupo,
                        Cantidad = comp.Cantidad > 0 ? comp.Cantidad : min,
                        UnidadMedida = unidadMed,
                        Minimo = min,
                        Maximo = max,
                        CostoMinimo = costoMin,
                        CostoMaximo = costoMax
                    });
                }
            }
            // One notification after all lines are added refreshes every derived cost property at
            // once.
            NotificarCambiosDeCosto();
        }

        /// <summary>
        /// Validates in order: a supply is selected, the quantity is positive, and the supply is
        /// not already a line, since lines are unique by ProductoId. Each failure sets the modal's
        /// error message and flag and adds nothing.
        /// </summary>
        [RelayCommand]
        private void AgregarInsumoFijo()
        {
            if (RecetaInsumoSeleccionado == null)
            {
                RecetaModalMensajeError = "Selecciona un insumo de la lista.";
                RecetaModalTieneError = true;
                return;
            }

            if (RecetaInsumoCantidad <= 0)
            {
                RecetaModalMensajeError = "La cantidad del insumo debe ser mayor a 0.";
                RecetaModalTieneError = true;
                return;
            }

            if (InsumosFijosReceta.Any(i => i.ProductoId == RecetaInsumoSeleccionado.ProductoId))
            {
                RecetaModalMensajeError = "Este insumo ya está agregado en la receta.";
                RecetaModalTieneError = true;
                return;
            }

            // 1. Obtener la unidad estándar vinculada del insumo seleccionado
            // Get the standard unit linked to the selected supply
            string claveBase = !string.IsNullOrWhiteSpace(RecetaInsumoSeleccionado.Unidad)
                ? RecetaInsumoSeleccionado.Unidad.Trim()
                : UnidadesMedida.FirstOrDefault()?.Clave ?? "pza";

            // Unit keys are compared case-insensitively; an unknown key gets a temporary unit with
            // factor 1, so the quantity is then left unconverted.
            var unidadBase = UnidadesMedida.FirstOrDefault(u =>
                                 u.Clave.Equals(claveBase, StringComparison.OrdinalIgnoreCase)) ??
                             new UnidadMedida { Clave = claveBase, FactorConversion = 1.0m };

            // 2. Seleccionar la unidad de entrada (si está en blanco, usar la base unitaria)
            // Select the entry unit (if blank, use unit base)
            // 入力単位を選択（空白の場合は単位ベースを使用します）
            var entradaUnidad = RecetaInsumoUnidadSeleccionada ?? new UnidadMedida { Clave = claveBase, FactorConversion = 1.0m };

            // 3. Convertir la cantidad proporcionada a la unidad base del insumo usando FactorConversion
            // Convert the amount provided to the supply's base unit using ConversionFactor
            decimal factor = entradaUnidad.FactorConversion;
            // A base factor of zero or below is treated as 1 to avoid dividing by zero. Example:
            // input in a unit with factor 1000 for a supply whose base unit has factor 1 turns 2
            // into 2000.
            decimal baseFactor = unidadBase.FactorConversion <= decimal.Zero ? 1.0m : unidadBase.FactorConversion;
            decimal cantidadConvertida = RecetaInsumoCantidad * (factor / baseFactor);

            InsumosFijosReceta.Add(new DtoInsumoRecetaItem
            {
                ProductoId = RecetaInsumoSeleccionado.ProductoId,
                Nombre = RecetaInsumoSeleccionado.Nombre,
                Codigo = RecetaInsumoSeleccionado.CodigoBarras ?? RecetaInsumoSeleccionado.CodigoInterno ?? "",
                Cantidad = cantidadConvertida,
                UnidadId = RecetaInsumoSeleccionado.UnidadId,
                Unidad = claveBase,
                PrecioCosto = RecetaInsumoSeleccionado.PrecioCosto,
                PoliticaStock = RecetaInsumoSeleccionado.PoliticaStock
            });

            // Resets the inputs to their defaults after a successful add and hides the error; the
            // message text is left in place.
            RecetaInsumoSeleccionado = null;
            RecetaInsumoCantidad = 1m;
            ActualizarUnidadesCompatiblesInsumo(null);
            RecetaModalTieneError = false;
            NotificarCambiosDeCosto();
        }

        /// <summary>
        /// Null is ignored. The cost preview subtracts this line from the fixed-supply total,
        /// clamped at zero, and the line is removed and costs are refreshed only if the user
        /// confirms.
        /// </summary>
        [RelayCommand]
        private void EliminarInsumoFijo(DtoInsumoRecetaItem item)
        {
            if (item == null) return;

            var costoOriginal = CostoTotalReceta;
            var costoResultante = Math.Max(0m, costoOriginal - item.CostoLinea);

            bool confirmar = Confirmar(
                "Quitar Insumo de la Receta",
                $"¿Deseas quitar '{item.Nombre}' de la receta de '{RecetaProductoPadreNombre}'?\n\n" +
                $"Al quitarlo, el costo de materiales pasará de {costoOriginal:C2} a {costoResultante:C2} " +
                $"(reducción de {item.CostoLinea:C2}) y dejará de descontarse de almacén en cada venta.",
                true,
                "Sí, Quitar Insumo",
                "Conservar Insumo");

            if (confirmar)
            {
                InsumosFijosReceta.Remove(item);
                NotificarCambiosDeCosto();
            }
        }

        // --- PROPIEDADES DE CÁLCULO RÁPIDO PARA LA VISTA ---
        public decimal CostoTotalReceta 
        { 
            // Each cost property is recomputed from the lists on every read, and the empty private
            // setters do nothing, so only NotificarCambiosDeCosto makes the view read them again.
            get => InsumosFijosReceta.Sum(i => i.CostoLinea);
            private set { } 
        }

        public string CostoTotalRecetaTexto
        {
            // Formatting is fixed to the es-MX culture, whatever the machine's culture is.
            get => CostoTotalReceta.ToString("C2",
                System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
            private set { }
        }

        public bool TieneCostoCalculado
        {
            // True when there is any line at all, even when every cost is zero; the profit checks
            // below depend on it.
            get => InsumosFijosReceta.Count > 0 || GruposOpcionesReceta.Count > 0;
            private set { }
        }

        public bool TieneGruposVinculados
        {
            get => GruposOpcionesReceta.Count > 0;
            private set { }
        }

        public decimal CostoMinimoOpciones 
        { 
            get => GruposOpcionesReceta.Sum(g => g.CostoMinimo);
            private set { } 
        }
        
        public decimal CostoMaximoOpciones 
        { 
            get => GruposOpcionesReceta.Sum(g => g.CostoMaximo);
            private set { } 
        }

        public string CostoOpcionesTexto
        {
            get
            {
                // A literal zero is returned when there are no groups; otherwise a single amount
                // is shown, or a "min ~ max" range when the bounds differ.
                if (GruposOpcionesReceta.Count == 0) return "$0.00";
                if (CostoMinimoOpciones == CostoMaximoOpciones)
                {
                    return CostoMinimoOpciones.ToString("C2",
                        System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
                }
                return CostoMinimoOpciones.ToString("C2",
                           System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                       + " ~ "
                       + CostoMaximoOpciones.ToString("C2",
                           System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
            }
            private set { }
        }

        public string CostoTotalProyectadoTexto
        {
            get
            {
                decimal minCalculado = CostoTotalReceta + CostoMinimoOpciones;
                decimal maxCalculado = CostoTotalReceta + CostoMaximoOpciones;

                // Groups whose bounds are both zero or below add nothing, so only the fixed-supply
                // total is shown.
                if (GruposOpcionesReceta.Count == 0 || (CostoMinimoOpciones <= 0 && CostoMaximoOpciones <= 0))
                {
                    return CostoTotalReceta.ToString("C2",
                        System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
                }

                // Equal bounds, for example groups with a fixed selection count, collapse to a
                // single amount.
                if (minCalculado == maxCalculado)
                {
                    return minCalculado.ToString("C2",
                        System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
                }

                return minCalculado.ToString("C2",
                           System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                       + " ~ "
                       + maxCalculado.ToString("C2",
                           System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
            }
            private set { }
        }

        public string RecetaProductoPadrePrecioVentaTexto 
        { 
            get => RecetaProductoPadrePrecioVenta > 0 ? RecetaProductoPadrePrecioVenta.ToString("C2",
                System.Globalization.CultureInfo.GetCultureInfo("es-MX")) : "$0.00"; 
        }
        
        public bool RecetaTienePrecioVenta 
        { 
            get => RecetaProductoPadrePrecioVenta > 0m; 
        }
        
        public decimal RecetaCostoMinimoCalculado 
        { 
            get => CostoTotalReceta + CostoMinimoOpciones; 
        }
        
        public decimal RecetaCostoMaximoCalculado 
        { 
            get => CostoTotalReceta + CostoMaximoOpciones; 
        }

        /// <summary>
        /// Example: price 100, fixed supplies 60, options 20 to 50 gives cost 80 to 110. Risk is
        /// true, critical loss is false (80 is not above 100), and profitable is false.
        /// </summary>
        public bool RecetaTieneRiesgoPerdida 
        { 
            get => TieneCostoCalculado && RecetaProductoPadrePrecioVenta > 0m && RecetaCostoMaximoCalculado > RecetaProductoPadrePrecioVenta; 
        }
        
        public bool RecetaEsPerdidaCritica 
        { 
            get => TieneCostoCalculado && RecetaProductoPadrePrecioVenta > 0m && RecetaCostoMinimoCalculado > RecetaProductoPadrePrecioVenta; 
        }
        
        /// <summary>
        /// When there are lines and a price, this is the exact opposite of
        /// RecetaTieneRiesgoPerdida, since both compare the maximum cost with the price.
        /// </summary>
        public bool RecetaEsRentable 
        { 
            get => TieneCostoCalculado && RecetaProductoPadrePrecioVenta > 0m && RecetaCostoMaximoCalculado <= RecetaProductoPadrePrecioVenta; 
        }

        public string RecetaMensajeRentabilidadTexto 
        { 
            get 
            {
                // Empty when there are no lines or no positive price, matching the guards of the
                // three flags above.
                if (!TieneCostoCalculado || RecetaProductoPadrePrecioVenta <= 0m) return string.Empty;

                var precio = RecetaProductoPadrePrecioVenta;
                var minC = RecetaCostoMinimoCalculado;
                var maxC = RecetaCostoMaximoCalculado;

                // Three cases: even the cheapest cost exceeds the price (loss range), only the
                // most expensive choices exceed it (margin warning), or every choice stays within
                // the price (profit range).
                if (minC > precio)
                {
                    var pMin = minC - precio;
                    var pMax = maxC - precio;
                    string rangoPerdida = minC == maxC 
                        ? pMin.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                        : $"{pMin.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))} a {pMax.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}";

                    return $"[ALERTA DE PÉRDIDA] El costo total de materiales supera tu precio de venta ({precio.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}). Tu negocio perderá {rangoPerdida} en cada venta. Te sugerimos subir el precio de venta o reducir insumos.";
                }
                else if (maxC > precio)
                {
                    var pMax = maxC - precio;
                    return $"[ALERTA DE MARGEN] Si el cliente elige las opciones más caras ({maxC.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}), el costo supera tu precio de venta ({precio.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}). Riesgo de pérdida de hasta {pMax.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))} por venta. Te sugerimos cobrar un extra a esas opciones o ajustar el precio de venta.";
                }
                else
                {
                    // Profit at maximum cost comes first because it is the smaller amount.
                    // Example: price 100 with costs 70 to 90 reads "$10.00 a $30.00".
                    var gMax = precio - maxC;
                    var gMin = precio - minC;
                    string rangoGanancia = minC == maxC
                        ? gMax.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))
                        : $"{gMax.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))} a {gMin.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}";

                    return $"Margen comercial protegido: Tu negocio obtiene una ganancia estimada de {rangoGanancia} por unidad sobre el precio de venta ({precio.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"))}).";
                }
            } 
        }

        /// <summary>
        /// Lists every derived property bound by the view; a new derived property must be added
        /// here or it will show stale values.
        /// </summary>
        private void NotificarCambiosDeCosto()
        {
            OnPropertyChanged(nameof(CostoTotalReceta));
            OnPropertyChanged(nameof(CostoTotalRecetaTexto));
            OnPropertyChanged(nameof(TieneCostoCalculado));
            OnPropertyChanged(nameof(TieneGruposVinculados));
            OnPropertyChanged(nameof(CostoMinimoOpciones));
            OnPropertyChanged(nameof(CostoMaximoOpciones));
            OnPropertyChanged(nameof(CostoOpcionesTexto));
            OnPropertyChanged(nameof(CostoTotalProyectadoTexto));
            OnPropertyChanged(nameof(RecetaProductoPadrePrecioVentaTexto));
            OnPropertyChanged(nameof(RecetaTienePrecioVenta));
            OnPropertyChanged(nameof(RecetaCostoMinimoCalculado));
            OnPropertyChanged(nameof(RecetaCostoMaximoCalculado));
            OnPropertyChanged(nameof(RecetaTieneRiesgoPerdida));
            OnPropertyChanged(nameof(RecetaEsPerdidaCritica));
            OnPropertyChanged(nameof(RecetaEsRentable));
            OnPropertyChanged(nameof(RecetaMensajeRentabilidadTexto));
        }

        /// <summary>
        /// Prices each option as base cost times quantity and sorts the amounts. The minimum adds
        /// the cheapest minSelecciones; the maximum adds the most expensive maxSelecciones, always
        /// at least one. Example: options 5, 8 and 12 with min 1 and max 2 give 5 and 20. The
        /// missing-service check throws outside the try block; failures inside it, including an
        /// empty option list, are logged and rethrown wrapped.
        /// </summary>
        private async Task<(decimal CostoMin, decimal CostoMax, string Unidad)> CalcularCostosDeGrupoAsync(string grupoId, int minSelecciones, int maxSelecciones)
        {
            if (_servicioProductoCompuesto == null)
                throw new InvalidOperationException("No se puede calcular el costo de opciones sin el servicio de productos compuestos.");

            try
            {
                var resElementos = await _servicioProductoCompuesto.ListarElementosPorGrupoAsync(grupoId);
                if (!resElementos.IsExito || resElementos.Datos == null || resElementos.Datos.Count == 0)
                    throw new InvalidOperationException($"No se pudieron obtener opciones para calcular el costo del grupo {grupoId}: {resElementos.Mensaje}");
                
                var costos = new List<decimal>();
                var unidades = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                
                foreach (var item in resElementos.Datos)
                {
                    var insumo = Productos.FirstOrDefault(p => p.ProductoId == item.ProductoId);
                    // Cost from the element is used when positive, otherwise the catalog cost from
                    // Productos, otherwise 0; a quantity of zero or below counts as 1.
                    var costoBase = item.ProductoPrecioCosto > 0m
                        ? item.ProductoPrecioCosto
                        : insumo?.PrecioCosto ?? 0m;
                    var cantidadReal = item.Cantidad > 0 ? item.Cantidad : 1.0m;
                    // Each option amount is rounded to two decimals before summing, using
                    // Math.Round's default to-even rule on midpoints.
                    var costoOpcion = Math.Round(costoBase * cantidadReal, 2);
                    
                    costos.Add(costoOpcion);
                    var unidadInsumo = insumo?.Unidad;
                    if (!string.IsNullOrWhiteSpace(unidadInsumo))
                    {
                        unidades.Add(unidadInsumo.Trim());
                    }
                }

                // The unit label is the shared unit only when every option with a known unit uses
                // the same one, compared case-insensitively; options with no unit are ignored, and
                // any mix falls back to "opción".
                var unidadMedidaStr = "opción";
                if (unidades.Count == 1)
                {
                    unidadMedidaStr = unidades.First();
                }

                if (costos.Count == 0) return (0m, 0m, unidadMedidaStr);

                costos.Sort();
                
                decimal sumMin = 0m;
                // A minimum of zero selections gives a minimum cost of 0; counts above the number
                // of options are capped at the number available.
                if (minSelecciones > 0)
                {
                    int countMin = Math.Min(minSelecciones, costos.Count);
                    sumMin = costos.Take(countMin).Sum();
                }

                int countMax = Math.Max(1, Math.Min(maxSelecciones, costos.Count));
                // Skipping all but the last countMax sorted amounts keeps the most expensive ones.
                decimal sumMax = costos.Skip(Math.Max(0, costos.Count - countMax)).Take(countMax).Sum();

                return (sumMin, sumMax, unidadMedidaStr);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "No se pudo calcular el costo de las opciones del grupo {GrupoId}", grupoId);
                throw new InvalidOperationException(
                    $"No se pudo calcular el costo de las opciones del grupo {grupoId}.",
                    ex);
            }
        }
    }
}
