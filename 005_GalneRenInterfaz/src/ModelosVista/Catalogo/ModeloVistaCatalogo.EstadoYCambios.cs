/*
 * Holds the catalog view model's form state for several panels: list form, quick add, label
 * printing scope, new unit, recipe ingredient, group management, branch and search filters,
 * product detail tabs and the product editor. The MVVM toolkit generates a property and a change
 * hook for each backing field, and the hooks here keep paired values consistent: quick-add cost,
 * sale price and margin, the new unit's factor as number and as text, the editor's unit id and
 * selected unit, and unit prices against pack prices. Two reentrancy flags,
 * _actualizandoBidireccionalAltaRapida and _sincronizandoCostoEmpaque, let a handler write a
 * related property without that property's handler recalculating in turn. Several hooks only
 * re-raise derived properties or hand off to reload, filter and recalculation methods of the same
 * class.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Utilidades;
using System.Globalization;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    [ObservableProperty]
    private string _formListaNombre = "";

    [ObservableProperty]
    private string _formListaDescripcion = "";

    [ObservableProperty]
    private bool _formListaEsPredeterminada;

    /// <summary>
    /// Nullable so an empty box means no cost; the change hook treats null as 0 when deciding
    /// whether a margin or a sale price can be derived.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltaRapidaGananciaEstimada))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaGananciaTexto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaPuedeSumarImpuestoCosto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTextoBotonSumarImpuestoCosto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTieneDesgloseCostoVisible))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaDesgloseCostoImpuestoTexto))]
    private decimal? _altaRapidaPrecioCosto;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltaRapidaMargenPorcentaje))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaGananciaEstimada))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaGananciaTexto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTieneDesgloseVentaVisible))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaDesgloseVentaImpuestoTexto))]
    private decimal? _altaRapidaPrecioVenta;

    /// <summary>
    /// Turning this on clears cost, stock and margin and picks a count-style unit, as done in its
    /// change hook.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltaRapidaPermiteCosto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaPermiteStock))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaGananciaTexto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaPuedeSumarImpuestoCosto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTextoBotonSumarImpuestoCosto))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTieneDesgloseCostoVisible))]
    [NotifyPropertyChangedFor(nameof(AltaRapidaDesgloseCostoImpuestoTexto))]
    private bool _altaRapidaEsServicio;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltaRapidaPermiteDecimales))]
    private UnidadMedida? _altaRapidaUnidadSeleccionada;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTieneImagen))]
    private System.Windows.Media.ImageSource? _altaRapidaImagenPreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AltaRapidaTieneFuenteNube))]
    private string? _altaRapidaFuenteTexto = string.Empty;

    /// <summary>
    /// Reentrancy flag for the quick-add cost, sale price and margin trio: while it is set, a price
    /// hook only re-announces the margin and does not recompute anything.
    /// </summary>
    private bool _actualizandoBidireccionalAltaRapida;

    /// <summary>
    /// Margin is recomputed from cost and sale when both are positive. When only cost is positive
    /// and a positive margin is already stored, the sale price is derived from cost and margin with
    /// the active margin method, so typing a cost after a margin fills in the sale price.
    /// </summary>
    partial void OnAltaRapidaPrecioCostoChanged(decimal? value)
    {
        if (_actualizandoBidireccionalAltaRapida)
        {
            OnPropertyChanged(nameof(AltaRapidaMargenPorcentaje));
        }
        else
        {
            // Raised before the sale-price assignment below, so the sale-price hook takes its
            // guarded branch and keeps the margin just used instead of recalculating it.
            _actualizandoBidireccionalAltaRapida = true;
            try
            {
                var costo = value ?? 0m;
                var venta = AltaRapidaPrecioVenta ?? 0m;
                if (venta > 0m && costo > 0m)
                {
                    // Writing the backing field raises no notification by itself, hence the
                    // explicit OnPropertyChanged right after.
                    _altaRapidaMargenPorcentaje = ManejadorMargenGalneRen.CalcularMargenPorcentaje(costo, venta, MetodoCalculoMargenActivo);
                    OnPropertyChanged(nameof(AltaRapidaMargenPorcentaje));
                }
                else if (costo > 0m && _altaRapidaMargenPorcentaje is decimal margen && margen > 0m)
                {
                    AltaRapidaPrecioVenta = ManejadorMargenGalneRen.CalcularPrecioVenta(costo, margen, MetodoCalculoMargenActivo);
                }
            }
            finally { _actualizandoBidireccionalAltaRapida = false; }
        }

        // Raised on both paths, guarded or not, because profit and cost tax breakdown depend on
        // cost whichever handler changed it.
        OnPropertyChanged(nameof(AltaRapidaGananciaEstimada));
        OnPropertyChanged(nameof(AltaRapidaGananciaTexto));
        OnPropertyChanged(nameof(AltaRapidaPuedeSumarImpuestoCosto));
        OnPropertyChanged(nameof(AltaRapidaTextoBotonSumarImpuestoCosto));
        OnPropertyChanged(nameof(AltaRapidaTieneDesgloseCostoVisible));
        OnPropertyChanged(nameof(AltaRapidaDesgloseCostoImpuestoTexto));
    }

    /// <summary>
    /// Unlike the cost hook, this one always recomputes the margin when not guarded. Missing or
    /// zero cost or sale forces the margin to 0, not null: cost 0 with sale 50 gives margin 0.
    /// </summary>
    partial void OnAltaRapidaPrecioVentaChanged(decimal? value)
    {
        if (_actualizandoBidireccionalAltaRapida)
        {
            OnPropertyChanged(nameof(AltaRapidaMargenPorcentaje));
        }
        else
        {
            _actualizandoBidireccionalAltaRapida = true;
            try
            {
                var costo = AltaRapidaPrecioCosto ?? 0m;
                var venta = value ?? 0m;
                _altaRapidaMargenPorcentaje = costo > 0m && venta > 0m
                    ? ManejadorMargenGalneRen.CalcularMargenPorcentaje(costo, venta, MetodoCalculoMargenActivo)
                    : 0m;
                OnPropertyChanged(nameof(AltaRapidaMargenPorcentaje));
            }
            finally { _actualizandoBidireccionalAltaRapida = false; }
        }

        OnPropertyChanged(nameof(AltaRapidaGananciaEstimada));
        OnPropertyChanged(nameof(AltaRapidaGananciaTexto));
        OnPropertyChanged(nameof(AltaRapidaTieneDesgloseVentaVisible));
        OnPropertyChanged(nameof(AltaRapidaDesgloseVentaImpuestoTexto));
    }

    /// <summary>
    /// The notifications come first. Only the switch to service then clears cost, stock and margin
    /// through their setters, so their hooks run too: with cost null the cost hook sees 0 and
    /// derives nothing.
    /// </summary>
    partial void OnAltaRapidaEsServicioChanged(bool value)
    {
        OnPropertyChanged(nameof(AltaRapidaPermiteCosto));
        OnPropertyChanged(nameof(AltaRapidaPermiteStock));
        OnPropertyChanged(nameof(AltaRapidaGananciaTexto));
        OnPropertyChanged(nameof(AltaRapidaPuedeSumarImpuestoCosto));
        OnPropertyChanged(nameof(AltaRapidaTextoBotonSumarImpuestoCosto));
        OnPropertyChanged(nameof(AltaRapidaTieneDesgloseCostoVisible));
        OnPropertyChanged(nameof(AltaRapidaDesgloseCostoImpuestoTexto));

        if (!value) return;

        AltaRapidaPrecioCosto = null;
        AltaRapidaStockInicial = null;
        AltaRapidaMargenPorcentaje = null;

        // Case-insensitive fallback chain: key "serv", then name "servicio" or SAT key "E48", then
        // key "pza", then the first unit that does not allow decimals. If none match, the result
        // is null and the unit selection is cleared.
        var unidadServicio = UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, "serv", StringComparison.OrdinalIgnoreCase))
            ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Nombre, "servicio", StringComparison.OrdinalIgnoreCase) || string.Equals(u.ClaveSat, "E48", StringComparison.OrdinalIgnoreCase))
            ?? UnidadesMedida.FirstOrDefault(u => string.Equals(u.Clave, "pza", StringComparison.OrdinalIgnoreCase))
            ?? UnidadesMedida.FirstOrDefault(u => !u.PermiteDecimales);
        AltaRapidaUnidadSeleccionada = unidadServicio;
    }

    partial void OnAltaRapidaUnidadSeleccionadaChanged(UnidadMedida? value)
    {
        OnPropertyChanged(nameof(AltaRapidaPermiteDecimales));
    }

    partial void OnAltaRapidaImagenPreviewChanged(System.Windows.Media.ImageSource? value)
    {
        OnPropertyChanged(nameof(AltaRapidaTieneImagen));
    }

    partial void OnAltaRapidaFuenteTextoChanged(string? value)
    {
        OnPropertyChanged(nameof(AltaRapidaTieneFuenteNube));
    }

    [ObservableProperty]
    private Sucursal? _sucursalEtiquetaSeleccionada;

    /// <summary>
    /// The three scope flags behave as a radio group through their hooks. Setting one to true
    /// clears the others. Setting one to false does nothing else, so all three can be false at
    /// once.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsAlcanceCategoria))]
    [NotifyPropertyChangedFor(nameof(EsAlcanceManual))]
    private bool _esAlcanceTodos = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsAlcanceTodos))]
    [NotifyPropertyChangedFor(nameof(EsAlcanceManual))]
    private bool _esAlcanceCategoria;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsAlcanceTodos))]
    [NotifyPropertyChangedFor(nameof(EsAlcanceCategoria))]
    private bool _esAlcanceManual;

    [ObservableProperty]
    private Categoria? _categoriaEtiquetaSeleccionada;

    [ObservableProperty]
    private string _busquedaArticuloEtiqueta = string.Empty;

    partial void OnSucursalEtiquetaSeleccionadaChanged(Sucursal? value)
    {
        ActualizarVistaPreviaEtiqueta();
    }

    /// <summary>
    /// The early return on false stops the cascade: clearing the other flags calls their hooks with
    /// false, which return at once, so the batch is recalculated once.
    /// </summary>
    partial void OnEsAlcanceTodosChanged(bool value)
    {
        if (!value) return;
        if (EsAlcanceCategoria) EsAlcanceCategoria = false;
        if (EsAlcanceManual) EsAlcanceManual = false;
        RecalcularLoteEtiquetas();
    }

    partial void OnEsAlcanceCategoriaChanged(bool value)
    {
        if (!value) return;
        if (EsAlcanceTodos) EsAlcanceTodos = false;
        if (EsAlcanceManual) EsAlcanceManual = false;
        RecalcularLoteEtiquetas();
    }

    /// <summary>
    /// Manual scope also refreshes the filtered list of selectable articles before recalculating
    /// the batch.
    /// </summary>
    partial void OnEsAlcanceManualChanged(bool value)
    {
        if (!value) return;
        if (EsAlcanceTodos) EsAlcanceTodos = false;
        if (EsAlcanceCategoria) EsAlcanceCategoria = false;
        FiltrarArticulosSeleccionables();
        RecalcularLoteEtiquetas();
    }

    /// <summary>
    /// A category change only affects the batch while category scope is active.
    /// </summary>
    partial void OnCategoriaEtiquetaSeleccionadaChanged(Categoria? value)
    {
        if (EsAlcanceCategoria) RecalcularLoteEtiquetas();
    }

    partial void OnBusquedaArticuloEtiquetaChanged(string value) => FiltrarArticulosSeleccionables();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AbreviaturaOPlaceholderActual))]
    [NotifyPropertyChangedFor(nameof(ExplicacionFactorConversion))]
    private string? _nuevaUnidadNombre = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AbreviaturaOPlaceholderActual))]
    [NotifyPropertyChangedFor(nameof(ExplicacionFactorConversion))]
    private string? _nuevaUnidadClave = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExplicacionFactorConversion))]
    private bool _nuevaUnidadEsReferenciaBase;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ExplicacionFactorConversion))]
    private decimal _nuevaUnidadFactorConversion = 1m;

    /// <summary>
    /// Text mirror of the factor, so the box can hold partial input such as "1." while the user
    /// types. The two hooks below keep the number and the text in step.
    /// </summary>
    [ObservableProperty]
    private string? _nuevaUnidadFactorConversionTexto = "1";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ClaveUnidadBaseActual))]
    [NotifyPropertyChangedFor(nameof(ExplicacionFactorConversion))]
    private OpcionCategoriaUnidad? _nuevaUnidadCategoriaSeleccionada;

    partial void OnNuevaUnidadNombreChanged(string? value)
    {
        OnPropertyChanged(nameof(AbreviaturaOPlaceholderActual));
        OnPropertyChanged(nameof(ExplicacionFactorConversion));
    }

    partial void OnNuevaUnidadClaveChanged(string? value)
    {
        OnPropertyChanged(nameof(AbreviaturaOPlaceholderActual));
        OnPropertyChanged(nameof(ExplicacionFactorConversion));
    }

    /// <summary>
    /// Setting the number to 1 first runs the number hook, which rewrites the text to "1" if it
    /// differed. The later text assignment then sets an equal value, which the generated setter
    /// ignores.
    /// </summary>
    partial void OnNuevaUnidadEsReferenciaBaseChanged(bool value)
    {
        if (value)
        {
            NuevaUnidadFactorConversion = 1m;
            NuevaUnidadFactorConversionTexto = "1";
        }
        OnPropertyChanged(nameof(ExplicacionFactorConversion));
    }

    /// <summary>
    /// Text is normalized (trimmed, comma to dot) and compared with the invariant "0.######" form:
    /// up to six decimals, no trailing zeros. Value 2.5 with text "2,5" leaves the text alone.
    /// Value 2.5 with text "3" rewrites it to "2.5". The field is written directly so the text hook
    /// does not parse it again.
    /// </summary>
    partial void OnNuevaUnidadFactorConversionChanged(decimal value)
    {
        var textoActual = _nuevaUnidadFactorConversionTexto?.Trim().Replace(',', '.');
        var esperado = value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        if (textoActual != esperado)
        {
            _nuevaUnidadFactorConversionTexto = esperado;
            OnPropertyChanged(nameof(NuevaUnidadFactorConversionTexto));
        }
        OnPropertyChanged(nameof(ExplicacionFactorConversion));
    }

    /// <summary>
    /// Blank, unparsable, zero or negative text leaves the factor unchanged. After the comma-to-dot
    /// swap, "1,5" parses as 1.5 in invariant culture. The number field is written directly, so the
    /// number hook does not normalize the text mid-typing, and "1.50" stays as typed.
    /// </summary>
    partial void OnNuevaUnidadFactorConversionTextoChanged(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return;

        if (decimal.TryParse(value.Trim().Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var factor) && factor > 0m)
        {
            _nuevaUnidadFactorConversion = factor;
            OnPropertyChanged(nameof(NuevaUnidadFactorConversion));
            OnPropertyChanged(nameof(ExplicacionFactorConversion));
        }
    }

    /// <summary>
    /// A null selection falls back to "conteo". Peso, volumen and longitud switch decimals on,
    /// while other categories leave the current decimals setting as it was instead of turning it
    /// off.
    /// </summary>
    partial void OnNuevaUnidadCategoriaSeleccionadaChanged(OpcionCategoriaUnidad? value)
    {
        NuevaUnidadCategoria = value?.Clave ?? "conteo";
        if (NuevaUnidadCategoria is "peso" or "volumen" or "longitud")
        {
            NuevaUnidadPermiteDecimales = true;
        }
        OnPropertyChanged(nameof(ClaveUnidadBaseActual));
        OnPropertyChanged(nameof(ExplicacionFactorConversion));
    }

    /// <summary>
    /// Recipe ingredient picker: choosing a product refreshes its compatible units, and a change of
    /// quantity or unit refreshes the shown equivalence.
    /// </summary>
    [ObservableProperty]
    private GalneRen.Nucleo.Dominio.DTOs.DtoProductoCatalogo? _recetaInsumoSeleccionado;

    [ObservableProperty]
    private decimal _recetaInsumoCantidad = 1.0m;

    [ObservableProperty]
    private UnidadMedida? _recetaInsumoUnidadSeleccionada;

    partial void OnRecetaInsumoSeleccionadoChanged(GalneRen.Nucleo.Dominio.DTOs.DtoProductoCatalogo? value)
    {
        ActualizarUnidadesCompatiblesInsumo(value);
    }

    partial void OnRecetaInsumoCantidadChanged(decimal value)
    {
        ActualizarEquivalenciaInsumo();
    }

    partial void OnRecetaInsumoUnidadSeleccionadaChanged(UnidadMedida? value)
    {
        ActualizarEquivalenciaInsumo();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TituloPanelGrupo))]
    [NotifyPropertyChangedFor(nameof(TextoBotonGuardarGrupo))]
    private bool _esEdicionGrupo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoBotonGuardarGestionGrupo))]
    [NotifyPropertyChangedFor(nameof(TituloFormularioGestionGrupo))]
    private bool _esEdicionGestionGrupo;

    [ObservableProperty]
    private string _filtroGestionGrupos = string.Empty;

    partial void OnEsEdicionGrupoChanged(bool value)
    {
        OnPropertyChanged(nameof(TituloPanelGrupo));
        OnPropertyChanged(nameof(TextoBotonGuardarGrupo));
    }

    partial void OnEsEdicionGestionGrupoChanged(bool value)
    {
        OnPropertyChanged(nameof(TextoBotonGuardarGestionGrupo));
        OnPropertyChanged(nameof(TituloFormularioGestionGrupo));
    }

    partial void OnFiltroGestionGruposChanged(string value) => AplicarFiltroGruposCatalogo();

    /// <summary>
    /// Same pattern as the recipe ingredient, for adding an element in group management.
    /// </summary>
    [ObservableProperty]
    private GalneRen.Nucleo.Dominio.DTOs.DtoProductoCatalogo? _gestionNuevoElementoProducto;

    [ObservableProperty]
    private decimal _gestionNuevoElementoCantidad = 1.0m;

    [ObservableProperty]
    private UnidadMedida? _gestionNuevoElementoUnidadSeleccionada;

    partial void OnGestionNuevoElementoProductoChanged(GalneRen.Nucleo.Dominio.DTOs.DtoProductoCatalogo? value)
    {
        ActualizarUnidadesCompatiblesElemento(value);
    }

    partial void OnGestionNuevoElementoCantidadChanged(decimal value)
    {
        ActualizarEquivalenciaElemento();
    }

    partial void OnGestionNuevoElementoUnidadSeleccionadaChanged(UnidadMedida? value)
    {
        ActualizarEquivalenciaElemento();
    }

    /// <summary>
    /// A selected branch with a non-blank name replaces the active branch name. The tariff refresh
    /// is started without awaiting. Products reload only once _datosCargados is set, so selections
    /// made during the initial load do not trigger a reload.
    /// </summary>
    [ObservableProperty]
    private Sucursal? _sucursalSeleccionada;

    partial void OnSucursalSeleccionadaChanged(Sucursal? value)
    {
        if (value is not null && !string.IsNullOrWhiteSpace(value.Nombre))
        {
            SucursalActivaNombre = value.Nombre;
        }

        ActualizarTarifaSucursalActivaAsync();

        if (_datosCargados)
        {
            CargarProductosAsync();
        }
    }

    [ObservableProperty]
    private string _textoBusqueda = string.Empty;

    [ObservableProperty]
    private int _filtroEstado;

    /// <summary>
    /// The previous token source is cancelled and disposed before a new one is created. A search
    /// started by an earlier keystroke can then see cancellation, and only the latest text produces
    /// results. The search task is discarded, not awaited.
    /// </summary>
    partial void OnTextoBusquedaChanged(string value)
    {
        _ctsBusqueda?.Cancel();
        _ctsBusqueda?.Dispose();
        _ctsBusqueda = new CancellationTokenSource();
        var ct = _ctsBusqueda.Token;
        _ = EjecutarBusquedaCatalogoAsync(value, ct);
    }

    partial void OnFiltroEstadoChanged(int value)
    {
        _ = CargarProductosAsync();
    }

    [ObservableProperty]
    private string _detalleKardexTextoFiltro = string.Empty;

    /// <summary>
    /// Both detail periods start at "semana". The kardex period hook awaits its reload in an async
    /// void handler.
    /// </summary>
    [ObservableProperty]
    private string? _detalleKardexPeriodoActivo = "semana";

    [ObservableProperty]
    private string _detalleComprasTextoFiltro = string.Empty;

    [ObservableProperty]
    private string _detalleComprasPeriodoActivo = "semana";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarPestanaKardex))]
    [NotifyPropertyChangedFor(nameof(MostrarPestanaCompras))]
    [NotifyPropertyChangedFor(nameof(MostrarPestanaSat))]
    private int _pestanaDetalleSeleccionada = 0;

    partial void OnDetalleKardexTextoFiltroChanged(string value) => AplicarFiltroDetalleKardex();

    async partial void OnDetalleKardexPeriodoActivoChanged(string? value)
    {
        await AplicarCambioPeriodoKardexAsync(value);
    }

    partial void OnDetalleComprasTextoFiltroChanged(string value) => AplicarFiltroDetalleCompras();

    partial void OnDetalleComprasPeriodoActivoChanged(string value) => AplicarCambioPeriodoCompras(value);

    partial void OnPestanaDetalleSeleccionadaChanged(int value)
    {
        OnPropertyChanged(nameof(MostrarPestanaKardex));
        OnPropertyChanged(nameof(MostrarPestanaCompras));
        OnPropertyChanged(nameof(MostrarPestanaSat));
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MuestraAvisoDescatalogarConStock))]
    [NotifyPropertyChangedFor(nameof(MensajeAvisoDescatalogarConStock))]
    private bool _editorActivo = true;

    partial void OnEditorActivoChanged(bool value)
    {
        OnPropertyChanged(nameof(MuestraAvisoDescatalogarConStock));
        OnPropertyChanged(nameof(MensajeAvisoDescatalogarConStock));
    }

    [ObservableProperty]
    private string? _editorUnidadId;

    /// <summary>
    /// The unit is looked up only when the id differs from the current selection, which breaks the
    /// loop with the selection hook that writes the id back. A null id leaves the selection as is,
    /// and an id not in UnidadesMedida clears it.
    /// </summary>
    partial void OnEditorUnidadIdChanged(string? value)
    {
        if (value is not null && (EditorUnidadSeleccionada is null || EditorUnidadSeleccionada.UnidadId != value))
        {
            EditorUnidadSeleccionada = UnidadesMedida.FirstOrDefault(u => u.UnidadId == value);
        }
    }

    [ObservableProperty]
    private string _editorUnidad = "pza";

    partial void OnEditorUnidadChanged(string value)
    {
        NotificarPropiedadesEmpaque();
        NotificarValidacionOferta();
    }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ResumenImpuestosTexto))]
    private UnidadMedida? _editorUnidadSeleccionada;

    /// <summary>
    /// Shows the unit key, or the name when the key is blank. A decimal unit turns bulk selling on
    /// but never turns it off here. The unit's SAT key is copied only when the editor's SAT key is
    /// empty or still "H87", so any other key already set is kept.
    /// </summary>
    partial void OnEditorUnidadSeleccionadaChanged(UnidadMedida? value)
    {
        if (value is not null)
        {
            EditorUnidadId = value.UnidadId;
            EditorUnidad = string.IsNullOrWhiteSpace(value.Clave) ? value.Nombre : value.Clave;
            if (value.PermiteDecimales)
            {
                EditorEsGranel = true;
            }
            if (!string.IsNullOrWhiteSpace(value.ClaveSat))
            {
                if (string.IsNullOrEmpty(EditorClaveUnidadSat) || EditorClaveUnidadSat == "H87")
                {
                    EditorClaveUnidadSat = value.ClaveSat;
                }
            }
        }
        OnPropertyChanged(nameof(ResumenImpuestosTexto));
        NotificarPropiedadesEmpaque();
    }

    /// <summary>
    /// The visible-price notice is raised before the guard check, so it fires even when another
    /// sync handler flips this flag. Other pack changes are skipped while a sync is in progress.
    /// </summary>
    partial void OnEditorHabilitarEmpaqueChanged(bool value)
    {
        OnPropertyChanged(nameof(EditorMuestraPrecioEmpaque));

        if (_sincronizandoCostoEmpaque) return;

        if (!value)
        {
            // The reset runs under the sync guard so the quantity and pack handlers leave the unit
            // sale price and unit cost as they are.
            _sincronizandoCostoEmpaque = true;
            try
            {
                EditorEmpaqueCompra = string.Empty;
                EditorCantidadPorEmpaque = 1m;
                EditorCodigoBarrasEmpaque = null;
                EditorPrecioEmpaque = null;
                EditorCostoPorEmpaque = 0m;
                EditorPermiteVentaEmpaque = false;
            }
            finally { _sincronizandoCostoEmpaque = false; }
        }
        else
        {
            // When enabling, an empty pack type takes the first configured option, or "Caja" when
            // there are none.
            if (string.IsNullOrWhiteSpace(EditorEmpaqueCompra))
            {
                EditorEmpaqueCompra = OpcionesTipoEmpaque.FirstOrDefault() ?? "Caja";
            }

            // Quantities of 1 or less, including 0 or negatives, are clamped to 1, which keeps
            // later divisions by the quantity safe.
            if (EditorCantidadPorEmpaque <= 1m)
            {
                EditorCantidadPorEmpaque = 1m;
            }

            ActualizarCostoPorEmpaqueDesdeUnitario();

            // Pack price is seeded only when selling by pack, a unit price exists and no positive
            // pack price is set: 12.50 × 6 = 75.00. Math.Round uses banker's rounding by default,
            // so 2.345 becomes 2.34.
            if (EditorPermiteVentaEmpaque && EditorPrecioVenta > 0m && (EditorPrecioEmpaque is null || EditorPrecioEmpaque.Value <= 0m))
            {
                EditorPrecioEmpaque = Math.Round(EditorPrecioVenta * EditorCantidadPorEmpaque, 2);
            }
        }

        NotificarPropiedadesEmpaque();
    }

    partial void OnEditorEmpaqueCompraChanged(string value)
    {
        NotificarPropiedadesEmpaque();
    }

    /// <summary>
    /// Positive unit cost wins: pack cost = unit cost × quantity, to 2 decimals (3.3333 × 6 =
    /// 19.9998 becomes 20.00). Otherwise a positive pack cost gives unit cost = pack cost /
    /// quantity, to 4 decimals (20 / 6 becomes 3.3333). For selling by pack, a positive pack price
    /// wins and sets the unit price. Otherwise the unit price sets the pack price. Both go through
    /// commercial rounding.
    /// </summary>
    partial void OnEditorCantidadPorEmpaqueChanged(decimal value)
    {
        OnPropertyChanged(nameof(EditorTieneEmpaqueMultiple));
        OnPropertyChanged(nameof(EditorMuestraPrecioEmpaque));

        // The value > 0 check prevents division by zero, and the guard keeps the pack-price
        // assignment from re-deriving the unit price inside its own hook.
        if (!_sincronizandoCostoEmpaque && value > 0m)
        {
            _sincronizandoCostoEmpaque = true;
            try
            {
                if (EditorPrecioCosto > 0m)
                {
                    EditorCostoPorEmpaque = Math.Round(EditorPrecioCosto * value, 2);
                }
                else if (EditorCostoPorEmpaque > 0m)
                {
                    EditorPrecioCosto = Math.Round(EditorCostoPorEmpaque / value, 4);
                }

                if (EditorPermiteVentaEmpaque)
                {
                    if (EditorPrecioEmpaque.HasValue && EditorPrecioEmpaque.Value > 0m)
                    {
                        EditorPrecioVenta = RedondearAPrecioComercial(EditorPrecioEmpaque.Value / value);
                    }
                    else if (EditorPrecioVenta > 0m)
                    {
                        EditorPrecioEmpaque = RedondearAPrecioComercial(EditorPrecioVenta * value);
                    }
                }
            }
            finally { _sincronizandoCostoEmpaque = false; }
        }

        // Margins are re-raised after the guarded block because unit cost or sale price may have
        // changed inside it.
        OnPropertyChanged(nameof(EditorMargen));
        OnPropertyChanged(nameof(EditorMargenPorcentaje));
        NotificarPropiedadesEmpaque();
    }

    /// <summary>
    /// Under the guard, or when pack selling is off, only notifications are raised. Otherwise the
    /// unit sale price is derived from pack price / quantity (90 / 12 = 7.5 before commercial
    /// rounding). The guard makes the handlers that check it skip their own syncing during that
    /// write.
    /// </summary>
    partial void OnEditorPrecioEmpaqueChanged(decimal? value)
    {
        if (_sincronizandoCostoEmpaque)
        {
            NotificarPropiedadesEmpaque();
            return;
        }

        if (!EditorPermiteVentaEmpaque)
        {
            NotificarPropiedadesEmpaque();
            return;
        }

        _sincronizandoCostoEmpaque = true;
        try
        {
            if (value.HasValue && value.Value > 0m && EditorCantidadPorEmpaque > 0m)
            {
                EditorPrecioVenta = RedondearAPrecioComercial(value.Value / EditorCantidadPorEmpaque);
            }
        }
        finally { _sincronizandoCostoEmpaque = false; }

        OnPropertyChanged(nameof(EditorMargen));
        OnPropertyChanged(nameof(EditorMargenPorcentaje));
        NotificarPropiedadesEmpaque();
    }

    /// <summary>
    /// Turning pack selling on seeds a missing pack price from unit price × quantity, rounded to 2
    /// with Math.Round rather than commercial rounding. Turning it off clears the pack price. That
    /// clear enters the pack-price hook, which with selling off only notifies.
    /// </summary>
    partial void OnEditorPermiteVentaEmpaqueChanged(bool value)
    {
        if (value && EditorPrecioVenta > 0m && (EditorPrecioEmpaque is null || EditorPrecioEmpaque.Value <= 0m))
        {
            EditorPrecioEmpaque = Math.Round(EditorPrecioVenta * EditorCantidadPorEmpaque, 2);
        }
        else if (!value)
        {
            EditorPrecioEmpaque = null;
        }

        OnPropertyChanged(nameof(EditorMuestraPrecioEmpaque));
        NotificarPropiedadesEmpaque();
    }
}
