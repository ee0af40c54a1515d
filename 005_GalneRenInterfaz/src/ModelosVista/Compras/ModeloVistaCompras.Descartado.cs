// Losing copies of ModeloVistaCompras members (kept out of the build; the winning copies stand in the other pieces).
namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ModeloVistaCompras
{
    // ---- losing copies from ModeloVistaCompras.cs ----
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneMultiplesSucursalesReceptoras))]
        private DtoSucursalAjustePrecio? _sucursalReceptoraSeleccionada;

        [ObservableProperty]
        private bool _estaEnModoOffline;

        [ObservableProperty]
        private Proveedor? _proveedorSeleccionado;

        [ObservableProperty]
        private bool _errorProveedor;

        [ObservableProperty]
        private bool _mostrarNuevaCompra;

        [ObservableProperty]
        private bool _mostrarSugerencias;

        [ObservableProperty]
        private bool _mostrarAltaRapidaProveedor;

        [ObservableProperty]
        private int _nuevoProvDiasCredito;

        [ObservableProperty]
        private bool _tieneErrorAltaRapidaProveedor;

        [ObservableProperty]
        private bool _mostrarModalDetalle;

        /// <summary>
        /// Every change to the selected purchase detail raises change notifications for the ten
        /// derived properties listed, so status and permission bindings in the detail modal re-read
        /// it; a new derived property needs its own attribute here to refresh.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsCompletada))]
        [NotifyPropertyChangedFor(nameof(EsCancelada))]
        [NotifyPropertyChangedFor(nameof(EsBorrador))]
        [NotifyPropertyChangedFor(nameof(PuedeCancelarCompra))]
        [NotifyPropertyChangedFor(nameof(PuedeRecibirPedido))]
        [NotifyPropertyChangedFor(nameof(PuedeEditarPedido))]
        [NotifyPropertyChangedFor(nameof(PuedeCorregirCompra))]
        [NotifyPropertyChangedFor(nameof(PuedeCorregirCostos))]
        [NotifyPropertyChangedFor(nameof(EsCompraCerradaPorAntiguedad))]
        [NotifyPropertyChangedFor(nameof(MostrarDesgloseFiscalEnDetalle))]
        private DtoCompraDetallada? _compraDetalleSeleccionada;

        [ObservableProperty]
        private bool _mostrarModalGenerarPedido;

        [ObservableProperty]
        private string? _categoriaIdPedidoSeleccionada;

        [ObservableProperty]
        private string? _marcaIdPedidoSeleccionada;

        [ObservableProperty]
        private int _totalProductosSeleccionadosPedido;

        [ObservableProperty]
        private int _totalArticulosSeleccionadosPedido;

        [ObservableProperty]
        private decimal _totalMontoEstimadoPedido;

    // ---- losing copies from ModeloVistaCompras.Estado.cs ----
    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna Notas
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaNotas = true;

    [ObservableProperty]
    private bool _cargandoDetalle = false;

    [ObservableProperty]
    private string _filtroStockPedido = Datos.Productos.FiltroStockProductoCatalogo.Todos;

    // ---- losing copies from ModeloVistaCompras.EstadoYCambios.cs ----
    [ObservableProperty]
    private bool _mostrarModalCorregirCostos;

    [ObservableProperty]
    private decimal _totalCorregidoCostos;

    [ObservableProperty]
    private bool _mostrarColumnaStock = true;

    [ObservableProperty]
    private bool _mostrarColumnaCostoAnterior = true;

    [ObservableProperty]
    private bool _mostrarColumnaVariacion = true;

    [ObservableProperty]
    private bool _mostrarColumnaBaseFiscal = false;

    [ObservableProperty]
    private bool _mostrarColumnaIva = false;

    [ObservableProperty]
    private bool _mostrarColumnaIeps = false;

    [ObservableProperty]
    private bool _mostrarColumnaPrecioVenta;

    [ObservableProperty]
    private bool _mostrarColumnaMargen;

    [ObservableProperty]
    private bool _mostrarDesgloseFiscalCompra;

    /// <summary>
    /// Starts as an empty string, not null, so string checks on it need no null guard; the draft
    /// folio below starts the same way.
    /// </summary>
    [ObservableProperty]
    private string _ordenIdBorradorEnEdicion = string.Empty;

    [ObservableProperty]
    private string _folioBorradorEnEdicion = string.Empty;

    // KPIs del mes para el header del historial.
    [ObservableProperty]
    private int _totalComprasHistorico;

    [ObservableProperty]
    private decimal _totalMontoHistorico;

    [ObservableProperty]
    private decimal _promedioPorCompra;

    /// <summary>
    /// Nullable so the select-all checkbox can show a mixed state; null and false both count as not
    /// all marked when MarcarTodosAjustePrecios picks its direction.
    /// </summary>
    [ObservableProperty]
    private bool? _todosProductosMarcados;

    /// <summary>
    /// Declared non-nullable but initialised with null!, so the property holds null until something
    /// assigns it; readers must still guard against null.
    /// </summary>
    [ObservableProperty]
    private DtoSucursalAjustePrecio _sucursalReceptoraSeleccionada = null!;

    [ObservableProperty]
    private Proveedor _proveedorSeleccionado = null!;

    [ObservableProperty]
    private string _textoBusquedaProducto = string.Empty;

    [ObservableProperty]
    private string _textoFiltroHistorial = string.Empty;

    [ObservableProperty]
    private string _filtroArticuloPedido = string.Empty;

    [ObservableProperty]
    private string _categoriaIdPedidoSeleccionada = string.Empty;

    [ObservableProperty]
    private string _marcaIdPedidoSeleccionada = string.Empty;

    /// <summary>
    /// The history period starts at the literal "MesActual", so code comparing against the period
    /// must use this exact spelling.
    /// </summary>
    [ObservableProperty]
    private string _filtroPeriodoHistorial = "MesActual";

    /// <summary>
    /// These three commands are thin wrappers: the generated command objects bind in the view,
    /// while the matching Core methods do the work.
    /// </summary>
    [RelayCommand]
    private void MarcarTodasSucursales() => MarcarTodasSucursalesCore();

    [RelayCommand]
    private void SoloSucursalActual() => SoloSucursalActualCore();

    [RelayCommand]
    private void CerrarModalAjustePrecios() => CerrarModalAjustePreciosCore();

    [RelayCommand]
    private void MarcarTodosAjustePrecios(object? param)
    {
        bool? marcar = param switch
        {
            bool b => b,
            null => !(TodosProductosMarcados == true),
            _ => bool.TryParse(param.ToString(), out var parsed) ? parsed : !(TodosProductosMarcados == true)
        };
        MarcarTodosAjustePreciosCore(marcar);
    }

    [RelayCommand]
    private async Task RegistrarCompraSinCambiarPreciosAsync()
    {
        // Validation runs first; when it fails the method returns before the margin check, so
        // neither the modal nor the save happens.
        if (!ValidarCompraPreciosAntesGuardar()) return;

        // The margin check is read once into a local, so the modal flag and the branch below act
        // on the same result.
        var hayMargenBajo = HayMargenBajo;
        ModalAjusteConMargenBajo = hayMargenBajo;

        if (hayMargenBajo)
        {
            MostrarModalAjustePrecios = true;
            // The message depends on whether automatic costing was in effect: without it the
            // margin would fall below the configured one, with it the margin was already moved by
            // the new cost; either way the command returns without saving and leaves the decision
            // to the modal.
            MensajeModalAjuste = !_hayCosteoAutomaticoEfectivo
                ? "El margen quedaría por debajo del configurado. Revise los precios antes de guardar."
                : "Margen actualizado por nuevo costo. Revise los precios afectados antes de guardar.";
            return;
        }

        // Reached only when no margin is low, so the purchase is registered and selling prices are
        // left untouched.
        await RegistrarCompraAsync(ActualizarPrecios: false);
    }

    [RelayCommand]
    private async Task ConfirmarYRegistrarCompraConPreciosAsync()
    {
        if (!ValidarCompraPreciosAntesGuardar()) return;
        // Unlike the command above, this path does no low-margin check: after the same validation
        // it registers the purchase and updates prices.
        await RegistrarCompraAsync(ActualizarPrecios: true);
    }
}
