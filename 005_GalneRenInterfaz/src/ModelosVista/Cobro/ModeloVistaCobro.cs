/*
 * Handles the point-of-sale checkout screen's commands, its bulk weighing and its live product
 * search suggestions. Most commands check a session permission, call a delegate the view has
 * injected to open a dialog, and then return focus to the search box through
 * SolicitarEnfoqueBuscador. Ticket edits go through the shared Partidas and PartidaSeleccionada
 * state and are followed by RefrescarTotales so totals stay current. Search suggestions wait
 * briefly, search an in-memory copy of the catalog, load and cache that copy on first use, and
 * drop stale results through cancellation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Datos.Repositorios;
using GalneRen.Interfaz.Servicios;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro
{
    public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, IDisposable
    {
        #region Propiedades Observables

        private CancellationTokenSource _ctsAlerta;

        [ObservableProperty] private DtoItemTicket _partidaSeleccionada;
        [ObservableProperty] private decimal _descuentoGlobal;
        [ObservableProperty] private bool _tieneAlerta;
        [ObservableProperty] private DtoTicketCobrado _ultimoTicketCobrado;
        [ObservableProperty] private bool _mostrarResumenCobroExitoso;

        private CancellationTokenSource _ctsResumenCobro;

        [ObservableProperty] private bool _modalPreguntaImpresionVisible;

        private ModoImpresionTicketVenta? _modoImpresionVentaCache;

        [ObservableProperty] private DtoTicketCobrado _ticketParaImpresion;
        [ObservableProperty] private decimal _pesoBascula;

        private readonly IServicioCatalogo _servicioCatalogo;
        private readonly IServicioBascula _servicioBascula;
        private readonly IServicioCaja _servicioCaja;
        private readonly IServicioCajonDinero _servicioCajonDinero;
        private readonly IServicioAtajosCobro _servicioAtajosCobro;
        private readonly IRepositorioVentaEnEspera _repositorioVentaEnEspera;
        private readonly IRepositorioPreferencias _repositorioPreferencias;
        private readonly IRepositorioInventario _repositorioInventario;
        private readonly IAppSesion _sesion;
        private readonly IServicioPromociones _servicioPromociones;
        private readonly IServicioProductoCompuesto _servicioCompuesto;
        private readonly IServicioDisenoCobro _servicioDisenoCobro;
        private readonly IServicioNotificacionCambios _notificador;
        private readonly IServicioImpresion _servicioImpresion;
        private readonly IRepositorioNegocio _repositorioNegocio;
        private readonly IServicioConfiguracionPerifericos _servicioConfiguracionPerifericos;
        private readonly IServicioMotorPrecios _servicioMotorPrecios;
        private readonly IServicioLicencia _servicioLicencia;

        /// <summary>
        /// These caches are static, so every instance of this view model shares them rather than
        /// each holding its own.
        /// </summary>
        private static Negocio _negocioCache;
        private static Sucursal _sucursalCache;
        private static ModeloVistaCobro _instanciaActiva;

        private bool _requiereRecargaCatalogo;
        private bool _requiereRecargaStock;
        private bool _requiereRecargaPromociones;
        private bool _requiereRecargaTurno;
        private bool _requiereRecargaPreferencias;
        private bool _requiereRecargaTarifas;

        [ObservableProperty] private bool _permitirVentaSinStockGeneral;

        /// <summary>
        /// When there is no session or no authenticated user this returns true, so the permission
        /// is only checked for a signed-in user; for example, an authenticated cashier without
        /// "caja.abrir_cajon_manual" gets false.
        /// </summary>
        public bool PuedeAbrirCajonManual =>
            _sesion == null || !_sesion.EstaAutenticado || _sesion.TienePermiso("caja.abrir_cajon_manual");

        [RelayCommand]
        private async Task AbrirCajonAsync()
        {
            // The permission is checked before the service, so a user without the permission gets
            // the warning even when no drawer is configured.
            if (!PuedeAbrirCajonManual)
            {
                MostrarAlerta("[AVISO] No tienes permiso para abrir el cajón de dinero manualmente.", "advertencia");
                return;
            }

            // A missing drawer service ends the command silently, with no alert to the cashier.
            if (_servicioCajonDinero == null)
            {
                return;
            }

            // A drawer failure is only logged as a warning, so the command never throws into the
            // UI and the sale screen stays usable.
            try
            {
                await _servicioCajonDinero.AbrirCajonAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "[POS] No se pudo abrir el cajon manualmente con Alt+C");
            }
        }

        /// <summary>
        /// Pesa la partida seleccionada vía báscula o captura manual.
        /// </summary>
        [RelayCommand]
        public async Task PesarPartidaSeleccionadaAsync(DtoItemTicket item = null)
        {
            // An explicit item from the grid takes priority over the current selection, and
            // selecting it first moves the highlight to that row even when it turns out not to be
            // weighable.
            DtoItemTicket target = item ?? PartidaSeleccionada;
            if (target == null)
            {
                return;
            }

            PartidaSeleccionada = target;

            // Only bulk (EsGranel) items are weighed; other items keep their quantity.
            if (!target.EsGranel)
            {
                return;
            }

            // An injected manual-capture dialog takes precedence over reading the scale directly,
            // and a cancelled (null) or zero or negative weight leaves the quantity unchanged.
            if (SolicitarPesajePartida != null)
            {
                decimal? peso = await SolicitarPesajePartida(target);
                if (peso.HasValue && peso.Value > 0m)
                {
                    target.Cantidad = peso.Value;
                    RefrescarTotales();
                    SolicitarEnfoqueBuscador?.Invoke();
                }
            }
            else
            {
                // The direct scale path needs both a successful read and a positive weight; a
                // failed read changes nothing and shows no message.
                ResultadoOperacion<decimal> peso = await _servicioBascula.LeerPesoAsync();
                if (peso.IsExito && peso.Datos > 0m)
                {
                    target.Cantidad = peso.Datos;
                    RefrescarTotales();
                    SolicitarEnfoqueBuscador?.Invoke();
                }
            }
        }

        [RelayCommand]
        public async Task AbrirModalArticuloComunAsync()
        {
            // Without the injected dialog the command does nothing, because this view model cannot
            // build a common article on its own.
            if (SolicitarArticuloComun == null)
            {
                return;
            }

            DtoItemTicket productoComun = await SolicitarArticuloComun();
            if (productoComun != null)
            {
                // Inserting at index 0 puts the newest line at the top of the ticket, and it
                // becomes the selected row.
                Partidas.Insert(0, productoComun);
                PartidaSeleccionada = productoComun;
                RefrescarTotales();
                // The confirmation text is written to MensajeAlerta directly while TieneAlerta is
                // set to false, instead of going through MostrarAlerta.
                MensajeAlerta = "[OK] Artículo común agregado: " + productoComun.Nombre;
                TieneAlerta = false;
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        /// <summary>
        /// Dispara el registro rápido de entrada o salida de efectivo.
        /// </summary>
        [RelayCommand]
        public async Task RegistrarMovimientoCajaRapidoAsync(string tipo)
        {
            // As with the drawer, the permission is enforced only for an authenticated session;
            // with no session the cashier can always record a movement.
            if (_sesion != null && _sesion.EstaAutenticado && !_sesion.TienePermiso("caja.movimiento_efectivo"))
            {
                MostrarAlerta("[AVISO] No tienes permiso para registrar entradas o salidas de efectivo en caja.", "advertencia");
                return;
            }

            // The requested type is normalised: a case-insensitive match on the Entrada
            // description or on the literal "entrada" yields the entrada description, and anything
            // else, including null or "gasto", yields the salida description.
            string entrada = TipoMovimientoCaja.Entrada.ObtenerDescripcion();
            string salida = TipoMovimientoCaja.Salida.ObtenerDescripcion();
            string tipoEstandarizado = string.Equals(tipo, entrada, StringComparison.OrdinalIgnoreCase) ||
                                       string.Equals(tipo, "entrada", StringComparison.OrdinalIgnoreCase) 
                                       ? entrada 
                                       : salida;

            // This check comes after the permission check and normalisation, so a missing dialog
            // still shows the permission warning first.
            if (SolicitarMovimientoCajaRapido == null)
            {
                return;
            }

            var res = await SolicitarMovimientoCajaRapido(tipoEstandarizado);
            // A null result (dialog dismissed) or Exito false shows nothing. On success the amount
            // uses N2, so 150 is shown as 150.00 with the current culture's separators, labelled
            // by EsGasto.
            if (res != null && res.Value.Exito)
            {
                string tipoVisual = res.Value.EsGasto ? "Salida / Gasto" : "Entrada";
                MostrarAlerta($"{tipoVisual} de ${res.Value.Monto:N2} registrada en caja ({res.Value.Concepto}).", "exito");
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        [RelayCommand]
        public async Task AbrirVerificadorPreciosAsync()
        {
            if (SolicitarVerificadorPrecios != null)
            {
                await SolicitarVerificadorPrecios();
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        /// <summary>Indica si el usuario actual puede consultar el historial de tickets del punto de venta.</summary>
        public bool PuedeVerHistorialVentas => _sesion == null || !_sesion.EstaAutenticado || _sesion.TienePermiso("ventas.ver_historial");

        [RelayCommand]
        public async Task AbrirHistorialTicketsAsync()
        {
            // This uses the same rule as PuedeVerHistorialVentas: the check happens only when a
            // user is authenticated.
            if (!PuedeVerHistorialVentas)
            {
                MostrarAlerta("[AVISO] No tienes permiso para consultar el historial de ventas.", "advertencia");
                return;
            }

            if (SolicitarHistorialTickets != null)
            {
                await SolicitarHistorialTickets();
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        [ObservableProperty] private bool _mostrarBotonRecargas;
        [ObservableProperty] private bool _mostrarSugerencias;
        [ObservableProperty] private bool _sinResultados;
        [ObservableProperty] private bool _esCargandoCatalogo;
        [ObservableProperty] private ListaPrecio _tarifaSeleccionada;
        [ObservableProperty] private DtoSolicitudTransaccionServicio _solicitudServicioActiva;

        [RelayCommand]
        public async Task AbrirModalRecargasAsync()
        {
            // Checking the button's visibility flag also blocks the command when it is reached by
            // a keyboard shortcut while recharges are hidden.
            if (!MostrarBotonRecargas)
            {
                return;
            }

            if (SolicitarRecargasServicios != null)
            {
                await SolicitarRecargasServicios();
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        [RelayCommand]
        public async Task AbrirDevolucionEnvasesAsync()
        {
            if (SolicitarDevolucionEnvases != null)
            {
                await SolicitarDevolucionEnvases();
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        [RelayCommand]
        public async Task AbrirDevolucionVentaAsync()
        {
            if (SolicitarDevolucionVenta != null)
            {
                await SolicitarDevolucionVenta();
                SolicitarEnfoqueBuscador?.Invoke();
            }
        }

        /// <summary>
        /// Función de inyección: muestra el selector de variantes y retorna la variante elegida.
        /// </summary>
        public Func<IEnumerable<DtoProductoCatalogo>, Task<DtoProductoCatalogo>> SolicitarSeleccionVariante;

        /// <summary>
        /// Función de inyección para la selección de componentes de un producto compuesto.
        /// </summary>
        public Func<DtoEstructuraCompuesto, Task<List<DtoComponenteSeleccionado>>> SolicitarSeleccionCompuesto;

        /// <summary>
        /// Función de inyección: abre el modal de artículo común y retorna la partida capturada.
        /// </summary>
        public Func<Task<DtoItemTicket>> SolicitarArticuloComun;

        /// <summary>
        /// Dispara el popup de Entrada/Salida rápida de caja y retorna los datos ingresados.
        /// </summary>
        public Func<string, Task<(bool Exito, decimal Monto, string Concepto, bool EsGasto)?>
> SolicitarMovimientoCajaRapido;

        /// <summary>
        /// Set by the view; when it is null, AbrirVerificadorPreciosAsync does nothing and does not
        /// move focus.
        /// </summary>
        public Func<Task> SolicitarVerificadorPrecios;

        /// <summary>Función de inyección para abrir el modal de historial de tickets cobrados.</summary>
        public Func<Task> SolicitarHistorialTickets;

        /// <summary>Función de inyección disparada de manera asíncrona para invocar el modal de recargas y servicios.</summary>
        public Func<Task> SolicitarRecargasServicios;

        /// <summary>Dispara la ventana operativa de Devolución de Envases retornable.</summary>
        public Func<Task> SolicitarDevolucionEnvases;

        /// <summary>Dispara la ventana operativa de Devolución de Artículos de Venta.</summary>
        public Func<Task> SolicitarDevolucionVenta;

        /// <summary>
        /// Función que dispara el diálogo de captura manual cuando la báscula no está disponible.
        /// </summary>
        public Func<DtoProductoCatalogo, decimal, Task<decimal?>> SolicitarPesajeBascula;

        /// <summary>
        /// Función que dispara el diálogo de captura manual de pesaje para una partida de la grilla (GRANEL).
        /// </summary>
        public Func<DtoItemTicket, Task<decimal?>> SolicitarPesajePartida;

        private CancellationTokenSource _ctsSugerencias;
        private CancellationTokenSource _ctsFiltroCatalogo;
        private CancellationTokenSource _ctsPromociones;

        private System.Threading.Timer _timerPulsoInventario;
        private DateTime? _ultimoMovimientoInventarioDetectado;
        private volatile bool _pulsandoInventario;
        private bool _datosCargados;
        private bool _estaInicializando;
        private int _cargandoNegocioYSucursal;

        [ObservableProperty] private bool _modalPromocionesVisible;

        private Task _tareaEvaluacionPromociones;

        [ObservableProperty] private string _categoriaSeleccionadaId;

        private int _contadorEspera;

        [ObservableProperty] private bool _modalVentasEnEsperaVisible;

        private const int TamanoLoteCatalogo = 60;

        /// <summary>
        /// Holds the full POS catalog for searches. ActualizarSugerenciasAsync assigns it from a
        /// successful ListarProductosPosAsync, so later keystrokes search memory instead of the
        /// service.
        /// </summary>
        private List<DtoProductoCatalogo> _catalogoPosMemoria;

        /// <summary>
        /// Builds up to 15 ranked suggestions for the typed text. The caller passes a token, and
        /// the method checks it after every await so that results from an earlier keystroke are
        /// thrown away once a newer search has cancelled it. Failures are swallowed and leave the
        /// previous suggestions in place.
        /// </summary>
        private async Task ActualizarSugerenciasAsync(string texto, CancellationToken cancellationToken)
        {
            string termino = texto?.Trim();
            // Terms shorter than two characters after trimming clear and hide the suggestions
            // instead of searching, which avoids broad one-letter matches.
            if (string.IsNullOrWhiteSpace(termino) || termino.Length < 2)
            {
                SugerenciasBusqueda.Clear();
                SinResultados = false;
                MostrarSugerencias = false;
                OnPropertyChanged(nameof(TieneSugerencias));
                return;
            }

            string terminoBusqueda = termino;
            // A quantity prefix such as "3*coca" splits at the first asterisk only, so the search
            // uses "coca"; "2*a*b" searches "a*b", and "3*" or "3*c" has too little text and
            // clears the list.
            if (termino.Contains('*'))
            {
                string[] partes = termino.Split(new[] { '*' }, 2);
                string textoPostAsterisco = partes[1].Trim();
                if (string.IsNullOrWhiteSpace(textoPostAsterisco) || textoPostAsterisco.Length < 2)
                {
                    SugerenciasBusqueda.Clear();
                    SinResultados = false;
                    MostrarSugerencias = false;
                    OnPropertyChanged(nameof(TieneSugerencias));
                    return;
                }
                terminoBusqueda = textoPostAsterisco;
            }

            try
            {
                // The 90 ms delay acts as a debounce: a cancellation during the wait throws
                // OperationCanceledException, which the first catch absorbs quietly.
                await Task.Delay(90, cancellationToken);
                if (cancellationToken.IsCancellationRequested) return;

                List<DtoProductoCatalogo> resultados;
                var enMemoria = ObtenerCatalogoPosEnMemoria();
                // The in-memory catalog is preferred because ranking it locally avoids a service
                // call on each keystroke.
                if (enMemoria != null && enMemoria.Count > 0)
                {
                    resultados = GalneRen.Nucleo.Servicios.MotorBusquedaProductos
                        .BuscarYOrdenar(enMemoria, terminoBusqueda, 15)
                        .ToList();
                }
                else
                {
                    // The first search with no cached catalog loads the whole POS list, and the
                    // cached copy then serves every later search.
                    var res = await _servicioCatalogo.ListarProductosPosAsync();
                    if (cancellationToken.IsCancellationRequested) return;

                    if (res.IsExito && res.Datos != null)
                    {
                        _catalogoPosMemoria = res.Datos.ToList();
                        resultados = GalneRen.Nucleo.Servicios.MotorBusquedaProductos
                            .BuscarYOrdenar(_catalogoPosMemoria, terminoBusqueda, 15)
                            .ToList();
                    }
                    else
                    {
                        // If the full list cannot be loaded, a direct service search capped at 25
                        // is used and cut to 15, matching the in-memory limit; this path does not
                        // fill the cache.
                        var fallback = await _servicioCatalogo.BuscarProductosAsync(terminoBusqueda,
                            null, null, true, 25);
                        if (cancellationToken.IsCancellationRequested) return;
                        resultados = fallback.IsExito && fallback.Datos != null
                            ? fallback.Datos.Take(15).ToList()
                            : new List<DtoProductoCatalogo>();
                    }
                }

                if (cancellationToken.IsCancellationRequested) return;

                // An empty result still opens the panel, with SinResultados set to true, so the
                // view can show a no-results state instead of hiding the dropdown.
                if (resultados.Count > 0)
                {
                    SugerenciasBusqueda.ReemplazarTodo(resultados);
                    SinResultados = false;
                    MostrarSugerencias = true;
                }
                else
                {
                    SugerenciasBusqueda.Clear();
                    SinResultados = true;
                    MostrarSugerencias = true;
                }

                // TieneSugerencias is raised explicitly on every exit path so bindings re-read it
                // after the collection and flags change.
                OnPropertyChanged(nameof(TieneSugerencias));
            }
            catch (OperationCanceledException)
            {
            }
            catch
            {
            }
        }
        #endregion
    }
}
