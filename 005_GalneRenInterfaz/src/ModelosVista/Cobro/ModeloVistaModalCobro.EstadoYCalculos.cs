/*
 * Holds the state and derived values of the checkout modal. ConfigurarCobro loads the ticket, the
 * totals and the initial payment method, picks an active method from the available list, and then
 * starts a background reload of shortcuts, payment methods, clients and print mode. Observable
 * fields back the quick client form, combined payments and the integrated terminal panel. Computed
 * properties classify the active method as cash, card, transfer, credit or other, and derive
 * change, shortfall and combined balances. The change handlers and ActualizarTotales call
 * NotificarCambiosCalculados, so every derived property is refreshed in the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

public partial class ModeloVistaModalCobro : ModeloVistaBase
{
    // --- CAMPOS Y SERVICIOS ---
    [ObservableProperty]
    private ObservableCollection<DtoClienteResumen> _clientesDisponibles = new();

    /// <summary>
    /// The NuevoCliente fields start empty, except for the credit limit and credit days.
    /// ErrorAltaRapidaCliente holds the message shown for that form.
    /// </summary>
    [ObservableProperty]
    private string _nuevoClienteNombre = string.Empty;

    [ObservableProperty]
    private string _nuevoClienteTelefono = string.Empty;

    [ObservableProperty]
    private string _nuevoClienteRfc = string.Empty;

    [ObservableProperty]
    private string _nuevoClienteEmail = string.Empty;

    [ObservableProperty]
    private string _nuevoClienteDireccion = string.Empty;

    /// <summary>
    /// The limit and the days are nullable, so a cleared numeric input can hold null instead of
    /// failing to bind.
    /// </summary>
    [ObservableProperty]
    private decimal? _nuevoClienteLimiteCredito = 0m;

    [ObservableProperty]
    private int? _nuevoClienteDiasCredito = 30;

    [ObservableProperty]
    private string _errorAltaRapidaCliente = string.Empty;

    /// <summary>
    /// Items is replaced as a whole. ConfigurarCobro stores a list copy of the caller's items, and
    /// ActualizarTotales stores the result of Clonar for each item.
    /// </summary>
    public List<DtoItemTicket> Items { get; set; } = new();

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    /// <summary>
    /// AtajoConfirmar stays "Enter" until CargarAtajosAsync reads a non-blank configured value. Its
    /// change handler refreshes the confirm button's text and icon.
    /// </summary>
    [ObservableProperty]
    private string _atajoConfirmar = "Enter";

    [ObservableProperty]
    private ObservableCollection<FormaPagoPersonalizada> _formasPagoDisponibles = new();

    /// <summary>
    /// MontoRecibido is nullable. Calculations read it through MontoRecibidoEfectivo, which treats
    /// null as zero.
    /// </summary>
    [ObservableProperty]
    private decimal? _montoRecibido = 0;

    /// <summary>
    /// The derived properties below treat two entries as the limit for combined payments.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<ItemPagoCombinadoCobro> _pagosCombinados = new();

    /// <summary>
    /// MontoParteCombinada is the amount for the next combined part. ConfigurarCobro resets it to
    /// the total, and OnFormaPagoActivaChanged and ActualizarTotales realign it with the remaining
    /// balance.
    /// </summary>
    [ObservableProperty]
    private decimal? _montoParteCombinada = 0;

    // Progreso de la terminal integrada.
    [ObservableProperty]
    private string _mensajeEstadoTerminal = "Acerque, deslice o inserte su tarjeta en la terminal...";

    [ObservableProperty]
    private string _terminalActivaNombre = string.Empty;

    [ObservableProperty]
    private string _terminalModeloLimpio = "Point Smart";

    /// <summary>
    /// A change to the serial also raises TieneSerieTerminalLimpia.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneSerieTerminalLimpia))]
    private string _terminalSerieLimpia = string.Empty;

    /// <summary>
    /// The countdown starts at 90 seconds. Each change also raises TextoTiempoRestante.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoTiempoRestante))]
    private int _segundosRestantesTerminal = 90;

    [ObservableProperty]
    private int _tiempoEsperaTotalTerminal = 90;

    /// <summary>
    /// The progress value starts at 100, while the countdown is full.
    /// </summary>
    [ObservableProperty]
    private double _progresoTiempoTerminal = 100;

    // Paso actual del flujo visual de la terminal.
    [ObservableProperty]
    private int _pasoActualTerminal = 2;

    // Monto formateado para mostrar en grande al cliente con tarjeta.
    [ObservableProperty]
    private string _montoTerminalFormato = string.Empty;

    // Mensaje de fallo de la terminal.
    [ObservableProperty]
    private string _tituloFalloTerminal = string.Empty;

    [ObservableProperty]
    private string _mensajeFalloTerminal = string.Empty;

    [ObservableProperty]
    private string _detalleFalloTerminal = string.Empty;

    /// <summary>
    /// Changing this flag switches between the integrated-terminal panel and the manual card panel,
    /// and refreshes the confirm button's text and icon. ConfigurarCobro resets it from the
    /// terminal configuration each time.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(MostrarPanelTerminalIntegrada))]
    [NotifyPropertyChangedFor(nameof(MostrarPanelCobroManualTarjeta))]
    [NotifyPropertyChangedFor(nameof(TextoBotonConfirmar))]
    [NotifyPropertyChangedFor(nameof(IconoBotonConfirmar))]
    private bool _usarTerminalIntegrada = true;

    /// <summary>
    /// The first seven services are required. The rest default to null, and code that uses them
    /// checks for null first, as CargarAtajosAsync does. The notifier is not stored; it is used
    /// only for the subscription below.
    /// </summary>
    public ModeloVistaModalCobro(
        IServicioVenta servicioVenta,
        IServicioCliente servicioCliente,
        IServicioImpresion servicioImpresion,
        IServicioCajonDinero servicioCajon,
        IRepositorioNegocio repositorioNegocio,
        IServicioFormaPago servicioFormaPago,
        IAppSesion sesion,
        IServicioLicencia? servicioLicencia = null,
        IServicioAtajosCobro? servicioAtajosCobro = null,
        IServicioConfiguracionPerifericos? servicioConfiguracion = null,
        IServicioNotificacionCambios? notificador = null,
        IFabricaTerminalPago? fabricaTerminal = null,
        IServicioConfiguracionPasarelas? servicioPasarelas = null,
        IRepositorioTransaccionesTerminal? repositorioTransacciones = null,
        IServicioServiciosElectronicos? servicioServiciosElectronicos = null,
        IServicioEnvases? servicioEnvases = null)
    {
        _servicioVenta = servicioVenta;
        _servicioCliente = servicioCliente;
        _servicioImpresion = servicioImpresion;
        _servicioCajon = servicioCajon;
        _repositorioNegocio = repositorioNegocio;
        _servicioFormaPago = servicioFormaPago;
        _sesion = sesion;
        _servicioLicencia = servicioLicencia;
        _servicioAtajosCobro = servicioAtajosCobro;
        _servicioConfiguracion = servicioConfiguracion;
        _fabricaTerminal = fabricaTerminal;
        _servicioPasarelas = servicioPasarelas;
        _repositorioTransacciones = repositorioTransacciones;
        _servicioServiciosElectronicos = servicioServiciosElectronicos;
        _servicioEnvases = servicioEnvases;

        // Suscribirse al notificador de cambios de clientes para invalidar el cache del modal, una sola vez.
        if (notificador is not null && !_suscripcionNotificadorHecha)
        {
            // The flag is set before the handler is attached, so this instance adds
            // InvalidarCacheClientes only once.
            _suscripcionNotificadorHecha = true;
            notificador.ClientesModificado += InvalidarCacheClientes;
        }
    }

    /// <summary>
    /// ConfigurarCobro already queues a background CargarAsync. This method also awaits
    /// CargarAsync, so its caller resumes only after shortcuts, methods, clients and print mode
    /// have loaded.
    /// </summary>
    public async Task ConfigurarCobroAsync(IEnumerable<DtoItemTicket> items, decimal subtotal, decimal descuento, decimal total, FormaPago formaPagoInicial = FormaPago.Efectivo, decimal descuentoGlobal = 0)
    {
        ConfigurarCobro(items, subtotal, descuento, total, formaPagoInicial, descuentoGlobal);
        await CargarAsync(formaPagoInicial);
    }

    /// <summary>
    /// Resets every per-sale value so a reused modal carries nothing from the previous sale. That
    /// includes the payment reference, the approved terminal transaction, the intent id, combined
    /// payments and the pending ticket. MontoRecibido is preset to the total, so cash starts with
    /// no change and no shortfall.
    /// </summary>
    public void ConfigurarCobro(
        IEnumerable<DtoItemTicket> items,
        decimal subtotal,
        decimal descuento,
        decimal total,
        FormaPago formaPagoInicial = FormaPago.Efectivo,
        decimal descuentoGlobal = 0,
        string? listaPrecioId = null,
        string? listaPrecioNombre = null,
        DtoClienteResumen? clienteInicial = null,
        DtoSolicitudTransaccionServicio? solicitudServicio = null)
    {
        Items = items.ToList();
        Subtotal = subtotal;
        Descuento = descuento;
        DescuentoGlobal = descuentoGlobal;
        Total = total;
        FormaPagoSeleccionada = formaPagoInicial;
        // The original price list is kept so ActualizarTotales can fall back to it when the caller
        // passes null.
        _listaPrecioOriginalId = listaPrecioId;
        _listaPrecioOriginalNombre = listaPrecioNombre;
        ListaPrecioId = listaPrecioId;
        ListaPrecioNombre = listaPrecioNombre;
        MontoRecibido = total;
        TieneError = false;
        MensajeError = string.Empty;
        ClienteSeleccionado = clienteInicial;
        SolicitudServicio = solicitudServicio;
        ReferenciaPago = null;
        MostrarPreguntaImpresion = false;
        MostrarEsperaTerminal = false;
        _transaccionAprobadaTerminal = null;
        _intentIdActual = null;
        // Cancels a terminal wait that may still be running from an earlier use of the modal.
        _ctsTerminal?.Cancel();
        TicketCobradoPendiente = null;
        EsModoCombinado = false;
        PagosCombinados.Clear();
        MontoParteCombinada = total;
        ReferenciaParteCombinada = null;

        // Si aun no hay config de la terminal, usar la del cache.
        _configTerminal ??= _configTerminalCache;

        // When no terminal configuration is cached, the integrated terminal is used by default.
        UsarTerminalIntegrada = _configTerminal?.CobroAutomaticoAlSeleccionarTarjeta ?? true;

        // The list is filled only when it is empty, from the cached methods or from the in-memory
        // defaults. An existing list is left for the background reload to replace.
        if (FormasPagoDisponibles.Count == 0)
        {
            var predeterminadas = _cacheFormasPago ?? ObtenerPredeterminadasEnMemoria();
            FormasPagoDisponibles = new ObservableCollection<FormaPagoPersonalizada>(predeterminadas);
        }

        // Si tenemos cache de clientes y aun no los hemos copiado a la lista local del modal, hacerlo
        // sincronamente.
        if (ClientesDisponibles.Count == 0 && _cacheClientes is not null)
        {
            ClientesDisponibles = new ObservableCollection<DtoClienteResumen>(_cacheClientes);
        }

        // Maps the enum to a method key. FormaPago.Tarjeta shares "tarjeta_debito", and any other
        // value falls back to "efectivo". For example, Tarjeta selects the debit entry. If no
        // entry has that key, the first available method is used; if the list is empty,
        // FormaPagoActiva is null.
        var claveInicial = formaPagoInicial switch
        {
            FormaPago.Efectivo => "efectivo",
            FormaPago.TarjetaDebito => "tarjeta_debito",
            FormaPago.TarjetaCredito => "tarjeta_credito",
            FormaPago.Tarjeta => "tarjeta_debito",
            FormaPago.Credito => "credito",
            FormaPago.Transferencia => "transferencia",
            FormaPago.Vales => "vales",
            _ => "efectivo"
        };

        FormaPagoActiva = FormasPagoDisponibles.FirstOrDefault(f => f.Clave == claveInicial) ?? FormasPagoDisponibles.FirstOrDefault();
        NotificarCambiosCalculados();

        // Recargar DE FORMA ASÍNCRONA atajos, formas, clientes y modo de impresión en segundo plano.
        System.Threading.Tasks.Task.Run(async () =>
        {
            await CargarAsync(formaPagoInicial);
        });
    }

    /// <summary>
    /// The four loads run one after another in this order. CargarAtajosAsync catches its own
    /// exceptions, so a failed shortcut lookup does not stop the later loads.
    /// </summary>
    private async Task CargarAsync(FormaPago formaPagoInicial)
    {
        await CargarAtajosAsync();
        await CargarFormasPagoAsync(formaPagoInicial);
        await CargarClientesAsync();
        await CargarModoImpresionAsync();
    }

    private async Task CargarAtajosAsync()
    {
        // The service is asked for the configured shortcut on every load. Any lookup failure is
        // swallowed, leaving the current shortcut in place.
        if (_servicioAtajosCobro is null) return;
        if (_servicioAtajosCobro is not null)
        {
            try
            {
                var cfg = await _servicioAtajosCobro.ObtenerConfiguracionAsync(_sesion?.NegocioId);
                if (cfg.EsExitoso && cfg.Datos is not null && !string.IsNullOrWhiteSpace(cfg.Datos.ModalConfirmar))
                {
                    AtajoConfirmar = cfg.Datos.ModalConfirmar;
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Previous total and cash amount are captured before they are overwritten, because the cash
    /// rule below compares old and new values. DescuentoGlobal is not changed here.
    /// </summary>
    public void ActualizarTotales(IEnumerable<DtoItemTicket> items, decimal subtotal, decimal descuento, decimal total, string? listaPrecioId, string? listaPrecioNombre)
    {
        var totalAnterior = Total;
        var montoEfectivoAnterior = MontoRecibidoEfectivo;

        Items = items.Select(p => p.Clonar()).ToList();
        Subtotal = subtotal;
        Descuento = descuento;
        Total = total;
        ListaPrecioId = listaPrecioId ?? _listaPrecioOriginalId;
        ListaPrecioNombre = listaPrecioNombre ?? _listaPrecioOriginalNombre;

        if (EsEfectivo)
        {
            // The received cash follows the new total in two cases: when it still equalled the old
            // total, or when it no longer covers the new one. For example, 100 of 100 becomes 120
            // when the total rises to 120. With 200 received and a new total of 150, the 200 is
            // kept and the change is 50.
            if (montoEfectivoAnterior == totalAnterior || montoEfectivoAnterior < total)
            {
                MontoRecibido = total;
            }
        }

        // In combined mode, the next part is set to whatever remains under the new total.
        if (EsModoCombinado)
        {
            MontoParteCombinada = MontoRestanteCombinado;
        }

        // Los totales cambiaron: invalidar cualquier orden silenciosa en curso (su monto quedo viejo).
        _transaccionAprobadaTerminal = null;
        _intentIdActual = null;
        _ctsTerminal?.Cancel();
        MostrarEsperaTerminal = false;

        // These notifications come before the credit re-check. NotificarCambiosCalculados, called
        // at the end, raises most of them again.
        OnPropertyChanged(nameof(TotalProductos));
        OnPropertyChanged(nameof(TotalPiezas));
        OnPropertyChanged(nameof(ResumenArticulosFormato));
        OnPropertyChanged(nameof(DescuentoTotalCalculado));
        OnPropertyChanged(nameof(TieneDescuento));
        OnPropertyChanged(nameof(TotalFormato));
        OnPropertyChanged(nameof(Cambio));
        OnPropertyChanged(nameof(CambioFormato));
        OnPropertyChanged(nameof(TotalPagadoCombinado));
        OnPropertyChanged(nameof(TotalPagadoCombinadoFormato));
        OnPropertyChanged(nameof(MontoRestanteCombinado));
        OnPropertyChanged(nameof(MontoRestanteCombinadoFormato));
        OnPropertyChanged(nameof(TieneMontoRestante));
        OnPropertyChanged(nameof(TieneTarifaEspecial));

        // Re-validar el límite de crédito ahora que el total y los pagos combinados cambiaron.
        ValidarCreditoCliente(ClienteSeleccionado);

        NotificarCambiosCalculados();
    }

    /// <summary>
    /// Cancels the wait token first. It then asks the terminal to cancel the pending order using
    /// the current configuration, and clears the intent id so the order is not cancelled twice.
    /// Finally it raises CancelarCobro for the host.
    /// </summary>
    [RelayCommand]
    private void Cancelar()
    {
        // Cancelar la espera de terminal, la orden en vuelo y apagar la tarjeta.
        _ctsTerminal?.Cancel();
        if (!string.IsNullOrWhiteSpace(_intentIdActual))
        {
            CancelarOrdenTerminalSilenciosaAsync(_intentIdActual, _configTerminal);
            _intentIdActual = null;
        }
        CancelarCobro?.Invoke();
    }

    /// <summary>
    /// The derived properties are expression-bodied and raise no events of their own, so every one
    /// the view binds to must be listed here. A new computed property needs an entry, or the view
    /// will show a stale value.
    /// </summary>
    private void NotificarCambiosCalculados()
    {
        OnPropertyChanged(nameof(EsEfectivo));
        OnPropertyChanged(nameof(EsTarjeta));
        OnPropertyChanged(nameof(EsTransferencia));
        OnPropertyChanged(nameof(EsOtraFormaConReferencia));
        OnPropertyChanged(nameof(EsCredito));
        OnPropertyChanged(nameof(TieneClienteSeleccionado));
        OnPropertyChanged(nameof(Cambio));
        OnPropertyChanged(nameof(PuedeCobrar));
        OnPropertyChanged(nameof(TotalFormato));
        OnPropertyChanged(nameof(CambioFormato));
        OnPropertyChanged(nameof(TextoBotonConfirmar));

        // Notificaciones para Pagos Combinados
        OnPropertyChanged(nameof(TotalPagadoCombinado));
        OnPropertyChanged(nameof(TotalPagadoCombinadoFormato));
        OnPropertyChanged(nameof(TotalSinCambioCombinado));
        OnPropertyChanged(nameof(MontoRestanteCombinado));
        OnPropertyChanged(nameof(MontoRestanteCombinadoFormato));
        OnPropertyChanged(nameof(TieneMontoRestante));
        OnPropertyChanged(nameof(TienePagosCombinados));
        OnPropertyChanged(nameof(TieneCreditoEnCombinado));
        OnPropertyChanged(nameof(PuedeAgregarMasPagosCombinados));
        OnPropertyChanged(nameof(LimiteMetodosAlcanzado));
        OnPropertyChanged(nameof(ResumenConteoPagosCombinados));
        OnPropertyChanged(nameof(MostrarFormularioAgregarPago));
        OnPropertyChanged(nameof(MostrarAvisoFaltanteConLimite));
        OnPropertyChanged(nameof(MensajeFaltanteConLimite));
        OnPropertyChanged(nameof(TituloFormularioParte));

        // Notificaciones de Propiedades Calculadas (Total Productos / Piezas / Resumen)
        OnPropertyChanged(nameof(TotalProductos));
        OnPropertyChanged(nameof(TotalPiezas));
        OnPropertyChanged(nameof(ResumenArticulosFormato));
        OnPropertyChanged(nameof(DescuentoTotalCalculado));
        OnPropertyChanged(nameof(TieneDescuento));
        OnPropertyChanged(nameof(DescuentoTotalFormato));
        OnPropertyChanged(nameof(SubtotalFormato));

        OnPropertyChanged(nameof(MontoFaltanteEfectivo));
        OnPropertyChanged(nameof(TieneFaltanteEfectivo));
        OnPropertyChanged(nameof(MontoFaltanteEfectivoFormato));
        OnPropertyChanged(nameof(MostrarPanelTerminalIntegrada));
        OnPropertyChanged(nameof(MostrarPanelCobroManualTarjeta));
        OnPropertyChanged(nameof(IconoBotonConfirmar));
        OnPropertyChanged(nameof(NombreProveedorVisible));
        OnPropertyChanged(nameof(NombreTerminalVisible));
        OnPropertyChanged(nameof(ResumenTerminalIntegrada));
    }

    /// <summary>
    /// Mirrors the message into MensajeError and sets TieneError. OnFormaPagoActivaChanged clears
    /// both before it re-runs its credit checks.
    /// </summary>
    public override void MostrarError(string mensaje)
    {
        base.MostrarError(mensaje);
        MensajeError = mensaje;
        TieneError = true;
    }

    /// <summary>
    /// A null amount counts as zero in every calculation.
    /// </summary>
    public decimal MontoRecibidoEfectivo => MontoRecibido ?? 0m;
    public decimal MontoParteCombinadaEfectiva => MontoParteCombinada ?? 0m;

    // Propiedades auxiliares enteramente dinámicas
    public bool EsEfectivo => (FormaPagoActiva?.PermiteCambio ?? false) || string.Equals(FormaPagoActiva?.Clave, FormaPago.Efectivo.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) || (FormaPagoActiva == null && FormaPagoSeleccionada == FormaPago.Efectivo);

    /// <summary>
    /// Credit and cash are tested first. EsTransferencia excludes both, EsTarjeta also excludes
    /// transfer, and EsOtraFormaConReferencia excludes all four, so at most one of those three
    /// holds. EsEfectivo and EsCredito do not exclude each other. A key containing "spei", such as
    /// "pago_spei", counts as a transfer, as does a ClaveSat of "03".
    /// </summary>
    public bool EsTransferencia => !EsCredito && !EsEfectivo && (
        string.Equals(FormaPagoActiva?.ClaveSat, "03", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(FormaPagoActiva?.Clave, "transferencia", StringComparison.OrdinalIgnoreCase) ||
        (FormaPagoActiva?.Clave?.Contains("transferencia", StringComparison.OrdinalIgnoreCase) == true) ||
        (FormaPagoActiva?.Clave?.Contains("spei", StringComparison.OrdinalIgnoreCase) == true) ||
        (FormaPagoActiva == null && FormaPagoSeleccionada == FormaPago.Transferencia)
    );

    /// <summary>
    /// Any method flagged RequiereTerminal counts as a card, as does a key containing "tarjeta" or
    /// "terminal". When no method is active, the enum decides.
    /// </summary>
    public bool EsTarjeta => !EsTransferencia && !EsCredito && !EsEfectivo && (
        (FormaPagoActiva?.RequiereTerminal ?? false) ||
        string.Equals(FormaPagoActiva?.ClaveSat, "04", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(FormaPagoActiva?.ClaveSat, "28", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(FormaPagoActiva?.Clave, "tarjeta_debito", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(FormaPagoActiva?.Clave, "tarjeta_credito", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(FormaPagoActiva?.Clave, "tarjeta", StringComparison.OrdinalIgnoreCase) ||
        (FormaPagoActiva?.Clave?.Contains("tarjeta", StringComparison.OrdinalIgnoreCase) == true) ||
        (FormaPagoActiva?.Clave?.Contains("terminal", StringComparison.OrdinalIgnoreCase) == true) ||
        (FormaPagoActiva == null && (FormaPagoSeleccionada == FormaPago.TarjetaDebito || FormaPagoSeleccionada == FormaPago.TarjetaCredito || FormaPagoSeleccionada == FormaPago.Tarjeta))
    );

    /// <summary>
    /// Only methods marked RequiereReferencia that fall into none of the other four categories
    /// count here.
    /// </summary>
    public bool EsOtraFormaConReferencia => !EsTarjeta && !EsTransferencia && !EsEfectivo && !EsCredito && ((FormaPagoActiva?.RequiereReferencia) ?? false);

    /// <summary>
    /// The credit flag comes from the active method. Only when no method is active does the enum
    /// value decide.
    /// </summary>
    public bool EsCredito { get { return ((FormaPagoActiva?.EsCredito) ?? false) || (FormaPagoActiva == null && FormaPagoSeleccionada == FormaPago.Credito); } }

    /// <summary>
    /// Sums the registered combined parts. It does not include the amount still being typed.
    /// </summary>
    public decimal TotalPagadoCombinado => PagosCombinados.Sum(p => p.Monto);
    public string TotalPagadoCombinadoFormato => TotalPagadoCombinado.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// Sums only the parts that cannot give change, such as card or transfer parts.
    /// </summary>
    public decimal TotalSinCambioCombinado => PagosCombinados.Where(p => !p.PermiteCambio).Sum(p => p.Monto);
    /// <summary>
    /// The remaining balance is clamped at zero. For example, a total of 500 with 300 paid leaves
    /// 200, and 600 paid leaves 0.
    /// </summary>
    public decimal MontoRestanteCombinado => Math.Max(0m, Total - TotalPagadoCombinado);
    public string MontoRestanteCombinadoFormato => MontoRestanteCombinado.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));
    public bool TieneMontoRestante => MontoRestanteCombinado > 0m;
    public bool TienePagosCombinados => PagosCombinados.Count > 0;
    /// <summary>
    /// This is also true when the active method is credit, even before a credit part has been
    /// added.
    /// </summary>
    public bool TieneCreditoEnCombinado => PagosCombinados.Any(p => p.EsCredito) || (FormaPagoActiva?.EsCredito ?? false);
    /// <summary>
    /// These two flags are complements around the limit of two parts, and the summary text below
    /// states the same limit.
    /// </summary>
    public bool PuedeAgregarMasPagosCombinados => PagosCombinados.Count < 2;
    public bool LimiteMetodosAlcanzado => PagosCombinados.Count >= 2;
    public string ResumenConteoPagosCombinados => $"PAGOS REGISTRADOS ({PagosCombinados.Count} de 2)";
    public bool MostrarFormularioAgregarPago => PuedeAgregarMasPagosCombinados && TieneMontoRestante;
    public bool MostrarAvisoFaltanteConLimite => LimiteMetodosAlcanzado && TieneMontoRestante;
    public string MensajeFaltanteConLimite => "Se registraron los 2 métodos permitidos y aún faltan " + MontoRestanteCombinadoFormato + " por cubrir. Elimina un pago abajo para corregir el importe.";
    /// <summary>
    /// The ordinal comes from the count of parts. When no method is active, the fallback name is
    /// Efectivo for the first part and Tarjeta for the second.
    /// </summary>
    public string TituloFormularioParte => (PagosCombinados.Count == 0 ? "Agregar 1er método (" : "Agregar 2do método (") + (FormaPagoActiva?.Nombre ?? (PagosCombinados.Count == 0 ? "Efectivo" : "Tarjeta")) + "):";

    /// <summary>
    /// In combined mode, change exists only when some part allows change, and it equals the
    /// overpayment. For example, a total of 500 paid with 300 cash and 250 card gives 50 change;
    /// with card parts alone it is 0. In single mode, only cash gives change: received minus total,
    /// floored at zero.
    /// </summary>
    public decimal Cambio
    {
        get
        {
            if (EsModoCombinado)
            {
                var tieneEfectivo = PagosCombinados.Any(p => p.PermiteCambio);
                if (!tieneEfectivo) return 0m;
                var excedente = TotalPagadoCombinado - Total;
                return Math.Max(0m, excedente);
            }
            return EsEfectivo ? Math.Max(0m, MontoRecibidoEfectivo - Total) : 0m;
        }
    }

    public string CambioFormato => Cambio.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// The shortfall is the mirror of change. For example, a total of 120 with 100 received gives a
    /// shortfall of 20 and sets TieneFaltanteEfectivo. Non-cash methods always report zero.
    /// </summary>
    public decimal MontoFaltanteEfectivo => EsEfectivo ? Math.Max(0m, Total - MontoRecibidoEfectivo) : 0m;
    public bool TieneFaltanteEfectivo => EsEfectivo && MontoRecibidoEfectivo < Total;
    public string MontoFaltanteEfectivoFormato => MontoFaltanteEfectivo.ToString("C2", System.Globalization.CultureInfo.GetCultureInfo("es-MX"));

    /// <summary>
    /// Credit is re-validated for the new client before the view refreshes. The async client event
    /// is raised only when a handler is attached.
    /// </summary>
    partial void OnClienteSeleccionadoChanged(DtoClienteResumen? value)
    {
        ValidarCreditoCliente(value);
        OnPropertyChanged(nameof(TieneClienteSeleccionado));
        NotificarCambiosCalculados();

        if (ClienteCambiadoAsync != null)
        {
            DispararClienteCambiadoAsync(value);
        }
    }

    partial void OnAtajoConfirmarChanged(string value)
    {
        OnPropertyChanged(nameof(TextoBotonConfirmar));
        OnPropertyChanged(nameof(IconoBotonConfirmar));
    }

    /// <summary>
    /// Unknown keys map FormaPagoSeleccionada to Efectivo. While a method is active, the
    /// classification properties still read its own flags and keys, so a custom method is not
    /// treated as cash because of this.
    /// </summary>
    partial void OnFormaPagoActivaChanged(FormaPagoPersonalizada? value)
    {
        if (value is not null)
        {
            FormaPagoSeleccionada = value.Clave switch
            {
                "efectivo" => FormaPago.Efectivo,
                "tarjeta_debito" => FormaPago.TarjetaDebito,
                "tarjeta_credito" => FormaPago.TarjetaCredito,
                "tarjeta" => FormaPago.Tarjeta,
                "credito" => FormaPago.Credito,
                "transferencia" => FormaPago.Transferencia,
                "vales" => FormaPago.Vales,
                _ => FormaPago.Efectivo
            };

            // Non-cash methods collect the exact total, so the received amount is reset to it.
            if (!EsEfectivo)
            {
                MontoRecibido = Total;
            }

            if (EsModoCombinado)
            {
                // A part that cannot give change may not exceed the remaining balance. For
                // example, with 200 remaining and 300 typed, a card part is cut to 200, while a
                // cash part keeps 300 and the excess becomes change. An empty or zero part is
                // filled with the remaining balance.
                if (!value.PermiteCambio && MontoParteCombinadaEfectiva > MontoRestanteCombinado)
                {
                    MontoParteCombinada = MontoRestanteCombinado;
                }
                else if (MontoParteCombinadaEfectiva <= 0 && MontoRestanteCombinado > 0)
                {
                    MontoParteCombinada = MontoRestanteCombinado;
                }
            }
        }

        // Any earlier error is cleared so that only the checks below can set a new one.
        TieneError = false;
        MensajeError = string.Empty;
        OnPropertyChanged(nameof(EsTransferencia));
        OnPropertyChanged(nameof(EsTarjeta));
        OnPropertyChanged(nameof(EsOtraFormaConReferencia));
        OnPropertyChanged(nameof(MostrarPanelTerminalIntegrada));
        OnPropertyChanged(nameof(MostrarPanelCobroManualTarjeta));

        // The checks run in order and show only the first failure: inactive client, then no credit
        // line, then not enough credit. For example, 1000 available against a 1200 sale reports
        // insufficient credit.
        if (EsCredito && ClienteSeleccionado is not null)
        {
            if (!ClienteSeleccionado.Activo)
            {
                MostrarError("El cliente '" + ClienteSeleccionado.Nombre + "' se encuentra inactivo.");
            }
            else if (ClienteSeleccionado.LimiteCredito <= 0)
            {
                MostrarError("El cliente '" + ClienteSeleccionado.Nombre + "' no cuenta con línea de crédito autorizada.");
            }
            else if (ClienteSeleccionado.CreditoDisponible < Total)
            {
                MostrarError($"Crédito insuficiente. Disponible: ${ClienteSeleccionado.CreditoDisponible:N2}, Total venta: ${Total:N2}.");
            }
        }

        NotificarCambiosCalculados();
    }

    /// <summary>
    /// Change, shortfall and PuedeCobrar depend on this amount, so every derived value is
    /// refreshed.
    /// </summary>
    partial void OnMontoRecibidoChanged(decimal? value)
    {
        NotificarCambiosCalculados();
    }

    /// <summary>
    /// The combined-part amount feeds the derived combined values, so they are refreshed on each
    /// edit.
    /// </summary>
    partial void OnMontoParteCombinadaChanged(decimal? value)
    {
        NotificarCambiosCalculados();
    }

    /// <summary>
    /// TieneCambioPendiente is derived from the pending ticket, so it is raised whenever that
    /// ticket changes.
    /// </summary>
    partial void OnTicketCobradoPendienteChanged(DtoTicketCobrado? value)
    {
        OnPropertyChanged(nameof(TieneCambioPendiente));
    }
}
