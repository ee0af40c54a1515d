/*
 * Runs the catalog screen's save and export commands: option groups are saved or deleted, a
 * product's full recipe is saved, and the catalog or an import template is written to CSV. Saving
 * a group checks the modal's fields and stores the group before its items. It then refreshes any
 * matching row in the open recipe, reloads the group catalog and resets the form. Saving a recipe
 * first warns when cost can exceed the sale price, then stores the components and persists a
 * recomputed cost. The export and template commands fill the success-modal fields that the
 * open-file and open-folder commands later read.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Serilog;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    /// <summary>
    /// ViewModel para la gestión del catálogo de productos.
    /// Implementa el patrón MVVM para desacoplar la lógica de la UI.
    /// </summary>
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// Guarda o actualiza el grupo de opciones desde el Gestor Global CRUD
        /// y vincula automáticamente sus elementos de menú a todas las recetas activas.
        /// </summary>
        [RelayCommand]
        public async Task GuardarGrupoGestionAsync()
        {
            // Validation failures appear inside the management modal through
            // GestionModalTieneError and its message, and nothing is saved.
            if (string.IsNullOrWhiteSpace(GestionGrupoNombre))
            {
                GestionModalTieneError = true;
                GestionModalMensajeError = "El nombre del grupo es obligatorio.";
                return;
            }

            if (GestionElementosDelGrupo.Count == 0)
            {
                GestionModalTieneError = true;
                GestionModalMensajeError = "Debes agregar al menos un sabor u opción a este grupo.";
                return;
            }

            // Once validation passes, a missing composite product service makes the command return
            // silently, with no error shown.
            if (_servicioProductoCompuesto == null) return;

            // The command edits only when the edit flag is set and an id is present; otherwise it
            // creates a new id, a GUID in "N" format (32 hex digits, no hyphens).
            bool isEdit = EsEdicionGestionGrupo && !string.IsNullOrEmpty(GestionGrupoIdEnEdicion);
            string grupoId = isEdit ? GestionGrupoIdEnEdicion! : Guid.NewGuid().ToString("N");

            // The business id is resolved before any write, so a blank id stops the save before
            // the group or its items are touched.
            string negocioIdGestion = await ResolverNegocioIdAsync();
            if (string.IsNullOrWhiteSpace(negocioIdGestion))
            {
                GestionModalTieneError = true;
                GestionModalMensajeError = "No se pudo identificar el negocio activo. Vuelve a iniciar sesión e inténtalo de nuevo.";
                return;
            }

            // The selection range is clamped: Min 0 and Max 0 become 1 and 1; Min 2 and Max 1
            // become 2 and 2; Min 1 and Max 3 stay as they are.
            int minSel = GestionGrupoMin > 0 ? GestionGrupoMin : 1;
            int maxSel = GestionGrupoMax >= minSel ? GestionGrupoMax : minSel;

            var grupo = new GrupoOpcion
            {
                GrupoId = grupoId,
                NegocioId = negocioIdGestion,
                Nombre = GestionGrupoNombre.Trim(),
                Descripcion = null,
                CantidadMin = minSel,
                CantidadMax = maxSel,
                Activo = true
            };

            // The group is stored before its items; if this call fails, the items are never sent
            // and the form keeps its values.
            var res = await _servicioProductoCompuesto.GuardarGrupoOpcionAsync(grupo);
            if (!res.IsExito)
            {
                GestionModalTieneError = true;
                GestionModalMensajeError = res.Mensaje;
                return;
            }

            // Each item gets a fresh ElementoId on every save, and Orden follows list position
            // starting at 1. PrecioExtra becomes whole cents with half-away rounding: 12.345 gives
            // 1234.5, which rounds to 1235. A zero or negative quantity becomes 1.
            var listaElementosEntidad = GestionElementosDelGrupo.Select((elem, idx) => new ElementoGrupoOpcion
            {
                ElementoId = Guid.NewGuid().ToString("N"),
                GrupoId = grupoId,
                ProductoId = elem.ProductoId,
                PrecioExtra = (int)Math.Round(elem.PrecioExtra * 100m, MidpointRounding.AwayFromZero),
                Cantidad = elem.Cantidad > 0m ? elem.Cantidad : 1.0m,
                Orden = idx + 1,
                Activo = true
            }).ToList();

            // The full item list for the group is sent in one call, keyed by grupoId.
            var resElementos = await _servicioProductoCompuesto.SincronizarElementosDeGrupoAsync(grupoId, listaElementosEntidad);
            if (!resElementos.IsExito)
            {
                // The group itself is already saved, so a retry updates that same group.
                EsEdicionGestionGrupo = true;
                GestionGrupoIdEnEdicion = grupoId;
                GestionModalTieneError = true;
                GestionModalMensajeError = resElementos.Mensaje;
                return;
            }

            // Only a group that is already linked to the recipe open in the editor has its row
            // refreshed; a brand-new group is not added to the recipe here.
            var grupoVinculado = GruposOpcionesReceta.FirstOrDefault(g => g.GrupoId == grupoId);
            if (grupoVinculado != null)
            {
                // Costs are recomputed with the clamped min and max stored in the group, so the
                // row matches what was saved. NotificarCambiosDeCosto then refreshes the recipe
                // totals.
                var (nuevoMin, nuevoMax, unidadAct) = await CalcularCostosDeGrupoAsync(grupo.GrupoId, grupo.CantidadMin, grupo.CantidadMax);

                grupoVinculado.Nombre = grupo.Nombre;
                grupoVinculado.UnidadMedida = unidadAct;
                grupoVinculado.Minimo = grupo.CantidadMin;
                grupoVinculado.Maximo = grupo.CantidadMax;
                grupoVinculado.CostoMinimo = nuevoMin;
                grupoVinculado.CostoMaximo = nuevoMax;

                NotificarCambiosDeCosto();
            }

            // The group catalog is reloaded first. The picker selection is then looked up by id in
            // the reloaded list, and it becomes null if the group is not found.
            await CargarCatalogoGruposOpcionesAsync();

            RecetaGrupoSeleccionado = GruposOpcionesDisponibles.FirstOrDefault(g => g.GrupoId == grupoId);
            // The cache is invalidated before other views are notified, so any reload they trigger
            // reads fresh data.
            _servicioCatalogo.InvalidarCacheCatalogo();
            _notificador?.NotificarCatalogoModificado();

            // The form resets only after a full success; every early return keeps the user's input
            // for a retry.
            NuevoGrupoEnGestion();
            MostrarNotificacion("Grupo '" + grupo.Nombre + "' guardado correctamente.", false);
        }

        /// <summary>
        /// Elimina de forma segura un grupo de opciones desde el Gestor Global CRUD,
        /// validando productos dependientes y desvinculándolo de las recetas actuales.
        /// </summary>
        [RelayCommand]
        public async Task EliminarGrupoGestionAsync(DtoGrupoCatalogoItem item)
        {
            // A null item or a missing service returns without any message.
            if (item == null || _servicioProductoCompuesto == null) return;

            // If the dependency lookup fails or returns null data, the list is treated as empty,
            // and deletion proceeds to the normal confirmation.
            var depRes = await _servicioProductoCompuesto.ObtenerNombresRecetasQueUsanGrupoAsync(item.GrupoId);
            var nombresDependientes = depRes.IsExito && depRes.Datos != null ? depRes.Datos : new List<string>();

            if (nombresDependientes.Count > 0)
            {
                // Up to three names are quoted and the rest are counted. For example, five names
                // give "'A', 'B', 'C' y 2 producto(s) más".
                var listado = string.Join(", ", nombresDependientes.Take(3).Select(r => $"'{r}'"));
                if (nombresDependientes.Count > 3) listado += $" y {nombresDependientes.Count - 3} producto(s) más";

                // This dialog only informs the user. Its result is ignored, and the command
                // returns whatever the user clicks.
                Confirmar(
                    "Grupo de Opciones en Uso",
                    $"No es posible eliminar el grupo '{item.Nombre}' porque está configurado en las recetas de {nombresDependientes.Count} producto(s) preparado(s) o platillo(s) ({listado}).\n\n" +
                    "Para poder eliminarlo del catálogo, primero debes desvincular este grupo de las recetas de esos productos.",
                    false, "Entendido", string.Empty);
                return;
            }

            bool confirmar = Confirmar(
                "Eliminar Grupo de Opciones",
                $"¿Estás seguro de eliminar el grupo '{item.Nombre}'?\n\n" +
                $"Cuenta con {item.CantidadElementos} opción(es) o sabor(es) registrados y se eliminará permanentemente.",
                esDestructivo: true,
                textoConfirmar: "Sí, Eliminar",
                textoCancelar: "Cancelar");
            if (!confirmar) return;

            // Deletion runs only after the user confirms; a failure shows the service message in
            // the management modal.
            var res = await _servicioProductoCompuesto.EliminarGrupoOpcionAsync(item.GrupoId);
            if (!res.IsExito)
            {
                GestionModalTieneError = true;
                GestionModalMensajeError = res.Mensaje;
                return;
            }

            // The group is removed from the recipe being edited, so an unsaved recipe does not
            // keep a reference to the deleted group. Costs are then renotified.
            var grupoVinculado = GruposOpcionesReceta.FirstOrDefault(g => g.GrupoId == item.GrupoId);

            if (grupoVinculado != null)
            {
                GruposOpcionesReceta.Remove(grupoVinculado);
                NotificarCambiosDeCosto();
            }

            // If the deleted group was open in the management form, the form is reset through
            // NuevoGrupoEnGestion.
            if (GestionGrupoIdEnEdicion == item.GrupoId)
                NuevoGrupoEnGestion();

            await CargarCatalogoGruposOpcionesAsync();

            // If the picker held the deleted group, it falls back to the first available group, or
            // to null when none remain.
            if (RecetaGrupoSeleccionado?.GrupoId == item.GrupoId)
                RecetaGrupoSeleccionado = GruposOpcionesDisponibles.FirstOrDefault();

            MostrarNotificacion("Grupo '" + item.Nombre + "' eliminado.", false);
        }

        /// <summary>
        /// Saves the recipe of the product in RecetaProductoPadreId, using the fixed supplies and
        /// option groups held by the editor. It then persists the recomputed cost and refreshes the
        /// product list.
        /// </summary>
        [RelayCommand]
        private async Task GuardarRecetaCompletaAsync()
        {
            // Without a parent product or the composite service, the command returns silently.
            if (string.IsNullOrEmpty(RecetaProductoPadreId) || _servicioProductoCompuesto == null) return;

            // —— REVISIÓN DE ADVERTENCIA OBLIGATORIA CUANDO COSTO SUPERA VENTA ——
            if (RecetaEsPerdidaCritica)
            {
                // Loss example: costs of 120 to 150 with a price of 100 give losses of 20 and 50,
                // shown as a range in es-MX currency format. When min equals max, only one amount
                // is shown. The other amounts in the message use the current culture.
                decimal perdidaMinima = RecetaCostoMinimoCalculado - RecetaProductoPadrePrecioVenta;
                decimal perdidaMaxima = RecetaCostoMaximoCalculado - RecetaProductoPadrePrecioVenta;
                string textoPerdida = RecetaCostoMinimoCalculado == RecetaCostoMaximoCalculado
                    ? perdidaMinima.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
                    : perdidaMinima.ToString("C2", CultureInfo.GetCultureInfo("es-MX")) + " a " + perdidaMaxima.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

                bool confirmar = Confirmar(
                    "Revisión de costo de materiales",
                    $"El costo de los insumos y materiales ({RecetaCostoMinimoCalculado:C2} a {RecetaCostoMaximoCalculado:C2}) supera el precio de venta en mostrador ({RecetaProductoPadrePrecioVenta:C2}).\n\n" +
                    $"Tu negocio tendría una pérdida estimada de {textoPerdida} por cada venta.\n\n" +
                    "¿Deseas guardar la receta de todos modos o prefieres revisar los costos e insumos?",
                    esDestructivo: false,
                    textoConfirmar: "Guardar de todos modos",
                    textoCancelar: "Revisar receta");

                // Only one warning is shown, because the critical case takes precedence through
                // else-if. Choosing "Revisar receta" returns and leaves the modal open with its
                // data.
                if (!confirmar) return;
            }
            else if (RecetaTieneRiesgoPerdida)
            {
                // Only the maximum loss matters here. For example, a maximum cost of 130 with a
                // price of 100 gives a loss of up to 30.
                decimal perdidaMaxima = RecetaCostoMaximoCalculado - RecetaProductoPadrePrecioVenta;
                bool confirmar = Confirmar(
                    "Revisión de costo en opciones",
                    $"Si el cliente elige las opciones más caras ({RecetaCostoMaximoCalculado:C2}), el costo total superará el precio de venta en mostrador ({RecetaProductoPadrePrecioVenta:C2}).\n\n" +
                    $"Esto representaría una pérdida de hasta {perdidaMaxima:C2} en esas ventas.\n\n" +
                    "Te sugerimos cobrar un precio extra en esas opciones o ajustar el precio del producto.\n\n" +
                    "¿Deseas guardar la receta de todos modos o prefieres revisar las opciones?",
                    esDestructivo: false,
                    textoConfirmar: "Guardar de todos modos",
                    textoCancelar: "Revisar receta");

                if (!confirmar) return;
            }

            // 1. Ensamblar todos los componentes (Insumos Fijos + Grupos)
            var componentes = new List<ComponenteReceta>();

            // Agregar Insumos Fijos
            foreach (var insumoFijo in InsumosFijosReceta)
            {
                // A fixed-supply component carries the supply's product id and no group. Every
                // save assigns a new RecetaId.
                componentes.Add(new ComponenteReceta
                {
                    RecetaId = Guid.NewGuid().ToString("N"),
                    ProductoPadreId = RecetaProductoPadreId!,
                    ProductoInsumoId = insumoFijo.ProductoId,
                    Cantidad = insumoFijo.Cantidad
                    // GrupoId se queda NULL explícitamente
                });
            }

            // Agregar Grupos de Opciones
            foreach (var grupo in GruposOpcionesReceta)
            {
                // A group component carries the group id and the group-level quantity, with no
                // supply product.
                componentes.Add(new ComponenteReceta
                {
                    RecetaId = Guid.NewGuid().ToString("N"),
                    ProductoPadreId = RecetaProductoPadreId!,
                    GrupoId = grupo.GrupoId, // Asignado
                    Cantidad = grupo.Cantidad
                    // ProductoInsumoId se queda NULL explícitamente
                });
            }

            // 2. Guardar transaccionalmente usando el servicio de dominio
            var res = await _servicioProductoCompuesto.GuardarRecetaCompletaAsync(RecetaProductoPadreId!, componentes);

            // The later steps run only when the service reports success; a failure shows its
            // message inside the recipe modal instead.
            if (res.IsExito)
            {
                // Actualizar Costo e Indicadores del Editor Principal (usando el costo mínimo seguro para no perder dinero)
                var costoActualizado = Math.Round(CostoTotalReceta + CostoMinimoOpciones, 2);
                // The cost is the fixed-supply total plus the cheapest option cost, rounded to 2
                // decimals; for example, 45.333 plus 10 gives 55.33. The margin properties are
                // renotified by hand so the editor reflects the new cost.
                CostoRecetaCalculado = costoActualizado;
                EditorPrecioCosto = costoActualizado;
                OnPropertyChanged(nameof(EditorMargen));
                OnPropertyChanged(nameof(EditorMargenPorcentaje));
                OnPropertyChanged(nameof(EditorTieneMargenNegativo));

                // Sincronización Diferida (Deferred) en CRUD Receta: Persistir costo en BD de forma atómica
                if (!string.IsNullOrEmpty(RecetaProductoPadreId))
                {
                    // The cost is persisted after the recipe is saved. A failure here does not
                    // undo the recipe, but it returns early: the modal stays open, and the cache
                    // is neither invalidated nor are products reloaded.
                    try
                    {
                        var resCosto = await _servicioCatalogo.ActualizarCostoRecetaAsync(RecetaProductoPadreId, costoActualizado);
                        if (!resCosto.IsExito)
                        {
                            Log.Error("No se pudo persistir el costo de receta del producto {ProductoId}: {Mensaje}", RecetaProductoPadreId, resCosto.Mensaje);
                            MostrarNotificacion("[ERROR] La receta se guardó, pero no se pudo actualizar su costo.", true);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "No se pudo actualizar el costo de receta del producto {ProductoId}", RecetaProductoPadreId);
                        MostrarNotificacion("[ERROR] La receta se guardó, pero no se pudo actualizar su costo.", true);
                        return;
                    }
                }

                // The modal closes only after the cost is persisted. The product counts as
                // composite only when at least one component was saved, so an empty recipe clears
                // the flag.
                MostrarModalRecetaCompuesto = false;
                EditorEsCompuesto = componentes.Count > 0;

                // Invalidar Caché Global y Disparar Refresh Sincronizado
                _servicioCatalogo.InvalidarCacheCatalogo();
                _notificador?.NotificarCatalogoModificado();
                // Products are reloaded before reselection. The parent product is found by id in
                // the new list, and the previous selection is kept when no match exists.
                await CargarProductosAsync();

                // Mantener el producto padre seleccionado en lista y caja
                if (!string.IsNullOrEmpty(RecetaProductoPadreId))
                {
                    ProductoSeleccionado = Productos.FirstOrDefault(p => p.ProductoId == RecetaProductoPadreId) ?? ProductoSeleccionado;
                }

                MostrarNotificacion("Receta y componentes guardados exitosamente.", false);
            }
            else
            {
                // Recipe save errors appear inside the recipe modal, not as a global notification.
                RecetaModalMensajeError = res.Mensaje;
                RecetaModalTieneError = true;
            }
        }

        /// <summary>
        /// Closing the modal resets only the new-group panel and its fields; the recipe's supply
        /// and group lists are left as they are.
        /// </summary>
        [RelayCommand]
        private void CerrarModalReceta()
        {
            MostrarModalRecetaCompuesto = false;
            MostrarPanelNuevoGrupo = false;
            EsEdicionGrupo = false;
            GrupoEnEdicionId = null;
            LimpiarCamposNuevoGrupo();
        }

        /// <summary>
        /// These three flags are each derived from PasoImportacion (0, 1 and 2). Any other value
        /// makes all three false.
        /// </summary>
        public bool EsPasoSeleccionArchivo => PasoImportacion == 0;
        public bool EsPasoRevisionCoincidencias => PasoImportacion == 1;
        public bool EsPasoResultados => PasoImportacion == 2;

        [RelayCommand]
        private void CerrarModalExportacionExitosa()
        {
            // The stored path and file name are kept, so only the modal's visibility changes.
            MostrarModalExportacionExitosa = false;
        }

        [RelayCommand]
        private void AbrirArchivoExportado()
        {
            // Nothing happens when the path is blank or the file no longer exists. UseShellExecute
            // opens the file with its default associated application.
            if (string.IsNullOrWhiteSpace(RutaArchivoExportado) || !File.Exists(RutaArchivoExportado))
                return;

            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = RutaArchivoExportado,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                // A launch failure appears as an error notification instead of propagating out of
                // the command.
                MostrarNotificacion("No se pudo abrir el archivo: " + ex.Message, true);
            }
        }

        [RelayCommand]
        private void AbrirCarpetaExportado()
        {
            // The same guard as for opening the file applies, so the folder is shown only for an
            // existing exported file.
            if (string.IsNullOrWhiteSpace(RutaArchivoExportado) || !File.Exists(RutaArchivoExportado))
                return;

            try
            {
                // The "/select," argument makes the folder open with the file highlighted. The
                // path is quoted so that spaces in it do not split the argument.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "explorer.exe",
                    Arguments = $"/select,\"{RutaArchivoExportado}\"",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MostrarNotificacion("No se pudo abrir la carpeta: " + ex.Message, true);
            }
        }

        #region Propiedades de Edición y Márgenes (Bidireccional Precio-Margen)

        /// <summary>
        /// Setting the margin raises notifications for every property derived from it. When the
        /// cost is above zero, it also recomputes the sale price with the active margin method.
        /// With a cost of zero, the price is left unchanged.
        /// </summary>
        public decimal EditorMargenPorcentaje
        {
            get => _editorMargenPorcentaje;
            set
            {
                // The equality check skips notifications and recomputation when the same value is
                // set again.
                if (_editorMargenPorcentaje != value)
                {
                    _editorMargenPorcentaje = value;
                    OnPropertyChanged(nameof(EditorMargenPorcentaje));
                    OnPropertyChanged(nameof(EditorMargen));
                    OnPropertyChanged(nameof(EditorGananciaEstimada));
                    OnPropertyChanged(nameof(EditorGananciaTexto));
                    OnPropertyChanged(nameof(EditorTieneMargenNegativo));

                    // The flag blocks this recomputation while a bidirectional update is already
                    // running. The finally block clears it even if the calculation or the price
                    // assignment throws.
                    if (!_actualizandoBidireccionalPrecios && EditorPrecioCosto > 0)
                    {
                        _actualizandoBidireccionalPrecios = true;
                        try
                        {
                            decimal nuevoPrecio = ManejadorMargenGalneRen.CalcularPrecioVenta(
                                EditorPrecioCosto, value, MetodoCalculoMargenActivo);
                            EditorPrecioVenta = nuevoPrecio;
                        }
                        finally
                        {
                            _actualizandoBidireccionalPrecios = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Propiedad de compatibilidad para enlaces visuales y transparente con decimales (0-100).
        /// </summary>
        public decimal EditorMargen
        {
            // This is a read-only alias that always returns the current margin percentage.
            get => EditorMargenPorcentaje;
        }

        /// <summary>
        /// This is recomputed on each read from the current cost and sale price; it has no backing
        /// field.
        /// </summary>
        public decimal EditorGananciaEstimada => ManejadorMargenGalneRen.CalcularGananciaMonetaria(EditorPrecioCosto, EditorPrecioVenta);

        public string EditorGananciaTexto
        {
            get
            {
                // The checks run in order. With no sale price the user gets a prompt. With zero
                // cost the whole price counts as gain, so a price of 150 shows "$150.00".
                // Otherwise the text shows the gain and the margin to one decimal.
                if (EditorPrecioVenta <= 0) return "Ingresa el precio de venta para ver tu ganancia";
                if (EditorPrecioCosto <= 0) return $"Ganancia estimada: ${EditorPrecioVenta:N2} (Costo en $0.00 • {MetodoCalculoMargenNombre})";
                return $"Ganancia estimada: ${EditorGananciaEstimada:N2} ({EditorMargenPorcentaje:F1}% de margen • {MetodoCalculoMargenNombre})";
            }
        }

        /// <summary>
        /// Both prices must be positive: a cost of 80 with a price of 75 gives true, while a price
        /// of 0 gives false.
        /// </summary>
        public bool EditorTieneMargenNegativo => EditorPrecioVenta > 0 && EditorPrecioCosto > 0 && EditorPrecioVenta < EditorPrecioCosto;

        #endregion

        #region Propiedades de Exportación de Catálogo

        /// <summary>
        /// Exporta todo el catálogo de productos actual a un archivo Excel/CSV en formato tabular.
        /// </summary>
        [RelayCommand]
        public async Task ExportarCatalogoExcelAsync()
        {
            // An empty product list produces an error notification, and no dialog opens.
            if (!Productos.Any())
            {
                MostrarNotificacion("No hay productos para exportar.", true);
                return;
            }

            try
            {
                // The suggested name embeds the local time as yyyyMMdd_HHmmss, so exports within
                // the same second share a name.
                string nombreArchivoSugerido = $"Catalogo_GalneRen_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = nombreArchivoSugerido,
                    DefaultExt = ".csv",
                    Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                    Title = "Guardar Catálogo Exportado"
                };

                // ShowDialog returns a nullable bool, and only true continues; cancelling leaves
                // every state unchanged.
                if (dialog.ShowDialog() == true)
                {
                    string ruta = dialog.FileName;

                    // Definir mapeo de cabeceras y selectores tabulares (Diccionario ordenado)
                    var mapeoColumnas = new Dictionary<string, Func<DtoProductoCatalogo, object?>>
                    {
                        { "Código Barras", p => p.CodigoBarras ?? "" },
                        { "Código Interno", p => p.CodigoInterno ?? "" },
                        { "Nombre", p => p.Nombre },
                        { "Categoría", p => p.CategoriaNombre },
                        { "Marca", p => p.MarcaNombre },
                        { "Proveedor", p => p.ProveedorNombre },
                        { "Unidad", p => p.Unidad },
                        { "Ubicación", p => p.Ubicacion ?? "" },
                        { "Es Servicio", p => p.EsServicio ? "Sí" : "No" },
                        { "Precio Costo", p => p.PrecioCosto },
                        { "Precio Venta", p => p.PrecioVenta },
                        { "Margen %", p => p.MargenGanancia },
                        { "Precio Mayoreo", p => p.PrecioMayoreo ?? 0m },
                        { "Mínimo Mayoreo", p => p.MinimoMayoreo }
                    };

                    // The currently loaded Productos collection is exported with the column map
                    // above. Null text fields become empty strings, and a null wholesale price
                    // becomes 0.
                    ResultadoOperacion<string> res = await _servicioExportacion.ExportarAExcelCsvAsync(Productos, ruta, mapeoColumnas);

                    if (res.IsExito)
                    {
                        // The path and file name are stored for the open-file and open-folder
                        // commands, and the count reflects Productos at export time.
                        RutaArchivoExportado = ruta;
                        NombreArchivoExportado = Path.GetFileName(ruta);
                        TotalProductosExportados = Productos.Count;
                        MostrarModalExportacionExitosa = true;
                        MostrarNotificacion("Catálogo exportado exitosamente: " + NombreArchivoExportado, false);
                    }
                    else
                    {
                        MostrarNotificacion(res.Mensaje, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the dialog or the export service appear as notifications rather
                // than reaching the command.
                MostrarNotificacion("Error al exportar: " + ex.Message, true);
            }
        }

        [RelayCommand]
        private void AbrirModalImportar()
        {
            // The tariff refresh starts without being awaited, so the modal opens at once. All
            // import state is then reset to step 0 with empty analysis collections.
            _ = ActualizarTarifaSucursalActivaAsync();
            RutaArchivoImportar = string.Empty;
            PasoImportacion = 0;
            AnalisisImportacion = null;
            ItemsImportacionAnalizados.Clear();
            ItemsImportacionRequierenConfirmacion.Clear();
            TieneConflictosOVariantes = false;
            TodosSonNuevos = false;
            TodosSonIdenticos = false;
            TieneNuevosEIdenticos = false;
            PuedeConfirmarImportacion = false;
            MostrarTodosLosItemsImportacion = false;
            ResultadoImportacion = null;
            TieneResultadoImportacion = false;
            EstaImportando = false;
            MostrarModalImportar = true;
        }

        [RelayCommand]
        private void CerrarModalImportar()
        {
            // Closing keeps the chosen file and any analysis; only visibility, the busy flag and
            // the step are reset.
            MostrarModalImportar = false;
            EstaImportando = false;
            PasoImportacion = 0;
        }

        [RelayCommand]
        private void VolverAPasoArchivo()
        {
            // Only the step changes, so the analysis already computed stays available.
            PasoImportacion = 0;
        }

        [RelayCommand]
        private void SeleccionarArchivoImportar()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Archivos CSV (*.csv)|*.csv|Archivos de texto (*.txt)|*.txt|Todos los archivos (*.*)|*.*",
                Title = "Seleccionar Catálogo de Productos (CSV)"
            };

            if (dialog.ShowDialog() == true)
            {
                // A new file selection clears any previous analysis and result, so stale matches
                // never apply to the new file. The step returns to 0.
                RutaArchivoImportar = dialog.FileName;
                PasoImportacion = 0;
                TieneResultadoImportacion = false;
                ResultadoImportacion = null;
                AnalisisImportacion = null;
                ItemsImportacionAnalizados.Clear();
                ItemsImportacionRequierenConfirmacion.Clear();
                TieneConflictosOVariantes = false;
                TodosSonNuevos = false;
                TodosSonIdenticos = false;
                TieneNuevosEIdenticos = false;
                PuedeConfirmarImportacion = false;
                MostrarTodosLosItemsImportacion = false;
            }
        }

        /// <summary>
        /// Guarda una plantilla CSV pre-armada con ejemplos de productos para guiar al cliente.
        /// </summary>
        [RelayCommand]
        private async Task DescargarPlantillaImportarAsync()
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    FileName = "Plantilla_Importacion_GalneRen.csv",
                    DefaultExt = ".csv",
                    Filter = "Archivos CSV (*.csv)|*.csv|Todos los archivos (*.*)|*.*",
                    Title = "Guardar Plantilla de Importación"
                };

                if (dialog.ShowDialog() == true)
                {
                    string rutaDestino = dialog.FileName;
                    // The catalog service writes the template to the chosen path; the export
                    // success modal is reused with a fixed count of 3.
                    var res = await _servicioCatalogo.GenerarPlantillaImportacionAsync(rutaDestino);

                    if (res.IsExito)
                    {
                        RutaArchivoExportado = rutaDestino;
                        NombreArchivoExportado = Path.GetFileName(rutaDestino);
                        TotalProductosExportados = 3;
                        MostrarModalExportacionExitosa = true;
                        MostrarNotificacion("Plantilla guardada exitosamente: " + NombreArchivoExportado, false);
                    }
                    else
                    {
                        MostrarNotificacion(res.Mensaje, true);
                    }
                }
            }
            catch (Exception ex)
            {
                // Dialog or generation exceptions appear as an error notification, and the export
                // modal fields stay unchanged.
                MostrarNotificacion("Error al generar plantilla: " + ex.Message, true);
            }
        }


        #endregion
    }
}
