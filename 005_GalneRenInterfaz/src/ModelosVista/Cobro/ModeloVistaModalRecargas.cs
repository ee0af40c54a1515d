using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

/// <summary>
/// Modelo de vista para el modal de recargas de tiempo aire, pago de servicios y PINes digitales dentro de TPV.
/// Maneja la configuración, catálogos, selección y validación de transacciones.
/// </summary>
public partial class ModeloVistaModalRecargas : ModeloVistaBase
{
    private readonly IServicioServiciosElectronicos _servicioServicios;
    private readonly IServicioImpresion _servicioImpresion;
    private readonly IServicioCajonDinero _servicioCajon;
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IAppSesion _sesion;
    private readonly IServicioAuth _servicioAuth;
    private readonly IRepositorioCaja _repositorioCaja;
    private readonly IServicioFormaPago _servicioFormaPago;
    private ConfiguracionServiciosElectronicos _configuracion;

    /// <summary>Constructor con inyección de dependencias.</summary>
    public ModeloVistaModalRecargas(
        IServicioServiciosElectronicos servicioServicios,
        IServicioImpresion servicioImpresion,
        IServicioCajonDinero servicioCajon,
        IRepositorioNegocio repositorioNegocio,
        IAppSesion sesion,
        IServicioAuth? servicioAuth = null,
        IRepositorioCaja? repositorioCaja = null,
        IServicioFormaPago? servicioFormaPago = null)
    {
        _servicioServicios = servicioServicios;
        _servicioImpresion = servicioImpresion;
        _servicioCajon = servicioCajon;
        _repositorioNegocio = repositorioNegocio;
        _sesion = sesion;
        // Optional services are stored even when null, and the null-forgiving operator only
        // silences warnings. Members that use them must check for null, as CargarFormasPagoAsync
        // and the PIN check do.
        _servicioAuth = servicioAuth!;
        _repositorioCaja = repositorioCaja!;
        _servicioFormaPago = servicioFormaPago!;
        // Default configuration so fee and PIN rules work before InicializarAsync loads the real
        // settings, or if that load fails.
        _configuracion = new ConfiguracionServiciosElectronicos();
    }

    #region Propiedades Observables

    [ObservableProperty]
    private TipoServicioElectronico _tipoSeleccionado = TipoServicioElectronico.RecargaMovil;

    [ObservableProperty]
    private ModalidadRecargaMovil _modalidadSeleccionada = ModalidadRecargaMovil.SaldoRegular;

    [ObservableProperty]
    private ObservableCollection<string> _operadores = new();

    [ObservableProperty]
    private string _operadorSeleccionado = "TELCEL";

    [ObservableProperty]
    private ObservableCollection<ServicioCatalogoProducto> _paquetes = new();

    [ObservableProperty]
    private ServicioCatalogoProducto? _paqueteSeleccionado;

    [ObservableProperty]
    private ObservableCollection<decimal> _montosRapidos = new()
    {
        20m, 30m, 50m, 100m, 150m, 200m, 300m, 500m
    };

    [ObservableProperty]
    private string _referencia = string.Empty;

    [ObservableProperty]
    private string _confirmacionReferencia = string.Empty;

    [ObservableProperty]
    private decimal _monto;

    [ObservableProperty]
    private decimal _comision;

    [ObservableProperty]
    private decimal _total;

    // Forma de pago y cálculo de cambio
    [ObservableProperty]
    private ObservableCollection<FormaPagoPersonalizada> _formasPagoDisponibles = new();

    [ObservableProperty]
    private FormaPagoPersonalizada? _formaPagoActiva;

    [ObservableProperty]
    private string _referenciaPago = string.Empty;

    [ObservableProperty]
    private decimal _montoRecibido;

    [ObservableProperty]
    private decimal _cambio;

    // Validaciones visuales reactivas
    [ObservableProperty]
    private bool _esNumeroValido;

    [ObservableProperty]
    private string _contadorReferenciaTexto = "0/10 dígitos";

    [ObservableProperty]
    private bool _tieneConfirmacion;

    [ObservableProperty]
    private bool _coincidenNumeros;

    [ObservableProperty]
    private string _estadoConfirmacionTexto = "Reingresa el celular";

    [ObservableProperty]
    private bool _esEfectivoSuficiente = true;

    [ObservableProperty]
    private string _textoAlertaEfectivo = string.Empty;

    [ObservableProperty]
    private bool _esFormularioValido;
    /// <summary>Mensaje explicativo que indica al usuario exactamente qué falta para poder procesar la recarga.</summary>
    [ObservableProperty]
    private string _mensajeGuiaValidacion = string.Empty;

    [ObservableProperty]
    private bool _procesando;

    [ObservableProperty]
    private bool _tieneError;

    [ObservableProperty]
    private string _mensajeError = string.Empty;

    [ObservableProperty]
    private bool _transaccionExitosa;

    [ObservableProperty]
    private string _mensajeExito = string.Empty;

    [ObservableProperty]
    private string _autorizacionGenerada = string.Empty;

    [ObservableProperty]
    private string _folioGenerado = string.Empty;

    [ObservableProperty]
    private bool _mostrarModalCaptura;

    [ObservableProperty]
    private string _filtroBusqueda = string.Empty;

    [ObservableProperty]
    private bool _mostrarConfirmacion;

    [ObservableProperty]
    private bool _requierePin;

    [ObservableProperty]
    private string _pinCajero = string.Empty;

    [ObservableProperty]
    private bool _tieneErrorConfirmacion;

    [ObservableProperty]
    private string _mensajeErrorConfirmacion = string.Empty;

    [ObservableProperty]
    private string _contactoClientePines = string.Empty;

    [ObservableProperty]
    private bool _consultandoSaldoServicio;

    [ObservableProperty]
    private string _infoConsultaServicio = string.Empty;

    /// <summary>Datos estructurados para agregar directamente al panel lateral de ventas.</summary>
    public DtoItemTicket? ItemParaTicket { get; private set; }

    /// <summary>Datos estructurados de la solicitud para el modal de cobro.</summary>
    public DtoSolicitudTransaccionServicio? SolicitudParaCobro { get; private set; }

    /// <summary>Evento para solicitar que el modal se cierre tras pasar a cobro.</summary>
    public event Action? SolicitarCierreConCobro;

    /// <summary>Evento para enfocar la caja de texto de referencia telefónica.</summary>
    public event Action? SolicitarEnfoqueReferencia;

    /// <summary>Evento para transferir el cursor al campo de confirmación del celular.</summary>
    public event Action? SolicitarEnfoqueConfirmacionRecarga;

    /// <summary>Evento para transferir el foco al campo de monto manual a pagar.</summary>
    public event Action? SolicitarEnfoqueMontoServicio;

    /// <summary>Evento que emite la interfaz cuando el foco debe saltar automáticamente al botón 'Al Carrito'.</summary>
    public event Action? SolicitarEnfoqueBotonAgregar;

    /// <summary>Indica si el tipo de servicio seleccionado es Recarga Celular.</summary>
    public bool EsRecargaMovil => TipoSeleccionado == TipoServicioElectronico.RecargaMovil;

    /// <summary>Indica si el tipo de servicio seleccionado es Pago de Recibo o Servicio.</summary>
    public bool EsPagoServicio => TipoSeleccionado == TipoServicioElectronico.PagoServicio;

    /// <summary>Indica si el tipo de servicio seleccionado es PIN Digital / Código Telefónico.</summary>
    public bool EsPinDigital => TipoSeleccionado == TipoServicioElectronico.PinDigital;

    /// <summary>Indica si la modalidad seleccionada para recargas es Saldo de Tiempo Aire.</summary>
    public bool EsModalidadSaldo => ModalidadSeleccionada == ModalidadRecargaMovil.SaldoRegular;

    /// <summary>Indica si la modalidad seleccionada para recargas es Paquetes de Voz + Datos.</summary>
    public bool EsModalidadPaquetes => ModalidadSeleccionada == ModalidadRecargaMovil.PaqueteDatos;

    /// <summary>Indica si la modalidad seleccionada para recargas es Internet / Datos.</summary>
    public bool EsModalidadInternet => ModalidadSeleccionada == ModalidadRecargaMovil.Internet;

    /// <summary>Indica si la forma de pago activa es Efectivo.</summary>
    public bool EsPagoEfectivo => FormaPagoActiva == null || FormaPagoActiva.PermiteCambio || FormaPagoActiva.Clave == "efectivo";

    /// <summary>Indica si la forma de pago activa exige ingresar código de autorización o comprobante.</summary>
    public bool RequiereReferenciaPago => FormaPagoActiva?.RequiereReferencia ?? false;

    /// <summary>Nombre de la forma de pago activa para mostrar en la interfaz y comprobantes.</summary>
    public string NombreFormaPagoActual => FormaPagoActiva?.Nombre ?? "Efectivo";

    /// <summary>Etiqueta dinámica para el campo de entrada de referencia.</summary>
    public string EtiquetaReferencia
    {
        get
        {
            if (EsRecargaMovil) return "Número Celular (10 dígitos):";
            if (EsPagoServicio) return "Referencia / No. de Servicio o Contrato:";
            return "Celular o Correo del Cliente (Opcional):";
        }
    }

    /// <summary>Etiqueta superior informativa del tipo de servicio.</summary>
    public string TipoServicioTexto => TipoSeleccionado switch
    {
        TipoServicioElectronico.RecargaMovil => "RECARGA DE TIEMPO AIRE",
        TipoServicioElectronico.PagoServicio => "PAGO DE RECIBO / SERVICIO",
        TipoServicioElectronico.PinDigital => "PIN / CÓDIGO DIGITAL",
        _ => "SERVICIO ELECTRÓNICO"
    };

    /// <summary>Nombre del ícono de fluent UI según el tipo de servicio.</summary>
    public string IconoTipoServicio => TipoSeleccionado switch
    {
        TipoServicioElectronico.RecargaMovil => "Phone24",
        TipoServicioElectronico.PagoServicio => "DocumentBulletList24",
        TipoServicioElectronico.PinDigital => "Key24",
        _ => "Flash24"
    };

    /// <summary>Texto formateado de la referencia (celular con espacios o cuenta).</summary>
    public string ReferenciaFormateada
    {
        get
        {
            var limpia = Referencia?.Trim() ?? string.Empty;
            if (limpia.Length == 10 && long.TryParse(limpia, out _))
            {
                // A 10-digit number is shown as 3-3-4, so "5512345678" becomes "551 234 5678".
                // Anything else is shown trimmed and unchanged.
                return $"{limpia.Substring(0, 3)} {limpia.Substring(3, 3)} {limpia.Substring(6, 4)}";
            }
            return limpia;
        }
    }

    /// <summary>Indica si hay comisión aplicable de la tienda.</summary>
    public bool TieneComision => Comision > 0;
    /// <summary>Texto formateado del monto de comisión a sumar al total.</summary>
    public string ComisionTexto => Comision > 0 ? $"+ ${Comision:N2}" : "$0.00";

    #endregion

    #region Reacciones a cambios de propiedades

    partial void OnOperadorSeleccionadoChanged(string value)
    {
        // This runs without being awaited. Catalog errors are not caught in CargarPaquetesAsync,
        // so a failure here goes nowhere instead of reaching a handler.
        _ = CargarPaquetesAsync();
    }

    partial void OnReferenciaChanged(string value)
    {
        ValidarFormulario();
    }

    partial void OnConfirmacionReferenciaChanged(string value)
    {
        ValidarFormulario();
    }

    partial void OnMontoChanged(decimal value)
    {
        RecalcularTotales();
    }

    partial void OnFormaPagoActivaChanged(FormaPagoPersonalizada? value)
    {
        OnPropertyChanged(nameof(EsPagoEfectivo));
        OnPropertyChanged(nameof(RequiereReferenciaPago));
        OnPropertyChanged(nameof(NombreFormaPagoActual));

        // Cash-like methods keep any overpayment but never let the received amount fall below the
        // total. Other methods get the exact total and no change.
        if (EsPagoEfectivo)
        {
            // For example, with 100 received and a total of 115, received becomes 115 and change
            // becomes 0. With 200 received, change is 85.
            if (MontoRecibido < Total)
            {
                MontoRecibido = Total;
            }
            Cambio = Math.Max(0, MontoRecibido - Total);
        }
        else
        {
            MontoRecibido = Total;
            Cambio = 0;
        }

        ValidarFormulario();
    }

    partial void OnPinCajeroChanged(string value)
    {
        ValidarFormulario();
    }

    partial void OnContactoClientePinesChanged(string value)
    {
        ValidarFormulario();
    }

    #endregion

    #region Métodos Principales

    /// <summary>Inicializa los parámetros de configuración y catálogos del modal.</summary>
    public async Task InicializarAsync()
    {
        Procesando = true;
        TieneError = false;
        TransaccionExitosa = false;
        MensajeError = string.Empty;

        try
        {
            var resConfig = await _servicioServicios.ObtenerConfiguracionAsync();
            if (resConfig.EsExitoso && resConfig.Datos != null)
            {
                // When the configuration request fails, the previous or default configuration is
                // kept without showing an error.
                _configuracion = resConfig.Datos;
            }

            await CargarFormasPagoAsync();
            await CargarCatalogoAsync();
            ValidarFormulario();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al inicializar modal de recargas.");
            TieneError = true;
            MensajeError = "No se pudo cargar la configuracion de servicios.";
        }
        finally
        {
            Procesando = false;
        }
    }

    /// <summary>Carga dinámicamente las formas de pago activas del negocio (omitiendo las de crédito).</summary>
    public async Task CargarFormasPagoAsync()
    {
        if (_servicioFormaPago != null)
        {
            try
            {
                var res = await _servicioFormaPago.ListarFormasPagoAsync(soloActivas: true);
                if (res.EsExitoso && res.Datos != null)
                {
                    var filtrado = res.Datos
                        .Where(f => !f.EsCredito) // Servicios electrónicos no se venden a crédito
                        .OrderBy(f => f.Orden)
                        .ToList();

                    // If the service returns nothing usable, or every method is credit, execution
                    // falls through to the fixed cash, card and transfer list below.
                    if (filtrado.Count > 0)
                    {
                        FormasPagoDisponibles = new ObservableCollection<FormaPagoPersonalizada>(filtrado);
                        // Cash is preferred as the default when present. Otherwise the first
                        // method in the catalog's Orden is used.
                        FormaPagoActiva = FormasPagoDisponibles.FirstOrDefault(f => f.Clave == "efectivo") ?? FormasPagoDisponibles.FirstOrDefault();
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "No se pudieron cargar las formas de pago dinámicas para servicios.");
            }
        }

        // Fallback de formas de pago por defecto
        FormasPagoDisponibles = new ObservableCollection<FormaPagoPersonalizada>
        {
            new FormaPagoPersonalizada { Clave = "efectivo", Nombre = "Efectivo", Icono = "Money24", PermiteCambio = true, RequiereReferencia = false, Activo = true },
            new FormaPagoPersonalizada { Clave = "tarjeta", Nombre = "Tarjeta", Icono = "Payment24", PermiteCambio = false, RequiereReferencia = true, Activo = true },
            new FormaPagoPersonalizada { Clave = "transferencia", Nombre = "Transferencia", Icono = "ArrowSyncCircle24", PermiteCambio = false, RequiereReferencia = true, Activo = true }
        };
        // The fallback list is never empty, so index 0 is always valid. Assigning it runs
        // OnFormaPagoActivaChanged to update the received amount and change.
        FormaPagoActiva = FormasPagoDisponibles[0];
    }

    /// <summary>Cambia la pestaña de producto seleccionado (Recarga Celular, Pago Servicio, Pin Digital).</summary>
    [RelayCommand]
    public async Task SeleccionarTipoAsync(TipoServicioElectronico tipo)
    {
        TipoSeleccionado = tipo;
        OnPropertyChanged(nameof(EsRecargaMovil));
        OnPropertyChanged(nameof(EsPagoServicio));
        OnPropertyChanged(nameof(EsPinDigital));
        OnPropertyChanged(nameof(EtiquetaReferencia));
        LimpiarCampos();
        await CargarCatalogoAsync();
    }

    /// <summary>Cambia la modalidad de recarga móvil (Saldo, Paquetes, Datos).</summary>
    [RelayCommand]
    public async Task SeleccionarModalidadAsync(ModalidadRecargaMovil modalidad)
    {
        ModalidadSeleccionada = modalidad;
        OnPropertyChanged(nameof(EsModalidadSaldo));
        OnPropertyChanged(nameof(EsModalidadPaquetes));
        OnPropertyChanged(nameof(EsModalidadInternet));
        await CargarPaquetesAsync();
    }

    /// <summary>Maneja el cambio de operador telefónico seleccionado y recarga sus planes.</summary>
    [RelayCommand]
    public async Task SeleccionarOperadorAsync(string operador)
    {
        // Choosing the operator that is already selected does not raise a property change, so the
        // reload is started directly.
        if (OperadorSeleccionado == operador)
        {
            await CargarPaquetesAsync();
        }
        else
        {
            OperadorSeleccionado = operador;
        }
    }

    /// <summary>Selecciona un paquete del catálogo y actualiza precio y comisión.</summary>
    [RelayCommand]
    public void SeleccionarPaquete(ServicioCatalogoProducto paquete)
    {
        PaqueteSeleccionado = paquete;
        Monto = paquete.MontoPesos; // precio de venta exacto al público
        Referencia = string.Empty;
        ConfirmacionReferencia = string.Empty;
        ContactoClientePines = string.Empty;
        InfoConsultaServicio = string.Empty;
        TieneError = false;
        MensajeError = string.Empty;
        
        // The PIN requirement comes from the configuration each time a package is picked, and any
        // previous PIN is cleared.
        RequierePin = _configuracion.ExigirPinCajero;
        PinCajero = string.Empty;

        RecalcularTotales();
        ValidarFormulario();

        // Abrir automáticamente el panel inferior de captura de celular y enfocar
        MostrarModalCaptura = true;
        SolicitarEnfoqueReferencia?.Invoke();
    }

    /// <summary>Cancela y cierra el panel inferior de captura minimalista de servicios electrónicos sin agregar a la venta.</summary>
    [RelayCommand]
    public void CerrarModalCaptura()
    {
        MostrarModalCaptura = false; // Atenúa y colapsa el panel inferior de captura inteligente
        TieneError = false;
        MensajeError = string.Empty;
    }

    /// <summary>Selecciona un monto rápido manual (ej. $50) y busca el paquete exacto en el catálogo para aplicar su comisión.</summary>
    [RelayCommand]
    public void SeleccionarMontoRapido(decimal monto)
    {
        // Intento de buscar un paquete que coincida exactamente con el monto y operador
        var candidato = Paquetes.FirstOrDefault(p => p.MontoPesos == monto);
        if (candidato != null)
        {
            PaqueteSeleccionado = candidato;
        }

        Monto = monto;
        RecalcularTotales();
    }

    /// <summary>Selecciona la forma de pago por su clave/código (efectivo, tarjeta, vales).</summary>
    [RelayCommand]
    public void SeleccionarFormaPagoClave(string clave)
    {
        var f = FormasPagoDisponibles.FirstOrDefault(f => string.Equals(f.Clave, clave, StringComparison.OrdinalIgnoreCase));
        if (f != null)
        {
            FormaPagoActiva = f;
        }
    }

    /// <summary>Establece el monto recibido exactamente al total a cobrar sin cambio.</summary>
    [RelayCommand]
    public void FijarEfectivoExacto()
    {
        MontoRecibido = Total;
        Cambio = 0;
        ValidarFormulario();
    }

    /// <summary>Establece el monto recibido a un billete rápido sugerido y calcula el cambio.</summary>
    [RelayCommand]
    public void FijarEfectivoBillete(string billeteTexto)
    {
        if (decimal.TryParse(billeteTexto, out var b))
        {
            MontoRecibido = b;
            Cambio = Math.Max(0, MontoRecibido - Total);
            ValidarFormulario();
        }
    }

    /// <summary>
    /// Actualiza el monto a pagar de un servicio o recibo a partir del texto capturado
    /// y recalcula comisión y total.
    /// </summary>
    [RelayCommand]
    public void ActualizarMontoManual(string montoTexto)
    {
        // Invariant culture is tried first so "1,234.50" parses. The current culture is only used
        // when invariant parsing fails.
        if (decimal.TryParse(montoTexto, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var m))
        {
            Monto = m;
            RecalcularTotales();
        }
        else if (decimal.TryParse(montoTexto, out var mCorto))
        {
            Monto = mCorto;
            RecalcularTotales();
        }
    }

    /// <summary>Recalcula las comisiones y totales en tiempo real.</summary>
    private void RecalcularTotales()
    {
        decimal calcComision = 0m;

        if (TipoSeleccionado == TipoServicioElectronico.RecargaMovil)
        {
            calcComision = CalcularComisionRecarga();
        }
        else if (TipoSeleccionado == TipoServicioElectronico.PagoServicio)
        {
            // Bill and PIN fees are flat amounts from the configuration and do not depend on the
            // amount.
            calcComision = _configuracion.ComisionServicioPesos;
        }
        else if (TipoSeleccionado == TipoServicioElectronico.PinDigital)
        {
            calcComision = _configuracion.ComisionPinesPesos;
        }

        Comision = calcComision;
        Total = Monto + Comision;

        // Sincronizar pago exacto rápido en efectivo
        MontoRecibido = Total;
        Cambio = 0;

        OnPropertyChanged(nameof(TieneComision));
        OnPropertyChanged(nameof(ComisionTexto));

        ValidarFormulario();
    }

    /// <summary>Obtiene la comisión de tienda aplicable al monto actual.</summary>
    private decimal CalcularComisionRecarga()
    {
        // Si hay un tope configurado y el monto lo supera, no se cobra comisión
        if (_configuracion.TopeMontoComisionRecargaCentavos > 0 && Monto > _configuracion.TopeMontoComisionRecargaPesos)
        {
            return 0m;
        }

        return _configuracion.ComisionRecargaPesos;
    }

    /// <summary>Valida el contenido de los campos del formulario (celular de 10 dígitos, coincidencia, pago).</summary>
    private void ValidarFormulario()
    {
        TieneError = false;
        MensajeError = string.Empty;

        if (EsRecargaMovil)
        {
            // Filtrar Referencia (Celular)
            string limpiaRef = new string(Referencia.Where(char.IsDigit).ToArray());
            if (limpiaRef.Length > 10) limpiaRef = limpiaRef.Substring(0, 10);
            // Once the text is already clean, the second pass reaches the counters. Removing this
            // comparison would make the property setter call this method again and again.
            if (limpiaRef != Referencia)
            {
                Referencia = limpiaRef;
                return;
            }

            // Filtrar Confirmación Celular
            string limpiaConf = new string(ConfirmacionReferencia.Where(char.IsDigit).ToArray());
            if (limpiaConf.Length > 10) limpiaConf = limpiaConf.Substring(0, 10);
            if (limpiaConf != ConfirmacionReferencia)
            {
                ConfirmacionReferencia = limpiaConf;
                return;
            }

            // The phone is valid only at exactly 10 digits. Because longer input is cut, 11 or
            // more typed digits still count as valid, and only the first 10 are kept.
            EsNumeroValido = Referencia.Length == 10;
            ContadorReferenciaTexto = EsNumeroValido ? "10 dígitos" : $"{Referencia.Length}/10 dígitos";

            TieneConfirmacion = !string.IsNullOrWhiteSpace(ConfirmacionReferencia);
            CoincidenNumeros = TieneConfirmacion && string.Equals(Referencia, ConfirmacionReferencia, StringComparison.Ordinal);

            if (!TieneConfirmacion) EstadoConfirmacionTexto = "Pendiente";
            else if (!CoincidenNumeros) EstadoConfirmacionTexto = "No coincide";
            else EstadoConfirmacionTexto = "Coincide";
        }
        else if (EsPagoServicio)
        {
            var refLimpia = Referencia?.Trim() ?? string.Empty;
            EsNumeroValido = refLimpia.Length >= 4;
            ContadorReferenciaTexto = $"{refLimpia.Length} caracteres";

            TieneConfirmacion = !string.IsNullOrWhiteSpace(ConfirmacionReferencia);
            if (TieneConfirmacion)
            {
                // For bills the confirmation is optional and ignores case. An empty confirmation
                // counts as a match, so it never blocks the form.
                CoincidenNumeros = string.Equals(refLimpia, ConfirmacionReferencia.Trim(), StringComparison.OrdinalIgnoreCase);
                EstadoConfirmacionTexto = CoincidenNumeros ? "Coincide" : "No coincide";
            }
            else
            {
                CoincidenNumeros = true;
                EstadoConfirmacionTexto = "Opcional";
            }
        }
        else
        {
            // PIN codes need no reference, so the reference flags are forced to true. Only the
            // amount and the cashier PIN can make the form invalid.
            EsNumeroValido = true;
            ContadorReferenciaTexto = "PIN Digital";
            TieneConfirmacion = true;
            CoincidenNumeros = true;
            EstadoConfirmacionTexto = "Listo";
        }

        bool baseValida = Monto > 0;

        if (EsRecargaMovil)
        {
            baseValida = baseValida && EsNumeroValido && TieneConfirmacion && CoincidenNumeros;
        }
        else if (EsPagoServicio)
        {
            baseValida = baseValida && EsNumeroValido && CoincidenNumeros;
        }
        else
        {
            // PIN Digital
            baseValida = baseValida && Monto > 0;
        }

        // When the configuration requires a cashier PIN, an empty PIN blocks the form here. The PIN is
        // checked against the auth service only in ConfirmarYContinuarACobroAsync.
        RequierePin = _configuracion.ExigirPinCajero;
        if (RequierePin && string.IsNullOrWhiteSpace(PinCajero))
        {
            baseValida = false;
        }

        // The form is also invalid while an operation is in progress. Every change to Procesando
        // therefore needs another call to this method for the button state to update.
        EsFormularioValido = baseValida && !Procesando;

        // Actualizar mensaje guía de validación de campos inteligentes
        if (Monto <= 0)
        {
            MensajeGuiaValidacion = EsPagoServicio 
                ? "Ingresa el monto a pagar del recibo." 
                : "Selecciona un paquete o monto en el catálogo.";
        }
        else if (EsRecargaMovil && !EsNumeroValido)
        {
            MensajeGuiaValidacion = "Ingresa los 10 dígitos del número celular.";
        }
        else if (EsRecargaMovil && !TieneConfirmacion)
        {
            MensajeGuiaValidacion = "Confirma el número celular para evitar errores de envío.";
        }
        else if (EsRecargaMovil && !CoincidenNumeros)
        {
            MensajeGuiaValidacion = "Los números celulares no coinciden. Verifique ambos campos.";
        }
        else if (EsPagoServicio && !EsNumeroValido)
        {
            MensajeGuiaValidacion = "Escanea o escribe la referencia del recibo (mínimo 4 caracteres).";
        }
        else if (EsPagoServicio && !CoincidenNumeros)
        {
            MensajeGuiaValidacion = "La referencia de confirmación no coincide con el recibo.";
        }
        else if (EsPagoEfectivo && !EsEfectivoSuficiente)
        {
            MensajeGuiaValidacion = $"El efectivo recibido (${MontoRecibido:N2}) es menor al total a cobrar (${Total:N2}).";
        }
        else
        {
            MensajeGuiaValidacion = string.Empty;
        }

        OnPropertyChanged(nameof(ReferenciaFormateada));
        OnPropertyChanged(nameof(ComisionTexto));
        OnPropertyChanged(nameof(TipoServicioTexto));
        OnPropertyChanged(nameof(IconoTipoServicio));
    }

    /// <summary>Consulta en línea el adeudo/saldo pendiente del número de servicio.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async System.Threading.Tasks.Task ConsultarSaldoReciboAsync()
    {
        var refLimpia = Referencia?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(refLimpia))
        {
            TieneError = true;
            MensajeError = "Capture primero el número de servicio o cuenta a consultar.";
            return;
        }

        ConsultandoSaldoServicio = true;
        InfoConsultaServicio = string.Empty;

        try
        {
            var res = await _servicioServicios.ConsultarReciboServicioAsync(OperadorSeleccionado, refLimpia);
            if (res.EsExitoso && res.Datos != null)
            {
                // Autorellenar el monto a pagar y los metadatos
                Monto = res.Datos.MontoAdeudoPesos;
                InfoConsultaServicio = $"{res.Datos.Titular} | Vencimiento: {res.Datos.FechaVencimiento} | Adeudo: ${res.Datos.MontoAdeudoPesos:N2} MXN";
                
                RecalcularTotales();
            }
            else
            {
                var msg = res.Mensaje ?? string.Empty;
                // Backend messages that look like database or exception text are replaced with a
                // generic prompt so the cashier does not see them.
                if (string.IsNullOrWhiteSpace(msg) || msg.Contains("SQL", StringComparison.OrdinalIgnoreCase) || msg.Contains("exception", StringComparison.OrdinalIgnoreCase))
                {
                    msg = "No fue posible consultar el saldo en línea. Ingrese el monto a pagar manualmente.";
                }
                InfoConsultaServicio = msg;
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error al consultar saldo de recibo de servicio.");
            InfoConsultaServicio = "No fue posible consultar el saldo en este momento. Ingrese el monto a pagar manualmente.";
        }
        finally
        {
            ConsultandoSaldoServicio = false;
        }
    }

    /// <summary>Salta automáticamente el cursor al segundo campo de confirmación si se ingresó un celular válido de 10 dígitos.</summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public void AvanzarAConfirmacionRecarga()
    {
        if (EsNumeroValido)
        {
            SolicitarEnfoqueConfirmacionRecarga?.Invoke();
        }
    }

    /// <summary>
    /// Decodifica códigos de barras de 30 dígitos de recibos CFE (referencia, monto y fecha YYMMDD)
    /// y detecta automáticamente el monto a pagar sin consumir servicios web.
    /// </summary>
    public static bool IntentarParsearReciboServicio(string? codigo, out string referenciaLimpia, out decimal montoDetectado, out string infoDetalle)
    {
        // On every false return, referenciaLimpia keeps the input as given (untrimmed, possibly
        // null). Callers should only use the out values when the method returns true.
        referenciaLimpia = codigo!;
        montoDetectado = 0m;
        infoDetalle = string.Empty;

        if (string.IsNullOrWhiteSpace(codigo)) return false;

        var cod = codigo.Trim();

        // Código CFE de 30 dígitos
        if (cod.Length == 30 && cod.All(char.IsDigit))
        {
            // The layout is read by fixed position. Digits 0–11 are the reference, 12–19 the
            // amount in cents, and 20–25 a YYMMDD date. The last four digits are never read.
            referenciaLimpia = cod.Substring(0, 12); // extraer los primeros 12 dígitos para consultas en línea
            var montoStr = cod.Substring(12, 8);
            var dateStr = cod.Substring(20, 6);

            if (long.TryParse(montoStr, out var mLong) && mLong > 0)
            {
                // The amount field is in cents, so "00012345" becomes 123.45. An all-zero amount
                // field makes the method return false even for a 30-digit code, and the caller
                // then tries the online lookup.
                montoDetectado = mLong / 100.0m;
                
                // Formatear fecha YYMMDD -> DD/MM/YYYY
                string venc = dateStr;
                // If the date digits are not a valid calendar date, the raw six digits are shown
                // unchanged. An unreadable date never rejects the barcode.
                if (System.DateTime.TryParseExact(dateStr, "yyMMdd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var dt))
                {
                    venc = dt.ToString("dd/MM/yyyy");
                }

                infoDetalle = $"Recibo CFE decodificado automáticamente: Vence {venc} | Adeudo: ${montoDetectado:N2} MXN";
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Procesa el código de barras de un recibo de servicio (con lógica CFE decodificada automáticamente).
    /// Si había coincidencia, pone el monto detectado y salta de inmediato al botón 'Agregar al Carrito' dejando todo validado.
    /// </summary>
    [CommunityToolkit.Mvvm.Input.RelayCommand]
    public async System.Threading.Tasks.Task ProcesarEnterReferenciaServicioAsync()
    {
        // Barcode scanners usually end with Enter, so this handler is the scan entry point. The
        // text is trimmed before any check, so a reference made only of spaces is rejected here
        // instead of reaching the CFE decoder.
        var refBruta = Referencia?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(refBruta))
        {
            TieneError = true;
            MensajeError = "Capture o escanee el número de servicio o contrato.";
            return;
        }

        if (IntentarParsearReciboServicio(refBruta, out var refLimpia, out var montoRecibo, out var detalleRecibo))
        {
            // Assigning Referencia starts ValidarFormulario through OnReferenciaChanged. Monto is
            // set afterwards, so the guide message is built again once the amount is known.
            Referencia = refLimpia;
            Monto = montoRecibo;
            InfoConsultaServicio = detalleRecibo;
            TieneError = false;
            MensajeError = string.Empty;

            RecalcularTotales();
            ValidarFormulario();

            // Recibo validado completo: mover el foco al botón 'Agregar al Carrito'
            SolicitarEnfoqueBotonAgregar?.Invoke();
            return;
        }

        // Código de barras no pudo parsearse pero cayó al campo de referencia de servicio o cuenta.
        if (Monto <= 0 || Monto == 0m)
        {
            // Si no escanearon monto, intentamos consultar saldo en línea automáticamente, o enfocar el campo de monto a teclear.
            await ConsultarSaldoReciboAsync();
            // ConsultarSaldoReciboAsync reports its failures through InfoConsultaServicio and does
            // not throw. Monto still at zero after the call means the lookup failed, so the
            // cashier is sent to type the amount.
            if (Monto > 0m)
            {
                SolicitarEnfoqueBotonAgregar?.Invoke();
            }
            else
            {
                SolicitarEnfoqueMontoServicio?.Invoke();
            }
            return;
        }

        if (EsFormularioValido)
        {
            SolicitarEnfoqueBotonAgregar?.Invoke();
        }
        else
        {
            SolicitarEnfoqueMontoServicio?.Invoke();
        }
    }

    /// <summary>Valida el formulario y prepara el artículo y la solicitud del servicio electrónico para pasar a cobro.</summary>
    [RelayCommand]
    public async Task ConfirmarYContinuarACobroAsync()
    {
        ValidarFormulario();
        if (!EsFormularioValido)
        {
            TieneError = true;
            MensajeError = !string.IsNullOrWhiteSpace(MensajeGuiaValidacion) ? MensajeGuiaValidacion : "Complete todos los campos requeridos correctamente.";
            return;
        }

        // Autorizar PIN si el catálogo exige PIN cajero
        if (RequierePin)
        {
            if (string.IsNullOrWhiteSpace(PinCajero))
            {
                TieneError = true;
                MensajeError = "Debe ingresar el NIP de cajero para autorizar la recarga.";
                return;
            }

            // The PIN is checked only when an auth service was injected. Without one, any
            // non-empty PIN is accepted.
            if (_servicioAuth != null)
            {
                var autorizado = await _servicioAuth.ValidarPinAsync(PinCajero.Trim());
                if (!autorizado.EsExitoso || autorizado.Datos == null)
                {
                    TieneError = true;
                    MensajeError = "NIP de cajero incorrecto.";
                    return;
                }
            }
        }

        // Determinar Referencia (Celular o Servicio) y Descripción
        string refFinal;
        string descripcionVenta;

        if (EsRecargaMovil)
        {
            refFinal = Referencia.Trim();
        }
        else if (EsPagoServicio)
        {
            refFinal = Referencia.Trim();
        }
        else
        {
            // PIN Digital
            refFinal = !string.IsNullOrWhiteSpace(ContactoClientePines) 
                ? ContactoClientePines.Trim() 
                : (!string.IsNullOrWhiteSpace(Referencia) ? Referencia.Trim() : "TICKET");
        }

        // Descripción en el carrito de ventas
        descripcionVenta = PaqueteSeleccionado?.NombreMostrar ?? $"{OperadorSeleccionado} ${Monto:N2}";
        
        // Agregar el medio de envío a la descripción si ingresó información de contacto
        if (EsPinDigital && !string.IsNullOrWhiteSpace(ContactoClientePines) && ContactoClientePines.Trim() != "TICKET")
        {
            descripcionVenta += $" (Envío: {ContactoClientePines.Trim()})";
        }

        // Preparar ItemParaTicket listo para inyectarse al carrito del POS
        var skuFinal = PaqueteSeleccionado?.SkuProveedor ?? OperadorSeleccionado;
        var nombreDisplay = EsPinDigital && refFinal == "TICKET" ? "Impresión en Ticket" : refFinal;

        // The cart line price is the total including the fee, while the cost is the bare amount.
        // The fee is the margin on the ticket.
        ItemParaTicket = new DtoItemTicket
        {
            ProductoId = "SRV-" + skuFinal,
            Nombre = descripcionVenta + " (" + nombreDisplay + ")",
            Cantidad = 1,
            PrecioUnitario = Total,
            CostoUnitario = Monto,
            CodigoBarras = skuFinal,
            EsServicio = true
        };

        // Preparar SolicitudParaCobro con los datos del servicio electrónico
        SolicitudParaCobro = new DtoSolicitudTransaccionServicio
        {
            TipoServicio = TipoSeleccionado,
            Operador = OperadorSeleccionado,
            SkuProveedor = skuFinal,
            DescripcionProducto = descripcionVenta,
            ReferenciaDestino = refFinal,
            MontoPesos = Monto,
            ComisionTiendaPesos = Comision,
            ContactoCliente = ContactoClientePines.Trim()
        };

        // Indicar al View que debe cerrar el modal y enfocarse en la barra de búsqueda/carrito principal
        SolicitarCierreConCobro?.Invoke();


    }

    /// <summary>Alias de compatibilidad para comandos del modal.</summary>
    [RelayCommand]
    public async Task CobrarAsync()
    {
        await ConfirmarYContinuarACobroAsync();
    }

    /// <summary>Reinicia el modal para una nueva venta sin salir del punto de venta.</summary>
    [RelayCommand]
    public void NuevaTransaccion()
    {
        TransaccionExitosa = false;
        MostrarModalCaptura = false; // Ocultar el panel inferior tras la venta exitosa
        MensajeExito = string.Empty;
        AutorizacionGenerada = string.Empty;
        FolioGenerado = string.Empty;
        LimpiarCampos();
    }

    /// <summary>
    /// Fields are cleared one by one, and each setter may start validation. The final call
    /// validates once more with everything reset.
    /// </summary>
    private void LimpiarCampos()
    {
        Referencia = string.Empty;
        ConfirmacionReferencia = string.Empty;
        ContactoClientePines = string.Empty;
        InfoConsultaServicio = string.Empty;
        PinCajero = string.Empty;
        PaqueteSeleccionado = null;
        Monto = 0;
        Comision = 0;
        Total = 0;
        ReferenciaPago = string.Empty;
        MontoRecibido = 0;
        Cambio = 0;
        TieneError = false;
        MensajeError = string.Empty;
        ValidarFormulario();
    }

    /// <summary>Carga la lista de operadores y luego desencadena la carga de planes.</summary>
    private async Task CargarCatalogoAsync()
    {
        var res = await _servicioServicios.ObtenerCatalogoAsync(TipoSeleccionado);
        if (res.EsExitoso && res.Datos != null)
        {
            var listaOperadores = res.Datos
                .Where(p => p.Activo)
                .Select(p => p.Operador)
                .Distinct()
                .ToList();

            Operadores.Clear();
            foreach (var op in listaOperadores)
            {
                Operadores.Add(op);
            }

            if (Operadores.Count > 0)
            {
                // The current operator is kept only if the new catalog still lists it. Otherwise
                // the first operator is chosen, and its change handler starts a package load that
                // the guard in CargarPaquetesAsync may defer.
                if (string.IsNullOrEmpty(OperadorSeleccionado) || !Operadores.Contains(OperadorSeleccionado))
                {
                    OperadorSeleccionado = Operadores[0];
                }
            }

            await CargarPaquetesAsync();
        }
    }

    private bool _cargandoPaquetes;
    private bool _recargaPaquetesPendiente;

    /// <summary>Carga la lista de paquetes del catálogo para el operador y modalidad actuales.</summary>
    private async Task CargarPaquetesAsync()
    {
        // This guard defers overlapping reloads. Otherwise, setting OperadorSeleccionado inside
        // CargarCatalogoAsync and through its change handler would start concurrent loads that
        // fill Paquetes twice. A call deferred here runs once the current load ends.
        if (string.IsNullOrEmpty(OperadorSeleccionado)) return;
        if (_cargandoPaquetes) { _recargaPaquetesPendiente = true; return; }

        try
        {
            _cargandoPaquetes = true;

            var res = await _servicioServicios.ObtenerCatalogoAsync(TipoSeleccionado, OperadorSeleccionado);
            if (res.EsExitoso && res.Datos != null)
            {
                Paquetes.Clear();
                var filtrados = res.Datos.Where(p => p.Activo);

                // Filtrar por modalidad si es recarga móvil
                if (EsRecargaMovil)
                {
                    filtrados = filtrados.Where(p => p.ModalidadRecarga == ModalidadSeleccionada);
                }

                foreach (var p in filtrados)
                {
                    Paquetes.Add(p);
                }

                // Quick amounts come from the distinct positive prices in the loaded packages, in
                // ascending order. The fixed set is used only for airtime balance when the catalog
                // supplies none.
                MontosRapidos.Clear();
                var montosDeCatalogo = Paquetes
                    .Select(p => p.MontoPesos)
                    .Where(m => m > 0)
                    .Distinct()
                    .OrderBy(m => m)
                    .ToList();

                if (montosDeCatalogo.Count > 0)
                {
                    foreach (var m in montosDeCatalogo)
                    {
                        MontosRapidos.Add(m);
                    }
                }
                else if (EsModalidadSaldo)
                {
                    // Si el catálogo no trae montos, usamos los montos clásicos
                    var clasicos = new[] { 20m, 30m, 50m, 100m, 150m, 200m, 300m, 500m };
                    foreach (var m in clasicos)
                    {
                        MontosRapidos.Add(m);
                    }
                }

                if (Paquetes.Count > 0)
                {
                    // The current amount is kept when a package has the same price. Otherwise the
                    // first package is chosen, so switching operators keeps a 100 selection when
                    // possible.
                    PaqueteSeleccionado = Paquetes.FirstOrDefault(p => p.MontoPesos == Monto) ?? Paquetes[0];
                    Monto = PaqueteSeleccionado.MontoPesos;
                }
                else
                {
                    PaqueteSeleccionado = null;
                    // Bill payments keep a typed or scanned amount even if the bill catalog has no
                    // packages.
                    if (!EsPagoServicio) Monto = 0;
                }

                RecalcularTotales();
            }
        }
        finally
        {
            _cargandoPaquetes = false;
            if (_recargaPaquetesPendiente)
            {
                _recargaPaquetesPendiente = false;
                await CargarPaquetesAsync();
            }
        }
    }

    #endregion
}
