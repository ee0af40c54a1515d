/*
 * Holds the client, totals and payment state of a checkout modal. The client list is loaded once
 * into a static cache shared by every instance and copied into the bound collection on the
 * dispatcher thread. Changing the client can trigger an awaited async event whose failures are
 * logged. The chosen payment mode, combined payments and credit limits decide both whether a
 * charge is allowed and what the confirm button shows. Static caches for payment methods, print
 * mode, business, branch and terminal configuration sit next to per-instance state for the
 * receipt-print prompt and the wait on a bank terminal.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Entidades;
using Serilog;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Wpf.Ui.Controls;
using System.Windows;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    public partial class ModeloVistaModalCobro : ModeloVistaBase
    {
        /// <summary>
        /// Shared by all instances; null means not loaded yet, and InvalidarCacheClientes resets it
        /// so the next CargarClientesAsync queries the service again.
        /// </summary>
        private static List<DtoClienteResumen>? _cacheClientes = null;

        [ObservableProperty]
        private DtoClienteResumen? _clienteSeleccionado;

        [ObservableProperty]
        private string _listaPrecioId = string.Empty;

        [ObservableProperty]
        private string _listaPrecioNombre = "Precio Base";

        private string _listaPrecioOriginalId = string.Empty;
        private string _listaPrecioOriginalNombre = "Precio Base";

        [ObservableProperty]
        private bool _mostrarAltaRapidaCliente;

        [ObservableProperty]
        private bool _tieneErrorAltaRapidaCliente;

        [ObservableProperty]
        private bool _guardandoAltaRapidaCliente;

        private readonly IServicioVenta _servicioVenta;
        private readonly IServicioCliente _servicioCliente;
        private readonly IServicioImpresion _servicioImpresion;
        private readonly IServicioCajonDinero _servicioCajon;
        private readonly IRepositorioNegocio _repositorioNegocio;
        private readonly IServicioFormaPago _servicioFormaPago;
        private readonly IAppSesion _sesion;
        private readonly IServicioLicencia _servicioLicencia;
        private readonly IServicioAtajosCobro _servicioAtajosCobro;
        private readonly IServicioConfiguracionPerifericos _servicioConfiguracion;
        private readonly IFabricaTerminalPago _fabricaTerminal;
        private readonly IServicioConfiguracionPasarelas _servicioPasarelas;
        private readonly IRepositorioTransaccionesTerminal _repositorioTransacciones;
        private readonly IServicioServiciosElectronicos _servicioServiciosElectronicos;
        private readonly IServicioEnvases _servicioEnvases;

        private static bool _suscripcionNotificadorHecha;

        public event Func<DtoClienteResumen?, Task>? ClienteCambiadoAsync;

        /// <summary>
        /// True only for a non-blank list name other than the two default labels; for example
        /// "Precio Base" gives false and "Mayoreo" gives true.
        /// </summary>
        public bool TieneTarifaEspecial =>
            !string.IsNullOrWhiteSpace(ListaPrecioNombre) &&
            ListaPrecioNombre != "Precio Estándar" &&
            ListaPrecioNombre != "Precio Base";

        public bool TieneClienteSeleccionado => ClienteSeleccionado != null;

        public static void InvalidarCacheClientes()
        {
            _cacheClientes = null;
        }

        /// <summary>
        /// A cached list with entries skips the service call and only refills ClientesDisponibles
        /// when that collection is empty. An empty cached list counts as not loaded, so the service
        /// is queried again. A failed result or a thrown exception leaves the cache as it was, and
        /// the exception is swallowed.
        /// </summary>
        public async Task CargarClientesAsync()
        {
            if (_cacheClientes != null && _cacheClientes.Count > 0)
            {
                if (ClientesDisponibles.Count == 0)
                {
                    ActualizarListaClientesUI(_cacheClientes);
                }
                return;
            }

            try
            {
                var res = await _servicioCliente.ListarClientesAsync(null);
                if (res.IsExito && res.Datos != null)
                {
                    // Materialized into a new list so the static cache does not depend on the
                    // result's enumerable.
                    _cacheClientes = res.Datos.ToList();
                    ActualizarListaClientesUI(_cacheClientes);
                }
            }
            catch { }
        }

        private void ActualizarListaClientesUI(List<DtoClienteResumen> lista)
        {
            var app = Application.Current;
            // Collections bound to WPF views must be changed on the dispatcher thread, so calls
            // from other threads re-enter synchronously through Invoke; with no Application the
            // update runs on the calling thread.
            if (app != null && !app.Dispatcher.CheckAccess())
            {
                app.Dispatcher.Invoke(() => ActualizarListaClientesUI(lista));
                return;
            }

            // Clearing before adding replaces the whole content instead of appending duplicates.
            ClientesDisponibles.Clear();
            foreach (var c in lista)
                ClientesDisponibles.Add(c);
        }

        /// <summary>
        /// Invoking a multicast Func returns only the last handler's task, so only that one is
        /// awaited. Exceptions are logged and not rethrown, so a failed handler does not break the
        /// client change.
        /// </summary>
        private async Task DispararClienteCambiadoAsync(DtoClienteResumen? value)
        {
            try
            {
                if (ClienteCambiadoAsync != null)
                {
                    await ClienteCambiadoAsync.Invoke(value);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error al reprecificar partidas por cambio de cliente en el modal de cobro.");
            }
        }

        /// <summary>
        /// Clears any previous error first, then checks in order inactive, no credit line and
        /// insufficient credit, stopping at the first failure. Example: CreditoDisponible 500 and
        /// Total 750 gives the insufficient-credit message. When not on credit or with no client,
        /// it ends with the error cleared.
        /// </summary>
        private void ValidarCreditoCliente(DtoClienteResumen? value)
        {
            TieneError = false;
            MensajeError = string.Empty;

            if (EsCredito && value != null)
            {
                if (!value.Activo)
                {
                    MostrarError($"El cliente '{value.Nombre}' se encuentra inactivo.");
                    return;
                }

                if (value.LimiteCredito <= 0)
                {
                    MostrarError($"El cliente '{value.Nombre}' no cuenta con línea de crédito autorizada.");
                    return;
                }

                if (value.CreditoDisponible < Total)
                {
                    MostrarError($"Crédito insuficiente. Disponible: ${value.CreditoDisponible:N2}, Total venta: ${Total:N2}.");
                }
            }
        }

        [RelayCommand]
        public void QuitarCliente()
        {
            ClienteSeleccionado = null;
        }

        [RelayCommand]
        public void AbrirAltaRapidaCliente()
        {
            // Resets the quick-add fields to defaults, with a credit limit of 0 and 30 credit
            // days, so a previous entry does not reappear.
            NuevoClienteNombre = string.Empty;
            NuevoClienteTelefono = string.Empty;
            NuevoClienteRfc = string.Empty;
            NuevoClienteEmail = string.Empty;
            NuevoClienteDireccion = string.Empty;
            NuevoClienteLimiteCredito = 0m;
            NuevoClienteDiasCredito = 30;

            TieneErrorAltaRapidaCliente = false;
            ErrorAltaRapidaCliente = string.Empty;
            MostrarAltaRapidaCliente = true;
        }

        [RelayCommand]
        public void CancelarAltaRapidaCliente()
        {
            // Only hides the form and clears its error; typed values stay until the next
            // AbrirAltaRapidaCliente resets them.
            MostrarAltaRapidaCliente = false;
            TieneErrorAltaRapidaCliente = false;
            ErrorAltaRapidaCliente = string.Empty;
        }

        /// <summary>
        /// Setting the request raises change notifications for the three derived properties below,
        /// so bound text updates with it.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneServicioElectronico), nameof(ResumenServicioElectronico), nameof(TextoCargandoCobro))]
        private DtoSolicitudTransaccionServicio? _solicitudServicio;

        public bool TieneServicioElectronico => SolicitudServicio != null;

        public string ResumenServicioElectronico
        {
            get
            {
                if (SolicitudServicio == null) return string.Empty;
                // Example: an operator "X", reference "5551234" and 100 pesos give "X • 5551234
                // ($100.00)".
                return $"{SolicitudServicio.Operador} • {SolicitudServicio.ReferenciaDestino} (${SolicitudServicio.TotalCobradoPesos:N2})";
            }
        }

        public string TextoCargandoCobro
        {
            get
            {
                if (SolicitudServicio == null) return "Generando venta...";
                return "Aplicando " + SolicitudServicio.Operador + "...";
            }
        }
        // ESTADO DEL DOCUMENTO Y TOTALES
        [ObservableProperty]
        private decimal _subtotal;

        [ObservableProperty]
        private decimal _descuento;

        [ObservableProperty]
        private decimal _total;

        /// <summary>
        /// Plain property with no change notification, so the discount properties derived from it
        /// are not refreshed when it alone changes.
        /// </summary>
        public decimal DescuentoGlobal { get; set; }

        public decimal DescuentoTotalCalculado => Descuento + DescuentoGlobal;
        public bool TieneDescuento => DescuentoTotalCalculado > 0;
        /// <summary>
        /// es-MX currency with two decimals, for example 1234.5 becomes "$1,234.50".
        /// </summary>
        public string DescuentoTotalFormato => DescuentoTotalCalculado.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string SubtotalFormato => Subtotal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
        public string TotalFormato => Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

        public int TotalProductos => Items?.Count ?? 0;
        public decimal TotalPiezas => Items?.Sum(i => i.Cantidad) ?? 0;
        public string ResumenArticulosFormato
        {
            get
            {
                if (Items == null || Items.Count == 0) return string.Empty;
                // Singular text is used only when the count is exactly 1.
                string prods = TotalProductos == 1 ? "1 prod." : $"{TotalProductos} prods.";
                // G29 drops trailing zeros of the decimal sum, so quantities 1.5 and 1 give "2.5
                // pzas.".
                string pzas = TotalPiezas == 1 ? "1 pza." : $"{TotalPiezas:G29} pzas.";
                return $"{prods} ({pzas})";
            }
        }

        /// <summary>
        /// Both flags notify this property, so the main form hides while the print question or the
        /// terminal wait is shown.
        /// </summary>
        public bool MostrarFormularioPrincipal => !MostrarPreguntaImpresion && !MostrarEsperaTerminal;

        public string TextoBotonConfirmar
        {
            get
            {
                // Combined mode wins; the terminal text applies only to a card payment on a
                // linked, enabled terminal that has no approved transaction yet.
                if (EsModoCombinado) return "Finalizar Cobro Combinado [" + AtajoConfirmar + "]";
                if (TieneTerminalVinculada && UsarTerminalIntegrada && EsTarjeta && _transaccionAprobadaTerminal == null)
                    return $"Cobrar en Terminal ({TotalFormato}) [{AtajoConfirmar}]";
                return "Finalizar Cobro [" + AtajoConfirmar + "]";
            }
        }

        public SymbolRegular IconoBotonConfirmar
        {
            get
            {
                // The payment icon is shown only in that same terminal case; every other
                // combination shows the checkmark.
                if (!TieneTerminalVinculada || !UsarTerminalIntegrada || !EsTarjeta || _transaccionAprobadaTerminal != null || EsModoCombinado)
                    return SymbolRegular.CheckmarkCircle24;
                return SymbolRegular.Payment24;
            }
        }

        /// <summary>
        /// Combined mode needs one or two parts, a paid total of at least Total, and a
        /// TotalSinCambioCombinado no larger than Total. Any credit part needs an active client
        /// with a credit line and enough available credit. Example: Total 1000 paid as 600 cash
        /// plus 400 credit with 300 available gives false.
        /// </summary>
        public bool PuedeCobrar
        {
            get
            {
                if (EsModoCombinado)
                {
                    if (PagosCombinados.Count == 0 || PagosCombinados.Count > 2) return false;
                    if (TotalPagadoCombinado < Total) return false;
                    if (TotalSinCambioCombinado > Total) return false;

                    decimal montoCredito = PagosCombinados.Where(p => p.EsCredito).Sum(p => p.Monto);
                    if (montoCredito > 0)
                    {
                        if (ClienteSeleccionado == null || !ClienteSeleccionado.Activo || ClienteSeleccionado.LimiteCredito <= 0)
                            return false;
                        if (ClienteSeleccionado.CreditoDisponible < montoCredito)
                            return false;
                    }
                    return true;
                }

                if (EsCredito)
                {
                    return ClienteSeleccionado != null &&
                           ClienteSeleccionado.Activo &&
                           ClienteSeleccionado.LimiteCredito > 0 &&
                           ClienteSeleccionado.CreditoDisponible >= Total;
                }

                // Non-cash, non-credit methods always pass; cash needs MontoRecibidoEfectivo of at
                // least Total.
                return !EsEfectivo || MontoRecibidoEfectivo >= Total;
            }
        }

        [ObservableProperty]
        private bool _tieneError;

        // IMPLEMENTACIÓN DEL MÓDULO DE FORMAS DE PAGO PERSONALIZADAS
        [ObservableProperty]
        private FormaPagoPersonalizada? _formaPagoActiva;

        [ObservableProperty]
        private FormaPago _formaPagoSeleccionada = FormaPago.Efectivo;

        [ObservableProperty]
        private string _referenciaPago = string.Empty;

        // PROPERTIES DE COBRO COMBINADO
        [ObservableProperty]
        private bool _esModoCombinado = false;

        // REFERENCIA PARA EL PAGO DE COBRO COMBINADO
        [ObservableProperty]
        private string _referenciaParteCombinada = string.Empty;

        /// <summary>
        /// Static, so once loaded the payment methods are shared by every modal; internal lets
        /// other code in the assembly read or reset the cache.
        /// </summary>
        private static bool _formasPagoDesdeBdCargadas = false;
        internal static List<FormaPagoPersonalizada>? _cacheFormasPago = null;

        /// <summary>
        /// The static value is shared across instances, while the instance field belongs to this
        /// modal only.
        /// </summary>
        private static ModoImpresionTicketVenta? _modoImpresionCache;
        private ModoImpresionTicketVenta? _modoImpresionInstancia;

        // ESTADO DE IMPRESIÓN DE TICKET RECIBO
        private static Negocio? _negocioCache;
        private static Sucursal? _sucursalCache;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MostrarFormularioPrincipal))]
        private bool _mostrarPreguntaImpresion;

        [ObservableProperty]
        private DtoTicketCobrado? _ticketCobradoPendiente;

        // ESTADO DE PAGO EN TERMINAL BANCARIA
        private ConfiguracionTerminalPago? _configTerminal;
        private static ConfiguracionTerminalPago? _configTerminalCache;

        private System.Threading.CancellationTokenSource? _ctsTerminal;
        private string? _intentIdActual;
        /// <summary>
        /// While null, a card payment on the terminal is still pending; once set, the button text
        /// and icon go back to the normal finalize state.
        /// </summary>
        private TransaccionTerminal? _transaccionAprobadaTerminal;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MostrarFormularioPrincipal))]
        private bool _mostrarEsperaTerminal;

        [ObservableProperty]
        private bool _estaCancelandoTerminal;

        /// <summary>
        /// Rejected and cancelled outcomes both notify TieneFalloTerminal, so either one refreshes
        /// the failure state.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneFalloTerminal))]
        private bool _esTerminalRechazada;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneFalloTerminal))]
        private bool _esTerminalCancelada;

        public event Action<DtoTicketCobrado>? VentaFinalizada;
        public event Action? CancelarCobro;
    }
}
