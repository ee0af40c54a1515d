/*
 * Holds the state, wiring and loading logic of the point-of-sale charge view model: bound
 * properties, the ticket lines, quick products and held sales. The constructor stores the injected
 * services and subscribes to change notifications, which mostly raise _requiereRecarga* flags that
 * OnActivarAsync consumes the next time the view is activated. It also starts the first loads,
 * pushes scale readings to the UI, and starts a timer that polls inventory movements from other
 * terminals. InicializarAsync does either a full first load or a light refresh. The repricing
 * methods send every product line of the ticket back through the pricing engine and then refresh
 * totals.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Resultados;
using GalneRen.Interfaz.ModelosVista.Comun;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Cobro;

/// <summary>
/// ViewModel del módulo POS. Orquesta la grilla simplificada, los botones rápidos dinámicos,
/// la báscula, buscador y el flujo de cobro avanzado.
/// </summary>
public partial class ModeloVistaCobro : ModeloVistaBase, IActivableVista, System.IDisposable
{
    public event Action<FormaPago>? SolicitarAperturaModalCobro;
    /// <summary>
    /// SolicitarEnfoqueBuscador is raised after the print prompt closes, whether the ticket is
    /// printed or skipped, so the view can return focus to the search box.
    /// </summary>
    public event Action? SolicitarEnfoqueBuscador;
    public event Action? SolicitarAperturaTurno;

    public ColeccionObservableLotes<DtoProductoCatalogo> SugerenciasBusqueda { get; } = new();
    /// <summary>
    /// Base product list whose StockActual values ActualizarStockProductoEnMemoria patches in
    /// place, alongside ProductosRapidos and the in-memory POS catalog.
    /// </summary>
    private List<DtoProductoCatalogo> _todosLosProductosBase = new();
    private List<DtoProductoCatalogo> _productosFiltradosCompletos = new();

    [ObservableProperty]
    private string _mensajeAlerta = string.Empty;

    [ObservableProperty]
    private string _varianteAlerta = "advertencia";

    [ObservableProperty]
    private string _pesoBasculaDisplay = "0.000 kg";

    [ObservableProperty]
    private ConfiguracionAtajosCobro _atajos = ConfiguracionAtajosCobro.CrearPredeterminada();

    /// <summary>
    /// Starts true and is overwritten by the envases_cobro_automatico preference or by
    /// ActualizarModoCobroEnvaseEnCaliente.
    /// </summary>
    [ObservableProperty]
    private bool _cobroAutomaticoEnvase = true;

    [ObservableProperty]
    private bool _alertaStockInsuficienteGeneral = true;

    /// <summary>
    /// Starts true, so the automatic open-turn prompt in InicializarAsync only appears after a turn
    /// check sets it to false.
    /// </summary>
    [ObservableProperty]
    private bool _tieneTurnoAbierto = true;

    [ObservableProperty]
    private string _infoTurnoCaja = string.Empty;

    [ObservableProperty]
    private string _codigoOTexto = string.Empty;

    [ObservableProperty]
    private ObservableCollection<ListaPrecio> _tarifasDisponibles = new();

    public ObservableCollection<Promocion> PromocionesActivas { get; } = new();

    public ObservableCollection<DtoItemTicket> Partidas { get; } = new();
    public ColeccionObservableLotes<DtoProductoCatalogo> ProductosRapidos { get; } = new();
    public ObservableCollection<CategoriaFiltroCobro> CategoriasCobro { get; } = new();

    [ObservableProperty]
    private int _columnasAuto = 4;

    [ObservableProperty]
    private GalneRen.Nucleo.Dominio.DTOs.DisenoCobro.DtoPreferenciaDisenoCobro _diseno = new();

    public ObservableCollection<DtoVentaEnEspera> VentasEnEspera { get; } = new();

    /// <summary>
    /// Computed from the current suggestion count each time it is read.
    /// </summary>
    public bool TieneSugerencias => SugerenciasBusqueda.Count > 0;

    /// <summary>
    /// Only the catalog, scale, cash and held-sale services are required; each optional service
    /// left null makes the matching feature skip its work, for example no pricing engine means no
    /// tariffs and no repricing.
    /// </summary>
    public ModeloVistaCobro(
        IServicioCatalogo servicioCatalogo,
        IServicioBascula servicioBascula,
        IServicioCaja servicioCaja,
        IRepositorioVentaEnEspera repositorioVentaEnEspera,
        IRepositorioPreferencias? repositorioPreferencias = null,
        IRepositorioInventario? repositorioInventario = null,
        IAppSesion? sesion = null,
        IServicioCajonDinero? servicioCajonDinero = null,
        IServicioAtajosCobro? servicioAtajosCobro = null,
        IServicioPromociones? servicioPromociones = null,
        IServicioProductoCompuesto? servicioCompuesto = null,
        IServicioDisenoCobro? servicioDisenoCobro = null,
        IServicioNotificacionCambios? notificador = null,
        IServicioImpresion? servicioImpresion = null,
        IRepositorioNegocio? repositorioNegocio = null,
        IServicioConfiguracionPerifericos? servicioConfiguracionPerifericos = null,
        IServicioMotorPrecios? servicioMotorPrecios = null,
        IServicioLicencia? servicioLicencia = null)
    {
        _servicioCatalogo = servicioCatalogo;
        _servicioBascula = servicioBascula;
        _servicioCaja = servicioCaja;
        _repositorioVentaEnEspera = repositorioVentaEnEspera;
        _repositorioPreferencias = repositorioPreferencias;
        _repositorioInventario = repositorioInventario;
        _sesion = sesion;
        _servicioCajonDinero = servicioCajonDinero;
        _servicioAtajosCobro = servicioAtajosCobro;
        _servicioPromociones = servicioPromociones;
        _servicioCompuesto = servicioCompuesto;
        _servicioDisenoCobro = servicioDisenoCobro;
        _notificador = notificador;
        _servicioImpresion = servicioImpresion;
        _repositorioNegocio = repositorioNegocio;
        _servicioConfiguracionPerifericos = servicioConfiguracionPerifericos;
        _servicioMotorPrecios = servicioMotorPrecios;
        _servicioLicencia = servicioLicencia;
        // Static reference to the most recently constructed instance; the static ...EnCaliente
        // methods apply their changes to this instance.
        _instanciaActiva = this;

        if (_notificador is not null)
        {
            // A catalog change drops the in-memory catalog and only raises flags; nothing reloads
            // until OnActivarAsync runs.
            _notificador.CatalogoModificado += () =>
            {
                _catalogoPosMemoria = null;
                _requiereRecargaCatalogo = true;
                _requiereRecargaTarifas = true;
            };

            // Unlike a catalog change, a stock change reloads quick products at once, but only
            // after the first load has finished and only when a WPF Application exists.
            _notificador.StockModificado += () =>
            {
                _catalogoPosMemoria = null;
                _requiereRecargaStock = true;
                if (_datosCargados && Application.Current is not null)
                {
                    Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        await CargarProductosRapidosAsync();
                    });
                }
            };

            // Promotion and shift changes only raise flags for OnActivarAsync.
            _notificador.PromocionesModificado += () =>
            {
                _requiereRecargaPromociones = true;
            };

            _notificador.TurnoCajaModificado += () =>
            {
                _requiereRecargaTurno = true;
            };

            // Clearing _sucursalCache makes the print path fetch the branch again; the business
            // and branch reload is started without awaiting it.
            _notificador.SucursalesModificadas += () =>
            {
                _sucursalCache = null;
                _requiereRecargaCatalogo = true;
                _requiereRecargaTarifas = true;
                _ = CargarNegocioYSucursalAsync();
            };

            _notificador.SucursalGlobalCambiada += sucursalId =>
            {
                _sucursalCache = null;
                _requiereRecargaCatalogo = true;
                _requiereRecargaTarifas = true;
                _ = CargarNegocioYSucursalAsync();
            };

            // Nulling _modoImpresionVentaCache also makes OnActivarAsync reload preferences, print
            // mode and shortcuts even if the flag were cleared.
            _notificador.SesionUsuarioCambiada += () =>
            {
                _sucursalCache = null;
                _requiereRecargaTurno = true;
                _requiereRecargaPreferencias = true;
                _requiereRecargaTarifas = true;
                _modoImpresionVentaCache = null;
                _ = CargarNegocioYSucursalAsync();
            };

            _notificador.PreferenciasModificadas += () =>
            {
                _requiereRecargaPreferencias = true;
                _modoImpresionVentaCache = null;
                _ = CargarModoImpresionAsync();
                _ = CargarAtajosAsync();
            };
        }

        if (_servicioDisenoCobro is not null)
        {
            // The new design arrives from a service event and is applied on the UI dispatcher;
            // without an Application the null-conditional calls make this a no-op.
            _servicioDisenoCobro.PreferenciaCambiada += (s, nuevaPref) =>
            {
                Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    Diseno = nuevaPref;
                    NotificarCambiosDiseno();
                    _ = CargarProductosRapidosAsync();
                });
            };
        }

        // On the UI thread a reading is applied at once; otherwise it is queued to the dispatcher,
        // and with no dispatcher it is dropped.
        _servicioBascula.FlujoPeso.Subscribe(peso =>
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return;

            if (dispatcher.CheckAccess())
            {
                PesoBascula = peso;
                PesoBasculaDisplay = $"{peso:N3} kg";
                return;
            }

            dispatcher.InvokeAsync(() =>
            {
                PesoBascula = peso;
                PesoBasculaDisplay = $"{peso:N3} kg";
            });
        });

        // These loads are started without awaiting, so the constructor returns before they finish
        // and their exceptions are not observed here.
        _ = CargarVentasEnEsperaAsync();
        _ = CargarPromocionesActivasAsync();
        _ = CargarNegocioYSucursalAsync();
        IniciarPulsoInventarioLan();
    }

    /// <summary>
    /// A missing license service counts as the addon being available; the button shows only when
    /// both conditions are true, for example activas=true with the addon missing gives false.
    /// </summary>
    public static void ActualizarRecargasActivasEnCaliente(bool activas)
    {
        if (_instanciaActiva is not null)
        {
            bool addonDisponible = _instanciaActiva._servicioLicencia is null || _instanciaActiva._servicioLicencia.TieneAddon("recargas_servicios");
            _instanciaActiva.MostrarBotonRecargas = activas & addonDisponible;
        }
    }

    public static void ActualizarModoCobroEnvaseEnCaliente(bool cobroAutomatico)
    {
        if (_instanciaActiva is not null)
        {
            _instanciaActiva.CobroAutomaticoEnvase = cobroAutomatico;
        }
    }

    /// <summary>
    /// Hides the prompt first; the await covers only fetching business and branch data, because the
    /// actual printing runs on the thread pool.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmarImpresionTicketAsync()
    {
        ModalPreguntaImpresionVisible = false;
        if (TicketParaImpresion is not null)
        {
            var t = TicketParaImpresion;
            await ImprimirTicketEnSegundoPlanoAsync(t);
        }
        SolicitarEnfoqueBuscador?.Invoke();
    }

    [RelayCommand]
    public void OmitirImpresionTicket()
    {
        ModalPreguntaImpresionVisible = false;
        SolicitarEnfoqueBuscador?.Invoke();
    }

    /// <summary>
    /// Fetches the business record again on every call when the repository exists, but fetches the
    /// branch only when the cache is empty; if either is still null, nothing is printed and nothing
    /// is logged.
    /// </summary>
    private async Task ImprimirTicketEnSegundoPlanoAsync(GalneRen.Nucleo.Dominio.DTOs.DtoTicketCobrado ticket)
    {
        if (_servicioImpresion is null) return;
        try
        {
            _negocioCache = _repositorioNegocio is not null
                ? await _repositorioNegocio.ObtenerNegocioAsync()
                : _negocioCache;

            if (_sucursalCache is null)
            {
                _sucursalCache = _repositorioNegocio is not null
                    ? await _repositorioNegocio.ObtenerSucursalPrincipalAsync()
                    : null;
            }

            if (_negocioCache is not null && _sucursalCache is not null)
            {
                // Copies to locals so the background print uses the values captured now, even if a
                // notification handler clears _sucursalCache before the task runs.
                var n = _negocioCache;
                var s = _sucursalCache;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await _servicioImpresion.ImprimirTicketVentaAsync(ticket, n, s);
                    }
                    catch (Exception exImp)
                    {
                        Serilog.Log.Error(exImp, "Error al imprimir ticket formal de venta");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al preparar impresión de ticket");
        }
    }

    public async Task InicializarAsync(bool forzarRecarga = false)
    {
        // The bool guard makes an overlapping call return immediately without waiting for the
        // running load to finish.
        if (_estaInicializando) return;
        _estaInicializando = true;

        try
        {
            // After the first full load, a call without forzarRecarga only refreshes the turn
            // state, held sales and quick products.
            if (_datosCargados && !forzarRecarga)
            {
                await System.Threading.Tasks.Task.WhenAll(
                    VerificarEstadoTurnoAsync(),
                    CargarVentasEnEsperaAsync(),
                    CargarProductosRapidosAsync()
                );
                return;
            }

            // The design is awaited alone before the batch starts, so any load in the batch that
            // reads Diseno sees the loaded preference.
            await CargarDisenoAsync();
            await System.Threading.Tasks.Task.WhenAll(
                CargarCategoriasCobroAsync(),
                CargarPreferenciasVentaAsync(),
                CargarAtajosAsync(),
                VerificarEstadoTurnoAsync(),
                CargarProductosRapidosAsync(),
                CargarVentasEnEsperaAsync(),
                CargarPromocionesActivasAsync(),
                CargarModoImpresionAsync(),
                CargarTarifasAsync(false),
                CargarNegocioYSucursalAsync()
            );

            // Fallback for catalog-panel mode: if the quick-product load produced nothing, the
            // base catalog and categories are loaded instead.
            if (ProductosRapidos.Count == 0 && Diseno.ModoContenidoLateral == ModoContenidoLateral.CatalogoProductos)
            {
                await CargarCategoriasEInicializarCatalogoBaseAsync();
            }

            // Set only after every load has completed; if one throws, this stays false and the
            // next call repeats the full load, while finally still releases the guard.
            _datosCargados = true;

            // Deferred to Loaded priority and checked again inside, because the turn state can
            // change before the queued action runs.
            if (!TieneTurnoAbierto && Application.Current?.Dispatcher is not null)
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    if (!TieneTurnoAbierto)
                    {
                        AbrirTurnoCommand.Execute(null);
                    }
                }, System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // Runs on every full load, 2.5 s later on the thread pool, caching images under
            // LocalApplicationData/GalneRen/Imagenes/Productos; failures are swallowed.
            _ = Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(2500);
                    string cacheDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "GalneRen", "Imagenes", "Productos");
                    await _servicioCatalogo.PrecargarImagenesFaltantesAsync(cacheDir);
                }
                catch { }
            });
        }
        finally
        {
            _estaInicializando = false;
        }
    }

    /// <summary>
    /// Enciende el subsistema de latido/vigilancia silenciosa de stock físico cruzado de la red LAN en background.
    /// </summary>
    private void IniciarPulsoInventarioLan()
    {
        // Creates at most one timer per instance; later calls return without changing it.
        if (_timerPulsoInventario != null) return;

        // Iniciar un timer en background de frecuencia segura (8 segundos iniciales, 5 segundos de intervalo)
        _timerPulsoInventario = new System.Threading.Timer(_ =>
        {
            // The callback runs on a thread-pool thread and starts the check without awaiting it,
            // so ticks can fire while an earlier check is still running.
            _ = VerificarCambiosInventarioLanAsync();
        }, null, TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Verifica si ha existido algún movimiento de inventario reciente
    /// procedente de otra terminal física de la red local con la misma SucursalId.
    /// </summary>
    private async Task VerificarCambiosInventarioLanAsync()
    {
        // Skips a tick while an earlier check is still in progress.
        if (_pulsandoInventario) return;
        if (_repositorioInventario == null || _sesion == null || string.IsNullOrEmpty(_sesion.SucursalId)) return;

        _pulsandoInventario = true;
        try
        {
            // Consulta ligerísima de metadatos: Obtiene sólo la marca temporal máxima en la DB LAN
            var fechaRemota = await _repositorioInventario.ObtenerUltimaFechaMovimientoAsync(_sesion.SucursalId);
            // Without a remote timestamp there is nothing to compare, and the stored mark is left
            // as it is.
            if (!fechaRemota.HasValue) return;

            // Inicialización del rastro temporal
            if (!_ultimoMovimientoInventarioDetectado.HasValue)
            {
                // The first successful read only records a baseline, so the first tick never
                // reloads.
                _ultimoMovimientoInventarioDetectado = fechaRemota;
                return;
            }

            // Si la marca temporal remota es estrictamente superior a la memorizada localmente,
            // significa que otra terminal realizó una venta, ajuste, merma o compra.
            if (fechaRemota.Value > _ultimoMovimientoInventarioDetectado.Value)
            {
                // The mark is advanced before reloading. For example, stored 10:00:00 and remote
                // 10:00:05 cause one reload; the next tick reads 10:00:05 again and does nothing.
                _ultimoMovimientoInventarioDetectado = fechaRemota;

                // Disparar recarga silenciosa sólo si hay diferencia real (mantenimiento del contexto gráfico actual)
                var app = Application.Current;
                if (app != null)
                {
                    // The reload is run on the WPF dispatcher thread rather than on the timer
                    // thread.
                    await app.Dispatcher.InvokeAsync(async () =>
                    {
                        await CargarProductosRapidosAsync();
                    });
                }
            }
        }
        catch
        {
            // Atrapada de excepciones silenciosa en timers background para blindar el proceso LAN
        }
        finally
        {
            _pulsandoInventario = false;
        }
    }

    /// <summary>
    /// Patches the stock of one product in all three in-memory lists without a database round trip;
    /// in each list only the first matching entry changes, and an unknown id changes nothing.
    /// </summary>
    public void ActualizarStockProductoEnMemoria(string productoId, decimal nuevoStock)
    {
        for (int i = 0; i < ProductosRapidos.Count; i++)
        {
            if (ProductosRapidos[i].ProductoId == productoId)
            {
                // The with expression builds a copy carrying the new stock, and assigning it by
                // index replaces the entry in the list.
                ProductosRapidos[i] = ProductosRapidos[i] with { StockActual = nuevoStock };
                break;
            }
        }

        for (int i = 0; i < _todosLosProductosBase.Count; i++)
        {
            if (_todosLosProductosBase[i].ProductoId == productoId)
            {
                _todosLosProductosBase[i] = _todosLosProductosBase[i] with { StockActual = nuevoStock };
                break;
            }
        }

        if (_catalogoPosMemoria is not null)
        {
            for (int i = 0; i < _catalogoPosMemoria.Count; i++)
            {
                if (_catalogoPosMemoria[i].ProductoId == productoId)
                {
                    _catalogoPosMemoria[i] = _catalogoPosMemoria[i] with { StockActual = nuevoStock };
                    break;
                }
            }
        }
    }

    /// <summary>
    /// The first activation runs the full load; after that, each raised flag triggers its reload in
    /// a fixed order and is cleared only after that reload returns.
    /// </summary>
    public async Task OnActivarAsync()
    {
        if (!_datosCargados)
        {
            await InicializarAsync();
            return;
        }

        if (_requiereRecargaTurno)
        {
            await VerificarEstadoTurnoAsync();
            _requiereRecargaTurno = false;
        }

        if (_requiereRecargaTarifas)
        {
            await CargarTarifasAsync(forzarPredeterminada: true);
            _requiereRecargaTarifas = false;
        }

        // A stock-only change reloads quick products; a catalog change also reloads categories and
        // tariffs.
        if (_requiereRecargaCatalogo || _requiereRecargaStock)
        {
            await CargarProductosRapidosAsync();
            if (_requiereRecargaCatalogo)
            {
                await CargarCategoriasCobroAsync();
                await CargarTarifasAsync(forzarPredeterminada: true);
            }
            _requiereRecargaCatalogo = false;
            _requiereRecargaStock = false;
        }

        if (_requiereRecargaPromociones)
        {
            await CargarPromocionesActivasAsync();
            _requiereRecargaPromociones = false;
        }

        // Also runs whenever the print-mode cache is null, which the session and preference
        // handlers cause by clearing it.
        if (_requiereRecargaPreferencias || _modoImpresionVentaCache is null)
        {
            await CargarPreferenciasVentaAsync();
            await CargarModoImpresionAsync();
            await CargarAtajosAsync();
            _requiereRecargaPreferencias = false;
        }
    }

    /// <summary>
    /// Keeps the current Atajos, the built-in defaults until a load succeeds, when the service is
    /// missing, the result fails or an exception is thrown.
    /// </summary>
    public async Task CargarAtajosAsync()
    {
        try
        {
            if (_servicioAtajosCobro is not null)
            {
                var resAtajos = await _servicioAtajosCobro.ObtenerConfiguracionAsync(_sesion?.NegocioId);
                if (resAtajos.EsExitoso && resAtajos.Datos is not null)
                {
                    Atajos = resAtajos.Datos;
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Needs a session with a NegocioId; otherwise every flag keeps its current value. Each setting
    /// counts as true for "true" in any case or "1", but the missing-value defaults differ.
    /// </summary>
    public async Task CargarPreferenciasVentaAsync()
    {
        try
        {
            if (_repositorioPreferencias is not null && _sesion is not null && !string.IsNullOrEmpty(_sesion.NegocioId))
            {
                // Permitir venta sin stock
                string ventaSinStockVal = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ventas_permitir_venta_sin_stock");
                PermitirVentaSinStockGeneral = string.Equals(ventaSinStockVal, "true", StringComparison.OrdinalIgnoreCase) || ventaSinStockVal == "1";

                // 1. Alerta de stock insuficiente (Venta segura)
                string alertaStockVal = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "ventas_alerta_stock_insuficiente");
                // Only null means true here: an empty string gives false, while "TRUE" gives true.
                AlertaStockInsuficienteGeneral = alertaStockVal == null || string.Equals(alertaStockVal, "true", StringComparison.OrdinalIgnoreCase) || alertaStockVal == "1";

                // 2. Preferencias de Envases Retornables
                string envaseCobroVal = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "envases_cobro_automatico");
                // A missing, empty or whitespace value means automatic charging, so "" gives true
                // and "0" gives false.
                CobroAutomaticoEnvase = string.IsNullOrWhiteSpace(envaseCobroVal) || envaseCobroVal == "1" || string.Equals(envaseCobroVal, "true", StringComparison.OrdinalIgnoreCase);

                // 3. Preferencia de Recargas y Planes Telefónicos
                string recargasVal = await _repositorioPreferencias.ObtenerPreferenciaAsync(_sesion.NegocioId, "pos_recargas_activas");
                bool recargasActivas = string.Equals(recargasVal, "true", StringComparison.OrdinalIgnoreCase) || recargasVal == "1";
                bool addonDisponible = _servicioLicencia is null || _servicioLicencia.TieneAddon("recargas_servicios");
                MostrarBotonRecargas = addonDisponible & recargasActivas;
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al cargar preferencias de venta.");
        }
    }

    /// <summary>
    /// Replaces the whole tariff collection, then chooses the branch's default list, else the list
    /// marked EsPredeterminada, else the first. An empty result leaves TarifaSeleccionada
    /// unchanged.
    /// </summary>
    public async Task CargarTarifasAsync(bool forzarPredeterminada = false)
    {
        if (_servicioMotorPrecios is null || _sesion is null) return;

        try
        {
            var res = await _servicioMotorPrecios.ListarListasDisponiblesAsync(_sesion.NegocioId);
            if (res.EsExitoso && res.Datos is not null)
            {
                var listas = res.Datos;
                TarifasDisponibles = new ObservableCollection<ListaPrecio>(listas);

                // A tariff is chosen again when forced, when none is selected, or when the
                // selected id is no longer in the new list.
                if (forzarPredeterminada || TarifaSeleccionada is null || !TarifasDisponibles.Any(t => t.ListaId == TarifaSeleccionada.ListaId))
                {
                    string? listaDefaultSucursalId = null;
                    if (_repositorioNegocio is not null && !string.IsNullOrWhiteSpace(_sesion.SucursalId))
                    {
                        var sucursales = await _repositorioNegocio.ListarSucursalesAsync(_sesion.NegocioId, false);
                        var suc = sucursales.FirstOrDefault(s => s.SucursalId == _sesion.SucursalId);
                        listaDefaultSucursalId = suc?.ListaPrecioDefaultId;
                    }

                    var seleccionada = !string.IsNullOrWhiteSpace(listaDefaultSucursalId)
                        ? TarifasDisponibles.FirstOrDefault(t => t.ListaId == listaDefaultSucursalId)
                        : null;

                    if (seleccionada is null)
                    {
                        seleccionada = TarifasDisponibles.FirstOrDefault(t => t.EsPredeterminada)
                                       ?? TarifasDisponibles.FirstOrDefault();
                    }

                    if (seleccionada is not null)
                    {
                        // Assigning a different list triggers OnTarifaSeleccionadaChanged, which
                        // reprices. When the same list is forced again, the setter would not fire,
                        // so lines are repriced here instead.
                        if (TarifaSeleccionada?.ListaId != seleccionada.ListaId)
                        {
                            TarifaSeleccionada = seleccionada;
                        }
                        else if (forzarPredeterminada && Partidas.Count > 0)
                        {
                            await RecalcularPreciosPartidasPorTarifaAsync(seleccionada);
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "[POS] Error al cargar listas de tarifas.");
        }
    }

    /// <summary>
    /// Prices each line through the engine by product, branch and quantity with no client. The
    /// tarifa argument is not passed to the engine; it only supplies fallback list id and name.
    /// </summary>
    public async Task RecalcularPreciosPartidasPorTarifaAsync(ListaPrecio tarifa)
    {
        if (_servicioMotorPrecios is null) return;
        // Without a session the engine receives an empty branch id.
        string sucursalId = _sesion?.SucursalId ?? string.Empty;

        foreach (var partida in Partidas)
        {
            // Lines without a product id, services, electronic services and ids starting with
            // "SRV-" keep their price.
            if (!string.IsNullOrWhiteSpace(partida.ProductoId) && !partida.EsServicio && !partida.EsServicioElectronico && !partida.ProductoId.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase))
            {
                var resPrecio = await _servicioMotorPrecios.ResolverPrecioAsync(partida.ProductoId, sucursalId, clienteId: null, cantidad: partida.Cantidad);
                // A line keeps its old price when resolution fails or yields zero or less.
                if (resPrecio.EsExitoso && resPrecio.Datos is not null && resPrecio.Datos.PrecioFinalDecimal > 0)
                {
                    partida.PrecioUnitario = resPrecio.Datos.PrecioFinalDecimal;
                    partida.ListaPrecioId = resPrecio.Datos.ListaId ?? tarifa.ListaId;
                    partida.TarifaNombre = !string.IsNullOrWhiteSpace(resPrecio.Datos.NombreListaAplicada)
                        ? resPrecio.Datos.NombreListaAplicada
                        : tarifa.Nombre;
                }
            }
        }

        // Totals are refreshed once, after all lines have been processed sequentially.
        RefrescarTotales();
    }

    /// <summary>
    /// Reprecifica cada partida del ticket usando la lista de precios del cliente seleccionado.
    /// Las partidas se recalculan SIEMPRE (no solo cuando ListaPrecioId es null), porque el
    /// objetivo de la operación es reflejar el precio del cliente nuevo en cada fila del ticket.
    /// </summary>
    public async Task<(string? ListaId, string? ListaNombre)> ReprecificarPartidasPorClienteAsync(DtoClienteResumen? cliente)
    {
        // With no engine or no lines, nothing is repriced and the current tariff is returned as
        // is.
        if (_servicioMotorPrecios is null || Partidas.Count == 0)
        {
            return (TarifaSeleccionada?.ListaId, TarifaSeleccionada?.Nombre);
        }

        string sucursalId = _sesion?.SucursalId ?? string.Empty;
        string? listaIdResuelta = null;
        string? listaNombreResuelta = null;

        foreach (var partida in Partidas)
        {
            if (string.IsNullOrWhiteSpace(partida.ProductoId) || partida.EsServicio || partida.EsServicioElectronico || partida.ProductoId.StartsWith("SRV-", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Unlike the tariff path, the client id is passed so the engine can apply the client's
            // list.
            var resPrecio = await _servicioMotorPrecios.ResolverPrecioAsync(partida.ProductoId, sucursalId, clienteId: cliente?.ClienteId, cantidad: partida.Cantidad);
            if (resPrecio.EsExitoso && resPrecio.Datos is not null && resPrecio.Datos.PrecioFinalDecimal > 0)
            {
                // Hilar la lista asignada del cliente a la línea para que el badge
                // de la grilla muestre el precio del cliente aun cuando la venta se haga a precio
                // base (selección manual o default de sucursal).
                if (cliente is not null && !string.IsNullOrWhiteSpace(cliente.ListaPrecioId))
                {
                    partida.PrecioListaAsignada = resPrecio.Datos.PrecioFinalDecimal;
                    partida.ListaAsignadaId = resPrecio.Datos.ListaId;
                    partida.ListaAsignadaNombre = resPrecio.Datos.NombreListaAplicada;
                }
                else
                {
                    // Clearing these removes a badge left over from a previous client when the new
                    // client has no assigned list.
                    partida.PrecioListaAsignada = null;
                    partida.ListaAsignadaId = null;
                    partida.ListaAsignadaNombre = null;
                }

                partida.PrecioUnitario = resPrecio.Datos.PrecioFinalDecimal;
                // With a client but no list id from the engine, the line gets null rather than the
                // selected tariff.
                partida.ListaPrecioId = resPrecio.Datos.ListaId ?? (cliente is null ? TarifaSeleccionada?.ListaId : null);
                partida.TarifaNombre = resPrecio.Datos.NombreListaAplicada ?? (cliente is null ? TarifaSeleccionada?.Nombre : null);

                // The returned list is taken from the first repriced line that has a list id;
                // later lines do not override it.
                if (listaIdResuelta is null && !string.IsNullOrWhiteSpace(partida.ListaPrecioId))
                {
                    listaIdResuelta = partida.ListaPrecioId;
                    listaNombreResuelta = partida.TarifaNombre;
                }
            }
        }

        // Only with no client, or a client without a list, does the selected tariff fill in a
        // missing result; for example, a client without a list whose lines all failed to resolve
        // returns the selected tariff.
        if (cliente is null || string.IsNullOrWhiteSpace(cliente.ListaPrecioId))
        {
            if (listaIdResuelta is null && TarifaSeleccionada is not null)
            {
                listaIdResuelta = TarifaSeleccionada.ListaId;
                listaNombreResuelta = TarifaSeleccionada.Nombre;
            }
        }

        RefrescarTotales();
        // Promotions are evaluated after totals have been refreshed with the new prices.
        await AsegurarPromocionesEvaluadasAsync();

        return (listaIdResuelta, listaNombreResuelta);
    }

    partial void OnMostrarResumenCobroExitosoChanged(bool value)
    {
        if (!value)
        {
            // Hiding the summary cancels whatever work is running under _ctsResumenCobro.
            _ctsResumenCobro?.Cancel();
        }
    }

    partial void OnTicketParaImpresionChanged(DtoTicketCobrado value)
    {
        // Raises change notification for TieneCambioParaImpresion, which is derived from the
        // ticket being printed.
        OnPropertyChanged("TieneCambioParaImpresion");
    }

    partial void OnCodigoOTextoChanged(string value)
    {
        // In catalog-filter mode each keystroke filters the grid and hides suggestions; otherwise
        // it updates suggestions. Either way the previous token is cancelled and disposed, so only
        // the latest text stays live, and the call is not awaited.
        if (Diseno.ModoBusqueda == ModoBusquedaCobro.FiltrarCatalogo)
        {
            _ctsFiltroCatalogo?.Cancel();
            _ctsFiltroCatalogo?.Dispose();
            _ctsFiltroCatalogo = new CancellationTokenSource();
            var tokenFiltro = _ctsFiltroCatalogo.Token;
            FiltrarCatalogoEnVivoAsync(value, tokenFiltro);
            MostrarSugerencias = false;
            return;
        }

        _ctsSugerencias?.Cancel();
        _ctsSugerencias?.Dispose();
        _ctsSugerencias = new CancellationTokenSource();
        var tokenSugerencias = _ctsSugerencias.Token;
        ActualizarSugerenciasAsync(value, tokenSugerencias);
    }

    partial void OnTarifaSeleccionadaChanged(ListaPrecio value)
    {
        // A null tariff, an empty ticket or a missing pricing engine leaves prices unchanged;
        // otherwise repricing starts without being awaited.
        if (value == null || Partidas.Count == 0 || _servicioMotorPrecios == null)
        {
            return;
        }

        RecalcularPreciosPartidasPorTarifaAsync(value);
    }
}
