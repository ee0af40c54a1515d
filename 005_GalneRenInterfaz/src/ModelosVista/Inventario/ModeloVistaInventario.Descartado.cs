// Losing copies of ModeloVistaInventario members (kept out of the build; the winning copies stand in the other pieces).
namespace GalneRen.Interfaz.ModelosVista.Inventario;

public partial class ModeloVistaInventario
{
    // ---- losing copies from ModeloVistaInventario.cs ----
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneMultiplesAlmacenes))]
        [NotifyPropertyChangedFor(nameof(SucursalActivaNombre))]
        private DtoSucursalAlmacen _sucursalSeleccionada;

        /// <summary>
        /// These optional column toggles start false, so the columns are hidden until set.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarColumnaMarca;
        [ObservableProperty]
        private bool _mostrarColumnaProveedor;
        [ObservableProperty]
        private bool _mostrarColumnaUbicacion;
        [ObservableProperty]
        private bool _mostrarColumnaMaximo;
        [ObservableProperty]
        private bool _mostrarColumnaCosto;
        [ObservableProperty]
        private bool _mostrarColumnaValorStock;
        [ObservableProperty]
        private bool _mostrarColumnaMargen;

    // ---- losing copies from ModeloVistaInventario.KardexYMotivos.cs ----
    [ObservableProperty]
    private bool _mostrarModalAjuste;

    [ObservableProperty]
    private string _ajusteProductoNombre = string.Empty;

    [ObservableProperty]
    private string _ajusteCodigoBarras = string.Empty;

    // ---- losing copies from ModeloVistaInventario.Auditoria.cs ----
    /// <summary>
    /// Filtra al hacer clic rápido sobre KPIs superiores de auditoría.
    /// </summary>
    [RelayCommand]
    public void FiltrarAuditoriaPorTarjeta(string? tipo)
    {
        // The card's type string, null included, goes straight into the filter; no reload runs
        // here, so any refresh depends on what reacts to FiltroAuditoriaTipo changing.
        FiltroAuditoriaTipo = tipo;
    }

    // ---- losing copies from ModeloVistaInventario.Cambios.cs ----
    [ObservableProperty] private bool _mostrarColumnaMargen;
    [ObservableProperty] private bool _mostrarColumnaUnidad;
    [ObservableProperty] private bool _mostrarColumnaEstado;
    [ObservableProperty] private bool _mostrarModalKardex;
    [ObservableProperty] private string _kardexProductoId = "";
    [ObservableProperty] private string _kardexProductoNombre = "";
    [ObservableProperty] private string _kardexCodigoBarras = "";
    [ObservableProperty] private decimal _kardexExistenciaActual;
    /// <summary>
    /// Both Kardex dates start at the default DateTime value until assigned, while the active
    /// period starts as "mes".
    /// </summary>
    [ObservableProperty] private DateTime _kardexFechaInicio;
    [ObservableProperty] private DateTime _kardexFechaFin;
    [ObservableProperty] private string _kardexPeriodoActivo = "mes";
    [ObservableProperty] private string _kardexTextoFiltro = "";
    [ObservableProperty] private decimal _kardexTotalEntradas;
    [ObservableProperty] private decimal _kardexTotalSalidas;
    [ObservableProperty] private int _kardexTotalMovimientos;
    [ObservableProperty] private bool _kardexEsCompuesto;
    /// <summary>
    /// Changing this flag notifies the toggle button's text and icon so both follow the current
    /// view.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(TextoBotonAlternarVista))] [NotifyPropertyChangedFor(nameof(IconoBotonAlternarVista))] private bool _mostrandoVentasReceta;
    [ObservableProperty] private decimal _kardexTotalRecetasVendidas;
    [ObservableProperty] private decimal _kardexImporteTotalVentasReceta;

    [ObservableProperty] private DtoMotivoAjuste? _motivoSeleccionado;
    [ObservableProperty] private bool _mostrarCrearMotivo;
    [ObservableProperty] private string _nuevoMotivoNombre = "";
    /// <summary>
    /// A new reason starts as ENTRADA for both its operation and its type.
    /// </summary>
    [ObservableProperty] private string _nuevoMotivoOperacion = "ENTRADA";
    [ObservableProperty] private string _nuevoMotivoTipo = "ENTRADA";

    [RelayCommand]
    private void CambiarUnidadAjuste(string? unidad)
    {
        // A null or empty parameter keeps the current unit.
        if (!string.IsNullOrEmpty(unidad)) AjusteUnidad = unidad;
    }

    [RelayCommand]
    private void ModificarCantidadAjuste(string? parametroOperacion)
    {
        // The first character of the parameter picks the operation, so an empty parameter is
        // ignored; quantity text that does not parse counts as 0.
        if (string.IsNullOrEmpty(parametroOperacion)) return;
        if (!decimal.TryParse(AjusteCantidadTexto, out decimal cantidadActual))
            cantidadActual = 0m;

        char operacion = parametroOperacion[0];
        // The step is 1 for CAJA, otherwise 0.5, or 0.001 when thousandths are enabled; for
        // example, text "2" with '+' and a non-CAJA unit gives 2.5, or 2.001 with thousandths on.
        decimal paso = AjusteUnidad == "CAJA" ? 1m : 0.5m; 
        if (AjusteUnidad != "CAJA" && AjusteDecimalesHastaThousandths)
            paso = 0.001m;

        // '*' and '/' double or halve regardless of the step, and any other character leaves the
        // value as is, though it is still clamped, rounded and written back; for example, CAJA
        // with "3" and '/' gives 1.5.
        decimal nuevaCantidad = operacion switch
        {
            '+' => cantidadActual + paso,
            '-' => cantidadActual - paso,
            '*' => cantidadActual * 2m,
            '/' => cantidadActual / 2m,
            _ => cantidadActual
        };

        // The lower bound keeps the quantity positive: subtracting past zero yields 0.001 before
        // rounding.
        if (nuevaCantidad < 0.001m) nuevaCantidad = 0.001m;
        
        // Rounds to 3 decimals only for non-CAJA units with thousandths enabled and to 2
        // otherwise, with midpoints away from zero.
        nuevaCantidad = Math.Round(nuevaCantidad, AjusteUnidad == "CAJA" ? 2 : (AjusteDecimalesHastaThousandths ? 3 : 2), MidpointRounding.AwayFromZero);

        // The result goes back as text through decimal.ToString, which formats with the current
        // culture.
        AjusteCantidadTexto = nuevaCantidad.ToString();
    }


    [RelayCommand]
    private void AbrirAjuste(DtoStockProducto? dto)
    {
        if (dto is null) return;
        // The product is selected first, so the default quantity and the preview below apply to
        // the newly selected product.
        SeleccionarProductoParaAjuste(dto);

        // The quantity is reset and the preview recalculated before the modal opens, so the
        // preview cache matches the text the user first sees.
        AjusteCantidadTexto = "1.000";
        RecalcularVistaPreviaAjuste();

        // Clears the product filter and any reason state left over from a previous adjustment.
        FiltroProductoTextoAjuste = "";
        MotivoSeleccionado = null;
        MostrarCrearMotivo = false;
        NuevoMotivoNombre = "";
        RoleGardLogger.Info($"Inventario: Aviso - Ajuste de Stock INICIADO por {SesionActual.NombreUsuario} para producto Código Barra: {dto.CodigoBarra}");
        // The modal is shown last, once all form state is ready.
        MostrarModalAjuste = true;
    }

    [RelayCommand]
    private void CerrarAjuste()
    {
        RoleGardLogger.Info($"Inventario: Aviso - Ajuste de Stock CERRADO por {SesionActual.NombreUsuario}");
        MostrarModalAjuste = false;
        // Closing clears the selection, the reason and every preview cache field, so a later
        // ConfirmarAjusteAsync finds no product and returns, and no cached quantity carries over
        // to the next adjustment.
        ProductoAjusteSeleccionado = null;
        MotivoSeleccionado = null;
        MostrarCrearMotivo = false;
        _cacheVistaPreviaCantidad = 0m;
        _cacheVistaPreviaNuevoStock = 0m;
        _cacheVistaPreviaEsPositivo = false;
        _cacheVistaPreviaEsNegativo = false;
        _cacheVistaPreviaNuevoStockValido = false;
        _cacheVistaPreviaFormulaValida = false;
    }

    [RelayCommand]
    private async Task ConfirmarAjusteAsync()
    {
        if (ProductoAjusteSeleccionado is null) return;
        // The product is kept in a local because the lambda below clears
        // ProductoAjusteSeleccionado and must still use the original.
        var productoCapturado = ProductoAjusteSeleccionado;

        var cantidadToPrint = AjusteCantidadTexto;
        RoleGardLogger.Info($"Inventario: [TRAZA] Confirmando ajuste de {cantidadToPrint} para {productoCapturado.CodigoBarra}");

        // Validation can stop the flow after the trace line has already been logged.
        if (!ValidarFormularioAjusteConNotificacion(productoCapturado)) return;

        // Uses the cached preview quantity when it is positive and otherwise recomputes it from
        // the text.
        var cantidad = _cacheVistaPreviaCantidad > 0 ? _cacheVistaPreviaCantidad : CalcularCantidadDesdeTextoAjuste();
        // Maps the mode to an operation: ENTRADA stays ENTRADA, SALIDA becomes AJUSTE_RESTA with a
        // negated quantity, AJUSTE follows the cached sign of the preview, and any other mode
        // falls to AJUSTE_RESTA; for example, SALIDA with 2 sends -2 as AJUSTE_RESTA.
        var operacion = AjusteModo == "ENTRADA" ? "ENTRADA" : "AJUSTE_RESTA";
        if (AjusteModo == "SALIDA") cantidad = -cantidad;
        if (AjusteModo == "AJUSTE")
            operacion = _cacheVistaPreviaEsPositivo ? "ENTRADA" : "AJUSTE_RESTA";
        // The modal closes before the save starts, so the loading state replaces the form.
        MostrarModalAjuste = false;


        // The token source lives until the method ends and is passed only to the reload calls.
        using var cts = new System.Threading.CancellationTokenSource();
        await EjecutarConCargaAsync(async () =>
        {
            // Records the adjustment against the selected warehouse with the mandatory reason and
            // a fixed LOCAL origin.
            await InventarioServicio.RegistrarAjusteConOperacionAsync(
                productoCapturado.IdProducto, ObtenerIdAlmacenSeleccionado(),
                productoCapturado.IdSucursal, cantidad,
                AjusteUnidad, operacion, MotivoAjusteObligatorio, "LOCAL");

            // Reloads all data, plus the alerts when that tab is active, so the lists show the new
            // stock; the selection and the preview cache are cleared only after these reloads.
            await CargarTodoAsync(cts.Token);
            if (PestanaActiva == "alertas") await CargarAlertasAsync(cts.Token);
            ProductoAjusteSeleccionado = null;
            _cacheVistaPreviaCantidad = 0m;
            _cacheVistaPreviaNuevoStock = 0m;
            _cacheVistaPreviaEsPositivo = false;
            _cacheVistaPreviaEsNegativo = false;
            _cacheVistaPreviaNuevoStockValido = false;
            _cacheVistaPreviaFormulaValida = false;
        }, "Ajuste registrado: " + productoCapturado.NombreProducto);
    }

    [RelayCommand]
    private async Task CambiarPeriodoAuditoriaAsync(string? periodo)
    {
        if (string.IsNullOrWhiteSpace(periodo)) return;
        var hoy = DateTime.Today;
        // "hoy" runs from midnight today to now, "semana" covers seven days including today, and
        // "mes" starts on the first of the month; for example, on the 10th, semana starts on the
        // 4th.
        if (periodo == "hoy") { FechaFinFiltroAuditoria = DateTime.Now; FechaInicioFiltroAuditoria = hoy; }
        else if (periodo == "semana") { FechaFinFiltroAuditoria = DateTime.Now; FechaInicioFiltroAuditoria = hoy.AddDays(-6); }
        else if (periodo == "mes") { FechaFinFiltroAuditoria = DateTime.Now; FechaInicioFiltroAuditoria = new DateTime(hoy.Year, hoy.Month, 1); }

        // An unrecognised period leaves the dates unchanged but still reloads the audit.
        await CargarAuditoriaAsync();
    }

    [RelayCommand]
    private void RestablecerColumnasAuditoriaDefault()
    {
        // Clears first so repeated resets never duplicate columns, then adds the six defaults in
        // display order.
        ColumnasAuditoria.Clear();
        ColumnasAuditoria.Add(new ColumnaDashboard { Header = "Instante", Binding = "CreadoUtc", Formato = "dd/MM/yyyy HH:mm:ss" });
        ColumnasAuditoria.Add(new ColumnaDashboard { Header = "Usuario / Operador", Binding = "UsuarioId", Formato = "Usuario COALESCE(UsuarioId, 'Sistema')" });
        ColumnasAuditoria.Add(new ColumnaDashboard { Header = "Tipo Operación", Binding = "TipoOperacion", Formato = "TipoOperacion" });
        ColumnasAuditoria.Add(new ColumnaDashboard { Header = "Tabla Afectada", Binding = "Tabla", Formato = "Tabla" });
        ColumnasAuditoria.Add(new ColumnaDashboard { Header = "Registro ID (Clave)", Binding = "RegistroId", Formato = "RegistroId" });
        ColumnasAuditoria.Add(new ColumnaDashboard { Header = "Descripción Transaccional", Binding = "Descripcion", Formato = "Descripcion" });
    }
}
