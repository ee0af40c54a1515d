/*
 * Fills the catalogue editor with a copy of an existing product and opens it, and handles picking,
 * removing and locating the editor's product image. DuplicarProducto copies most fields from the
 * source DTO and resets identity, stock, offer and composite data. It then starts image resolution
 * and price-list loading without awaiting either. The fields _editorImagenBytesParaGuardar,
 * _editorImagenFueModificada and EditorImagenPath together record whether the image is unchanged,
 * replaced or removed. Images live under GalneRen\Imagenes\Productos in local application data,
 * and missing ones are fetched by file name through _servicioCatalogo and cached there.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Serilog;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Microsoft.Win32;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo
    {
        /// <summary>
        /// The toolkit generates a DuplicarProductoCommand from this method, taking the row's DTO
        /// as its parameter.
        /// </summary>
        [RelayCommand]
        private void DuplicarProducto(DtoProductoCatalogo? producto)
        {
            // A null product, the reserved "prod_comun" id or a product that disallows duplication
            // returns silently, with no notification.
            if (producto == null || producto.ProductoId == "prod_comun" || !producto.PuedeDuplicar)
                return;

            // The permission check runs after the silent guards, so only duplicable products can
            // raise the warning.
            if (!PermisoCrearProducto)
            {
                MostrarNotificacion("[AVISO] No cuentas con permisos para registrar nuevos productos en el catálogo.", esError: true);
                return;
            }

            // A null id together with EditorEsNuevo marks the editor as holding a new, unsaved
            // product rather than an edit of the source.
            EditorEsNuevo = true;
            EditorProductoId = null;
            EditorNombre = producto.Nombre + " (Copia)";
            EditorDescripcion = producto.Descripcion;
            EditorCodigoBarras = producto.CodigoBarras;
            // The internal code is left blank instead of copied.
            EditorCodigoInterno = string.Empty;
            EditorCategoriaId = producto.CategoriaId;
            EditorMarcaId = producto.MarcaId;
            EditorProveedorId = producto.ProveedorId;
            EditorUnidadId = producto.UnidadId;
            EditorUnidad = producto.Unidad;
            // The unit is matched by id first, then case-insensitively by Clave, then by Nombre.
            // For example, Unidad "kg" still matches a unit whose Clave is "KG" when the ids
            // differ.
            EditorUnidadSeleccionada = UnidadesMedida.FirstOrDefault(u => u.UnidadId == producto.UnidadId)
                ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, producto.Unidad, StringComparison.OrdinalIgnoreCase))
                ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Nombre, producto.Unidad, StringComparison.OrdinalIgnoreCase));

            // When a unit matched, its id and label replace the copied ones. The label is Clave,
            // or Nombre when Clave is blank. Otherwise the DTO's values stay.
            if (EditorUnidadSeleccionada != null)
            {
                EditorUnidadId = EditorUnidadSeleccionada.UnidadId;
                EditorUnidad = string.IsNullOrWhiteSpace(EditorUnidadSeleccionada.Clave)
                    ? EditorUnidadSeleccionada.Nombre
                    : EditorUnidadSeleccionada.Clave;
            }

            EditorEsGranel = producto.EsGranel;
            EditorEsServicio = producto.EsServicio;
            EditorEsFavorito = producto.EsFavorito;
            // The copy never starts as composite, whatever the source was.
            EditorEsCompuesto = false;
            // Runs before the envase flags and EditorEnvaseProductoId are assigned.
            RefrescarEnvasesDisponibles();
            EditorEsEnvase = producto.EsEnvase;
            EditorEsRetornable = producto.EsRetornable;
            EditorEnvaseProductoId = producto.EnvaseProductoId;
            
            PuedeConvertirACompuesto = true;
            TieneBloqueoCompuesto = false;
            MotivoBloqueoCompuesto = string.Empty;

            EditorActivo = true;
            EditorDisponibleParaVenta = producto.DisponibleParaVenta;
            // Stock is not copied; the new product starts at zero.
            EditorStockActual = 0;
            EditorStockFormato = string.Empty;

            // Defaults fiscales (Impuestos)
            var defaultId = ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado)?.ImpuestoId
                         ?? ImpuestosDisponibles.FirstOrDefault()?.ImpuestoId;
            // The product's own tax ids win. Otherwise the default is the tax marked
            // EsPredeterminado, else the first available tax, else null.
            EditorImpuestoVentaId = producto.ImpuestoVentaId ?? defaultId;
            EditorImpuestoCompraId = producto.ImpuestoCompraId ?? defaultId;
            EditorImpuestoIepsId = producto.ImpuestoIepsId;
            EditorClaveProdServSat = string.IsNullOrWhiteSpace(producto.ClaveProdServSat) ? "01010101" : producto.ClaveProdServSat;
            EditorObjetoImpuestoSat = string.IsNullOrWhiteSpace(producto.ObjetoImpuestoSat) ? "02" : producto.ObjetoImpuestoSat;
            // Falls back from the product's value to the matched unit's ClaveSat, then to a fixed
            // literal.
            EditorClaveUnidadSat = !string.IsNullOrWhiteSpace(producto.ClaveUnidadSat) ? producto.ClaveUnidadSat : (EditorUnidadSeleccionada?.ClaveSat ?? "H87");

            // Control Stock
            EditorPoliticaStock = producto.PoliticaStock;
            EditorStockMinimo = producto.StockMinimo;
            EditorStockMaximo = producto.StockMaximo;

            OnPropertyChanged(nameof(ResumenPoliticaStockTexto));
            OnPropertyChanged(nameof(EditorMuestraControlStock));

            // The flag stays raised while the packaging and price fields are assigned. The finally
            // block lowers it even if an assignment throws.
            _sincronizandoCostoEmpaque = true;
            try
            {
                // && binds tighter than ||, so the price term reads as "has a price above zero".
                // CantidadPorEmpaque 12 enables packaging. Quantity 1 with no price and blank
                // codes leaves it off.
                EditorHabilitarEmpaque = producto.CantidadPorEmpaque > 1m
                    || producto.PrecioEmpaque.HasValue && producto.PrecioEmpaque.Value > 0m
                    || !string.IsNullOrWhiteSpace(producto.CodigoBarrasEmpaque)
                    || !string.IsNullOrWhiteSpace(producto.EmpaqueCompra);
                _empaqueHabilitadoOriginal = EditorHabilitarEmpaque;
                EditorEmpaqueCompra = producto.EmpaqueCompra ?? string.Empty;
                _empaqueTipoOriginal = !string.IsNullOrWhiteSpace(producto.EmpaqueCompra) ? producto.EmpaqueCompra : "Empaque";
                // A quantity of zero or less becomes 1.0.
                EditorCantidadPorEmpaque = producto.CantidadPorEmpaque > 0m ? producto.CantidadPorEmpaque : 1.0m;
                _empaqueCantidadOriginal = EditorCantidadPorEmpaque;
                EditorCodigoBarrasEmpaque = producto.CodigoBarrasEmpaque;
                EditorPermiteVentaEmpaque = producto.PermiteVentaEmpaque;
                _empaquePermiteVentaOriginal = producto.PermiteVentaEmpaque;
                EditorPrecioEmpaque = producto.PrecioEmpaque;

                EditorPrecioCosto = producto.PrecioCosto;
                EditorPrecioVenta = producto.PrecioVenta;
                // Cost per package is unit cost times quantity, rounded to two places with
                // Math.Round's default to-even rule. For example, 2.50 × 12 gives 30.00, and 0.125
                // gives 0.12.
                EditorCostoPorEmpaque = Math.Round(producto.PrecioCosto * EditorCantidadPorEmpaque, 2);
                // A positive copied sale price counts as entered by hand.
                _precioVentaModificadoManualmente = producto.PrecioVenta > 0m;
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
            
            // Cleared first so scales from an earlier editor session do not remain.
            EscalasMayoreoEditor.Clear();
            if (producto.TieneEscalasMayoreo && producto.EscalasMayoreo != null)
            {
                TieneEscalasMayoreoMultiples = true;
                foreach (var esc in producto.EscalasMayoreo)
                {
                    // Each copied scale gets a fresh 32-character id, so no scale shares an id
                    // with the source product's. Each also gets the guide-refresh callback.
                    EscalasMayoreoEditor.Add(new EscalaMayoreoItemVM(ActualizarGuiaEscalasMayoreo, esc.CantidadMinima, esc.PrecioUnitario)
                    {
                        EscalaId = Guid.NewGuid().ToString("N")
                    });
                }
                ActualizarGuiaEscalasMayoreo();
            }
            else
            {
                TieneEscalasMayoreoMultiples = false;
                GuiaEscalasMayoreoTexto = string.Empty;
            }

            // Offers are not carried over to the copy.
            EditorPrecioOferta = null;
            EditorOfertaDesde = null;
            EditorOfertaHasta = null;
            ReplicarOfertaATodasLasSucursales = false;
            SincronizarSucursalesOferta();
            OnPropertyChanged(nameof(EditorPrecioMayoreoTexto));
            OnPropertyChanged(nameof(EditorMinimoMayoreoTexto));
            OnPropertyChanged(nameof(EditorPrecioOfertaTexto));
            OnPropertyChanged(nameof(EditorTieneOfertaActiva));

            // Image bytes are null and the modified flag is false, which is the "unchanged" state.
            // The path is then filled from the source's image.
            EditorImagenPath = null;
            _editorImagenBytesParaGuardar = null;
            _editorImagenFueModificada = false;
            // The returned task is discarded, so the editor can open before the image path is set.
            ResolverImagenEditorAsync(producto.ImagenPath);

            // Also not awaited, so the price-list rows are cleared and refilled while the editor may
            // already be visible.
            _ = CargarTarifasPersonalizadasParaProductoAsync(producto.ProductoId);

            // Clears any error left from a previous editor session.
            EditorTieneError = false;
            EditorMensajeError = string.Empty;

            // Enfocar la primera pestaña del editor
            PestanaEditorActiva = 0;

            MostrarOpcionesFiscales = false;
            OnPropertyChanged(nameof(ResumenImpuestosTexto));
            // The margin is recomputed from the copied cost and sale price with the active method.
            // The backing field is written directly, and its dependents are then notified by hand.
            _editorMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(
                EditorPrecioCosto,
                EditorPrecioVenta,
                MetodoCalculoMargenActivo);
            OnPropertyChanged(nameof(EditorMargen));
            OnPropertyChanged(nameof(EditorMargenPorcentaje));
            OnPropertyChanged(nameof(EditorGananciaEstimada));
            OnPropertyChanged(nameof(EditorGananciaTexto));
            OnPropertyChanged(nameof(EditorTieneMargenNegativo));
            NotificarValidacionOferta();
            // Shown only after every field has been populated.
            MostrarEditor = true;
        }

        [RelayCommand]
        public void SeleccionarImagenProducto()
        {
            // Accepts any file through the second filter; a non-image shows up as a caught
            // exception from the optimizer.
            var dialogo = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Seleccionar Imagen del Producto",
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.webp)|*.png;*.jpg;*.jpeg;*.webp|Todos los archivos (*.*)|*.*",
                Multiselect = false
            };

            // ShowDialog returns bool?, so a cancelled or null result skips the import.
            if (dialogo.ShowDialog() == true)
            {
                try
                {
                    string rutaOrigen = dialogo.FileName;

                    string carpetaDestino = System.IO.Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GalneRen", "Imagenes", "Productos");

                    if (!System.IO.Directory.Exists(carpetaDestino))
                    {
                        System.IO.Directory.CreateDirectory(carpetaDestino);
                    }

                    // The name combines a seconds-level timestamp with six hex characters of a
                    // GUID, so two images picked in the same second still get different names. The
                    // extension is always .jpg.
                    string nombreArchivo = $"prod_{DateTime.Now:yyyyMMddHHmmss}_{Guid.NewGuid().ToString("N").Substring(0, 6)}.jpg";
                    string rutaDestino = System.IO.Path.Combine(carpetaDestino, nombreArchivo);

                    byte[] optimizado = OptimizadorImagenesGalneRen.OptimizarParaCatalogo(
                        rutaOrigen,
                        600,
                        82);

                    // The optimized bytes are written to disk and also kept in memory for saving.
                    System.IO.File.WriteAllBytes(rutaDestino, optimizado);

                    _editorImagenBytesParaGuardar = optimizado;
                    _editorImagenFueModificada = true;
                    EditorImagenPath = rutaDestino;
                    OnPropertyChanged(nameof(EditorTieneImagen));
                }
                catch (Exception ex)
                {
                    // Any failure in folder creation, optimizing or writing goes to the editor's
                    // error fields instead of propagating, and leaves the image fields unchanged.
                    EditorTieneError = true;
                    EditorMensajeError = "Error al cargar imagen del producto: " + ex.Message;
                }
            }
        }

        [RelayCommand]
        public void EliminarImagenProducto()
        {
            // Null bytes with the modified flag set means "removed", which differs from the
            // "unchanged" state DuplicarProducto sets.
            EditorImagenPath = null;
            _editorImagenBytesParaGuardar = null;
            _editorImagenFueModificada = true;
            OnPropertyChanged(nameof(EditorTieneImagen));
        }

        /// <summary>
        /// Resolves a stored path in order: blank gives no image; an existing path is used as its
        /// full path; a file of the same name in the local products folder is used next; otherwise
        /// the file is downloaded by name.
        /// </summary>
        private async System.Threading.Tasks.Task ResolverImagenEditorAsync(string? ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta))
            {
                EditorImagenPath = null;
                OnPropertyChanged(nameof(EditorTieneImagen));
                return;
            }

            if (System.IO.File.Exists(ruta))
            {
                EditorImagenPath = System.IO.Path.GetFullPath(ruta);
                OnPropertyChanged(nameof(EditorTieneImagen));
                return;
            }

            string carpetaProductos = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen", "Imagenes", "Productos");

            string nombreArchivo = System.IO.Path.GetFileName(ruta);
            // For example, a missing "D:\fotos\a.jpg" is looked up as "a.jpg" inside the local
            // products folder.
            string rutaLocal = System.IO.Path.Combine(carpetaProductos, nombreArchivo);

            if (System.IO.File.Exists(rutaLocal))
            {
                EditorImagenPath = rutaLocal;
                OnPropertyChanged(nameof(EditorTieneImagen));
                return;
            }

            try
            {
                var resBytes = await _servicioCatalogo.ObtenerImagenProductoPorNombreAsync(nombreArchivo);
                // An unsuccessful or empty result leaves EditorImagenPath as it was.
                if (resBytes.IsExito && resBytes.Datos != null && resBytes.Datos.Length > 0)
                {
                    if (!System.IO.Directory.Exists(carpetaProductos))
                    {
                        System.IO.Directory.CreateDirectory(carpetaProductos);
                    }

                    // The download is cached locally, so later lookups find it on the second
                    // check.
                    await System.IO.File.WriteAllBytesAsync(rutaLocal, resBytes.Datos);
                    EditorImagenPath = rutaLocal;
                    OnPropertyChanged(nameof(EditorTieneImagen));
                }
            }
            catch (Exception exBd)
            {
                // Failures are only logged, and the editor stays open without an image.
                Serilog.Log.Warning(exBd, "No se pudo cargar la imagen del producto desde el repositorio.");
            }
        }

        /// <summary>
        /// Only hides the editor. Its fields keep their values until another open overwrites them.
        /// </summary>
        [RelayCommand]
        private void CerrarEditor() => MostrarEditor = false;
    }
}
