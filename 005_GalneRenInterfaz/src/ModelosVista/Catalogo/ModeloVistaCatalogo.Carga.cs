/*
 * Loads everything the product catalog screen needs and prepares the editor for a new product.
 * InicializarAsync starts the branch, lookup, tax, preference and product loads at the same time,
 * and OnActivarAsync calls it when the view is activated, using the _datosCargados and
 * _requiereRecarga flags to skip or force reloading. CargarProductosAsync keeps a master list in
 * _todosLosProductos, fills it from the backend only when needed, and then applies the search
 * text, category, brand and status filters in memory. The branch and unit loaders also resolve the
 * current selections from the session and the editor state.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Carga masiva inicial de todos los catálogos, categorías, marcas, impuestos y el listado general.
    /// </summary>
    public async Task InicializarAsync(bool forzarRecarga = false)
    {
        // A second call after a successful load returns at once, unless forzarRecarga is passed.
        // The loading flag is still cleared so the view does not stay in a busy state.
        if (_datosCargados && !forzarRecarga)
        {
            EstaCargando = false;
            return;
        }

        // Si ya hay sucursal en sesión, mostrarla de inmediato (sin esperar a CargarSucursalesInternoAsync)
        if (_sesion != null && !string.IsNullOrWhiteSpace(_sesion.SucursalNombre))
            SucursalActivaNombre = _sesion.SucursalNombre;

        // Raised before the yield so the busy indicator is already set when control returns to the
        // caller.
        EstaCargando = true;

        // Returns control to the caller before any loader runs. The caller's UI can then react to
        // EstaCargando before the loads start.
        await Task.Yield();

        // The loaders all start when the dictionary is built, so they run at the same time. The
        // string keys are used only to name a task in the warning log.
        try
        {
            // Lanzar las cargas independientes en paralelo
            var tareas = new Dictionary<string, Task>
            {
                ["Sucursales"] = CargarSucursalesInternoAsync(),
                ["Categorías"] = CargarCategoriasAsync(),
                ["Marcas"] = CargarMarcasAsync(),
                ["Proveedores"] = CargarProveedoresAsync(),
                ["Unidades"] = CargarUnidadesAsync(),
                ["Empaques"] = CargarTiposEmpaqueAsync(),
                ["Impuestos"] = CargarImpuestosAsync(),
                ["Envases"] = CargarEnvasesDisponiblesAsync(),
                ["Productos"] = CargarProductosAsync(),
                ["Etiquetas"] = CargarPreferenciasEtiquetasAsync(),
                ["MetodoCosteo"] = CargarMetodoCosteoConfiguradoAsync(),
                ["MetodoMargen"] = CargarMetodoCalculoMargenConfiguradoAsync()
            };

            // If any loader throws, this await rethrows. Execution then jumps to the catch, and
            // _datosCargados stays false, so the next activation tries the full load again.
            await Task.WhenAll(tareas.Values);

            // Log para cualquier tarea que haya fallado
            foreach (var (nombre, tarea) in tareas)
            {
                // Reads the inner exception's message first, because a faulted task wraps its
                // error in an AggregateException.
                if (tarea.IsFaulted)
                    Log.Warning("InicializarAsync: tarea '{Tarea}' falló: {Ex}",
                        nombre, tarea.Exception?.InnerException?.Message ?? tarea.Exception?.Message);
            }

            // Set only after every task has completed, so OnActivarAsync skips reloading from now
            // on unless _requiereRecarga is set.
            _datosCargados = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al inicializar el catálogo de productos.");
        }
        finally
        {
            // Runs on success and on failure, so the busy flag is always cleared.
            // CargarProductosAsync also toggles the same flag while it runs inside this method.
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Called each time the view becomes active. It refreshes the bindings that depend on
    /// permissions, lines the branch selection up with the session, and loads data only the first
    /// time or when a reload was requested.
    /// </summary>
    public async Task OnActivarAsync()
    {
        // These are computed properties, so notifying them makes the bindings read them again in
        // case the session's permissions changed while the view was inactive.
        OnPropertyChanged(nameof(PermisoCrearProducto));
        OnPropertyChanged(nameof(PermisoEditarProducto));
        OnPropertyChanged(nameof(PermisoEliminarProducto));
        OnPropertyChanged(nameof(PermisoModificarPrecios));
        OnPropertyChanged(nameof(PuedeCambiarSucursal));
        OnPropertyChanged(nameof(MostrarSelectorSucursal));

        // Preferir la sucursal activa guardada globalmente del header superior
        string? idGlobal = !string.IsNullOrWhiteSpace(_sesion?.SucursalGlobalActivaId) 
            ? _sesion.SucursalGlobalActivaId 
            : _sesion?.SucursalId;

        // The branch chosen globally in the session wins over the user's own branch. When neither
        // is set, the current selection is left unchanged.
        if (!string.IsNullOrWhiteSpace(idGlobal))
        {
            // On the first activation the list is still empty, so this step is skipped.
            // CargarSucursalesInternoAsync makes the same choice once the list arrives.
            if (SucursalSeleccionada?.SucursalId != idGlobal && SucursalesDisponibles.Count > 0)
            {
                var sucGlobal = SucursalesDisponibles.FirstOrDefault(s => s.SucursalId == idGlobal);
                if (sucGlobal != null)
                {
                    SucursalSeleccionada = sucGlobal;
                }
            }
        }

        // When nothing has been loaded and no reload was requested, forzarRecarga is false. The
        // load still runs, because _datosCargados is false.
        if (!_datosCargados || _requiereRecarga)
        {
            await InicializarAsync(_requiereRecarga);
            // Cleared only after the reload has finished, so a reload requested while it runs is
            // kept for the next activation.
            _requiereRecarga = false;
        }
    }

    /// <summary>
    /// Exceptions are caught and logged here, so a branch failure never makes the task fail inside
    /// InicializarAsync.
    /// </summary>
    private async Task CargarSucursalesInternoAsync()
    {
        try
        {
            var lista = await _servicioCatalogo.ListarSucursalesActivasAsync();

            // Clears and refills the same collection instance instead of replacing it, so existing
            // bindings keep working.
            SucursalesDisponibles.Clear();
            foreach (var s in lista)
                SucursalesDisponibles.Add(s);

            // The branch selector is shown only when there are two or more branches.
            // MostrarSelectorSucursal is computed, so it is notified by hand.
            TieneMultiplesSucursales = SucursalesDisponibles.Count > 1;
            OnPropertyChanged(nameof(MostrarSelectorSucursal));

            // Preferir la sucursal global activa del panel superior para consistencia en apertura
            string? idPreferencia = !string.IsNullOrWhiteSpace(_sesion?.SucursalGlobalActivaId) 
                ? _sesion.SucursalGlobalActivaId 
                : _sesion?.SucursalId;
            
            // Picks the preferred branch when it is in the list, otherwise the first branch. It is
            // null when the service returns no branches.
            SucursalSeleccionada = SucursalesDisponibles.FirstOrDefault(s => s.SucursalId == idPreferencia) 
                                   ?? SucursalesDisponibles.FirstOrDefault();

            // The branch used for labels starts out the same as the catalog branch.
            SucursalEtiquetaSeleccionada = SucursalSeleccionada;

            // Sincronizar disponibilidad por sucursal del formulario de oferta
            SincronizarSucursalesOferta();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudieron cargar las sucursales para el catálogo.");
        }
    }

    /// <summary>
    /// This method has no try/catch, so a service exception fails its task and reaches
    /// InicializarAsync's catch. When the result is a failure, the current categories are kept.
    /// </summary>
    [RelayCommand]
    public async Task CargarCategoriasAsync()
    {
        var resultado = await _servicioCatalogo.ListarCategoriasAsync();
        if (resultado.IsExito && resultado.Datos != null)
        {
            Categorias.Clear();
            foreach (var c in resultado.Datos) Categorias.Add(c);
        }
    }

    /// <summary>
    /// Works the same way as the category loader: a failed result leaves the current brands in
    /// place, and exceptions are not caught here.
    /// </summary>
    [RelayCommand]
    public async Task CargarMarcasAsync()
    {
        var resultado = await _servicioMarca.ListarMarcasAsync();
        if (resultado.IsExito && resultado.Datos != null)
        {
            Marcas.Clear();
            foreach (var m in resultado.Datos) Marcas.Add(m);
        }
    }

    /// <summary>
    /// Works the same way as the category loader, for suppliers.
    /// </summary>
    [RelayCommand]
    public async Task CargarProveedoresAsync()
    {
        var resultado = await _servicioProveedor.ListarProveedoresAsync();
        if (resultado.IsExito && resultado.Datos != null)
        {
            Proveedores.Clear();
            foreach (var p in resultado.Datos) Proveedores.Add(p);
        }
    }

    /// <summary>
    /// Unlike the other lookup loaders, this one catches and logs all errors, so unit loading never
    /// fails the initial load.
    /// </summary>
    [RelayCommand]
    public async Task CargarUnidadesAsync()
    {
        try
        {
            var resultado = await _servicioUnidadMedida.ListarUnidadesAsync();
            if (resultado.IsExito && resultado.Datos != null)
            {
                // Cleared only on a successful result. After a failure, the previous units stay
                // and are then completed with the standard set.
                UnidadesMedida.Clear();
                foreach (var u in resultado.Datos) UnidadesMedida.Add(u);

                // Enlazar la unidad seleccionada en el editor si está editando/creando
                if (EditorUnidadSeleccionada == null && !string.IsNullOrEmpty(EditorUnidadId))
                {
                    // When the editor already holds a unit id but no unit object, for example when
                    // it opened before the units arrived, this links the combo to the matching
                    // item.
                    EditorUnidadSeleccionada = UnidadesMedida.FirstOrDefault(u => u.UnidadId == EditorUnidadId);
                }
            }
            else
            {
                Serilog.Log.Warning("CargarUnidadesAsync: servicio retornó falla: {Mensaje}", resultado.Mensaje);
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "CargarUnidadesAsync: excepción al cargar unidades de medida");
        }

        // Garantizar que las unidades estándar estén disponibles incluso si no están en la BD.
        // Si la BD tiene la unidad con categoría "conteo" pero debería ser "peso" u otra,
        // forzamos la corrección en memoria para que los checkboxes funcionen correctamente.
        AsegurarUnidadesEstandarEnMemoria();
    }

    /// <summary>
    /// Garantiza que las unidades estándar estén presentes en la lista en memoria
    /// y con la categoría correcta. Corrige casos donde la BD tiene una categoría
    /// incorrecta (ej: kg/gr/lb con "conteo" en lugar de "peso").
    /// </summary>
    private void AsegurarUnidadesEstandarEnMemoria()
    {
        // Nine canonical units in three categories: peso, volumen and conteo. Each category has
        // exactly one entry with EsReferenciaBase true and FactorConversion 1.0.
        var estandares = new[]
        {
            new UnidadMedida { UnidadId = "U-KG",  Clave = "kg",  Nombre = "Kilogramo", Categoria = "peso",     EsReferenciaBase = true,  FactorConversion = 1.0m,         PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-GR",  Clave = "gr",  Nombre = "Gramo",     Categoria = "peso",     EsReferenciaBase = false, FactorConversion = 0.001m,       PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-LB",  Clave = "lb",  Nombre = "Libra",     Categoria = "peso",     EsReferenciaBase = false, FactorConversion = 0.453592m,    PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-OZ",  Clave = "oz",  Nombre = "Onza",      Categoria = "peso",     EsReferenciaBase = false, FactorConversion = 0.028350m,    PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-LT",  Clave = "lt",  Nombre = "Litro",     Categoria = "volumen",  EsReferenciaBase = true,  FactorConversion = 1.0m,         PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-ML",  Clave = "ml",  Nombre = "Mililitro", Categoria = "volumen",  EsReferenciaBase = false, FactorConversion = 0.001m,       PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-GAL", Clave = "gal", Nombre = "Galón",     Categoria = "volumen",  EsReferenciaBase = false, FactorConversion = 3.785412m,    PermiteDecimales = true,  Activo = true },
            new UnidadMedida { UnidadId = "U-PZA", Clave = "pza", Nombre = "Pieza",     Categoria = "conteo",   EsReferenciaBase = true,  FactorConversion = 1.0m,         PermiteDecimales = false, Activo = true },
            new UnidadMedida { UnidadId = "U-DOC", Clave = "doc", Nombre = "Docena",    Categoria = "conteo",   EsReferenciaBase = false, FactorConversion = 12.0m,        PermiteDecimales = false, Activo = true },
        };

        // Runs after the load whether it succeeded or not. If the list was empty, all nine
        // standard units are added.
        foreach (var est in estandares)
        {
            // An existing unit matches a standard one by Clave or by Nombre, ignoring case. A
            // stored "KG" or "Kilogramo" therefore counts as the kilogram.
            var existente = UnidadesMedida.FirstOrDefault(x =>
                x.Clave.Equals(est.Clave, StringComparison.OrdinalIgnoreCase)
                || x.Nombre.Equals(est.Nombre, StringComparison.OrdinalIgnoreCase));

            // A unit that is added gets the standard's own UnidadId, for example "U-KG".
            if (existente == null)
            {
                // Unidad no existe en memoria — agregarla
                UnidadesMedida.Add(est);
            }
            else if (string.IsNullOrWhiteSpace(existente.Categoria) ||
                     (existente.Categoria == "conteo" && est.Categoria != "conteo"))
            {
                // La unidad existe pero tiene categoría incorrecta → corregir desde valor canónico
                existente.Categoria = est.Categoria;
                // Only the category, factor and base flag are overwritten. Id, name, key and
                // PermiteDecimales stay as they were loaded. For example, a stored "lb" with
                // category "conteo" becomes "peso" with factor 0.453592. A stored "doc" with
                // "conteo" is left unchanged, because its canonical category is also "conteo".
                existente.FactorConversion = est.FactorConversion;
                existente.EsReferenciaBase = est.EsReferenciaBase;
            }
        }
    }

    /// <summary>
    /// Fills two lists from one service call: the plain tax list, and the combo list used for the
    /// IEPS choice.
    /// </summary>
    [RelayCommand]
    public async Task CargarImpuestosAsync()
    {
        try
        {
            var impuestos = await _servicioCatalogo.ListarImpuestosActivosAsync();

            // Both collections are cleared and refilled only after the call returns. If it throws,
            // both keep their previous contents.
            ImpuestosDisponibles.Clear();
            foreach (var i in impuestos)
                ImpuestosDisponibles.Add(i);

            // Poblar lista de IEPS con la opción "Ninguno" seguida de todos los impuestos activos
            ImpuestosIepsDisponibles.Clear();
            // The first option carries a null id, so choosing it sets no IEPS tax. This matches
            // the null that a new product gets for EditorImpuestoIepsId.
            ImpuestosIepsDisponibles.Add(new OpcionImpuestoCombo(null, "Ninguno (Sin IEPS)"));
            foreach (var i in impuestos)
            {
                // The "G29" format writes the decimal without trailing zeros, so a rate of 16.00
                // shows as "Nombre (16%)" instead of "16.00%".
                ImpuestosIepsDisponibles.Add(new OpcionImpuestoCombo(
                    i.ImpuestoId, $"{i.Nombre} ({i.Porcentaje:G29}%)"));
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "No se pudieron cargar los impuestos en el catálogo.");
        }
    }

    /// <summary>
    /// The command version always forces the master list to be fetched again from the backend.
    /// </summary>
    [RelayCommand]
    public async Task CargarProductosAsync()
    {
        await CargarProductosAsync(CancellationToken.None, true);
    }

    /// <summary>
    /// Rebuilds the visible product list. When forzarRecarga is false, the backend is queried only
    /// if the master list is empty or _requiereRecarga is set. All other filtering is done in
    /// memory.
    /// </summary>
    public async Task CargarProductosAsync(CancellationToken cancellationToken, bool forzarRecarga = false)
    {
        EstaCargando = true;
        try
        {
            bool tieneBusqueda = !string.IsNullOrWhiteSpace(TextoBusqueda);
            string? categoriaId = CategoriaFiltro?.CategoriaId;
            // Uses the selected branch, or the session branch when nothing is selected yet, for
            // example before the branch list has loaded.
            string? sucursalId = SucursalSeleccionada?.SucursalId ?? _sesion?.SucursalId;

            // 1. Actualizar lista maestra SOLO si está vacía o es recarga forzada del backend
            if ((_todosLosProductos.Count == 0 || _requiereRecarga) || forzarRecarga)
            {
                // Fetches the full list for the branch with no search term. Category and text
                // filters are applied later, in memory.
                var maestra = await _servicioCatalogo.ListarProductosAsync(null, sucursalId);
                // Returns before touching _todosLosProductos or Productos, so a cancelled request
                // leaves the last shown list as it was. The finally block still clears
                // EstaCargando.
                if (cancellationToken.IsCancellationRequested) return;

                if (maestra.IsExito && maestra.Datos != null)
                {
                    // A failed fetch keeps the previous master list and leaves _requiereRecarga
                    // set, so the next call tries again.
                    _todosLosProductos = maestra.Datos.ToList();
                    _requiereRecarga = false;
                }
            }

            // 2. Filtrar en memoria o delegar al backend
            List<DtoProductoCatalogo> filtrados;
            if (tieneBusqueda)
            {
                string termino = TextoBusqueda.Trim();

                // When there is a master list, the search runs over name, barcode, internal code,
                // package barcode and purchase package name. In this branch the category filter is
                // not applied.
                if (_todosLosProductos.Count > 0)
                {
                    // Búsqueda local en segundo plano sobre la lista maestra
                    filtrados = await Task.Run(() => _todosLosProductos.Where(p =>
                        p.Nombre.Contains(termino, StringComparison.OrdinalIgnoreCase) ||
                        (p.CodigoBarras != null && p.CodigoBarras.Contains(termino, StringComparison.OrdinalIgnoreCase)) ||
                        (p.CodigoInterno != null && p.CodigoInterno.Contains(termino, StringComparison.OrdinalIgnoreCase)) ||
                        (p.CodigoBarrasEmpaque != null && p.CodigoBarrasEmpaque.Contains(termino, StringComparison.OrdinalIgnoreCase)) ||
                        p.EmpaqueCompra.Contains(termino, StringComparison.OrdinalIgnoreCase)).ToList(),
                        cancellationToken);
                }
                else
                {
                    // Sin lista maestra en memoria, delegar al backend
                    var buscados = await _servicioCatalogo.BuscarProductosAsync(termino, categoriaId, sucursalId, false, limite: 100);
                    // A backend search returns at most 100 results and is filtered by the current
                    // category.
                    if (cancellationToken.IsCancellationRequested) return;

                    // Fallback: si no hay coincidencias en la categoría actual, buscar en todo el catálogo
                    if (buscados.IsExito && (buscados.Datos == null || !buscados.Datos.Any()))
                    {
                        // Example: searching "cola" inside a category with no matches runs the
                        // search again across all categories. The retry happens only when a
                        // category was set and the first call succeeded with no results.
                        if (!string.IsNullOrEmpty(categoriaId))
                        {
                            buscados = await _servicioCatalogo.BuscarProductosAsync(termino, null, sucursalId, false, limite: 100);
                        }
                    }

                    // A failed search gives an empty list instead of keeping the previous results.
                    filtrados = (buscados.IsExito && buscados.Datos != null) ? buscados.Datos.ToList() : new List<DtoProductoCatalogo>();
                }
            }
            else
            {
                // With no search text, only the category narrows the master list. A null or empty
                // categoriaId shows every product.
                IEnumerable<DtoProductoCatalogo> temp = _todosLosProductos;
                
                if (!string.IsNullOrEmpty(categoriaId))
                    temp = temp.Where(p => p.CategoriaId == categoriaId);

                filtrados = temp.ToList();
            }

            // A cancellation that arrives during the local search also stops here, before the
            // brand and status filters run.
            if (cancellationToken.IsCancellationRequested) return;

            // Aplicar filtro de Marca (en memoria, instantáneo)
            IEnumerable<DtoProductoCatalogo> filtradosQuery = filtrados;
            // The brand filter applies to both the search results and the category results.
            if (MarcaFiltro != null)
                filtradosQuery = filtradosQuery.Where(p => p.MarcaId == MarcaFiltro.MarcaId);

            // Aplicar filtro de Estado
            if (FiltroEstado == 1)
                filtradosQuery = filtradosQuery.Where(p => p.Activo);
            else if (FiltroEstado == 2)
                filtradosQuery = filtradosQuery.Where(p => !p.Activo);

            // FiltroEstado 1 keeps only active products and 2 keeps only inactive ones. Any other
            // value, such as 0, keeps all of them.
            var resultadoFinal = filtradosQuery.ToList();

            // Replaces all items in the bound collection with the filtered list. The status
            // message then reports the count, for example "42 productos".
            Productos.ReemplazarTodo(resultadoFinal);
            SincronizarOpcionesTipoEmpaque();
            MensajeEstado = $"{Productos.Count} productos";
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Also runs after an early return or a swallowed cancellation, so the busy flag is
            // cleared on every path.
            EstaCargando = false;
        }
    }

    /// <summary>
    /// Passes false, so changing the category only filters the master list again. It reaches the
    /// backend only when the master list is empty or a reload is pending.
    /// </summary>
    [RelayCommand]
    private async Task FiltrarPorCategoriaAsync(Categoria categoria)
    {
        CategoriaFiltro = categoria;
        await CargarProductosAsync(CancellationToken.None, false);
    }

    /// <summary>
    /// Works the same way as the category filter. Passing a null brand removes the brand filter.
    /// </summary>
    [RelayCommand]
    private async Task FiltrarPorMarcaAsync(Marca marca)
    {
        MarcaFiltro = marca;
        await CargarProductosAsync(CancellationToken.None, false);
    }

    /// <summary>
    /// Resets every editor field to the defaults for a new product and then opens the editor. It
    /// does nothing except show a message when the user lacks permission to create products.
    /// </summary>
    [RelayCommand]
    private async Task AbrirNuevoProductoAsync()
    {
        if (!PermisoCrearProducto)
        {
            MostrarNotificacion("[AVISO] No cuentas con permisos para registrar nuevos productos en el catálogo.", esError: true);
            return;
        }

        // Garantizar que las unidades estén cargadas para evitar combo vacío
        if (!UnidadesMedida.Any())
        {
            // Awaited so the unit combo has items before a default unit is chosen below.
            await CargarUnidadesAsync();
        }

        // Inicializar para alta
        EditorEsNuevo = true;
        EditorProductoId = null;
        EditorNombre = string.Empty;
        EditorDescripcion = null;
        EditorCodigoBarras = string.Empty;
        EditorCodigoInterno = string.Empty;
        // A new product starts in the category and brand being filtered. Without a filter, it uses
        // the first item in each list. The value is null when the list is empty.
        EditorCategoriaId = CategoriaFiltro?.CategoriaId ?? Categorias.FirstOrDefault()?.CategoriaId;
        EditorMarcaId = MarcaFiltro?.MarcaId ?? Marcas.FirstOrDefault()?.MarcaId;
        EditorProveedorId = Proveedores.FirstOrDefault()?.ProveedorId;

        // Inicializar unidad de medida (por defecto "pza" o la primera del catálogo)
        EditorUnidadSeleccionada = UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, "pza", StringComparison.OrdinalIgnoreCase)) ?? UnidadesMedida.FirstOrDefault();
        // Prefers the unit with key "pza" and falls back to the first unit. The editor's unit text
        // uses the key, or the name when the key is blank.
        EditorUnidadId = EditorUnidadSeleccionada?.UnidadId;
        EditorUnidad = EditorUnidadSeleccionada != null 
            ? (string.IsNullOrWhiteSpace(EditorUnidadSeleccionada.Clave) ? EditorUnidadSeleccionada.Nombre : EditorUnidadSeleccionada.Clave) 
            : string.Empty;
        // A product starts as bulk only when its default unit allows decimals. With "pza" it does
        // not.
        EditorEsGranel = EditorUnidadSeleccionada?.PermiteDecimales == true;

        // Empaque y conversión múltiple limpios para alta
        _sincronizandoCostoEmpaque = true;
        // _sincronizandoCostoEmpaque is raised for these assignments and reset in finally, so it
        // cannot stay set if a setter throws.
        try
        {
            EditorHabilitarEmpaque = false;
            EditorEmpaqueCompra = string.Empty;
            EditorCantidadPorEmpaque = 1.0m;
            EditorCodigoBarrasEmpaque = null;
            EditorPrecioEmpaque = null;
            EditorCostoPorEmpaque = 0;
            EditorPermiteVentaEmpaque = false;
            _precioVentaModificadoManualmente = false;
        }
        finally
        {
            _sincronizandoCostoEmpaque = false;
        }
        // These computed package properties are notified after the flag is lowered, so the view
        // reads them again with the cleared values.
        OnPropertyChanged(nameof(EditorTieneEmpaqueMultiple));
        OnPropertyChanged(nameof(EditorMuestraPrecioEmpaque));
        NotificarPropiedadesEmpaque();
        SincronizarOpcionesTipoEmpaque();

        // Favoritos y Características por defecto
        EditorEsServicio = false;
        EditorEsFavorito = false;
        EditorEsCompuesto = false;
        EditorEsRetornable = false;
        EditorEnvaseProductoId = null;
        EditorEsEnvase = false;
        RefrescarEnvasesDisponibles();
        // A new product has no usage history, so nothing can block turning it into a compound
        // product.
        PuedeConvertirACompuesto = true; // Siempre true para altas
        TieneBloqueoCompuesto = false;
        MotivoBloqueoCompuesto = string.Empty;
        
        EditorActivo = true;
        EditorDisponibleParaVenta = true;

        // Stock inicial
        EditorStockActual = 0;
        EditorStockFormato = string.Empty;

        // Inicializar impuestos en alta (seleccionar predeterminados)
        var impVenta = ImpuestosDisponibles.FirstOrDefault(i => i.EsPredeterminado)?.ImpuestoId
                    ?? ImpuestosDisponibles.FirstOrDefault()?.ImpuestoId;
        // The default tax is the one marked as predeterminado, or the first active tax. The same
        // id is used for both sales and purchases.
        EditorImpuestoVentaId = impVenta;
        EditorImpuestoCompraId = impVenta;
        EditorImpuestoIepsId = null;

        // Inicializar SAT con valores predeterminados frecuentes (clave genérica)
        EditorClaveProdServSat = "01010101";
        EditorObjetoImpuestoSat = "02"; // Sí objeto de impuesto
        EditorClaveUnidadSat = "H87";   // Pieza

        // Inicializar política de stock
        EditorPoliticaStock = 0;
        // A null maximum means no upper stock limit is set.
        EditorStockMinimo = 0;
        EditorStockMaximo = null;
        OnPropertyChanged(nameof(ResumenPoliticaStockTexto));
        OnPropertyChanged(nameof(EditorMuestraControlStock));

        // Campos opcionales
        EditorUbicacion = string.Empty;
        EditorPrecioCosto = 0;
        EditorPrecioVenta = 0;
        EditorPrecioMayoreo = null;
        EditorMinimoMayoreo = 0;

        // Inicializar sistema de precios mayoreo con escalas múltiples
        TieneEscalasMayoreoMultiples = false;
        EscalasMayoreoEditor.Clear();
        GuiaEscalasMayoreoTexto = string.Empty;

        EditorPrecioOferta = null;
        EditorOfertaDesde = null;
        EditorOfertaHasta = null;
        ReplicarOfertaATodasLasSucursales = false;
        // Called after the offer fields are cleared, so the per-branch offer availability starts
        // from an empty offer.
        SincronizarSucursalesOferta();
        
        OnPropertyChanged(nameof(EditorPrecioMayoreoTexto));
        OnPropertyChanged(nameof(EditorMinimoMayoreoTexto));
        OnPropertyChanged(nameof(EditorPrecioOfertaTexto));
        OnPropertyChanged(nameof(EditorTieneOfertaActiva));

        // Sin imagen en alta
        EditorImagenPath = null;
        // Clears any image data left from a previous edit, so saving the new product does not
        // write or delete an old image.
        _editorImagenBytesParaGuardar = null;
        _editorImagenFueModificada = false;
        _editorImagenAnteriorPath = null;
        OnPropertyChanged(nameof(EditorTieneImagen));

        EditorTieneError = false;
        EditorMensajeError = string.Empty;

        // Ocultar opciones fiscales por defecto
        PestanaEditorActiva = 0;
        MostrarOpcionesFiscales = false;
        OnPropertyChanged(nameof(ResumenImpuestosTexto));

        // Margen calculado por defecto (0.0% al crear)
        EditorMargenPorcentaje = 0.0m;
        OnPropertyChanged(nameof(EditorMargen));
        OnPropertyChanged(nameof(EditorMargenPorcentaje));
        OnPropertyChanged(nameof(EditorGananciaEstimada));
        OnPropertyChanged(nameof(EditorGananciaTexto));
        OnPropertyChanged(nameof(EditorTieneMargenNegativo));

        // Cargar tarifas del producto nuevo (catálogo base)
        _ = CargarTarifasPersonalizadasParaProductoAsync(null);

        // Mostrar el editor
        MostrarEditor = true;
    }

    /// <summary>
    /// Sends the message to the error display or the success display.
    /// </summary>
    private void MostrarNotificacion(string mensaje, bool esError = false)
    {
        if (esError) MostrarError(mensaje);
        else MostrarExito(mensaje);
    }

    // ═════════════════════════════════════════════════════════════════════════
    // Método de cálculo de margen configurado
    // ═════════════════════════════════════════════════════════════════════════

    public string MetodoCalculoMargenNombre => MetodoCalculoMargenActivo == MetodoCalculoMargen.SobreVenta 
        ? "Sobre Venta" 
        : "Sobre Costo";

    /// <summary>
    /// Any stored value other than "sobre_venta", in any case, selects margin over cost. This
    /// includes a missing value.
    /// </summary>
    public async Task CargarMetodoCalculoMargenConfiguradoAsync()
    {
        try
        {
            var val = await _servicioCatalogo.ObtenerPreferenciaAsync("catalogo_metodo_calculo_margen");
            MetodoCalculoMargenActivo = string.Equals(val, "sobre_venta", StringComparison.OrdinalIgnoreCase) 
                ? MetodoCalculoMargen.SobreVenta 
                : MetodoCalculoMargen.SobreCosto;
            // The display name is computed from the active method, so it is notified by hand.
            OnPropertyChanged(nameof(MetodoCalculoMargenNombre));
        }
        catch (Exception ex)
        {
            // On an exception the previous method stays active, and the error is only logged.
            Log.Warning("Error al consultar preferencia catalogo_metodo_calculo_margen: {Ex}", ex.Message);
        }
    }

    // ═════════════════════════════════════════════════════════════════════════
    // Panel de detalle 360 — Pestañas y carga de datos fiscales / compras
    // ═════════════════════════════════════════════════════════════════════════

    public bool MostrarPestanaKardex => PestanaDetalleSeleccionada == 0;
    /// <summary>
    /// The selected tab index picks the detail pane: 0 for kardex, 1 for purchases, 2 for the SAT
    /// data.
    /// </summary>
    public bool MostrarPestanaCompras => PestanaDetalleSeleccionada == 1;
    public bool MostrarPestanaSat => PestanaDetalleSeleccionada == 2;

    /// <summary>
    /// These flags are computed from the collection counts. They update in the view only when
    /// someone notifies them.
    /// </summary>
    public bool TieneMovimientosKardex => DetalleKardex.Count > 0;
    public bool TieneComprasRegistradas => DetalleCompras.Count > 0;

    /// <summary>
    /// When the product has no SAT product or service key, the view shows the same default key that
    /// a new product gets in the editor.
    /// </summary>
    public string DetalleSatClaveProdServCodigo =>
        !string.IsNullOrWhiteSpace(DetalleProducto?.ClaveProdServSat) ? DetalleProducto.ClaveProdServSat : "01010101";
}
