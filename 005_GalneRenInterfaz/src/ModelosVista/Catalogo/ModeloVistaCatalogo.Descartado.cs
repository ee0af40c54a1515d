// Losing copies of ModeloVistaCatalogo members, moved out of the pieces named below.
// Each member here also stands, in the copy that binds, in a piece that is built.
// This file is left out of the build (see the .csproj left-out list).

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo
{
    // ===== From ModeloVistaCatalogo.ImportacionYListasPrecios.cs =====
        [ObservableProperty] private string _altaRapidaCodigoBarras = string.Empty;
        /// <summary>
        /// Quick-add form fields. Both prices are nullable so an empty box stays distinct from zero
        /// until the save turns null into 0.
        /// </summary>
        [ObservableProperty] private string _altaRapidaNombre = string.Empty;
        [ObservableProperty] private decimal? _altaRapidaPrecioCosto;
        [ObservableProperty] private decimal? _altaRapidaPrecioVenta;
        [ObservableProperty] private bool _altaRapidaEsServicio = false;

    // ===== From ModeloVistaCatalogo.Estado.cs =====

    [ObservableProperty]
    private string _altaRapidaFuenteTexto = string.Empty;

    /// <summary>
    /// Label-printing scope starts at "all". EsAlcanceCategoria and EsAlcanceManual are the other
    /// two scopes.
    /// </summary>
    [ObservableProperty]
    private bool _esAlcanceTodos = true;

    [ObservableProperty]
    private string _busquedaArticuloEtiqueta = string.Empty;

    /// <summary>
    /// Name and key typed for a new unit of measure.
    /// </summary>
    [ObservableProperty]
    private string _nuevaUnidadNombre = string.Empty;

    [ObservableProperty]
    private string _nuevaUnidadClave = string.Empty;

    /// <summary>
    /// The conversion factor is held both as a decimal and as the text in its box, and both start
    /// at one.
    /// </summary>
    [ObservableProperty]
    private decimal _nuevaUnidadFactorConversion = 1.0m;

    [ObservableProperty]
    private string _nuevaUnidadFactorConversionTexto = "1";

    /// <summary>
    /// Default quantity for a new recipe ingredient, 1.
    /// </summary>
    [ObservableProperty]
    private decimal _recetaInsumoCantidad = 1.0m;
    [ObservableProperty]
    private string _filtroGestionGrupos = string.Empty;

    /// <summary>
    /// Default quantity for a new group element, 1.
    /// </summary>
    [ObservableProperty]
    private decimal _gestionNuevoElementoCantidad = 1.0m;

    // MAESTRO-DETALLE

    [ObservableProperty]
    private string _textoBusqueda = string.Empty;

    /// <summary>
    /// Text filter of the product detail's ledger tab.
    /// </summary>
    [ObservableProperty]
    private string _detalleKardexTextoFiltro = string.Empty;

    /// <summary>
    /// Period filters of the detail's ledger and purchases tabs start at "semana".
    /// </summary>
    [ObservableProperty]
    private string _detalleKardexPeriodoActivo = "semana";

    [ObservableProperty]
    private string _detalleComprasTextoFiltro = string.Empty;

    [ObservableProperty]
    private string _detalleComprasPeriodoActivo = "semana";

    /// <summary>
    /// The editor starts active, so a new product is created active unless the box is cleared.
    /// </summary>
    [ObservableProperty]
    private bool _editorActivo = true;

    /// <summary>
    /// Unit shown in the product editor as text.
    /// </summary>
    [ObservableProperty]
    private string _editorUnidad = string.Empty;

    [ObservableProperty]
    private string _formListaNombre = string.Empty;

    [ObservableProperty]
    private string _formListaDescripcion = string.Empty;

    // ===== From ModeloVistaCatalogo.cs =====

    [ObservableProperty]
    private Sucursal _sucursalSeleccionada;

    /// <summary>
    /// State filter of the catalog list, held as an int.
    /// </summary>
    [ObservableProperty]
    private int _filtroEstado;
    private bool _actualizandoBidireccionalAltaRapida = false;

    [ObservableProperty]
    private int _pestanaDetalleSeleccionada;

    /// <summary>
    /// Unit chosen in the product editor. It is kept both by id and as the object, and
    /// GuardarNuevaUnidadAsync sets the object after creating a unit.
    /// </summary>
    [ObservableProperty]
    private string? _editorUnidadId;

    [ObservableProperty]
    private UnidadMedida? _editorUnidadSeleccionada;

    /// <summary>
    /// Branch whose prices the label printing uses.
    /// </summary>
    [ObservableProperty]
    private Sucursal? _sucursalEtiquetaSeleccionada;

    /// <summary>
    /// The category and manual scopes sit beside EsAlcanceTodos; the manual scope uses the ticked
    /// ItemSeleccionEtiqueta rows.
    /// </summary>
    [ObservableProperty]
    private bool _esAlcanceCategoria;

    [ObservableProperty]
    private bool _esAlcanceManual;

    /// <summary>
    /// Category used when the scope is by category.
    /// </summary>
    [ObservableProperty]
    private Categoria? _categoriaEtiquetaSeleccionada;

    /// <summary>
    /// Marks the price list being edited as the default one.
    /// </summary>
    [ObservableProperty]
    private bool _formListaEsPredeterminada;


    // --- Ciclo Reactivo: Alta Rápida (desde buscador global) ---

    [ObservableProperty]
    private bool _mostrarAltaRapida;

    /// <summary>
    /// Quick-add cost. SumarImpuestoAlCostoAltaRapida rewrites it in place.
    /// </summary>
    [ObservableProperty]
    private decimal? _altaRapidaPrecioCosto;

    [ObservableProperty]
    private decimal? _altaRapidaPrecioVenta;

    [ObservableProperty]
    private bool _altaRapidaEsServicio;

    /// <summary>
    /// Opening stock typed in the quick-add form.
    /// </summary>
    [ObservableProperty]
    private decimal? _altaRapidaStockInicial;

    /// <summary>
    /// Unit chosen in quick-add. A product that is not a service falls back to the default unit
    /// when this is null at save.
    /// </summary>
    [ObservableProperty]
    private UnidadMedida? _altaRapidaUnidadSeleccionada;

    /// <summary>
    /// Image preview. QuitarImagenAltaRapida disposes it when it is disposable.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _altaRapidaImagenPreview;

    /// <summary>
    /// Adds the chosen purchase tax to the cost in place, computing cost × (1 + rate / 100) rounded
    /// to four decimals, halves away from zero. For example, 1.23456 at 16% gives 1.4320896, which
    /// becomes 1.4321. Each press multiplies again, so two presses on 100 at 16% give 134.56.
    /// </summary>
    [RelayCommand]
    private void SumarImpuestoAlCostoAltaRapida()
    {
        // With no tax chosen or no cost typed, there is nothing to add.
        if (AltaRapidaImpuestoCompraId is null || !AltaRapidaPrecioCosto.HasValue)
        {
            return;
        }

        // The tax is looked up by id in _impuestosCompra. A missing tax, or a rate of zero or
        // less, leaves the cost untouched.
        var impuesto = _impuestosCompra.FirstOrDefault(i => i.Id == AltaRapidaImpuestoCompraId);
        if (impuesto is null || impuesto.Porcentaje <= 0)
        {
            return;
        }

        AltaRapidaPrecioCosto =
            Math.Round(AltaRapidaPrecioCosto.Value * (1m + (impuesto.Porcentaje / 100m)), 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Masters are loaded before the panel is shown, and the form is cleared after it is shown.
    /// </summary>
    [RelayCommand]
    private async Task AbrirAltaRapidaAsync()
    {
        await CargarMaestrosAsync();
        MostrarAltaRapida = true;
        LimpiarFormularioAltaRapida();
    }

    [RelayCommand]
    private void CerrarAltaRapida()
    {
        MostrarAltaRapida = false;
    }

    /// <summary>
    /// Clears the path, the preview and the pending bytes, so a later quick-add save sends no
    /// image.
    /// </summary>
    [RelayCommand]
    private void QuitarImagenAltaRapida()
    {
        if (AltaRapidaImagenPreview is IDisposable d) d.Dispose();
        AltaRapidaImagenPath = null;
        AltaRapidaImagenPreview = null;
        _altaRapidaImagenBytesParaGuardar = null;
    }

    /// <summary>
    /// Fills the quick-add form from the cloud catalog by barcode. It needs a non-blank barcode and
    /// a server URL. It makes sure the unit and category exist locally and creates the suggested
    /// supplier. It then copies the product fields and the image, leaving the cost to the user.
    /// </summary>
    [RelayCommand]
    private async Task BuscarEnCatalogoGlobalAltaRapidaAsync()
    {
        var cbSolicitado = AltaRapidaCodBarras?.Trim();
        if (string.IsNullOrWhiteSpace(cbSolicitado))
        {
            return;
        }

        // Trailing slashes are trimmed from the server URL. With no URL the search ends silently.
        var apiUrl = _sesion.UrlServidorNube?.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(apiUrl))
        {
            return;
        }

        // The busy flag is cleared in the finally block, so it resets even when no product is
        // found or a service call throws.
        AltaRapidaBuscandoNube = true;

        try
        {
            var dto = await _servicioCatalogo.BuscarProductoGlobalPorCodigoAsync(cbSolicitado, apiUrl);
            // With no match, the form is left as it was.
            if (dto is null)
            {
                return;
            }

            // Garantizar unidad + categoría en maestros antes de resolver mapeos (jerarquía nunca se pierde).
            var unidadGlobal = dto.Unidad?.Trim() is { Length: > 0 } uom
                ? await _servicioUnidadMedida.ObtenerOCrearPorCodigoAsync(uom, descripcionCorta: uom)
                : await _servicioUnidadMedida.ObtenerDefectoAsync();

            // The category is fetched or created only when the payload names one. Otherwise its id
            // stays null and the category selection is cleared below.
            var categoriaGlobalId = dto.CategoriaDescripcionReferencia?.Trim() is { Length: > 0 } catGlobal
                ? await _servicioCatalogo.ObtenerOCrearCategoriaAsync(catGlobal)
                : null;

            // Crear proveedor a partir del payload si aún no existe en el maestro de esta sucursal.
            if (!string.IsNullOrWhiteSpace(dto.ProveedorSugeridoNombre))
            {
                // The supplier is only created here. It is not set on the quick-add form.
                await _servicioProveedor.CrearProveedorDesdeCatalogoGlobalAsync(
                    nombre: dto.ProveedorSugeridoNombre,
                    rfc: dto.ProveedorSugeridoRfc,
                    calle: dto.ProveedorSugeridoCalle,
                    colonia: dto.ProveedorSugeridoColonia,
                    ciudad: dto.ProveedorSugeridoCiudad,
                    estado: dto.ProveedorSugeridoEstado,
                    cp: dto.ProveedorSugeridoCp,
                    telefono: dto.ProveedorSugeridoTelefono,
                    email: dto.ProveedorSugeridoEmail,
                    nombreContacto: dto.ProveedorSugeridoNombreContacto);
            }

            // Datos 1:1 desde el payload serializado en la nube; solo el costo sigue siendo del usuario.
            AltaRapidaDescripcion = dto.Descripcion;
            AltaRapidaCodInterno = dto.CodigoInterno;
            AltaRapidaPrecioVenta = dto.PrecioVenta;
            AltaRapidaEsServicio = dto.EsServicio;
            // Prefers the instance already in _unidadesMedida with the same id, so the selection
            // is an item of the list the combo shows. Otherwise it uses the returned unit.
            AltaRapidaUnidadSeleccionada = _unidadesMedida.FirstOrDefault(u => u.Id == unidadGlobal.Id) ?? unidadGlobal;
            // A category id that is not found in _categorias leaves the selection null.
            AltaRapidaCategoriaSeleccionada = categoriaGlobalId is not null
                ? _categorias.FirstOrDefault(c => c.Id == categoriaGlobalId)
                : null;
            // Both tax ids are taken as the payload gives them, null included.
            AltaRapidaImpuestoVentaId = dto.ImpuestoVentaId;
            AltaRapidaImpuestoCompraId = dto.ImpuestoCompraId;

            // Image bytes are kept for the save and also opened as the preview. Without bytes, the
            // current image stays.
            if (dto.ImagenBytes is not null)
            {
                _altaRapidaImagenBytesParaGuardar = dto.ImagenBytes;
                AltaRapidaImagenPreview = _servicioCatalogo.AbrirImagenDesdeBytes(dto.ImagenBytes);

                // The path switches to the global image URL only when photos are synced and the
                // current path is empty or already starts with http. A local file path is kept.
                if (_fotosSincronizadas &&
                    (AltaRapidaImagenPath is null || AltaRapidaImagenPath.StartsWith("http", StringComparison.OrdinalIgnoreCase)))
                {
                    AltaRapidaImagenPath = _servicioCatalogo.ConstruirUrlImagenGlobal(cbSolicitado, apiUrl);
                }
            }
        }
        finally
        {
            AltaRapidaBuscandoNube = false;
        }
    }

    [RelayCommand]
    private async Task GenerarCodigoInternoAltaRapidaAsync()
    {
        AltaRapidaCodInterno = await _servicioCatalogo.GenerarCodigoInternoSugeridoAsync();
    }

    /// <summary>
    /// Validates the quick-add form, then updates the selected product or creates a new one. It
    /// then refreshes the POS cache and the product search, shows a timed success message and
    /// clears the form.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAltaRapidaAsync()
    {
        // The previous save's pending success timer is cancelled and disposed first, so its hide
        // cannot clear this save's message.
        if (_ctsAltaRapidaExito != null)
        {
            _ctsAltaRapidaExito.Cancel();
            _ctsAltaRapidaExito.Dispose();
            _ctsAltaRapidaExito = null;
        }

        // Error and success flags are reset before validation so that earlier messages do not
        // linger.
        AltaRapidaTieneError = false;
        AltaRapidaCodBarrasError = null;
        AltaRapidaDescripcionError = null;
        AltaRapidaTieneExito = false;

        var descripcion = AltaRapidaDescripcion?.Trim();
        // The description is the only required field. A blank one stops the save with a message.
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            AltaRapidaTieneError = true;
            AltaRapidaDescripcionError = "La descripción es obligatoria.";
            return;
        }

        // A blank barcode becomes null, which also skips the uniqueness check.
        var codBarras = string.IsNullOrWhiteSpace(AltaRapidaCodBarras)
            ? null
            : AltaRapidaCodBarras.Trim();

        // Uniqueness is checked the same way whether the product is new or edited.
        if (codBarras != null && !await _servicioCatalogo.ValidarCodigoBarrasUnicoAsync(codBarras))
        {
            AltaRapidaTieneError = true;
            AltaRapidaCodBarrasError = "Este código de barras ya está asignado a otro artículo.";
            return;
        }

        var codigoInterno = string.IsNullOrWhiteSpace(AltaRapidaCodInterno)
            ? null
            : AltaRapidaCodInterno.Trim();

        // Empty prices are saved as 0.
        var precioCosto = AltaRapidaPrecioCosto ?? 0m;
        var precioVenta = AltaRapidaPrecioVenta ?? 0m;
        var esServicio = AltaRapidaEsServicio;

        var categoriaIdAltaRapida = AltaRapidaCategoriaSeleccionada?.Id;

        // Garantizar defaults para unidad / impuestos salvo servicios sin impuestos.
        var unidadIdResuelto = AltaRapidaUnidadSeleccionada?.Id;
        // A product that is not a service gets the default unit when none is chosen; a service may
        // keep none. If the default is missing too, the id stays null.
        if (unidadIdResuelto is null && !esServicio)
        {
            var unidadDefecto = await _servicioUnidadMedida.ObtenerDefectoAsync();
            unidadIdResuelto = unidadDefecto?.Id;
        }

        // Services never carry sale or purchase tax ids, even when they were chosen on the form.
        var impuestoVentaId = esServicio ? null : AltaRapidaImpuestoVentaId;
        var impuestoCompraId = esServicio ? null : AltaRapidaImpuestoCompraId;

        var imagenBytesParaGuardar = _altaRapidaImagenBytesParaGuardar;

        // Edit mode is decided by ProductoSeleccionadoAltaRapida, not by any id on the form.
        var seEdita = ProductoSeleccionadoAltaRapida is not null;

        if (seEdita)
        {
            var productoExistente = ProductoSeleccionadoAltaRapida!;
            // The rest of the existing product is copied across. Any property not listed here
            // stays at its default on the saved entity. FotosActualizadas is true only when new
            // image bytes are pending.
            var productoEntidadExistente = new Producto
            {
                Id = productoExistente.Id,
                CodigoBarras = codBarras,
                CodigoInterno = codigoInterno,
                Descripcion = descripcion,
                EsServicio = esServicio,
                CategoriaId = categoriaIdAltaRapida,
                ProveedorId = productoExistente.ProveedorId,
                UnidadMedidaId = unidadIdResuelto,
                PrecioCosto = precioCosto,
                PrecioVenta = precioVenta,
                ImpuestoVentaId = impuestoVentaId,
                ImpuestoCompraId = impuestoCompraId,
                ImpuestoIepsId = esServicio ? null : productoExistente.ImpuestoIepsId,
                EstaActivo = productoExistente.EstaActivo,
                EsCompuesto = productoExistente.EsCompuesto,
                EsRetornable = productoExistente.EsRetornable,
                EnvaseProductoId = productoExistente.EnvaseProductoId,
                EsEnvase = productoExistente.EsEnvase,
                PoliticaStock = productoExistente.PoliticaStock,
                Ubicacion = productoExistente.Ubicacion,
                StockMinimo = productoExistente.StockMinimo,
                StockMaximo = productoExistente.StockMaximo,
                SincronizarPrecio = productoExistente.SincronizarPrecio,
                FotosActualizadas = imagenBytesParaGuardar != null,
                SyncId = productoExistente.SyncId,
                HabilitarVentaEmpaque = productoExistente.HabilitarVentaEmpaque,
                UnidadEmpaque = productoExistente.UnidadEmpaque,
                EmpaqueTipo = productoExistente.EmpaqueTipo,
                CodigoBarrasEmpaque = productoExistente.CodigoBarrasEmpaque,
                PrecioEmpaque = productoExistente.PrecioEmpaque,
                EmpaquePermiteVenta = productoExistente.EmpaquePermiteVenta
            };

            await _servicioCatalogo.ActualizarProductoAsync(productoEntidadExistente, imagenBytesParaGuardar);
        }
        else
        {
            // A new product gets a fresh GUID, is active, has PoliticaStock 1, a stock minimum of
            // 0, and price sync on.
            var productoNuevo = new Producto
            {
                Id = Guid.NewGuid().ToString(),
                CodigoBarras = codBarras,
                CodigoInterno = codigoInterno,
                Descripcion = descripcion,
                EsServicio = esServicio,
                CategoriaId = categoriaIdAltaRapida,
                UnidadMedidaId = unidadIdResuelto,
                PrecioCosto = precioCosto,
                PrecioVenta = precioVenta,
                ImpuestoVentaId = impuestoVentaId,
                ImpuestoCompraId = impuestoCompraId,
                EstaActivo = true,
                PoliticaStock = 1,
                StockMinimo = 0,
                SincronizarPrecio = true,
                FotosActualizadas = imagenBytesParaGuardar != null
            };

            await _servicioCatalogo.CrearProductoAsync(productoNuevo, imagenBytesParaGuardar);
        }

        // The reload flag is set, and the POS cache refresh is awaited before the product search
        // runs.
        _requiereRecarga = true;
        await _servicioCatalogo.RefrescarCachePOSAsync();
        await _servicioCatalogo.BuscarProductosAsync();
        AltaRapidaTieneExito = true;
        // The hide timer starts without being awaited, so the form clears at once while the
        // success message stays up.
        _ = OcultarMensajeExitoAltaRapidaAsync();
        LimpiarFormularioAltaRapida();
    }

    /// <summary>
    /// Closes quick-add and opens the full editor on the selected product. With no selection it
    /// does nothing.
    /// </summary>
    [RelayCommand]
    private async Task TransferirAEditorCompletoAsync()
    {
        var source = ProductoSeleccionadoAltaRapida;
        if (source is null)
        {
            return;
        }

        MostrarAltaRapida = false;

        // El DTO al doble-clic proviene vía Dapper alias del ComponenteVistaCatalogo y NO
        // contiene campos críticos como CategoriaId, UnidadMedidaId, ImpuestoVentaId, stock mínimo, etc.
        // El AbrirEditorParaEditarAsync ya recarga el DTO completo dentro del editor;
        // precargamos backup de favorito segun el valor detectado por Dapper en la BD vigente.
        EditorEsFavorito = source.EsFavorito;

        // The favourite flag is set before the editor opens, and the editor then loads the full
        // product itself.
        await AbrirEditorParaEditarAsync(source);
    }

    /// <summary>
    /// Ticks every branch in SucursalesParaOferta. MarcaPresenciaSucursalesEditor still runs when
    /// the list is null.
    /// </summary>
    [RelayCommand]
    private void SeleccionarTodasSucursalesOferta()
    {
        if (SucursalesParaOferta != null)
        {
            foreach (var item in SucursalesParaOferta)
            {
                item.EstaSeleccionada = true;
            }
        }
        MarcaPresenciaSucursalesEditor();
    }

    /// <summary>
    /// Clears every branch tick, then calls MarcaPresenciaSucursalesEditor in the same way as
    /// selecting all.
    /// </summary>
    [RelayCommand]
    private void DeseleccionarTodasSucursalesOferta()
    {
        if (SucursalesParaOferta != null)
        {
            foreach (var item in SucursalesParaOferta)
            {
                item.EstaSeleccionada = false;
            }
        }
        MarcaPresenciaSucursalesEditor();
    }

    [RelayCommand]
    private void AbrirModalCategoria()
    {
        // Preselects the first available system color. The current color is kept when that list is
        // empty.
        ColorCategorias = ColoresSistemaDisponibles.FirstOrDefault() ?? ColorCategorias;
        MostrarModalCategoria = true;
    }

    [RelayCommand]
    private void CerrarModalCategoria()
    {
        MostrarModalCategoria = false;
    }

    [RelayCommand]
    private void SeleccionarColorCategoria(string colorHex)
    {
        ColorCategorias = colorHex;
    }

    /// <summary>
    /// Loads the category into the form, with a missing color falling back to #3B82F6. It then
    /// opens the modal and queries the impact of editing the category.
    /// </summary>
    [RelayCommand]
    private async Task EditarCategoriaAsync(Categoria categoria)
    {
        NuevaCategoriaDescripcion = categoria.Descripcion;
        NuevaCategoriaPermiteDecimales = categoria.PermiteDecimales;
        CategoriaIdEnEdicion = categoria.Id;
        ColorCategorias = categoria.Color ?? "#3B82F6";

        MostrarModalCategoria = true;

        // Awaited after the modal is shown, so the modal appears before the impact data arrives.
        await ConsultarImpactoCategoriaAsync();
    }

    /// <summary>
    /// Resets the form to its defaults and unticks every product on the current page. Every
    /// category save also ends by calling this.
    /// </summary>
    [RelayCommand]
    private void CancelarEdicionCategoria()
    {
        NuevaCategoriaDescripcion = string.Empty;
        NuevaCategoriaPermiteDecimales = false;
        ColorCategorias = "#3B82F6";
        CategoriaIdEnEdicion = null;

        // Deseleccionar todos los productos
        foreach (var prodDto in _productosPaginados)
        {
            prodDto.EstaSeleccionadoParaLote = false;
        }

        MostrarModalCategoria = false;
    }

    /// <summary>
    /// Saves the category, updating it when CategoriaIdEnEdicion is set and creating it otherwise,
    /// and puts the result into _categorias. It then reassigns every product on the page whose
    /// BanderaModificada is 1 to that category and refreshes the POS cache.
    /// </summary>
    [RelayCommand]
    private async Task GuardarNuevaCategoriaAsync()
    {
        var descripcion = NuevaCategoriaDescripcion?.Trim();
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            return;
        }

        Categoria? nuevaCat = null;
        // A blank color falls back to #3B82F6.
        var color = string.IsNullOrWhiteSpace(ColorCategorias) ? "#3B82F6" : ColorCategorias;
        var esEdicion = !string.IsNullOrEmpty(CategoriaIdEnEdicion);

        // Debug traces only; they do not change state.
        System.Diagnostics.Debug.WriteLine($"[GuardarNuevaCategoriaAsync] INICIO - CategoriaIdEnEdicion: {CategoriaIdEnEdicion ?? "NULL"}, esEdicion: {esEdicion}, Icono: {IconoSeleccionadoCategorias ?? "NULL"}");
        System.Diagnostics.Debug.WriteLine($"[GuardarNuevaCategoriaAsync] Productos seleccionados: {_productosPaginados.Where(p => p.EstaSeleccionadoParaLote).Count()}");

        if (esEdicion)
        {
            // If the id being edited is no longer in _categorias, nothing is saved and nuevaCat
            // stays null.
            var cat = _categorias.FirstOrDefault(c => c.Id == CategoriaIdEnEdicion);
            System.Diagnostics.Debug.WriteLine($"[GuardarNuevaCategoriaAsync] Categoría original encontrada: {cat?.Id ?? "NULL"}");

            if (cat != null)
            {
                // A new entity carries the edit, while the creator, creation date and external
                // code come from the stored category.
                var categoriaActualizada = new Categoria
                {
                    Id = cat.Id,
                    Descripcion = descripcion,
                    Color = color,
                    Icono = IconoSeleccionadoCategorias,
                    PermiteDecimales = NuevaCategoriaPermiteDecimales,
                    CreadoPor = cat.CreadoPor,
                    FechaCreacion = cat.FechaCreacion,
                    CodigoExterno = cat.CodigoExterno,
                    FechaActualizacion = DateTime.Now
                };
                await _servicioCatalogo.GuardarCategoriaAsync(categoriaActualizada);
                // The list's own object is also updated, and it is this object that is placed back
                // into _categorias below.
                cat.Descripcion = descripcion;
                cat.Color = color;
                cat.PermiteDecimales = NuevaCategoriaPermiteDecimales;
                // Mantener el nombre del icono como string
                if (!string.IsNullOrWhiteSpace(IconoSeleccionadoCategorias))
                {
                    cat.Icono = IconoSeleccionadoCategorias;
                }
                nuevaCat = cat;
                System.Diagnostics.Debug.WriteLine($"[GuardarNuevaCategoriaAsync] Categoría actualizada: {cat.Id}");
            }
        }
        else
        {
            nuevaCat = await _servicioCatalogo.CrearCategoriaAsync(descripcion, color, IconoSeleccionadoCategorias, NuevaCategoriaPermiteDecimales);
            System.Diagnostics.Debug.WriteLine($"[GuardarNuevaCategoriaAsync] Nueva categoría creada: {nuevaCat?.Id}");
        }

        if (nuevaCat != null)
        {
            // Para la actualización en caliente de la UI, enriquecemos el objeto
            // con IconoCategoria() ya resuelto — convertidores WPF no reaccionan
            // a mutaciones de propiedad de POCO (sin INotifyPropertyChanged).
            var categoriaEnriquecida = nuevaCat.WithIconoParaWpfSource();

            // The index is found on a snapshot copy. The item is then replaced or appended in the
            // observable collection, so bindings see the enriched copy.
            var cpIndex = _categorias.ToList().FindIndex(c => c.Id == nuevaCat.Id);
            if (cpIndex >= 0)
                _categorias[cpIndex] = categoriaEnriquecida;
            else
                _categorias.Add(categoriaEnriquecida);
        }

        // Only products flagged with BanderaModificada 1 are reassigned. Each is reloaded by id
        // and skipped when not found. It is then saved with the new category, and its flag is
        // reset to 0.
        foreach (var prodDto in _productosPaginados)
        {
            if (prodDto.BanderaModificada == 1)
            {
                var producto = await _servicioCatalogo.ObtenerProductoPorIdAsync(prodDto.Id);
                if (producto != null)
                {
                    // Nota: Se mantiene el nombre del icono como string (no Nombre de Producto)
                    var iconoProducto = !string.IsNullOrWhiteSpace(IconoSeleccionadoCategorias)
                        ? IconoSeleccionadoCategorias
                        : null;
                    
                    // Each field falls back from the saved category to the form values. The id
                    // ends with a fresh GUID, so it is never null.
                    var categoria = new Categoria
                    {
                        Id = nuevaCat?.Id ?? CategoriaIdEnEdicion ?? Guid.NewGuid().ToString(),
                        Descripcion = nuevaCat?.Descripcion ?? NuevaCategoriaDescripcion ?? String.Empty,
                        Color = nuevaCat?.Color ?? ColorCategorias ?? "#3B82F6",
                        Icono = iconoProducto,
                        PermiteDecimales = nuevaCat?.PermiteDecimales ?? NuevaCategoriaPermiteDecimales,
                        CreadoPor = nuevaCat?.CreadoPor ?? CategoriaCreadoPor,
                        FechaCreacion = nuevaCat?.FechaCreacion ?? CategoriaFechaCreacion ?? DateTime.Now,
                        CodigoExterno = nuevaCat?.CodigoExterno ?? CategoriaCodigoExterno,
                        FechaActualizacion = DateTime.Now
                    };

                    // The product is copied field by field. Only CategoriaId and
                    // FechaActualizacion change.
                    var productoActualizado = new Producto
                    {
                        Id = producto.Id,
                        Descripcion = producto.Descripcion,
                        CodigoBarras = producto.CodigoBarras,
                        CodigoInterno = producto.CodigoInterno,
                        EsServicio = producto.EsServicio,
                        UnidadMedidaId = producto.UnidadMedidaId,
                        CategoriaId = categoria.Id,
                        ProveedorId = producto.ProveedorId,
                        CampoAdicional1 = producto.CampoAdicional1,
                        Ubicacion = producto.Ubicacion,
                        UsaBalanza = producto.UsaBalanza,
                        EsServicioExpress = producto.EsServicioExpress,
                        EsCompuesto = producto.EsCompuesto,
                        RecetaId = producto.RecetaId,
                        EnvaseProductoId = producto.EnvaseProductoId,
                        EsEnvase = producto.EsEnvase,
                        ArchivoImagen = producto.ArchivoImagen,
                        PrecioCosto = producto.PrecioCosto,
                        PrecioVenta = producto.PrecioVenta,
                        ImpuestoVentaId = producto.ImpuestoVentaId,
                        ImpuestoCompraId = producto.ImpuestoCompraId,
                        ImpuestoIepsId = producto.ImpuestoIepsId,
                        PoliticaStock = producto.PoliticaStock,
                        StockMinimo = producto.StockMinimo,
                        StockMaximo = producto.StockMaximo,
                        FechaUltimaCompra = producto.FechaUltimaCompra,
                        FechaCreacion = producto.FechaCreacion,
                        FechaActualizacion = DateTime.Now,
                        EstaActivo = producto.EstaActivo,
                        SincronizarPrecio = producto.SincronizarPrecio,
                        FotosActualizadas = producto.FotosActualizadas,
                        SyncId = producto.SyncId,
                        HabilitarVentaEmpaque = producto.HabilitarVentaEmpaque,
                        UnidadEmpaque = producto.UnidadEmpaque,
                        EmpaqueTipo = producto.EmpaqueTipo,
                        CodigoBarrasEmpaque = producto.CodigoBarrasEmpaque,
                        PrecioEmpaque = producto.PrecioEmpaque,
                        EmpaquePermiteVenta = producto.EmpaquePermiteVenta,
                        FechaModificacion = producto.FechaModificacion,
                        PendienteSincronizacion = producto.PendienteSincronizacion,
                        EsRetornable = producto.EsRetornable,
                        EsFavorito = producto.EsFavorito
                    };

                    // Saved without image bytes.
                    await _servicioCatalogo.ActualizarProductoAsync(productoActualizado);
                    // The page row is updated directly, so the list shows the new category without
                    // a reload.
                    prodDto.CategoriaDescripcion = categoria.Descripcion;
                    prodDto.CategoriaColor = categoria.Color;
                    // Mantener el nombre del icono como string
                    prodDto.CategoriaIconoParaWpf = categoria.Icono;
                    prodDto.BanderaModificada = 0;
                }
            }
        }
        // One POS cache refresh runs after all the products, not one per product.
        await _servicioCatalogo.RefrescarCachePOSAsync();

        HayCambiosPendientesCategorias = true;

        CancelarEdicionCategoria();
    }

    /// <summary>
    /// The service result picks the path. For 1, the category is removed from the list and the data
    /// reloads. For -1, its id is first cleared on products, then the same happens. Any other value
    /// changes nothing.
    /// </summary>
    [RelayCommand]
    private async Task EliminarCategoriaAsync(Categoria categoria)
    {
        if (categoria == null)
        {
            return;
        }

        var completado = await _servicioCatalogo.EliminarCategoriaAsync(categoria.Id);
        if (completado == 1)
        {
            var cp = _categorias.FirstOrDefault(c => c.Id == categoria.Id);
            if (cp != null)
            {
                _categorias.Remove(cp);
            }

            await _servicioCatalogo.RefrescarCachePOSAsync();
            await RecargarAsync();
        }
        else if (completado == -1)
        {
            await LimpiarCategoriaIdEnProductosAsync(categoria.Id);
            
            var cp = _categorias.FirstOrDefault(c => c.Id == categoria.Id);
            if (cp != null)
            {
                _categorias.Remove(cp);
            }

            await _servicioCatalogo.RefrescarCachePOSAsync();
            await RecargarAsync();
        }
    }

    [RelayCommand]
    private void AbrirModalMarca()
    {
        MostrarModalMarca = true;
    }

    [RelayCommand]
    private void CerrarModalMarca()
    {
        MostrarModalMarca = false;
    }

    /// <summary>
    /// Loads the brand into the form; setting MarcaIdEnEdicion switches the next save to an update.
    /// </summary>
    [RelayCommand]
    private void EditarMarca(Marca marca)
    {
        NuevaMarcaDescripcion = marca.Descripcion;
        MarcaIdEnEdicion = marca.Id;

        MostrarModalMarca = true;
    }

    [RelayCommand]
    private void CancelarEdicionMarca()
    {
        NuevaMarcaDescripcion = string.Empty;
        MarcaIdEnEdicion = null;

        MostrarModalMarca = false;
    }

    /// <summary>
    /// An edit saves a rebuilt Marca through the service. A create passes the form text. Only a
    /// created brand is put into _marcas here, and RecargarAsync follows in both cases.
    /// </summary>
    [RelayCommand]
    private async Task GuardarNuevaMarcaAsync()
    {
        var descripcion = NuevaMarcaDescripcion?.Trim();
        if (string.IsNullOrWhiteSpace(descripcion))
        {
            return;
        }

        Marca? nueva = null;

        var esEdicion = !string.IsNullOrEmpty(MarcaIdEnEdicion);

        if (esEdicion)
        {
            var marcaExistente = _marcas.FirstOrDefault(c => c.Id == MarcaIdEnEdicion);
            if (marcaExistente != null)
            {
                var marcaActualizada = new Marca
                {
                    Id = marcaExistente.Id,
                    Descripcion = descripcion,
                    CreadoPor = marcaExistente.CreadoPor,
                    FechaCreacion = marcaExistente.FechaCreacion,
                    CodigoExterno = marcaExistente.CodigoExterno,
                    FechaActualizacion = DateTime.Now
                };

                await _servicioMarca.GuardarMarcaAsync(marcaActualizada);
            }
        }
        else
        {
            // Passes the form text as typed. The trimmed copy is used only for the blank check and
            // the edit path.
            nueva = await _servicioMarca.CrearMarcaAsync(NuevaMarcaDescripcion);
        }

        if (nueva != null)
        {
            var cpIndex = _marcas.ToList().FindIndex(c => c.Id == nueva.Id);
            if (cpIndex >= 0)
                _marcas[cpIndex] = nueva;
            else
                _marcas.Add(nueva);
        }

        await RecargarAsync();

        CancelarEdicionMarca();
    }

    /// <summary>
    /// For 1, the brand id is cleared on products before the brand leaves the list. For -1, it only
    /// leaves the list. Both reload; other results change nothing.
    /// </summary>
    [RelayCommand]
    private async Task EliminarMarcaAsync(Marca marca)
    {
        if (marca == null)
        {
            return;
        }

        var completado = await _servicioMarca.EliminarMarcaAsync(marca.Id);
        if (completado == 1)
        {
            await LimpiarMarcaIdEnProductosAsync(marca.Id);
            
            var cp = _marcas.FirstOrDefault(m => m.Id == marca.Id);
            if (cp != null)
            {
                _marcas.Remove(cp);
            }

            await RecargarAsync();
        }
        else if (completado == -1)
        {
            var cp = _marcas.FirstOrDefault(m => m.Id == marca.Id);
            if (cp != null)
            {
                _marcas.Remove(cp);
            }

            await RecargarAsync();
        }
    }

    [RelayCommand]
    private void AbrirModalProveedor()
    {
        MostrarModalProveedor = true;
    }

    [RelayCommand]
    private void CerrarModalProveedor()
    {
        MostrarModalProveedor = false;
    }

    /// <summary>
    /// Copies the supplier into the form, turning null optional fields into empty strings. Setting
    /// ProveedorIdEnEdicion switches the next save to an update.
    /// </summary>
    [RelayCommand]
    private void EditarProveedor(Proveedor? proveedor)
    {
        if (proveedor == null)
        {
            return;
        }

        NuevoProveedorNombre = proveedor.Nombre;
        NuevoProveedorNombreComercial = proveedor.NombreComercial ?? string.Empty;
        NuevoProveedorRFC = proveedor.RFC ?? string.Empty;
        NuevoProveedorNombreContacto = proveedor.NombreContacto ?? string.Empty;
        NuevoProveedorTelefono = proveedor.Telefono ?? string.Empty;
        NuevoProveedorEmail = proveedor.Email ?? string.Empty;
        NuevoProveedorCalle = proveedor.Calle ?? string.Empty;
        NuevoProveedorColonia = proveedor.Colonia ?? string.Empty;
        NuevoProveedorCiudad = proveedor.Ciudad ?? string.Empty;
        NuevoProvDiasCredito = proveedor.DiasCredito;
        NuevoProveedorLimiteCredito = proveedor.LimiteCredito;
        ProveedorIdEnEdicion = proveedor.Id;
        MostrarModalProveedor = true;
    }

    [RelayCommand]
    private void CancelarEdicionProveedor()
    {
        NuevoProveedorNombre = string.Empty;
        NuevoProveedorNombreComercial = string.Empty;
        NuevoProveedorRFC = string.Empty;
        NuevoProveedorNombreContacto = string.Empty;
        NuevoProveedorTelefono = string.Empty;
        NuevoProveedorEmail = string.Empty;
        NuevoProveedorCalle = string.Empty;
        NuevoProveedorColonia = string.Empty;
        NuevoProveedorCiudad = string.Empty;
        NuevoProvDiasCredito = 0;
        NuevoProveedorLimiteCredito = 0m;
        ProveedorIdEnEdicion = null;
        MostrarModalProveedor = false;
    }

    /// <summary>
    /// Builds a fresh Proveedor from the trimmed form. When the edited id is still in _proveedores,
    /// it instead rebuilds that supplier, keeping its creation data and active flag. The supplier
    /// the service returns replaces, or is added to, _proveedores by id.
    /// </summary>
    [RelayCommand]
    private async Task GuardarNuevoProveedorAsync()
    {
        var nombre = NuevoProveedorNombre?.Trim();
        if (string.IsNullOrWhiteSpace(nombre))
        {
            return;
        }

        var esEdicion = !string.IsNullOrEmpty(ProveedorIdEnEdicion);

        // The commercial name falls back to the legal name. A name of "Abarrotes" with a blank
        // commercial name saves "Abarrotes" in both.
        var nombreComercialOProvider = string.IsNullOrWhiteSpace(NuevoProveedorNombreComercial)
            ? nombre
            : NuevoProveedorNombreComercial.Trim();

        var proveedor = new Proveedor
        {
            Id = esEdicion ? ProveedorIdEnEdicion ?? Guid.NewGuid().ToString() : Guid.NewGuid().ToString(),
            Nombre = nombre,
            NombreComercial = nombreComercialOProvider,
            RFC = NuevoProveedorRFC?.Trim() ?? string.Empty,
            NombreContacto = NuevoProveedorNombreContacto?.Trim() ?? string.Empty,
            Telefono = NuevoProveedorTelefono?.Trim() ?? string.Empty,
            Email = NuevoProveedorEmail?.Trim() ?? string.Empty,
            Calle = NuevoProveedorCalle?.Trim() ?? string.Empty,
            Colonia = NuevoProveedorColonia?.Trim() ?? string.Empty,
            Ciudad = NuevoProveedorCiudad?.Trim() ?? string.Empty,
            DiasCredito = NuevoProvDiasCredito,
            LimiteCredito = NuevoProveedorLimiteCredito,
            EstaActivo = true
        };

        Proveedor resultado;

        if (esEdicion)
        {
            var proveedorExistente = _proveedores.FirstOrDefault(p => p.Id == ProveedorIdEnEdicion);
            if (proveedorExistente != null)
            {
                var proveedorActualizado = new Proveedor
                {
                    Id = proveedorExistente.Id,
                    Nombre = nombre ?? proveedorExistente.Nombre,
                    NombreComercial = nombreComercialOProvider,
                    RFC = NuevoProveedorRFC?.Trim() ?? string.Empty,
                    NombreContacto = NuevoProveedorNombreContacto?.Trim() ?? string.Empty,
                    Telefono = NuevoProveedorTelefono?.Trim() ?? string.Empty,
                    Email = NuevoProveedorEmail?.Trim() ?? string.Empty,
                    Calle = NuevoProveedorCalle?.Trim() ?? string.Empty,
                    Colonia = NuevoProveedorColonia?.Trim() ?? string.Empty,
                    Ciudad = NuevoProveedorCiudad?.Trim() ?? string.Empty,
                    DiasCredito = NuevoProvDiasCredito,
                    LimiteCredito = NuevoProveedorLimiteCredito,
                    CreadoPor = proveedorExistente.CreadoPor,
                    FechaCreacion = proveedorExistente.FechaCreacion,
                    CodigoExterno = proveedorExistente.CodigoExterno,
                    FechaActualizacion = DateTime.Now,
                    EstaActivo = proveedorExistente.EstaActivo
                };

                resultado = await _servicioProveedor.GuardarProveedorAsync(proveedorActualizado);
            }
            else
            {
                // The edited id is no longer listed, so the fresh entity is saved. It carries that
                // id and has EstaActivo set to true.
                resultado = await _servicioProveedor.GuardarProveedorAsync(proveedor);
            }
        }
        else
        {
            resultado = await _servicioProveedor.GuardarProveedorAsync(proveedor);
        }

        var cpIndex = _proveedores.ToList().FindIndex(p => p.Id == resultado.Id);
        if (cpIndex >= 0)
            _proveedores[cpIndex] = resultado;
        else
            _proveedores.Add(resultado);

        await RecargarAsync();

        CancelarEdicionProveedor();
    }

    [RelayCommand]
    private void AbrirAltaRapidaProveedor()
    {
        MostrarAltaRapidaProveedor = true;
    }

    [RelayCommand]
    private void CancelarAltaRapidaProveedor()
    {
        MostrarAltaRapidaProveedor = false;
        NuevoProveedorNombre = string.Empty;
        NuevoProveedorRFC = string.Empty;
        NuevoProveedorTelefono = string.Empty;
    }

    /// <summary>
    /// Name, RFC and phone are all required. Any blank one sets the error flag and stops.
    /// </summary>
    [RelayCommand]
    private async Task GuardarAltaRapidaProveedorAsync()
    {
        var nombre = NuevoProveedorNombre?.Trim();
        var rfc = NuevoProveedorRFC?.Trim();
        var telefono = NuevoProveedorTelefono?.Trim();

        TieneErrorAltaRapidaProveedor = false;
        if (string.IsNullOrWhiteSpace(nombre) ||
            string.IsNullOrWhiteSpace(rfc) ||
            string.IsNullOrWhiteSpace(telefono))
        {
            TieneErrorAltaRapidaProveedor = true;
            return;
        }

        // Credit days and limit come from the supplier form fields, which this path does not
        // clear.
        var nuevoProveedor = await _servicioProveedor.CrearProveedorAsync(
            nombre,
            rfc,
            NuevoProvDiasCredito,
            NuevoProveedorLimiteCredito,
            telefono);

        // The supplier is added only when its id is not already listed, so a repeated result is
        // not duplicated.
        var prov = _proveedores.FirstOrDefault(p => p.Id == nuevoProveedor.Id);
        if (prov == null)
        {
            _proveedores.Add(nuevoProveedor);
        }

        MostrarAltaRapidaProveedor = false;
        NuevoProveedorNombre = string.Empty;
        NuevoProveedorRFC = string.Empty;
        NuevoProveedorTelefono = string.Empty;

        await RecargarAsync();
    }

    /// <summary>
    /// Same 1 and -1 split as brands, but here RecargarAsync runs for every result, including other
    /// values.
    /// </summary>
    [RelayCommand]
    private async Task EliminarProveedorAsync(Proveedor proveedor)
    {
        if (proveedor == null)
        {
            return;
        }

        var completado = await _servicioProveedor.EliminarProveedorAsync(proveedor.Id);
        if (completado == 1)
        {
            await LimpiarProveedorIdEnProductosAsync(proveedor.Id);
            var prov = _proveedores.FirstOrDefault(p => p.Id == proveedor.Id);
            if (prov != null)
            {
                _proveedores.Remove(prov);
            }
        }
        else if (completado == -1)
        {
            var prov = _proveedores.FirstOrDefault(p => p.Id == proveedor.Id);
            if (prov != null)
            {
                _proveedores.Remove(prov);
            }
        }

        await RecargarAsync();
    }

    [RelayCommand]
    private void AbrirModalUnidad()
    {
        MostrarModalUnidad = true;
    }

    [RelayCommand]
    private void CerrarModalUnidad()
    {
        MostrarModalUnidad = false;
    }

    /// <summary>
    /// Edited as a bool and saved as "S" or "N".
    /// </summary>
    [ObservableProperty]
    private bool _nuevaUnidadEsReferenciaBase = false;

    /// <summary>
    /// Categoría seleccionada en combobox para nueva unidad de medida.
    /// Permite seleccionar categoría existente o crear una nueva (opción "Nueva" con valor null).
    /// </summary>
    [ObservableProperty]
    private OpcionCategoriaUnidad? _nuevaUnidadCategoriaSeleccionada;

    /// <summary>
    /// Null clears the form through LimpiarModalUnidad and returns without opening the modal.
    /// </summary>
    [RelayCommand]
    private void EditarUnidad(UnidadMedida? unidad)
    {
        if (unidad == null)
        {
            LimpiarModalUnidad();
            return;
        }

        NuevaUnidadCodigo = unidad.Codigo;
        NuevaUnidadDescripcion = unidad.Descripcion;
        NuevaUnidadAbreviatura = unidad.Abreviatura ?? string.Empty;
        NuevaUnidadCategoria = unidad.Categoria ?? string.Empty;
        NuevaUnidadFactorConversion = unidad.FactorConversion;
        NuevaUnidadPermiteDecimales = unidad.PermiteDecimales;
        // Stored as text. The comparison ignores case, so "s" also counts as base and any other
        // value does not.
        NuevaUnidadEsReferenciaBase = string.Equals(unidad.EsReferenciaBase, "S", StringComparison.OrdinalIgnoreCase);

        // Setting this id switches the next save to an update.
        UnidadIdEnEdicion = unidad.Id;

        MostrarModalUnidad = true;
    }

    [RelayCommand]
    private void CancelarEdicionUnidad()
    {
        LimpiarModalUnidad();
        UnidadIdEnEdicion = null;

        MostrarModalUnidad = false;
    }

    /// <summary>
    /// Guarda una nueva unidad de medida o actualiza una existente.
    /// Valida campos requeridos y asigna la unidad seleccionada al editor.
    /// </summary>
    [RelayCommand]
    private async Task GuardarNuevaUnidadAsync()
    {
        // Code and description are both required. Either one blank ends the save with no message.
        var codigo = NuevaUnidadCodigo?.Trim();
        if (string.IsNullOrEmpty(codigo))
        {
            return;
        }

        var descripcion = NuevaUnidadDescripcion?.Trim();
        if (string.IsNullOrEmpty(descripcion))
        {
            return;
        }

        UnidadMedida? nueva = null;

        var esEdicion = !string.IsNullOrEmpty(UnidadIdEnEdicion);

        if (esEdicion)
        {
            var unidadExistente = _unidadesMedida.FirstOrDefault(u => u.Id == UnidadIdEnEdicion);
            if (unidadExistente != null)
            {
                string? categoriaIngresada;

                // The category comes from the combo when a choice is made. Otherwise it comes from
                // the typed text, where blank means null; typed "  peso " saves "peso".
                if (NuevaUnidadCategoriaSeleccionada is null)
                {
                    categoriaIngresada = string.IsNullOrWhiteSpace(NuevaUnidadCategoria)
                        ? null
                        : NuevaUnidadCategoria.Trim();
                }
                else
                {
                    categoriaIngresada = NuevaUnidadCategoriaSeleccionada.Valor;
                }

                var unidadActualizada = new UnidadMedida
                {
                    Id = unidadExistente.Id,
                    Codigo = codigo,
                    Descripcion = descripcion,
                    Abreviatura = NuevaUnidadAbreviatura?.Trim() ?? string.Empty,
                    Categoria = categoriaIngresada,
                    FactorConversion = NuevaUnidadFactorConversion,
                    PermiteDecimales = NuevaUnidadPermiteDecimales,
                    EsReferenciaBase = NuevaUnidadEsReferenciaBase ? "S" : "N",
                    CreadoPor = unidadExistente.CreadoPor,
                    FechaCreacion = unidadExistente.FechaCreacion,
                    CodigoExterno = unidadExistente.CodigoExterno,
                    FechaActualizacion = DateTime.Now
                };

                // The edit path leaves nueva null, so the list and the editor selection below
                // change only after a create.
                await _servicioUnidadMedida.GuardarUnidadAsync(unidadActualizada);
            }
        }
        else
        {
            // Creation passes the form values as typed, with the category taken from the typed
            // text rather than from the combo.
            nueva = await _servicioUnidadMedida.CrearUnidadAsync(
                NuevaUnidadCodigo,
                NuevaUnidadDescripcion,
                NuevaUnidadAbreviatura,
                NuevaUnidadCategoria,
                NuevaUnidadFactorConversion,
                NuevaUnidadPermiteDecimales,
                NuevaUnidadEsReferenciaBase);
        }

        if (nueva != null)
        {
            // Same snapshot-index pattern as categories: replace by id, or append.
            var cpIndex = _unidadesMedida.ToList().FindIndex(u => u.Id == nueva.Id);
            if (cpIndex >= 0)
                _unidadesMedida[cpIndex] = nueva;
            else
                _unidadesMedida.Add(nueva);

            // Asignar la unidad seleccionada al editor para que el combo de registro de catálogo
            // muestre la nueva opción sin tener que recargar manualmente ni perder el estado.
            EditorUnidadSeleccionada = nueva;
        }

        await RecargarAsync();

        CancelarEdicionUnidad();
    }

    /// <summary>
    /// Both 1 and -1 remove the unit from the list and reload. Other results change nothing.
    /// </summary>
    [RelayCommand]
    private async Task EliminarUnidadAsync(UnidadMedida unidad)
    {
        if (unidad == null)
        {
            return;
        }

        var completado = await _servicioUnidadMedida.EliminarUnidadAsync(unidad.Id);
        if (completado == 1)
        {
            var unm = _unidadesMedida.FirstOrDefault(u => u.Id == unidad.Id);
            if (unm != null)
            {
                _unidadesMedida.Remove(unm);
            }

            await RecargarAsync();
        }
        else if (completado == -1)
        {
            var unm = _unidadesMedida.FirstOrDefault(u => u.Id == unidad.Id);
            if (unm != null)
            {
                _unidadesMedida.Remove(unm);
            }

            await RecargarAsync();
        }
    }

    // Auxiliares para agregar
    [ObservableProperty]
    private DtoProductoCatalogo? _recetaInsumoSeleccionado;

    /// <summary>
    /// Unit chosen for the ingredient being added to a recipe.
    /// </summary>
    [ObservableProperty]
    private UnidadMedida? _recetaInsumoUnidadSeleccionada;

    [ObservableProperty]
    private bool _esEdicionGrupo;

    [ObservableProperty]
    private bool _esEdicionGestionGrupo;

    /// <summary>
    /// Product and unit chosen for the element being added in group management.
    /// </summary>
    [ObservableProperty]
    private DtoProductoCatalogo? _gestionNuevoElementoProducto;

    [ObservableProperty]
    private UnidadMedida? _gestionNuevoElementoUnidadSeleccionada;

    // ===== From ModeloVistaCatalogo.DuplicadoEImagen.cs =====
    // Loses to CargarTarifasPersonalizadasParaProductoAsync (.CostoRecetaYTarifas), which loads the same per-list
    // prices into TarifasPersonalizadasProducto, the rows GuardarProductoAsync saves.
        private async System.Threading.Tasks.Task CargarTarifasProductoEnEditorAsync(string productoId)
        {
            // Rebuilds TarifasEditor with one row per option in OpcionesTarifasCatalogo. Each row
            // gets the product's stored value and id for that price list, or null when it has
            // none.
            TarifasEditor.Clear();
            foreach (var opc in OpcionesTarifasCatalogo)
            {
                // The product's rates are fetched inside the loop, once per option.
                var tarifasDelProd = await _servicioCatalogo.ObtenerTarifasPorProductoAsync(productoId);
                // Matched by ListaPrecioId. If the list holds several rows for one id, the first
                // one is used.
                var existente = tarifasDelProd.FirstOrDefault(t => t.ListaPrecioId == opc.ListaPrecioId);

                TarifasEditor.Add(new TarifaPrecioProductoItemVM(
                    opc.ListaPrecioId, 
                    opc.Etiqueta, 
                    existente?.Valor,
                    (TipoValorTarifa)opc.TipoValor,
                    opc.PorcentajeBase,
                    opc.BasePrecioId)
                {
                    TarifaPrecioId = existente?.TarifaPrecioId
                });
            }
        }
}
