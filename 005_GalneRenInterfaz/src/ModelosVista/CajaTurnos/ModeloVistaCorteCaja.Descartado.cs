// Losing copies of ModeloVistaCorteCaja members (kept out of the build; the winning copies stand in the other pieces).
namespace GalneRen.Interfaz.ModelosVista.CajaTurnos;

public partial class ModeloVistaCorteCaja
{
    // ---- losing copies from ModeloVistaCorteCaja.cs ----
    [ObservableProperty] private bool _esError;
    
    /// <summary>
    /// Piece counts for the cash count, one per denomination named in the field. The generated
    /// properties raise change notifications as each count is typed.
    /// </summary>
    [ObservableProperty] private int _cant1000;
    [ObservableProperty] private int _cant500;
    [ObservableProperty] private int _cant200;
    [ObservableProperty] private int _cant100;
    [ObservableProperty] private int _cant50;
    [ObservableProperty] private int _cant20;
    [ObservableProperty] private int _cant10;
    [ObservableProperty] private int _cant5;
    [ObservableProperty] private int _cant2;
    [ObservableProperty] private int _cant1;
    [ObservableProperty] private int _cant050;

    // ---- losing copies from ModeloVistaCorteCaja.TurnoEHistorial.cs ----
        [ObservableProperty]
        private string _observaciones = string.Empty;

    // ---- losing copies from ModeloVistaCorteCaja.CambiosDenominaciones.cs ----
    [ObservableProperty]
    private string _pestanaCajaActiva = "Apertura";

    /// <summary>
    /// Runs on every tab change. Entering CORTE with a loaded summary whose TurnoId is 0 starts a
    /// summary refresh. Entering Kardex recounts the bills and reloads the ledger. Any tab other
    /// than Resumen clears the indexing flag.
    /// </summary>
    partial void OnPestanaCajaActivaChanged(string value)
    {
        // The comparison is exact and case-sensitive, so "CORTE" matches and "Corte" does not. A
        // null summary skips the refresh, and so does a summary with a real turn id.
        if (value == "CORTE" && ResumenSoloCorte is not null && ResumenSoloCorte.TurnoId == 0)
        {
            // The refresh task is discarded, not awaited, so the tab switch returns at once and
            // any exception from it is not observed here.
            _ = RefrescarResumenCorteEnVentasAsync();
        }
        if (value == "Kardex")
        {
            // The bill count is recomputed before the ledger reload starts, so the totals are
            // current while the load is still running.
            ActualizarConteoBilletes();
            _ = RefrescarKardexSoloCorteAsync();
        }
        if (value != "Resumen")
            _esIndexandoMovimientos = false;
        else
        {
            // On Resumen the two button-class properties are announced again, so bindings read
            // them afresh when that tab is shown.
            OnPropertyChanged(nameof(BtnEfectivoClase));
            OnPropertyChanged(nameof(BtnOtrasFormasClase));
        }
    }

    /// <summary>
    /// Visibility switches for the ledger grid, one per column. Each starts false.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaKardexHora;

    [ObservableProperty]
    private bool _mostrarColumnaKardexFechaCompleta;

    [ObservableProperty]
    private bool _mostrarColumnaKardexTipo;

    [ObservableProperty]
    private bool _mostrarColumnaKardexReferencia;

    [ObservableProperty]
    private bool _mostrarColumnaKardexFormaPago;

    [ObservableProperty]
    private bool _mostrarColumnaKardexConcepto;

    [ObservableProperty]
    private bool _mostrarColumnaKardexImpacto;

    [ObservableProperty]
    private bool _mostrarColumnaKardexMonto;

    [ObservableProperty]
    private bool _mostrarColumnaKardexSaldoCajon;

    [ObservableProperty]
    private bool _mostrarColumnaKardexUsuario;

    /// <summary>
    /// Reconciliation data of the cut shown in the detail modal. It is null until loaded.
    /// </summary>
    [ObservableProperty]
    private DtoConciliacionCajaTurno? _conciliacionCorteDetalle;

    [ObservableProperty]
    private bool _cargandoKardexCorteDetalle;

    /// <summary>
    /// Tab of the detail modal. It starts on RESUMEN, in upper case like CORTE but unlike Resumen
    /// and Kardex in the main tab names.
    /// </summary>
    [ObservableProperty]
    private string _pestanaModalDetalle = "RESUMEN";

    /// <summary>
    /// Every change of detail-modal tab clears the indexing flag, whichever tab is chosen.
    /// </summary>
    partial void OnPestanaModalDetalleChanged(string value)
    {
        _esIndexandoMovimientos = false;
    }

    /// <summary>
    /// Modal for the partial (X) count, paired with the Z confirmation modal below.
    /// </summary>
    [ObservableProperty]
    private bool _mostrarModalArqueoX;

    [ObservableProperty]
    private bool _mostrarModalConfirmacionZ;

    /// <summary>
    /// Kind of cut under way, starting as CORTE_Z. Each change also notifies the six title,
    /// subtitle, icon and kind properties that are derived from it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsCorteZ))]
    [NotifyPropertyChangedFor(nameof(EsCorteX))]
    [NotifyPropertyChangedFor(nameof(TituloModalArqueo))]
    [NotifyPropertyChangedFor(nameof(SubtituloModalArqueo))]
    [NotifyPropertyChangedFor(nameof(IconoModalArqueo))]
    [NotifyPropertyChangedFor(nameof(MostrarInfoCortePrevio))]
    private string _tipoCorteEnCurso = "CORTE_Z";

    /// <summary>
    /// PIN typed to confirm the final Z cut. It starts empty.
    /// </summary>
    [ObservableProperty]
    private string _pinConfirmacionZ = string.Empty;

    /// <summary>
    /// Starts as null, with the null-forgiving operator in place of a real value, so bindings see
    /// null until an error text is assigned.
    /// </summary>
    [ObservableProperty]
    private string _errorPinZ = null!;

    /// <summary>
    /// Blind-cut flag. Toggling it refreshes every property that decides whether the detail shows
    /// or hides the figures.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoEsCorteCiegas))]
    [NotifyPropertyChangedFor(nameof(MostrarInfoCortePrevio))]
    [NotifyPropertyChangedFor(nameof(PuedeVerDetalleCompletoCorte))]
    [NotifyPropertyChangedFor(nameof(MostrarCifrasEnDetalle))]
    [NotifyPropertyChangedFor(nameof(OcultarCifrasEnDetalle))]
    private bool _esCorteCiegas;

    /// <summary>
    /// Lets an administrator reveal the figures. It notifies the same show and hide pair as the
    /// blind-cut flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarCifrasEnDetalle))]
    [NotifyPropertyChangedFor(nameof(OcultarCifrasEnDetalle))]
    private bool _revelarCifrasDetalleAdmin;

    [ObservableProperty]
    private string _textoBusqueda = string.Empty;

    /// <summary>
    /// Each change of the search text, kind filter or period filter reruns FiltrarCortes
    /// immediately.
    /// </summary>
    partial void OnTextoBusquedaChanged(string value) => FiltrarCortes();

    [ObservableProperty]
    private string _filtroTipo = "TODOS";

    partial void OnFiltroTipoChanged(string value) => FiltrarCortes();

    [ObservableProperty]
    private string _filtroPeriodo = "TODOS";

    partial void OnFiltroPeriodoChanged(string value) => FiltrarCortes();

    /// <summary>
    /// Date range of the cut history. Null means no bound on that side.
    /// </summary>
    [ObservableProperty]
    private DateTime? _filtroDesde;

    [ObservableProperty]
    private DateTime? _filtroHasta;

    /// <summary>
    /// Per-denomination counts, one field per face value named in the field.
    /// </summary>
    [ObservableProperty]
    private int _cant1000;

    [ObservableProperty]
    private int _cant500;

    [ObservableProperty]
    private int _cant200;

    [ObservableProperty]
    private int _cant100;

    [ObservableProperty]
    private int _cant50;

    [ObservableProperty]
    private int _cant20;

    [ObservableProperty]
    private int _cant10;

    [ObservableProperty]
    private int _cant5;

    [ObservableProperty]
    private int _cant2;
}
