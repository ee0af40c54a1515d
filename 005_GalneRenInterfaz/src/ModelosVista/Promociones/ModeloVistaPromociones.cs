/*
 * Backs the promotions screen, covering the list of promotions for the session's business, an
 * editor, rule and product pickers, and a read-only detail with usage history. Each change made
 * through the promotions service (save, status toggle, delete) is followed by a full reload of the
 * list through CargarPromocionesAsync. The editor keeps its state in the Editor* properties plus
 * _editorPromocionId, which is null for a new promotion and holds the id for an edit. Save maps
 * that state back into one DTO, spreading the shared benefit values onto every rule. The catalog,
 * brand and business services are optional; when one is null, the lookup, search or branch list
 * that needs it is skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Interfaz.ModelosVista.Promociones;

/// <summary>
/// Pantalla de promociones: lista del negocio, editor (datos, vigencia, beneficio, productos de las
/// reglas y sucursales), activar/desactivar, eliminar y detalle con el kardex de usos.
/// </summary>
public partial class ModeloVistaPromociones : ModeloVistaBase, IActivableVista
{
    private readonly IServicioPromociones _servicioPromociones;
    private readonly IAppSesion _sesion;
    /// <summary>
    /// Null disables product search, and rule names fall back to brand names or raw ids.
    /// </summary>
    private readonly IServicioCatalogo? _servicioCatalogo;
    private readonly IRepositorioNegocio? _repositorioNegocio;
    private readonly IServicioMarca? _servicioMarca;

    /// <summary>Id of the promotion being edited; null while creating a new one.</summary>
    private string? _editorPromocionId;

    /// <summary>
    /// Refilled in place by CargarPromocionesAsync, so bound views keep the same collection
    /// instance.
    /// </summary>
    public ObservableCollection<Promocion> Promociones { get; } = new();

    [ObservableProperty]
    private Promocion? _promocionSeleccionada;

    /// <summary>
    /// Passed to the list service as the active-only filter; toggling it reloads the list.
    /// </summary>
    [ObservableProperty]
    private bool _soloActivas;

    // ── Editor ──
    [ObservableProperty]
    private bool _mostrarEditor;

    /// <summary>
    /// Only informs the view; save decides between create and update by _editorPromocionId.
    /// </summary>
    [ObservableProperty]
    private bool _editorEsNueva = true;

    [ObservableProperty]
    private string _editorNombre = string.Empty;

    [ObservableProperty]
    private string _editorDescripcion = string.Empty;

    [ObservableProperty]
    private TipoPromocion _editorTipo = TipoPromocion.NxM;

    [ObservableProperty]
    private DateTime _editorFechaInicio = DateTime.Today;

    [ObservableProperty]
    private DateTime _editorFechaFin = DateTime.Today.AddDays(7);

    /// <summary>Días de la semana en que aplica, "1,...,7" (1 = lunes).</summary>
    [ObservableProperty]
    private string _editorDiasSemana = "1,2,3,4,5,6,7";

    /// <summary>
    /// Copied onto every rule at save, except for Combo, MixAndMatch and ProductoGancho, which use
    /// each rule's own quantity.
    /// </summary>
    [ObservableProperty]
    private decimal _editorCantidadDisparador = 1m;

    /// <summary>
    /// Nullable and copied to every rule unchanged at save, so null is sent as null.
    /// </summary>
    [ObservableProperty]
    private decimal? _editorCantidadBeneficio;

    [ObservableProperty]
    private decimal _editorValorDescuento;

    /// <summary>
    /// Sent as is; zero is the value a new promotion starts with.
    /// </summary>
    [ObservableProperty]
    private int _editorLimiteUsosPorTicket;

    [ObservableProperty]
    private int _editorPrioridad = 1;

    [ObservableProperty]
    private bool _editorActivo = true;

    /// <summary>
    /// Also sent inverted as NoAcumulableMayoreo, so the two DTO flags always disagree.
    /// </summary>
    [ObservableProperty]
    private bool _editorAcumulableMayoreo;

    [ObservableProperty]
    private bool _editorAcumulableOferta;

    [ObservableProperty]
    private bool _editorAcumulableListaAsignada;

    [ObservableProperty]
    private bool _editorPermitirBajoCosto;

    /// <summary>
    /// Built once per instance from every enum value, labelled with its description, for the type
    /// selector.
    /// </summary>
    public IReadOnlyList<OpcionSelectorItem<TipoPromocion>> TiposPromocion { get; } =
        Enum.GetValues<TipoPromocion>()
            .Select(t => new OpcionSelectorItem<TipoPromocion>(t, t.ObtenerDescripcion()))
            .ToList();

    /// <summary>Productos de las reglas de la promoción en edición.</summary>
    public ObservableCollection<ItemReglaPromocionEditor> EditorReglas { get; } = new();

    /// <summary>Sucursales donde aplica; todas marcadas significa "todas las sucursales".</summary>
    public ObservableCollection<ItemSucursalSeleccion> EditorSucursales { get; } = new();

    // ── Reglas y selección de productos ──
    [ObservableProperty]
    private bool _mostrarReglas;

    [ObservableProperty]
    private bool _mostrarSeleccionProductos;

    /// <summary>
    /// Trimmed before searching; a blank value makes the search do nothing.
    /// </summary>
    [ObservableProperty]
    private string _busquedaProducto = string.Empty;

    public ObservableCollection<DtoProductoCatalogo> ResultadosProductos { get; } = new();

    // ── Detalle ──
    [ObservableProperty]
    private bool _mostrarDetalle;

    [ObservableProperty]
    private Promocion? _promocionDetalle;

    [ObservableProperty]
    private DtoResumenKardexPromocion? _resumenKardex;

    /// <summary>
    /// Filled by AbrirDetallePromocionAsync after it has been cleared, so rows from a previous
    /// promotion never mix in.
    /// </summary>
    public ObservableCollection<DtoMovimientoKardexPromocion> MovimientosKardex { get; } = new();

    /// <summary>
    /// Only the promotions service and the session are required; the other services default to
    /// null.
    /// </summary>
    public ModeloVistaPromociones(
        IServicioPromociones servicioPromociones,
        IAppSesion sesion,
        IServicioCatalogo? servicioCatalogo = null,
        IRepositorioNegocio? repositorioNegocio = null,
        IServicioMarca? servicioMarca = null)
    {
        _servicioPromociones = servicioPromociones;
        _sesion = sesion;
        _servicioCatalogo = servicioCatalogo;
        _repositorioNegocio = repositorioNegocio;
        _servicioMarca = servicioMarca;
        TituloModulo = "Promociones";
        SubtituloModulo = "Ofertas, combos y descuentos que el punto de venta aplica solo";
    }

    /// <summary>
    /// Every activation of the view reloads from the service, so nothing is cached between visits.
    /// </summary>
    public async Task OnActivarAsync()
    {
        await CargarPromocionesAsync();
    }

    [RelayCommand]
    public async Task CargarPromocionesAsync()
    {
        // Without a business id the method returns at once and the list keeps whatever it already
        // held.
        if (string.IsNullOrEmpty(_sesion.NegocioId)) return;

        await EjecutarSeguroAsync(async () =>
        {
            var resultado = await _servicioPromociones.ListarPromocionesAsync(_sesion.NegocioId, SoloActivas);
            // On a failed listing this returns before Clear, so the previous rows stay visible.
            if (!ProcesarResultado(resultado)) return;

            // Usage counts come in one batch; a failure here only leaves them at zero.
            var usos = await _servicioPromociones.ObtenerConteoUsosPromocionesAsync(_sesion.NegocioId);
            // The list is cleared only after both calls, so it is never left half-replaced by a
            // failing first call.
            Promociones.Clear();
            foreach (var promocion in resultado.Datos ?? new List<Promocion>())
            {
                // A promotion missing from the count dictionary keeps the TotalUsosHistoricos
                // value it arrived with.
                if (usos.IsExito && usos.Datos != null && usos.Datos.TryGetValue(promocion.PromocionId, out var conteo))
                {
                    promocion.TotalUsosHistoricos = conteo;
                }
                Promociones.Add(promocion);
            }
        }, "No se pudieron cargar las promociones.");
    }

    partial void OnSoloActivasChanged(bool value)
    {
        // Not awaited, so the property setter returns before the reload finishes.
        _ = CargarPromocionesAsync();
    }

    [RelayCommand]
    public void AbrirNuevaPromocion()
    {
        // Null here makes the save a create, since PromocionId is sent as this value.
        _editorPromocionId = null;
        EditorEsNueva = true;
        EditorNombre = string.Empty;
        EditorDescripcion = string.Empty;
        EditorTipo = TipoPromocion.NxM;
        EditorFechaInicio = DateTime.Today;
        EditorFechaFin = DateTime.Today.AddDays(7);
        EditorDiasSemana = "1,2,3,4,5,6,7";
        // New promotions start with trigger 2 and benefit 1, unlike the field initializer and the
        // edit fallback, which both give 1 for the trigger.
        EditorCantidadDisparador = 2m;
        EditorCantidadBeneficio = 1m;
        EditorValorDescuento = 0m;
        EditorLimiteUsosPorTicket = 0;
        EditorPrioridad = 1;
        EditorActivo = true;
        EditorAcumulableMayoreo = false;
        EditorAcumulableOferta = false;
        EditorAcumulableListaAsignada = false;
        EditorPermitirBajoCosto = false;
        EditorReglas.Clear();
        // Not awaited and passed null, so every branch starts ticked and the editor may open
        // before the list fills.
        _ = CargarSucursalesEditorAsync(null);
        MostrarEditor = true;
    }

    [RelayCommand]
    public async Task AbrirEditarPromocionAsync(Promocion? promocion)
    {
        if (promocion == null) return;

        // The list row may lack the rules, so the full promotion is read again.
        var resultado = await _servicioPromociones.ObtenerPorIdAsync(promocion.PromocionId);
        // If the read fails, the list row is used instead, so the editor still opens, possibly
        // with fewer rules.
        var completa = resultado.IsExito && resultado.Datos != null ? resultado.Datos : promocion;

        _editorPromocionId = completa.PromocionId;
        EditorEsNueva = false;
        EditorNombre = completa.Nombre;
        EditorDescripcion = completa.Descripcion ?? string.Empty;
        EditorTipo = completa.TipoPromocion;
        EditorFechaInicio = completa.FechaInicio;
        EditorFechaFin = completa.FechaFin;
        EditorDiasSemana = completa.DiasSemana;
        EditorLimiteUsosPorTicket = completa.LimiteUsosPorTicket;
        EditorPrioridad = completa.Prioridad;
        EditorActivo = completa.Activo;
        EditorAcumulableMayoreo = completa.AcumulableMayoreo;
        EditorAcumulableOferta = completa.AcumulableOferta;
        EditorAcumulableListaAsignada = completa.AcumulableListaAsignada;
        EditorPermitirBajoCosto = completa.PermitirBajoCosto;

        // The benefit values live on the rules; the first rule carries the shared ones.
        var primera = completa.Reglas.FirstOrDefault();
        // A promotion with no rules opens with trigger 1, no benefit quantity and discount 0.
        EditorCantidadDisparador = primera?.CantidadDisparador ?? 1m;
        EditorCantidadBeneficio = primera?.CantidadBeneficio;
        EditorValorDescuento = primera?.ValorDescuento ?? 0m;

        // The grid shows each rule's product (with its price), category or brand by name; the id stays when none is found.
        var categorias = _servicioCatalogo == null ? null : (await _servicioCatalogo.ListarCategoriasAsync()).Datos;
        var marcas = _servicioMarca == null ? null : (await _servicioMarca.ListarMarcasAsync()).Datos;
        EditorReglas.Clear();
        foreach (var regla in completa.Reglas)
        {
            // Only product rules trigger a lookup; category and brand rules leave producto null
            // and price 0.
            var producto = regla.ProductoId == null || _servicioCatalogo == null ? null : (await _servicioCatalogo.ObtenerProductoPorIdAsync(regla.ProductoId)).Datos;
            EditorReglas.Add(new ItemReglaPromocionEditor
            {
                ReglaId = regla.ReglaId,
                ProductoId = regla.ProductoId ?? string.Empty,
                CategoriaId = regla.CategoriaId,
                MarcaId = regla.MarcaId,
                CodigoBarras = producto?.CodigoBarras ?? string.Empty,
                PrecioUnitario = producto?.PrecioVenta ?? 0m,
                PrecioCosto = producto?.PrecioCosto ?? 0m,
                NombreProducto = producto?.Nombre
                    ?? categorias?.FirstOrDefault(c => c.CategoriaId == regla.CategoriaId)?.Nombre
                    ?? marcas?.FirstOrDefault(m => m.MarcaId == regla.MarcaId)?.Nombre
                    ?? regla.ProductoId ?? regla.CategoriaId ?? regla.MarcaId ?? string.Empty,
                GrupoCombinacion = regla.GrupoCombinacion ?? "Principal",
                EsObligatorio = regla.EsObligatorio,
                CantidadRequerida = regla.CantidadDisparador
            });
        }

        // Awaited here so the ticked branches match the stored ids before the editor is shown.
        await CargarSucursalesEditorAsync(completa.SucursalesIds);
        MostrarEditor = true;
    }

    [RelayCommand]
    private void CancelarEditor()
    {
        // Only hides the panels; field values stay until the next open resets them.
        MostrarEditor = false;
        MostrarReglas = false;
        MostrarSeleccionProductos = false;
    }

    [RelayCommand]
    private async Task GuardarPromocionAsync()
    {
        // With every branch ticked the promotion applies everywhere, which an empty list means.
        var sucursales = EditorSucursales.All(s => s.EstaSeleccionada)
            ? new List<string>()
            : EditorSucursales.Where(s => s.EstaSeleccionada).Select(s => s.SucursalId).ToList();

        // For a new promotion the null-forgiving operator lets PromocionId be sent as null.
        var dto = new DtoGuardarPromocion
        {
            PromocionId = _editorPromocionId!,
            NegocioId = _sesion.NegocioId,
            Nombre = EditorNombre,
            Descripcion = string.IsNullOrWhiteSpace(EditorDescripcion) ? null : EditorDescripcion,
            TipoPromocion = EditorTipo,
            FechaInicio = EditorFechaInicio,
            FechaFin = EditorFechaFin,
            DiasSemana = EditorDiasSemana,
            Prioridad = EditorPrioridad,
            Activo = EditorActivo,
            LimiteUsosPorTicket = EditorLimiteUsosPorTicket,
            AcumulableMayoreo = EditorAcumulableMayoreo,
            AcumulableOferta = EditorAcumulableOferta,
            AcumulableListaAsignada = EditorAcumulableListaAsignada,
            PermitirBajoCosto = EditorPermitirBajoCosto,
            NoAcumulableMayoreo = !EditorAcumulableMayoreo,
            SucursalesIds = sucursales,
            Reglas = EditorReglas.Select(r => new DtoReglaPromocion
            {
                ReglaId = string.IsNullOrWhiteSpace(r.ReglaId) ? null! : r.ReglaId,
                ProductoId = string.IsNullOrWhiteSpace(r.ProductoId) ? null : r.ProductoId,
                CategoriaId = r.CategoriaId,
                MarcaId = r.MarcaId,
                // Combos and assorted mixes ask each product for its own quantity.
                CantidadDisparador = EditorTipo is TipoPromocion.Combo or TipoPromocion.MixAndMatch or TipoPromocion.ProductoGancho
                    ? r.CantidadRequerida
                    : EditorCantidadDisparador,
                CantidadBeneficio = EditorCantidadBeneficio,
                ValorDescuento = EditorValorDescuento,
                GrupoCombinacion = r.GrupoCombinacion,
                EsObligatorio = r.EsObligatorio
            }).ToList()
        };

        await EjecutarSeguroAsync(async () =>
        {
            var resultado = await _servicioPromociones.GuardarPromocionAsync(dto);
            if (!ProcesarResultado(resultado)) return;

            // All editor panels close only after a successful save; on failure the editor stays
            // open with its data.
            MostrarEditor = false;
            MostrarReglas = false;
            MostrarSeleccionProductos = false;
            // The service's own message is preferred, with a fixed text as fallback.
            MostrarExito(string.IsNullOrWhiteSpace(resultado.Mensaje) ? "Promoción guardada." : resultado.Mensaje);
            await CargarPromocionesAsync();
        }, "No se pudo guardar la promoción.");
    }

    [RelayCommand]
    private async Task CambiarEstadoPromocionAsync(Promocion? promocion)
    {
        if (promocion == null) return;

        await EjecutarSeguroAsync(async () =>
        {
            // The new state is the opposite of the row's Activo as loaded, and the reload then
            // shows the stored value.
            var resultado = await _servicioPromociones.CambiarEstadoAsync(promocion.PromocionId, !promocion.Activo);
            if (!ProcesarResultado(resultado)) return;
            await CargarPromocionesAsync();
        }, "No se pudo cambiar el estado de la promoción.");
    }

    [RelayCommand]
    private async Task EliminarPromocionAsync(Promocion? promocion)
    {
        if (promocion == null) return;
        // Declining the confirmation returns before any service call.
        if (!Confirmar("Eliminar promoción", $"¿Eliminar la promoción \"{promocion.Nombre}\"? Esta acción no se puede deshacer.", esDestructivo: true, textoConfirmar: "Eliminar"))
        {
            return;
        }

        await EjecutarSeguroAsync(async () =>
        {
            var resultado = await _servicioPromociones.EliminarPromocionAsync(promocion.PromocionId);
            if (!ProcesarResultado(resultado)) return;
            MostrarExito("Promoción eliminada.");
            await CargarPromocionesAsync();
        }, "No se pudo eliminar la promoción.");
    }

    // ── Reglas y productos ──
    [RelayCommand]
    private void AbrirReglas()
    {
        MostrarReglas = true;
    }

    [RelayCommand]
    private void CerrarReglas()
    {
        MostrarReglas = false;
    }

    [RelayCommand]
    private void AbrirSeleccionProductos()
    {
        // Each opening starts from an empty search and empty results.
        BusquedaProducto = string.Empty;
        ResultadosProductos.Clear();
        MostrarSeleccionProductos = true;
    }

    [RelayCommand]
    private void CerrarSeleccionProductos()
    {
        MostrarSeleccionProductos = false;
    }

    [RelayCommand]
    private async Task BuscarProductosAsync()
    {
        // Returns before clearing, so the previous results remain after a blank search.
        if (_servicioCatalogo == null || string.IsNullOrWhiteSpace(BusquedaProducto)) return;

        var resultado = await _servicioCatalogo.BuscarProductosAsync(BusquedaProducto.Trim());
        // Cleared after the call, so a failed search leaves the results empty.
        ResultadosProductos.Clear();
        if (resultado.IsExito && resultado.Datos != null)
        {
            foreach (var producto in resultado.Datos)
            {
                ResultadosProductos.Add(producto);
            }
        }
    }

    [RelayCommand]
    private void AgregarProductoRegla(DtoProductoCatalogo? producto)
    {
        // A product already present in a rule is ignored, so each product appears at most once.
        if (producto == null || EditorReglas.Any(r => r.ProductoId == producto.ProductoId)) return;

        EditorReglas.Add(new ItemReglaPromocionEditor
        {
            ReglaId = string.Empty,
            ProductoId = producto.ProductoId,
            CodigoBarras = producto.CodigoBarras,
            NombreProducto = producto.Nombre,
            PrecioUnitario = producto.PrecioVenta,
            PrecioCosto = producto.PrecioCosto
        });
    }

    [RelayCommand]
    private void QuitarRegla(ItemReglaPromocionEditor? regla)
    {
        if (regla != null)
        {
            // Removal is by item reference, and the rule disappears from the saved list on the
            // next save.
            EditorReglas.Remove(regla);
        }
    }

    // ── Detalle ──
    [RelayCommand]
    private async Task AbrirDetallePromocionAsync(Promocion? promocion)
    {
        if (promocion == null) return;

        // The summary and movements are reset and the panel shown before loading, so stale data
        // from another promotion never appears.
        PromocionDetalle = promocion;
        ResumenKardex = null;
        MovimientosKardex.Clear();
        MostrarDetalle = true;

        await EjecutarSeguroAsync(async () =>
        {
            var resumen = await _servicioPromociones.ObtenerResumenKardexAsync(promocion.PromocionId);
            // The summary and the movements are fetched independently; a failed summary stays null
            // while movements still load.
            if (resumen.IsExito)
            {
                ResumenKardex = resumen.Datos;
            }

            var movimientos = await _servicioPromociones.ObtenerMovimientosKardexAsync(promocion.PromocionId);
            if (movimientos.IsExito && movimientos.Datos != null)
            {
                foreach (var movimiento in movimientos.Datos)
                {
                    MovimientosKardex.Add(movimiento);
                }
            }
        }, "No se pudo cargar el detalle de la promoción.");
    }

    [RelayCommand]
    private void CerrarDetalle()
    {
        MostrarDetalle = false;
    }

    private async Task CargarSucursalesEditorAsync(IReadOnlyCollection<string>? seleccionadas)
    {
        EditorSucursales.Clear();
        // The list is cleared first, so a missing repository or business id leaves it empty, and
        // save then sends all branches.
        if (_repositorioNegocio == null || string.IsNullOrEmpty(_sesion.NegocioId)) return;

        try
        {
            var sucursales = await _repositorioNegocio.ListarSucursalesAsync(_sesion.NegocioId);
            foreach (var sucursal in sucursales)
            {
                EditorSucursales.Add(new ItemSucursalSeleccion
                {
                    SucursalId = sucursal.SucursalId,
                    Nombre = sucursal.Nombre,
                    EsPrincipal = sucursal.EsPrincipal,
                    // No list stored means every branch.
                    EstaSeleccionada = seleccionadas == null || seleccionadas.Count == 0 || seleccionadas.Contains(sucursal.SucursalId)
                });
            }
        }
        catch (Exception ex)
        {
            // An exception is logged and the branches added before it remain, so the editor stays
            // usable.
            Serilog.Log.Warning(ex, "No se pudieron cargar las sucursales para la promoción.");
        }
    }
}
