/*
 * Keeps the inventory screen's stock table, top summary figures and warehouse selector in step
 * with the inventory service, and holds the filter, column-visibility, kardex and stock-adjustment
 * state the view binds to. The warehouse list is loaded first, because every stock and summary
 * query passes the selected warehouse's SucursalId. The full stock list is cached in memory and
 * narrowed into ProductosFiltrados by search text and traffic-light filter. Change notifications
 * from the notifier mostly just raise reload flags, and the actual reload happens later in
 * OnActivarAsync. ActualizarProductoAfectadoAsync patches a single product into both the cache and
 * the visible list without reloading everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Interfaz.ModelosVista.Inventario;

/// <summary>
/// ViewModel para el módulo de Inventario y Kardex.
/// Maneja el stock, su despliegue jerárquico en tabla y el historial de movimientos.
/// </summary>
public partial class ModeloVistaInventario : ModeloVistaBase, IActivableVista{
    // =========================================================================
    // Auditoría solo lectura (MOV-SOLOLECTURA)
    // =========================================================================

    [ObservableProperty]
    private string _pestanaActiva = "existencias";

    [ObservableProperty]
    private string _filtroAuditoriaTipo = "todos";

    /// <summary>
    /// Changing the date range also raises a change for EsPeriodoPersonalizado, so whatever the
    /// view shows for a custom period updates with the range choice.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsPeriodoPersonalizado))]
    private string _filtroAuditoriaRangoFecha = "hoy";

    [ObservableProperty]
    private DateTime? _fechaInicioAuditoria = DateTime.Today;

    [ObservableProperty]
    private DateTime? _fechaFinAuditoria = DateTime.Today;

    [ObservableProperty]
    private string _filtroAuditoriaTexto = string.Empty;

    /// <summary>
    /// The audit movements the view displays, held apart from the full audit list in
    /// _todosLosMovimientosAuditoria.
    /// </summary>
    public ColeccionObservableLotes<DtoMovimientoInventarioGlobal> MovimientosAuditoria { get; } = new();

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaSku = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaCodigo = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaCategoria = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaUnidad = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaAntes = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaDespues = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaCosto = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaUsuario = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaReferencia = true;

    [ObservableProperty]
    private bool _mostrarColumnaAuditoriaNota = true;

    private List<DtoMovimientoInventarioGlobal> _todosLosMovimientosAuditoria = new();

    /// <summary>
    /// Full unfiltered stock list from the last successful CargarDatosAsync. AplicarFiltros, the
    /// debounced filter and ActualizarProductoAfectadoAsync all narrow or patch this list, and the
    /// view never binds to it directly.
    /// </summary>
    private List<DtoStockProducto> _todosLosProductos = new();

    [ObservableProperty]
    private string _busquedaTexto = string.Empty;

    [ObservableProperty]
    private string _filtroSemaforo = "todos";

    [ObservableProperty]
    private DtoResumenInventario _resumen = new();

    // P4-007: Selector de almacén
    [ObservableProperty]
    private ObservableCollection<DtoSucursalAlmacen> _sucursalesAlmacen = new();

    /// <summary>
    /// With no session service injected, the warehouse can always be changed. Otherwise the user
    /// needs either the Admin role or the inventario.cambiar_sucursal permission.
    /// </summary>
    public bool PuedeCambiarAlmacen => _appSesion == null
        || _appSesion.TieneRol(RolUsuario.Admin)
        || _appSesion.TienePermiso("inventario.cambiar_sucursal");
    /// <summary>
    /// The selector is shown only when there is more than one warehouse and the user may switch
    /// between them. Code that changes either input must raise a change for this property by hand,
    /// as CargarSucursalesAlmacenAsync and OnActivarAsync do.
    /// </summary>
    public bool MostrarSelectorAlmacen => TieneMultiplesAlmacenes && PuedeCambiarAlmacen;

    /// <summary>
    /// Almacén actualmente seleccionado para filtrar existencias y KPIs.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneMultiplesAlmacenes))]
    [NotifyPropertyChangedFor(nameof(SucursalActivaNombre))]
    private DtoSucursalAlmacen? _sucursalSeleccionada;

    /// <summary>
    /// The reload flag stays raised while the reload runs and is cleared afterwards. Because
    /// CargarDatosAsync catches its own exceptions, the flag is always cleared, so the next
    /// OnActivarAsync will not repeat this load for requests raised before it.
    /// </summary>
    private async Task RecargarPorCambioSucursalAsync()
    {
        _requiereRecarga = true;
        await CargarDatosAsync();
        _requiereRecarga = false;
    }

    [RelayCommand]
    public async Task CargarSucursalesAlmacenAsync()
    {
        try
        {
            // Any exception from the service or from rebuilding the list is swallowed. The
            // selector then keeps whatever state it had.
            var resultado = await _servicioInventario.ObtenerSucursalesAlmacenAsync();
            if (resultado.IsExito && resultado.Datos != null)
            {
                // The old selection is captured by id before the list is cleared. The refill holds
                // the objects the service just returned, so the old selection can only be found
                // again by matching SucursalId.
                var seleccionPreviaId = this.SucursalSeleccionada?.SucursalId;

                SucursalesAlmacen.Clear();
                foreach (var sucursal in resultado.Datos)
                    SucursalesAlmacen.Add(sucursal);

                // If the previous warehouse is no longer in the returned list, FirstOrDefault
                // yields null and the fallback chain below picks a new one.
                if (!string.IsNullOrWhiteSpace(seleccionPreviaId))
                    SucursalSeleccionada = SucursalesAlmacen.FirstOrDefault(s => s.SucursalId == seleccionPreviaId);

                if (this.SucursalSeleccionada == null)
                {
                    var idGlobal = _appSesion?.SucursalGlobalActivaId;
                    var nueva = !string.IsNullOrWhiteSpace(idGlobal) 
                        ? SucursalesAlmacen.FirstOrDefault(s => s.SucursalId == idGlobal) 
                        : null;
                    
                    // Fallback order is the session's global branch, then the entry flagged
                    // EsSucursalActual, then the first entry. For example, with no previous
                    // selection, a global id of "S2" and branches S1 (current) and S2, S2 is
                    // chosen. An empty list leaves the selection null.
                    SucursalSeleccionada = nueva 
                        ?? SucursalesAlmacen.FirstOrDefault(s => s.EsSucursalActual)
                        ?? SucursalesAlmacen.FirstOrDefault();
                }

                // Rebuilding the list with Clear and Add does not notify these derived properties,
                // so they are raised explicitly so the selector's visibility reflects the new
                // branch list.
                OnPropertyChanged(nameof(TieneMultiplesAlmacenes));
                OnPropertyChanged(nameof(PuedeCambiarAlmacen));
                OnPropertyChanged(nameof(MostrarSelectorAlmacen));
            }
        }
        catch
        {
            // Silencioso: el selector de almacén es opcional
        }
    }

    [RelayCommand]
    public async Task InicializarAsync(bool forzarRecarga = false)
    {
        // After the first successful run, repeat calls do nothing unless forzarRecarga is true.
        // _datosCargados is set even when CargarDatosAsync reports an error through MensajeEstado,
        // because that method handles its own failures.
        if (_datosCargados && !forzarRecarga)
            return;

        // Warehouses must load before the data, because CargarDatosAsync reads
        // SucursalSeleccionada for its branch filter. Without this order, the first load would run
        // with a null branch id.
        await CargarSucursalesAlmacenAsync();
        await CargarDatosAsync();
        _datosCargados = true;
    }

    public async Task OnActivarAsync()
    {
        // Permissions may have changed while the view was inactive, for example after a user
        // switch, so the selector's visibility flags are re-evaluated on every activation.
        OnPropertyChanged(nameof(PuedeCambiarAlmacen));
        OnPropertyChanged(nameof(MostrarSelectorAlmacen));
        var idGlobal = _appSesion?.SucursalGlobalActivaId;
        if (!string.IsNullOrWhiteSpace(idGlobal))
        {
            // The selection follows the session's global branch only when the branch list is
            // already populated and a branch with that id exists. Otherwise the current selection
            // is kept.
            if (this.SucursalSeleccionada?.SucursalId != idGlobal && SucursalesAlmacen.Count > 0)
            {
                var global = SucursalesAlmacen.FirstOrDefault(s => s.SucursalId == idGlobal);
                if (global != null)
                    SucursalSeleccionada = global;
            }
        }

        // On the first activation, _datosCargados is false and this runs a normal initialization.
        // Once a notification has set _requiereRecarga, it runs a forced one, and the flag is
        // cleared afterwards so the next activation skips it.
        if (!_datosCargados || _requiereRecarga)
        {
            await InicializarAsync(forzarRecarga: _requiereRecarga);
            _requiereRecarga = false;
        }
    }

    [RelayCommand]
    public void IrATraspasos()
    {
        // Navigation happens only when the main window is a VentanaPrincipal. Otherwise the
        // command does nothing.
        if (Application.Current?.MainWindow is VentanaPrincipal ventana)
            ventana.NavegarATraspasos();
    }

    /// <summary>
    /// Carga los productos con stock y el resumen de inventario filtrados por almacén seleccionado.
    /// </summary>
    [RelayCommand]
    public async Task CargarDatosAsync()
    {
        EstaCargando = true;
        MensajeEstado = "Cargando existencias...";

        try
        {
            // A null id is passed straight to both service calls when no warehouse is selected.
            var branchId = this.SucursalSeleccionada?.SucursalId;

            // P4-006: Ejecutar ambas consultas en paralelo
            var tareaStock = _servicioInventario.ListarStockAsync(null, null, branchId);
            var tareaResumen = _servicioInventario.ObtenerResumenInventarioAsync(branchId);

            // Both queries run at the same time. If either throws, WhenAll rethrows into the catch
            // below, and neither the cache nor the summary is touched. The awaits that follow only
            // read results from tasks that have already finished.
            await Task.WhenAll(tareaStock, tareaResumen);

            var resultadoStock = await tareaStock;
            // A failed stock result keeps the previous cache and table contents. A successful one
            // with null data becomes an empty list.
            if (resultadoStock.IsExito)
            {
                _todosLosProductos = (resultadoStock.Datos ?? []).ToList();
                AplicarFiltros();
            }

            var resumenResult = await tareaResumen;
            // A failed or empty summary keeps the previous Resumen, so the top figures never go
            // blank on error.
            if (resumenResult.IsExito && resumenResult.Datos != null)
                Resumen = resumenResult.Datos;

            // The status message is cleared even when either result reported failure without
            // throwing. Only exceptions leave an error text behind.
            MensajeEstado = string.Empty;
        }
        catch (Exception ex)
        {
            MensajeEstado = $"Error: {ex.Message}";
        }
        finally
        {
            EstaCargando = false;
        }
    }

    // ─── BÚSQUEDA Y FILTROS (debounced) ───

    private async Task EjecutarFiltroDebouncedAsync(System.Threading.CancellationToken cancellationToken)
    {
        try
        {
            // The 120 ms pause applies only while there is search text. Clearing the box therefore
            // refilters at once, while typing waits for a short quiet interval.
            if (!string.IsNullOrWhiteSpace(BusquedaTexto))
                await Task.Delay(120, cancellationToken);

            // Task.Delay throws when cancelled during the wait. This check also covers a
            // cancellation that arrives just after the wait has finished.
            if (cancellationToken.IsCancellationRequested) return;

            // Filtering runs on a thread-pool thread so large lists do not block the UI. It reads
            // the shared cache and the current filter values at the moment it starts.
            var filtrados = await Task.Run(() => FiltrarProductosMemoria(_todosLosProductos, BusquedaTexto, FiltroSemaforo), cancellationToken);
            // A newer keystroke may have cancelled this run while it was filtering. Returning here
            // stops a stale result from overwriting the list built by that newer run.
            if (cancellationToken.IsCancellationRequested) return;

            ProductosFiltrados.ReemplazarTodo(filtrados);
        }
        catch (OperationCanceledException)
        {
            // Debounce cancelado por nueva pulsación - normal
        }
    }

    [RelayCommand]
    public void FiltrarPorSemaforo(string tipo)
    {
        // The filter value is stored before AplicarFiltros runs, because that method reads
        // FiltroSemaforo. This path refilters synchronously without any debounce.
        FiltroSemaforo = tipo;
        AplicarFiltros();
    }

    // =========================================================================
    // NUEVAS COLUMNAS CONFIGURABLES
    // =========================================================================
    
    [ObservableProperty]
    private bool _mostrarColumnaSku = true;

    [ObservableProperty]
    private bool _mostrarColumnaCodigo = true;

    [ObservableProperty]
    private bool _mostrarColumnaCategoria = true;

    [ObservableProperty]
    private bool _mostrarColumnaMarca = false;

    [ObservableProperty]
    private bool _mostrarColumnaProveedor = false;

    [ObservableProperty]
    private bool _mostrarColumnaUbicacion = false;

    [ObservableProperty]
    private bool _mostrarColumnaMinimo = true;

    [ObservableProperty]
    private bool _mostrarColumnaMaximo = false;

    [ObservableProperty]
    private bool _mostrarColumnaCosto = false;

    [ObservableProperty]
    private bool _mostrarColumnaValorStock = false;

    [ObservableProperty]
    private bool _mostrarColumnaPrecio = true;

    [ObservableProperty]
    private bool _mostrarColumnaMargen = false;

    [ObservableProperty]
    private bool _mostrarColumnaUnidad = true;

    [ObservableProperty]
    private bool _mostrarColumnaEstado = true;

    /// <summary>
    /// The stock rows the table binds to. They are rebuilt from the cache by AplicarFiltros and the
    /// debounced filter, and patched one row at a time by ActualizarProductoAfectadoAsync.
    /// </summary>
    public ColeccionObservableLotes<DtoStockProducto> ProductosFiltrados { get; } = new();

    /// <summary>
    /// Restablece las columnas visibles a su configuración predeterminada.
    /// </summary>
    [RelayCommand]
    public void RestablecerColumnasDefault()
    {
        // These values repeat the field initializers above. If a default changes in one place, it
        // must change in the other too, or a reset will differ from a fresh view.
        this.MostrarColumnaSku = true;
        this.MostrarColumnaCodigo = true;
        this.MostrarColumnaCategoria = true;
        this.MostrarColumnaMarca = false;
        this.MostrarColumnaProveedor = false;
        this.MostrarColumnaUbicacion = false;
        this.MostrarColumnaMinimo = true;
        this.MostrarColumnaMaximo = false;
        this.MostrarColumnaUnidad = true;
        this.MostrarColumnaCosto = false;
        this.MostrarColumnaValorStock = false;
        this.MostrarColumnaPrecio = true;
        this.MostrarColumnaMargen = false;
        this.MostrarColumnaEstado = true;
    }

    // =========================================================================
    // PROPIEDADES — Kardex
    // =========================================================================

    /// <summary>Actualiza un único producto en la caché y en la lista filtrada, junto con el resumen, sin recargar todo.</summary>
    public async Task ActualizarProductoAfectadoAsync(string productoId)
    {
        // A blank id returns at once without querying the service.
        if (string.IsNullOrWhiteSpace(productoId))
            return;

        try
        {
            var branchId = this.SucursalSeleccionada?.SucursalId;
            // The product and summary queries use the same branch id and run in parallel. As in
            // CargarDatosAsync, an exception from either one skips every update in this method.
            var tareaProd = _servicioInventario.ObtenerStockProductoAsync(productoId, branchId);
            var tareaResumen = _servicioInventario.ObtenerResumenInventarioAsync(branchId);

            await Task.WhenAll(tareaProd, tareaResumen);

            var resultadoProd = await tareaProd;
            if (resultadoProd.IsExito && resultadoProd.Datos != null)
            {
                var nuevo = resultadoProd.Datos;

                // 1. Actualizar en nuestra caché base _todosLosProductos
                var indiceBase = _todosLosProductos.FindIndex(p => string.Equals(p.ProductoId, productoId, StringComparison.OrdinalIgnoreCase));
                // Products are matched case-insensitively by ProductoId. A product missing from
                // the cache is appended, so the next full filter can include it.
                if (indiceBase >= 0)
                {
                    _todosLosProductos[indiceBase] = nuevo;
                }
                else
                {
                    _todosLosProductos.Add(nuevo);
                }

                // Decidir si pertenece a los filtros activos actuales para no desordenar la vista
                var coincideBusqueda = true;
                // This test mirrors a search-text match. For example, the term " ARR " becomes
                // "arr" and matches Nombre "Arroz". If these fields or rules ever differ from
                // FiltrarProductosMemoria's, a later full refilter can show a different set of
                // rows.
                if (!string.IsNullOrWhiteSpace(this.BusquedaTexto))
                {
                    var term = this.BusquedaTexto.Trim().ToLowerInvariant();
                    coincideBusqueda = nuevo.Nombre.ToLowerInvariant().Contains(term) ||
                                       nuevo.CodigoBarras.ToLowerInvariant().Contains(term) ||
                                       (!string.IsNullOrWhiteSpace(nuevo.CodigoInterno) && nuevo.CodigoInterno.ToLowerInvariant().Contains(term)) ||
                                       nuevo.CategoriaNombre.ToLowerInvariant().Contains(term) ||
                                       nuevo.MarcaNombre.ToLowerInvariant().Contains(term) ||
                                       nuevo.ProveedorNombre.ToLowerInvariant().Contains(term);
                }

                // For example, with the "bajos" filter active, a product that a sale moves from
                // Bajo to Agotado no longer matches, and its row is removed below.
                var coincideSemaforo = this.FiltroSemaforo switch
                {
                    "optimos" => nuevo.EstadoSemaforo == EstadoSemaforoStock.Optimo,
                    "bajos" => nuevo.EstadoSemaforo == EstadoSemaforoStock.Bajo,
                    "agotados" => nuevo.EstadoSemaforo == EstadoSemaforoStock.Agotado,
                    _ => true
                };

                var pertenece = coincideBusqueda && coincideSemaforo;

                // 2. Actualizar o remover en la lista de filtrados en tiempo real
                var indiceFiltrado = -1;
                // The row is looked up by the same case-insensitive id comparison, and only its
                // first occurrence is used.
                for (var i = 0; i < ProductosFiltrados.Count; i++)
                {
                    if (string.Equals(ProductosFiltrados[i].ProductoId, productoId, StringComparison.OrdinalIgnoreCase))
                    {
                        indiceFiltrado = i;
                        break;
                    }
                }

                // A matching row is replaced in place, so its position and the rest of the order
                // stay as they are.
                if (pertenece)
                {
                    if (indiceFiltrado >= 0)
                    {
                        ProductosFiltrados[indiceFiltrado] = nuevo;
                    }
                    else
                    {
                        // A product that has only now started to match is placed at the top rather
                        // than in sorted position, so it stays visible to the user.
                        ProductosFiltrados.Insert(0, nuevo);
                    }
                }
                else
                {
                    // A product that no longer matches is removed from the visible list, but it
                    // stays in the cache.
                    if (indiceFiltrado >= 0)
                    {
                        ProductosFiltrados.RemoveAt(indiceFiltrado);
                    }
                }
            }

            // Actualizar KPI superior en el fondo
            var resultadoResumen = await tareaResumen;
            // The summary is applied even when the product query failed or returned no data. It is
            // skipped only when an exception is thrown.
            if (resultadoResumen.IsExito && resultadoResumen.Datos != null)
                Resumen = resultadoResumen.Datos;
        }
        catch (Exception ex)
        {
            // Failures are only logged as warnings. The table and summary keep their previous
            // values and no message is shown to the user.
            Serilog.Log.Warning(ex, "No se pudo actualizar reactivamente el producto afectado en inventario");
        }
    }

    /// <summary>ID del producto seleccionado en la tabla de stock.</summary>
    [ObservableProperty]
    private string _kardexProductoId = string.Empty;

    /// <summary>Nombre del producto seleccionado (para mostrar en el panel de Kardex).</summary>
    [ObservableProperty]
    private string _kardexProductoNombre = string.Empty;

    /// <summary>Código de barras del producto seleccionado.</summary>
    [ObservableProperty]
    private string _kardexCodigoBarras = string.Empty;

    /// <summary>Fecha de inicio para filtrar el Kardex.</summary>
    [ObservableProperty]
    private DateTime _kardexFechaInicio = DateTime.Today.AddDays(-30);

    /// <summary>Fecha de fin para filtrar el Kardex.</summary>
    [ObservableProperty]
    private DateTime _kardexFechaFin = DateTime.Today;

    /// <summary>
    /// Periodo activo del Kardex: "hoy", "semana", "mes".
    /// </summary>
    [ObservableProperty]
    private string _kardexPeriodoActivo = "mes";
    /// <summary>Filtro de texto para buscar en los movimientos de Kardex en memoria.</summary>
    [ObservableProperty]
    private string _kardexTextoFiltro = string.Empty;

    /// <summary>
    /// These are the complete kardex and recipe-sale lists. The matching observable collections
    /// below are what the view binds to.
    /// </summary>
    private List<DtoItemKardex> _todosLosMovimientosKardex = [];
    private List<DtoItemVentaReceta> _todasLasVentasReceta = [];

    public ObservableCollection<DtoItemKardex> KardexItems { get; } = [];
    public ObservableCollection<DtoItemVentaReceta> VentasRecetaItems { get; } = [];
    public ObservableCollection<DtoMotivoAjuste> MotivosDisponibles { get; } = [];

    // =========================================================================
    // PROPIEDADES — Ajuste de Stock
    // =========================================================================

    /// <summary>Producto seleccionado para ajuste (nombre, para mostrar en UI).</summary>
    [ObservableProperty]
    private string _ajusteProductoNombre = string.Empty;

    /// <summary>Código de barras del producto para ajuste.</summary>
    [ObservableProperty]
    private string _ajusteCodigoBarras = string.Empty;

    /// <summary>Cantidad a ajustar (positiva = entrada, negativa = salida).</summary>
    [ObservableProperty]
    private decimal _ajusteCantidad = 1;

    /// <summary>Nota o referencia del ajuste.</summary>
    [ObservableProperty]
    private string _ajusteNota = string.Empty;

    /// <summary>Detalle opcional de la externalidad o ajuste físico.</summary>
    [ObservableProperty]
    private string _ajusteDetalleOpcional = string.Empty;

    /// <summary>Mensaje de error del ajuste.</summary>
    [ObservableProperty]
    private string _ajusteError = string.Empty;

    /// <summary>Modo de impresión para movimientos manuales de inventario (modo global).</summary>
    private ModoImpresionInventario _modoImpresionInventario = ModoImpresionInventario.Desactivado;

    /// <summary>Nombre del empaque del producto actual (ej. "Caja").</summary>
    [ObservableProperty]
    private string _ajusteEmpaqueNombre = "Empaque";

    /// <summary>Cantidad de unidades en un empaque del producto actual.</summary>
    [ObservableProperty]
    private decimal _ajusteCantidadPorEmpaque = 1;

    // === Propiedades reactivas para botones y resumen (MOV-MOS) ===

    /// <summary>Etiqueta del botón de empaque: "Empaque" or "Caja" (nombre real del empaque).</summary>
    [ObservableProperty]
    private string _ajusteEtiquetaBotonEmpaque = "Empaque";

    /// <summary>Etiqueta del botón base: "Unidad" o unidad de medida real.</summary>
    [ObservableProperty]
    private string _ajusteEtiquetaBotonBase = "Unidad";

    /// <summary>Texto del TextBox de cantidad (separado de la propiedad numérica).</summary>
    [ObservableProperty]
    private string _ajusteCantidadTexto = "1";

    /// <summary>Modo actual: "entrada" o "salida".</summary>
    [ObservableProperty]
    private string _ajusteModo = "entrada";

    /// <summary>SKU del producto para ajuste.</summary>
    [ObservableProperty]
    private string _ajusteSku = string.Empty;

    /// <summary>Unidad de medida del producto para ajuste rápido.</summary>
    [ObservableProperty]
    private string _ajusteUnidadMedida = string.Empty;

    /// <summary>Texto del movimiento: "+ 50.00 Paquete".</summary>
    [ObservableProperty]
    private string _ajusteMovimientoTexto = "+ 1.00";

    /// <summary>Texto interno del modo: "(a sumar)" o "(a restar)".</summary>
    [ObservableProperty]
    private string _ajusteModoTextoResumen = "(a sumar)";

    /// <summary>Pregunta pedagógica según el modo: sumar o restar.</summary>
    [ObservableProperty]
    private string _ajusteExplicacionModo = "Se sumarán estas unidades al stock actual en el almacén.";

    /// <summary>Etiqueta del campo cantidad según contexto: "¿Cuántas unidades vas a sumar?".</summary>
    [ObservableProperty]
    private string _ajusteEtiquetaCantidad = "¿Cuántas unidades vas a sumar al inventario? *";

    /// <summary>Frase de resumen: "En esta sucursal hay actualmente 10.00 Unidades de Arroz." (MOV-MOS).</summary>
    [ObservableProperty]
    private string _ajusteFraseResumen = string.Empty;

    // =========================================================================
    // PROPIEDADES — Motivos de Ajuste (gestión del catálogo)
    // =========================================================================

    [ObservableProperty]
    private string _nuevoMotivoNombre = string.Empty;

    /// <summary>
    /// These defaults hold the enums' display descriptions rather than the enum values themselves.
    /// </summary>
    [ObservableProperty]
    private string _nuevoMotivoOperacion = SentidoMovimientoInventario.Entrada.ObtenerDescripcion();

    [ObservableProperty]
    private string _nuevoMotivoTipo = TipoMovimientoInventario.Ajuste.ObtenerDescripcion();

    /// <summary>
    /// Only the inventory service is required. Every other dependency may be null, and each member
    /// checks for null before using it, as the permission and dispatcher code here does.
    /// </summary>
    public ModeloVistaInventario(
        IServicioInventario servicioInventario,
        IAppSesion? appSesion = null,
        IServicioNotificacionCambios? notificador = null,
        IServicioImpresion? servicioImpresion = null,
        IRepositorioNegocio? repositorioNegocio = null,
        IServicioConfiguracionPerifericos? servicioConfiguracion = null,
        IServicioProductoCompuesto? servicioProductoCompuesto = null)
    {
        _servicioInventario = servicioInventario;
        _appSesion = appSesion;
        _notificador = notificador;
        _servicioImpresion = servicioImpresion;
        _repositorioNegocio = repositorioNegocio;
        _servicioConfiguracion = servicioConfiguracion;
        _servicioProductoCompuesto = servicioProductoCompuesto;

        // Without a notifier, no change events are observed, and reloads happen only through
        // explicit commands.
        if (_notificador != null)
        {
            // Stock and catalog changes only flag the stock and audit data as stale. The reload
            // waits for the next OnActivarAsync, so an inactive view does no work.
            _notificador.StockModificado += () =>
            {
                _requiereRecarga = true;
                _requiereRecargaAuditoria = true; // MOV-SOLOLECTURA
            };
            _notificador.CatalogoModificado += () =>
            {
                _requiereRecarga = true;
                _requiereRecargaAuditoria = true; // MOV-SOLOLECTURA
            };
            _notificador.SesionUsuarioCambiada += () =>
            {
                _requiereRecarga = true;
                _requiereRecargaAuditoria = true; // MOV-SOLOLECTURA
                // Permission-dependent properties are raised through the application dispatcher,
                // so bound UI updates happen on the UI thread. If there is no current Application,
                // nothing is raised.
                System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                {
                    OnPropertyChanged(nameof(PuedeCambiarAlmacen));
                    OnPropertyChanged(nameof(MostrarSelectorAlmacen));
                });
            };
            _notificador.SucursalesModificadas += () =>
            {
                _requiereRecarga = true;
                _requiereRecargaAuditoria = true; // MOV-SOLOLECTURA

                // The branch list is reloaded straight away only if the view has already loaded
                // once. Otherwise the first InicializarAsync will fetch it anyway.
                if (_datosCargados)
                {
                    System.Windows.Application.Current?.Dispatcher.InvokeAsync(async () =>
                    {
                        await CargarSucursalesAlmacenAsync();
                    });
                }
            };
            _notificador.SucursalGlobalCambiada += (id) =>
            {
                _requiereRecarga = true;
                _requiereRecargaAuditoria = true; // MOV-SOLOLECTURA

                // The selection changes only when the view is loaded, the branch list is
                // populated, a branch with the new id exists, and it differs from the current
                // selection. The assignment is posted to the dispatcher, and any data reload still
                // waits for activation through the flags set above.
                if (_datosCargados && SucursalesAlmacen.Count > 0)
                {
                    var nueva = SucursalesAlmacen.FirstOrDefault(s => s.SucursalId == id);
                    if (nueva != null && this.SucursalSeleccionada?.SucursalId != nueva.SucursalId)
                    {
                        System.Windows.Application.Current?.Dispatcher.InvokeAsync(() =>
                        {
                            SucursalSeleccionada = nueva;
                        });
                    }
                }
            };
        }
    }

    /// <summary>
    /// This is the synchronous counterpart of EjecutarFiltroDebouncedAsync. It filters the whole
    /// cache on the calling thread and replaces the visible rows in a single call, with no delay
    /// and no cancellation.
    /// </summary>
    private void AplicarFiltros()
    {
        var filtrados = FiltrarProductosMemoria(_todosLosProductos, BusquedaTexto, FiltroSemaforo);
        ProductosFiltrados.ReemplazarTodo(filtrados);
    }
}
