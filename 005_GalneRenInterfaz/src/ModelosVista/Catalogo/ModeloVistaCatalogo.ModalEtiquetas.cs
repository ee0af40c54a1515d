/*
 * Handles two tasks on the shared catalog view model: deleting a product after a chain of guards,
 * and a label-printing modal for one product or a batch. Deletion runs permission,
 * reserved-record, history, stock and recipe-usage checks before asking for confirmation, then
 * removes the local image and reloads the products. The label modal loads saved preferences,
 * detects printers on a background thread, and renders a debounced PNG preview through the label
 * service. Batch mode keeps a cache of selectable items whose selection changes trigger a recount.
 * The _recalculandoLote flag suppresses those recounts while many values change at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Each guard below ends the command with a notice or an informational dialog, so the final
        /// confirmation is reached only by a product that passes every check. Local checks run
        /// before the two service queries.
        /// </summary>
        [RelayCommand]
        private async Task EliminarProductoAsync(DtoProductoCatalogo producto)
        {
            if (producto is null) return;

            if (!PermisoEliminarProducto)
            {
                MostrarNotificacion("[AVISO] No cuentas con permisos para eliminar productos del catálogo.", true);
                return;
            }

            // The fixed identifier is rejected even if its DTO flag allows deletion. Any product
            // whose PuedeEliminar is false gets the same reserved-record message.
            if (producto.ProductoId == "prod_comun" || !producto.PuedeEliminar)
            {
                MostrarNotificacion("[AVISO] El 'Articulo Comun' es un registro reservado del sistema y no puede eliminarse.", true);
                return;
            }

            var historial = await _servicioCatalogo.ProductoTieneHistorialOperativoAsync(producto.ProductoId);
            // A failed history query does not block deletion by itself. Only a successful query
            // that reports history, or stock above zero, stops it.
            if ((historial.IsExito && historial.Datos) || producto.StockActual > 0)
            {
                Confirmar("Producto con Ventas o Movimientos", $"No se puede borrar el producto '{producto.Nombre}' porque ya tiene ventas, compras o registros en inventario.\n\nPara dejar de venderlo sin perder el registro, edita el producto y desactiva la casilla 'Activo' para marcarlo como Descatalogado.", false, "Entendido", string.Empty);
                return;
            }

            // When no composite-product service is available, the recipe and option-group check is
            // skipped entirely.
            if (_servicioProductoCompuesto != null)
            {
                var usoComp = await _servicioProductoCompuesto.ObtenerUsoDeProductoEnRecetasYGruposAsync(producto.ProductoId);
                if (usoComp.IsExito && usoComp.Datos != null && usoComp.Datos.Count > 0)
                {
                    // Only the first four uses are listed, so six uses show four bullet lines and
                    // then "... y 2 elemento(s) más". Join inserts bullets only between items, so
                    // the message text supplies the bullet before the first one.
                    var listaUso = string.Join("\n• ", usoComp.Datos.Take(4));
                    if (usoComp.Datos.Count > 4)
                        listaUso += $"\n• ... y {usoComp.Datos.Count - 4} elemento(s) más";

                    Confirmar("Insumo en Uso en Recetas", $"No es posible eliminar el producto '{producto.Nombre}' porque se utiliza como ingrediente o insumo en las siguientes recetas o grupos de opciones:\n\n• {listaUso}\n\nPara poder eliminarlo del catálogo, primero debes retirarlo de esas recetas o desvincularlo de los grupos.", false, "Entendido", string.Empty);
                    return;
                }
            }

            // Choosing Cancelar makes Confirmar return false, which leaves the product untouched.
            if (!Confirmar("Eliminar Producto sin Movimientos", $"¿Estás seguro de eliminar el producto '{producto.Nombre}'?\n\nEste artículo no cuenta con movimientos registrados y será eliminado permanentemente del catálogo.", true, "Sí, Eliminar", "Cancelar"))
                return;

            var r = await _servicioCatalogo.EliminarProductoAsync(producto.ProductoId);
            if (r.IsExito)
            {
                // Limpiar imagen física si existe
                if (!string.IsNullOrWhiteSpace(producto.ImagenPath))
                {
                    try
                    {
                        // Only the file name is taken from ImagenPath and joined to the app's
                        // local image folder. A stored path that points elsewhere therefore still
                        // resolves to a file inside that folder.
                        var directorioApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GalneRen", "Imagenes", "Productos");
                        var nombreArchivo = Path.GetFileName(producto.ImagenPath);
                        var rutaCompleta = Path.Combine(directorioApp, nombreArchivo);
                        if (File.Exists(rutaCompleta))
                        {
                            File.Delete(rutaCompleta);
                        }
                    }
                    catch (Exception exImg)
                    {
                        // A failure to delete the image is only logged at debug level. The product
                        // deletion has already succeeded and is still reported as such.
                        Serilog.Log.Debug(exImg, "No se pudo eliminar la imagen local del producto {ProductoId}", producto.ProductoId);
                    }
                }

                await CargarProductosAsync();
                MostrarNotificacion($"Producto '{producto.Nombre}' eliminado");
            }
            else
            {
                // On failure the service message is shown unchanged and the local image is kept.
                MostrarNotificacion(r.Mensaje, true);
            }
        }

        #region Impresión de Etiquetas

        /// <summary>
        /// False when no product is selected or its barcode is blank; in that case the preview
        /// falls back to the internal code.
        /// </summary>
        public bool EtiquetaProductoTieneCodigoBarras => EtiquetaProductoSeleccionado != null &&
            !string.IsNullOrWhiteSpace(EtiquetaProductoSeleccionado.CodigoBarras);

        /// <summary>
        /// The title, subtitle and button text all depend on EsImpresionMasiva. The button text is
        /// re-notified at the end of RecalcularLoteEtiquetas so its count stays current.
        /// </summary>
        public string ModalEtiquetasTitulo => EsImpresionMasiva
            ? "Impresión de Etiquetas en Lote"
            : "Impresión de Etiquetas de Código de Barras";

        public string ModalEtiquetasSubtitulo => EsImpresionMasiva
            ? "Genera e imprime etiquetas para todos los productos filtrados o expórtalas a PDF"
            : "Genera e imprime etiquetas térmicas adhesivas para anaqueles y productos";

        /// <summary>
        /// Shows the batch total, for example "Imprimir Lote (36 etiquetas)" for 12 products with 3
        /// copies each.
        /// </summary>
        public string BotonImprimirEtiquetasTexto => EsImpresionMasiva
            ? $"Imprimir Lote ({TotalEtiquetasMasivas} etiquetas)"
            : "Imprimir Etiquetas";

        /// <summary>
        /// Exposes the size enum as an integer index. Negative values and an unchanged value are
        /// ignored. Otherwise the setter raises notifications for the index and the three
        /// size-derived properties.
        /// </summary>
        public int EtiquetaTamanoIndice
        {
            get => (int)EtiquetaTamanoSeleccionado;
            set
            {
                if (value >= 0 && (int)EtiquetaTamanoSeleccionado != value)
                {
                    EtiquetaTamanoSeleccionado = (TamanoEtiqueta)value;
                    OnPropertyChanged(nameof(EtiquetaTamanoIndice));
                    OnPropertyChanged(nameof(EsTamanoHojaCarta));
                    OnPropertyChanged(nameof(PuedeExportarPdf));
                    OnPropertyChanged(nameof(PuedeImprimirDirecto));
                }
            }
        }

        /// <summary>
        /// Both letter-sheet sizes enable PDF export and disable direct printing, and every other
        /// size does the reverse, so exactly one of the two flags is true.
        /// </summary>
        public bool EsTamanoHojaCarta => EtiquetaTamanoSeleccionado is TamanoEtiqueta.HojaCarta30 or TamanoEtiqueta.HojaCarta24;
        public bool PuedeExportarPdf => EsTamanoHojaCarta;
        public bool PuedeImprimirDirecto => !EsTamanoHojaCarta;

        /// <summary>
        /// Reads every stored preference whose key starts with "etiquetas_" and applies the ones
        /// that parse. A missing or unparsable value leaves the current setting as it is.
        /// </summary>
        public async Task CargarPreferenciasEtiquetasAsync()
        {
            try
            {
                // While this flag is set, a save requested through
                // GuardarPreferenciasEtiquetasAsync returns without writing anything, so partly
                // applied values are never stored.
                _cargandoPreferenciasEtiquetas = true;
                var prefs = await _servicioCatalogo.ObtenerPreferenciasModuloAsync("etiquetas_");
                // With no stored preferences the method returns early; the finally block still
                // clears the flag, and no preview refresh is requested.
                if (prefs.Count == 0) return;

                if (prefs.TryGetValue("etiquetas_tamano", out var tamanoStr) &&
                    Enum.TryParse<TamanoEtiqueta>(tamanoStr, out var tam))
                {
                    // The size is assigned to its backing property rather than through the index
                    // setter, so the notifications that setter would raise are raised here by
                    // hand.
                    EtiquetaTamanoSeleccionado = tam;
                    OnPropertyChanged(nameof(EtiquetaTamanoIndice));
                    OnPropertyChanged(nameof(EsTamanoHojaCarta));
                    OnPropertyChanged(nameof(PuedeExportarPdf));
                    OnPropertyChanged(nameof(PuedeImprimirDirecto));
                }

                if (prefs.TryGetValue("etiquetas_impresora", out var impresoraStr) && !string.IsNullOrWhiteSpace(impresoraStr))
                {
                    EtiquetaImpresoraSeleccionada = impresoraStr;
                    // A saved printer that is not in the detected list is added to it, so the
                    // stored choice stays selectable.
                    if (!ImpresorasInstaladas.Contains(impresoraStr))
                    {
                        ImpresorasInstaladas.Add(impresoraStr);
                    }
                }

                if (prefs.TryGetValue("etiquetas_incluir_precio", out var precioStr) &&
                    bool.TryParse(precioStr, out var precioBool))
                {
                    EtiquetaIncluirPrecio = precioBool;
                }

                if (prefs.TryGetValue("etiquetas_incluir_negocio", out var negocioStr) &&
                    bool.TryParse(negocioStr, out var negocioBool))
                {
                    EtiquetaIncluirNegocio = negocioBool;
                }

                if (prefs.TryGetValue("etiquetas_cortar_entre_etiquetas", out var cortarStr) &&
                    bool.TryParse(cortarStr, out var cortarBool))
                {
                    EtiquetaCortarEntreEtiquetas = cortarBool;
                }

                // The preview is requested after all values are applied, so it reflects the loaded
                // size and options.
                ActualizarVistaPreviaEtiqueta();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Error al cargar preferencias de impresión de etiquetas.");
            }
            finally
            {
                _cargandoPreferenciasEtiquetas = false;
            }
        }

        /// <summary>
        /// Writes the current size, the printer and three boolean options, each under its own key.
        /// Nothing is written while preferences are being loaded.
        /// </summary>
        public async Task GuardarPreferenciasEtiquetasAsync()
        {
            if (_cargandoPreferenciasEtiquetas) return;

            try
            {
                bool exito = await _servicioCatalogo.GuardarPreferenciaAsync("etiquetas_tamano", EtiquetaTamanoSeleccionado.ToString());
                // A blank printer selection is not saved, so the previously stored printer is kept
                // rather than overwritten with an empty value.
                if (!string.IsNullOrWhiteSpace(EtiquetaImpresoraSeleccionada))
                {
                    // The &= operator evaluates its right side every time, so each later
                    // preference is still saved after an earlier one fails. exito ends false if
                    // any single save returned false.
                    exito &= await _servicioCatalogo.GuardarPreferenciaAsync("etiquetas_impresora", EtiquetaImpresoraSeleccionada);
                }
                // Booleans are stored as lower-case "true" or "false", which bool.TryParse reads
                // back in CargarPreferenciasEtiquetasAsync.
                exito &= await _servicioCatalogo.GuardarPreferenciaAsync("etiquetas_incluir_precio", EtiquetaIncluirPrecio ? "true" : "false");
                exito &= await _servicioCatalogo.GuardarPreferenciaAsync("etiquetas_incluir_negocio", EtiquetaIncluirNegocio ? "true" : "false");
                exito &= await _servicioCatalogo.GuardarPreferenciaAsync("etiquetas_cortar_entre_etiquetas", EtiquetaCortarEntreEtiquetas ? "true" : "false");

                if (!exito)
                {
                    Serilog.Log.Warning("Una o más preferencias de impresión de etiquetas no se guardaron.");
                    MostrarNotificacion("[AVISO] No se pudieron guardar todas las preferencias de etiquetas.", true);
                }
            }
            catch (Exception ex)
            {
                // An exception is only logged; unlike a false result, it shows no notification.
                Serilog.Log.Warning(ex, "Error al guardar preferencias de etiquetas.");
            }
        }

        /// <summary>
        /// Opens the modal for one product, turning batch mode off and setting the totals to one
        /// label. Preferences load without being awaited, so they may arrive after the modal is
        /// shown and then replace the size, options and preview set here.
        /// </summary>
        [RelayCommand]
        public void AbrirModalEtiquetas(DtoProductoCatalogo? producto)
        {
            if (producto == null) return;

            EsImpresionMasiva = false;
            TotalProductosMasivos = 1;
            TotalEtiquetasMasivas = 1;
            EtiquetaProductoSeleccionado = producto;
            EtiquetaCopias = 1;
            // Printer detection also runs in the background, and the list fills in once it
            // finishes.
            CargarImpresorasEnSegundoPlano();
            _ = CargarPreferenciasEtiquetasAsync();
            ActualizarVistaPreviaEtiqueta();
            MostrarModalEtiquetas = true;
        }

        /// <summary>
        /// Returns the trimmed printer name from the peripheral configuration of the session's
        /// business. It returns null when there is no business, no configuration service, a failed
        /// query, a blank name or an exception.
        /// </summary>
        private async Task<string?> ObtenerImpresoraConfiguradaTicketAsync()
        {
            try
            {
                var negocioId = _sesion?.NegocioId;
                if (string.IsNullOrWhiteSpace(negocioId))
                {
                    Serilog.Log.Warning("No se consultó la impresora de tickets porque no hay un negocio autenticado en la sesión.");
                    return null;
                }

                // A missing peripheral configuration service yields null rather than an error.
                if (!string.IsNullOrEmpty(negocioId) && _servicioConfiguracionPerifericos != null)
                {
                    var configCaja = await _servicioConfiguracionPerifericos.ObtenerConfiguracionAsync(negocioId);
                    if (configCaja.IsExito)
                    {
                        var perifericos = configCaja.Datos;
                        var impresora = perifericos?.Impresora?.NombreOIp;
                        if (!string.IsNullOrWhiteSpace(impresora))
                        {
                            return impresora.Trim();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "No se pudo consultar la impresora de tickets configurada en periféricos.");
            }

            return null;
        }

        /// <summary>
        /// Detection and the lookup of the configured printer run on a thread-pool thread. Only the
        /// changes to the collection and the selection are sent back through the UI dispatcher.
        /// </summary>
        private void CargarImpresorasEnSegundoPlano()
        {
            _ = Task.Run(async () =>
            {
                try
                {
                    // A missing label service yields an empty printer list instead of an
                    // exception.
                    var nombresImpresoras = (_servicioEtiquetas?.ObtenerImpresorasInstaladas() ?? Enumerable.Empty<string>()).ToList();

                    var configurada = await ObtenerImpresoraConfiguradaTicketAsync();
                    string? impresoraConfigurada = configurada;

                    // Invoke blocks this background thread until the UI update finishes. When
                    // there is no current Application, nothing is updated.
                    System.Windows.Application.Current?.Dispatcher.Invoke(() =>
                    {
                        // Taken before Clear, which makes the bound list drop the selection.
                        var impresoraGuardada = EtiquetaImpresoraSeleccionada;
                        ImpresorasInstaladas.Clear();

                        // Agregar impresoras reales detectadas en el sistema
                        foreach (var nombre in nombresImpresoras)
                        {
                            ImpresorasInstaladas.Add(nombre);
                        }

                        // Preseleccionar:
                        // 1. La impresora ya elegida (la preferencia guardada), aunque no se detecte
                        // 2. Impresora configurada en el “Negocio” si coincide exactamente
                        // 3. Caso contrario, la primera disponible
                        if (!string.IsNullOrWhiteSpace(impresoraGuardada))
                        {
                            if (!ImpresorasInstaladas.Contains(impresoraGuardada))
                                ImpresorasInstaladas.Add(impresoraGuardada);
                            EtiquetaImpresoraSeleccionada = impresoraGuardada;
                        }
                        else if (!string.IsNullOrWhiteSpace(impresoraConfigurada))
                        {
                            // Matching ignores case. An exact name wins; otherwise the first
                            // detected printer whose name contains the configured one is chosen,
                            // so a configured "Termica" selects a detected "Termica USB".
                            string? match = ImpresorasInstaladas.FirstOrDefault(i => string.Equals(i, impresoraConfigurada, StringComparison.OrdinalIgnoreCase));
                            if (match == null)
                            {
                                match = ImpresorasInstaladas.FirstOrDefault(i => i.Contains(impresoraConfigurada, StringComparison.OrdinalIgnoreCase));
                            }
                            // With no match the first printer is selected, or null when none were
                            // detected.
                            EtiquetaImpresoraSeleccionada = match ?? ImpresorasInstaladas.FirstOrDefault();
                        }
                        else
                        {
                            EtiquetaImpresoraSeleccionada = ImpresorasInstaladas.FirstOrDefault();
                        }
                    });
                }
                catch (Exception ex)
                {
                    // This task is never awaited, so any exception from detection, the lookup or
                    // the UI update is logged here and not rethrown.
                    Serilog.Log.Warning(ex, "Error al detectar impresoras para etiquetas.");
                }
            });
        }

        /// <summary>
        /// Builds batch mode from active products only. With no active products, a notice is shown
        /// and the modal stays closed.
        /// </summary>
        [RelayCommand]
        public void AbrirModalEtiquetasMasivas()
        {
            var activos = Productos.Where(p => p.Activo).ToList();
            if (activos.Count == 0)
            {
                MostrarNotificacion("No hay productos activos para imprimir etiquetas.", true);
                return;
            }

            // The flag stays set while items are created and the scope, search, category and
            // branch change. During that time RecalcularLoteEtiquetas and the item handlers do
            // nothing, leaving a single recount after the finally block.
            _recalculandoLote = true;
            try
            {
                EsImpresionMasiva = true;
                EtiquetaCopias = 1;
                _ = CargarPreferenciasEtiquetasAsync();

                // The cache is rebuilt on every opening, so earlier manual selections are
                // discarded and every item starts selected.
                _articulosSeleccionablesCache.Clear();
                foreach (var p in activos)
                {
                    var item = new ItemSeleccionEtiqueta
                    {
                        ProductoId = p.ProductoId,
                        Nombre = p.Nombre,
                        CodigoBarras = p.CodigoBarras ?? string.Empty,
                        CodigoInterno = p.CodigoInterno,
                        CategoriaId = p.CategoriaId,
                        CategoriaNombre = p.CategoriaNombre ?? string.Empty,
                        PrecioVenta = p.PrecioVenta,
                        PrecioMayoreo = p.PrecioMayoreo,
                        EstaSeleccionado = true
                    };
                    // Each item's selection change triggers a recount, except while the flag is
                    // set for a bulk change.
                    item.PropertyChanged += (s, e) =>
                    {
                        if (!_recalculandoLote && e.PropertyName == nameof(ItemSeleccionEtiqueta.EstaSeleccionado))
                        {
                            RecalcularLoteEtiquetas();
                        }
                    };
                    _articulosSeleccionablesCache.Add(item);
                }

                ArticulosSeleccionablesFiltrados.Clear();
                BusquedaArticuloEtiqueta = string.Empty;
                CategoriaEtiquetaSeleccionada = Categorias.FirstOrDefault();
                EsAlcanceCategoria = false;
                EsAlcanceManual = false;
                EsAlcanceTodos = true;

                // The branch is the current selection, else the session's global active branch,
                // else the session's own branch, else the first one listed. With no branches the
                // current value is left unchanged.
                if (SucursalesDisponibles.Count > 0)
                {
                    var globalId = _sesion?.SucursalGlobalActivaId;
                    var activa = SucursalSeleccionada ?? (!string.IsNullOrWhiteSpace(globalId)
                        ? SucursalesDisponibles.FirstOrDefault(s => s.SucursalId == globalId)
                        : null) ?? SucursalesDisponibles.FirstOrDefault(s => s.SucursalId == _sesion?.SucursalId) ?? SucursalesDisponibles.FirstOrDefault();
                    SucursalEtiquetaSeleccionada = activa;
                }

                CargarImpresorasEnSegundoPlano();
            }
            finally
            {
                _recalculandoLote = false;
            }

            // The recount runs after the flag is cleared; called inside the try block, it would
            // return immediately.
            RecalcularLoteEtiquetas();
            MostrarModalEtiquetas = true;
        }

        [RelayCommand]
        public void SeleccionarTodosArticulosEtiquetas()
        {
            // Setting the flag turns what would be one recount per item into a single recount
            // after the loop.
            _recalculandoLote = true;
            try
            {
                foreach (var a in _articulosSeleccionablesCache) a.EstaSeleccionado = true;
            }
            finally
            {
                _recalculandoLote = false;
            }
            RecalcularLoteEtiquetas();
        }

        [RelayCommand]
        public void DeseleccionarTodosArticulosEtiquetas()
        {
            // Uses the same single-recount pattern as SeleccionarTodosArticulosEtiquetas.
            _recalculandoLote = true;
            try
            {
                foreach (var a in _articulosSeleccionablesCache) a.EstaSeleccionado = false;
            }
            finally
            {
                _recalculandoLote = false;
            }
            RecalcularLoteEtiquetas();
        }

        /// <summary>
        /// Rebuilds the visible list from the cache with a case-insensitive substring match on
        /// name, barcode or category name; a blank query shows every item. The selected count is
        /// taken from the whole cache, so hidden items still count.
        /// </summary>
        private void FiltrarArticulosSeleccionables()
        {
            ArticulosSeleccionablesFiltrados.Clear();
            // Both sides are lower-cased with the invariant culture, and the query is trimmed, so
            // "  leche " searches for "leche".
            var q = BusquedaArticuloEtiqueta?.Trim().ToLowerInvariant() ?? string.Empty;
            IEnumerable<ItemSeleccionEtiqueta> filtrados;
            if (!string.IsNullOrWhiteSpace(q))
            {
                filtrados = _articulosSeleccionablesCache.Where(a =>
                    a.Nombre.ToLowerInvariant().Contains(q) ||
                    (!string.IsNullOrEmpty(a.CodigoBarras) && a.CodigoBarras.ToLowerInvariant().Contains(q)) ||
                    (!string.IsNullOrEmpty(a.CategoriaNombre) && a.CategoriaNombre.ToLowerInvariant().Contains(q)));
            }
            else
            {
                filtrados = _articulosSeleccionablesCache;
            }
            foreach (var a in filtrados)
            {
                ArticulosSeleccionablesFiltrados.Add(a);
            }

            TotalArticulosSeleccionados = _articulosSeleccionablesCache.Count(a => a.EstaSeleccionado);
        }

        /// <summary>
        /// Counts the products the batch would print for the active scope and updates the totals
        /// and the preview. It returns at once outside batch mode or while the flag is set.
        /// </summary>
        public void RecalcularLoteEtiquetas()
        {
            if (!EsImpresionMasiva || _recalculandoLote) return;

            var productosSeleccionados = new List<DtoProductoCatalogo>();

            if (EsAlcanceTodos)
            {
                productosSeleccionados = Productos.Where(p => p.Activo).ToList();
            }
            else if (EsAlcanceCategoria)
            {
                // A category scope with no category selected falls back to all active products.
                if (CategoriaEtiquetaSeleccionada != null)
                {
                    productosSeleccionados = Productos.Where(p =>
                        p.Activo && p.CategoriaId == CategoriaEtiquetaSeleccionada.CategoriaId).ToList();
                }
                else
                {
                    productosSeleccionados = Productos.Where(p => p.Activo).ToList();
                }
            }
            else // EsAlcanceManual
            {
                // Manual scope matches checked items back to Productos by id, and only products
                // that are still active are counted.
                var seleccionadosIds = _articulosSeleccionablesCache.Where(a => a.EstaSeleccionado)
                    .Select(a => a.ProductoId).ToHashSet();
                productosSeleccionados = Productos.Where(p =>
                    p.Activo && seleccionadosIds.Contains(p.ProductoId)).ToList();
            }

            TotalProductosMasivos = productosSeleccionados.Count;
            // The label total is products times copies, so 12 products with 3 copies gives 36.
            TotalEtiquetasMasivas = TotalProductosMasivos * EtiquetaCopias;
            // This counts checked items in the cache regardless of scope, so it can differ from
            // TotalProductosMasivos.
            TotalArticulosSeleccionados = _articulosSeleccionablesCache.Count(a => a.EstaSeleccionado);

            // The preview shows the first product of the batch. With an empty batch, the previous
            // product and preview are kept.
            if (productosSeleccionados.Count > 0)
            {
                EtiquetaProductoSeleccionado = productosSeleccionados.FirstOrDefault();
                ActualizarVistaPreviaEtiqueta();
            }
            OnPropertyChanged(nameof(BotonImprimirEtiquetasTexto));
        }

        [RelayCommand]
        public void CerrarModalEtiquetas()
        {
            MostrarModalEtiquetas = false;
        }

        [RelayCommand]
        public void IncrementarCopiasEtiqueta()
        {
            // These two commands keep the copy count between 1 and 999.
            if (EtiquetaCopias < 999) EtiquetaCopias++;
        }

        [RelayCommand]
        public void DecrementarCopiasEtiqueta()
        {
            if (EtiquetaCopias > 1) EtiquetaCopias--;
        }

        /// <summary>
        /// Starts a preview refresh without awaiting it, for callers that cannot await.
        /// </summary>
        public void ActualizarVistaPreviaEtiqueta()
        {
            _ = ActualizarVistaPreviaEtiquetaAsync();
        }

        /// <summary>
        /// Renders the preview for the selected product, and each call cancels the one before it so
        /// only the latest settings reach EtiquetaVistaPrevia. Without a product or label service,
        /// nothing happens and the previous preview stays.
        /// </summary>
        [RelayCommand]
        public async Task ActualizarVistaPreviaEtiquetaAsync()
        {
            if (EtiquetaProductoSeleccionado == null || _servicioEtiquetas == null) return;

            // Cancelar generación anterior para que solo se renderice la más reciente
            _ctsVistaPrevia?.Cancel();
            _ctsVistaPrevia = new CancellationTokenSource();
            var token = _ctsVistaPrevia.Token;

            try
            {
                // Pequeño debounce de 35 ms para coalescer cambios rápidos del UI (ej. clics repetidos)
                await Task.Delay(35, token);
                if (token.IsCancellationRequested) return;

                // The label code falls back from the barcode to the internal code to a fixed
                // placeholder, so a preview is produced even for a product with no code.
                var codigo = !string.IsNullOrWhiteSpace(EtiquetaProductoSeleccionado.CodigoBarras)
                    ? EtiquetaProductoSeleccionado.CodigoBarras
                    : (!string.IsNullOrWhiteSpace(EtiquetaProductoSeleccionado.CodigoInterno)
                        ? EtiquetaProductoSeleccionado.CodigoInterno
                        : "00000000");

                // With the business option on, the name comes from the selected branch, then the
                // session branch, then a fixed default. With it off, no name is passed.
                string? nombreNegocioEnEtiqueta = EtiquetaIncluirNegocio
                    ? SucursalEtiquetaSeleccionada?.Nombre ?? _sesion?.SucursalNombre ?? "GalneRen"
                    : null;

                var dto = new GalneRen.Nucleo.Dominio.DTOs.DtoEtiquetaProducto
                {
                    ProductoId = EtiquetaProductoSeleccionado.ProductoId,
                    Nombre = EtiquetaProductoSeleccionado.Nombre,
                    CodigoBarras = codigo,
                    PrecioVenta = EtiquetaProductoSeleccionado.PrecioVenta,
                    PrecioMayoreo = EtiquetaProductoSeleccionado.PrecioMayoreo,
                    NombreNegocio = nombreNegocioEnEtiqueta,
                    CantidadCopias = EtiquetaCopias,
                    Tamano = EtiquetaTamanoSeleccionado,
                    IncluirPrecio = EtiquetaIncluirPrecio,
                    IncluirNombreNegocio = EtiquetaIncluirNegocio,
                    IncluirCodigoNumerico = true
                };

                // Rendering runs off the UI thread. The token only stops it from starting, so
                // cancellation is checked again once it returns.
                var resultado = await Task.Run(() => _servicioEtiquetas.GenerarVistaPreviaPng(dto, 300), token);

                if (token.IsCancellationRequested) return;

                // A failed or empty result leaves the previous preview in place without any
                // message.
                if (resultado.IsExito && resultado.Datos != null && resultado.Datos.Length > 0)
                {
                    // OnLoad reads the whole stream during EndInit, so the stream can be disposed
                    // at the end of the block. Freeze makes the bitmap immutable and usable from
                    // any thread.
                    using var ms = new System.IO.MemoryStream(resultado.Datos);
                    var bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.StreamSource = ms;
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                    EtiquetaVistaPrevia = bitmapImage;
                }
            }
            catch (OperationCanceledException)
            {
                // Generación descartada por una más reciente; no es un error.
            }
            catch (Exception ex)
            {
                // Other errors are logged and the previous preview stays.
                Serilog.Log.Error(ex, "Error al generar vista previa de etiqueta.");
            }
        }


        #endregion
    }
}
