/*
 * Loads the open cash shift and the history of cash cuts for a WPF screen, and lets the user
 * filter, inspect and reprint past cuts. Loading runs through CargarTurnoAsync. It reads the
 * blind-count setting and the shift summary, fills the shift kardex when a shift is open,
 * refreshes the permission bindings and then calls CargarHistorialAsync. History is fetched per
 * date period into a private master list, then narrowed in memory by type and search text into the
 * bound HistorialCortes collection. Notifier events and session switches only set _requiereRecarga
 * or clear the cached user id, and OnActivarAsync reads those flags to decide whether to reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Cobro;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.CajaTurnos
{
    public partial class ModeloVistaCorteCaja : ModeloVistaBase, IActivableVista
    {

        [ObservableProperty]
        private bool _esModoConteoRapido = true;

        /// <summary>
        /// Master list of every cut returned by the last successful service call. HistorialCortes
        /// only shows the subset that passes the in-memory filters, so changing the filters does
        /// not need another query.
        /// </summary>
        private readonly List<DtoHistorialCorte> _todosLosCortes = new List<DtoHistorialCorte>();

        public ColeccionObservableLotes<DtoHistorialCorte> HistorialCortes { get; } = new ColeccionObservableLotes<DtoHistorialCorte>();

        [ObservableProperty] private string _textoMontoRectificado = string.Empty;
        [ObservableProperty] private string _motivoRectificacion = string.Empty;
        [ObservableProperty] private string _errorRectificacion = string.Empty;

        /// <summary>
        /// Shows how far the rectified amount lands from the cash the selected cut expected. For
        /// example, a rectified 1,050 against an expected 1,000 gives +50. With no cut selected it
        /// yields 0 rather than throwing.
        /// </summary>
        public decimal NuevaDiferenciaRectificada
        {
            get
            {
                if (CorteARectificar == null)
                    return 0m;
                return MontoRectificado - CorteARectificar.EfectivoEsperado;
            }
        }

        public string NuevaDiferenciaRectificadaFormato
        {
            get
            {
                // The sign is chosen from diff, and the text is built by hand with Mexican
                // currency formatting. For example, 150.5 becomes "+$150.50 (Sobrante)", -20
                // becomes "-$20.00 (Faltante)", and exactly 0 returns the fixed "$0.00 (Exacto)"
                // text.
                decimal diff = NuevaDiferenciaRectificada;
                CultureInfo culturaMx = CultureInfo.GetCultureInfo("es-MX");
                return (diff > 0) ? "+" + NuevaDiferenciaRectificada.ToString("C2", culturaMx) + " (Sobrante)" : ((diff < 0) ? "-" + Math.Abs(NuevaDiferenciaRectificada).ToString("C2", culturaMx) + " (Faltante)" : "$0.00 (Exacto)");
            }
        }

        /// <summary>
        /// Visibility switches for the history grid columns. All of them start visible, and
        /// RestablecerColumnasHistorial puts them back to that state.
        /// </summary>
        [ObservableProperty] private bool _mostrarColumnaFolio = true;
        [ObservableProperty] private bool _mostrarColumnaFecha = true;
        [ObservableProperty] private bool _mostrarColumnaTipo = true;
        [ObservableProperty] private bool _mostrarColumnaCajero = true;
        [ObservableProperty] private bool _mostrarColumnaCaja = true;
        [ObservableProperty] private bool _mostrarColumnaVentas = true;
        [ObservableProperty] private bool _mostrarColumnaDeclarado = true;
        [ObservableProperty] private bool _mostrarColumnaDiferencia = true;
        [ObservableProperty] private bool _mostrarColumnaNotas = true;
        [ObservableProperty] private bool _mostrarColumnaAcciones = true;

        [RelayCommand]
        private void RestablecerColumnasHistorial()
        {
            MostrarColumnaFolio = true;
            MostrarColumnaFecha = true;
            MostrarColumnaTipo = true;
            MostrarColumnaCajero = true;
            MostrarColumnaCaja = true;
            MostrarColumnaVentas = true;
            MostrarColumnaDeclarado = true;
            MostrarColumnaDiferencia = true;
            MostrarColumnaNotas = true;
            MostrarColumnaAcciones = true;
        }

        // Kárdex y Conciliación del Turno Local / Detalle
        private readonly List<DtoMovimientoKardexCaja> _todosLosKardexTurnoActivo = new List<DtoMovimientoKardexCaja>();
        /// <summary>
        /// Kardex rows bound to the view for the currently open shift. They are held next to the
        /// _todosLosKardexTurnoActivo list declared just above.
        /// </summary>
        public ColeccionObservableLotes<DtoMovimientoKardexCaja> KardexTurnoActivo { get; } = new ColeccionObservableLotes<DtoMovimientoKardexCaja>();

        [ObservableProperty] private string _filtroTipoKardex = "todos";
        [ObservableProperty] private string _textoBusquedaKardex = string.Empty;
        [ObservableProperty] private string _pestanaCajaActiva = "kardex";

        [ObservableProperty] private bool _mostrarColumnaKardexHora = true;
        [ObservableProperty] private bool _mostrarColumnaKardexTipo = true;
        [ObservableProperty] private bool _mostrarColumnaKardexReferencia = true;
        [ObservableProperty] private bool _mostrarColumnaKardexFormaPago = true;
        [ObservableProperty] private bool _mostrarColumnaKardexConcepto = true;
        [ObservableProperty] private bool _mostrarColumnaKardexImpacto = true;
        [ObservableProperty] private bool _mostrarColumnaKardexMonto = true;
        [ObservableProperty] private bool _mostrarColumnaKardexSaldoCajon = true;
        [ObservableProperty] private bool _mostrarColumnaKardexUsuario = true;

        // Kárdex de movimientos del corte mostrado en el detalle
        public ObservableCollection<DtoMovimientoKardexCaja> KardexCorteDetalle { get; } = new ObservableCollection<DtoMovimientoKardexCaja>();
        
        [ObservableProperty] private string _pestanaModalDetalle = "resumen";

        // Estado de Modales de Arqueo y Confirmación Z
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EsCorteZ), nameof(EsCorteX), nameof(TituloModalArqueo), nameof(SubtituloModalArqueo), nameof(IconoModalArqueo), nameof(MostrarInfoCortePrevio))]
        private string _tipoCorteEnCurso = "X"; // "X" o "Z"

        [ObservableProperty] private string _pinConfirmacionZ = string.Empty;
        [ObservableProperty] private string _errorPinZ = string.Empty;

        // Propiedades de filtrado para el historial de la pestaña combinada de la Caja
        [ObservableProperty] private string _textoBusqueda = string.Empty;
        [ObservableProperty] private string _filtroTipo = "todos";      // todos, final, parcial
        [ObservableProperty] private string _filtroPeriodo = "todos";   // todos, hoy, ayer, 7dias, mes, custom

        /// <summary>
        /// Constructor con inyección de dependencias.
        /// </summary>
        public ModeloVistaCorteCaja(IServicioCaja servicioCaja, IServicioImpresion servicioImpresion, IServicioAuth servicioAuth, IAppSesion sesion, IRepositorioVentaEnEspera? repositorioVentaEnEspera = null, IServicioExportacion? servicioExportacion = null, IServicioNotificacionCambios? notificador = null, IServicioBiometria? servicioBiometria = null)
        {
            _servicioCaja = servicioCaja;
            _servicioImpresion = servicioImpresion;
            _servicioAuth = servicioAuth;
            _sesion = sesion;
            _repositorioVentaEnEspera = repositorioVentaEnEspera;
            _servicioExportacion = servicioExportacion;
            _notificador = notificador;
            _servicioBiometria = servicioBiometria;

            // Without a notifier, nothing outside this view model marks the data stale. Reloads
            // then depend on explicit calls or on a change of user id seen in OnActivarAsync.
            if (_notificador != null)
            {
                // Shift, stock and preference changes only raise the stale flag. The actual reload
                // waits until the view is activated again, instead of reloading while the screen
                // may be hidden.
                _notificador.TurnoCajaModificado += delegate { _requiereRecarga = true; };
                _notificador.StockModificado += delegate { _requiereRecarga = true; };
                _notificador.PreferenciasModificadas += delegate { _requiereRecarga = true; };
                _notificador.SesionUsuarioCambiada += OnSesionUsuarioCambiada;
            }
        }

        /// <summary>
        /// Notifica cambios de enlace de la interfaz gráfica tras un cambio de sesión (NIP verificado o PIN de rescate).
        /// </summary>
        public void NotificarPermisosSesion()
        {
            // The permission and display properties named here are re-read by the bindings only
            // when their names are raised. This must run after every session or load change, or
            // buttons keep the previous user's rights.
            OnPropertyChanged(nameof(PuedeAbrirTurno));
            OnPropertyChanged(nameof(PuedeCerrarTurno));
            OnPropertyChanged(nameof(PuedeRealizarCorteX));
            OnPropertyChanged(nameof(PuedeRealizarCorteZ));
            OnPropertyChanged(nameof(PuedeCorteDirecto));
            OnPropertyChanged(nameof(PuedeRegistrarMovimientosEfectivo));
            OnPropertyChanged(nameof(PuedeVerHistorialTickets));
            OnPropertyChanged(nameof(MostrarBotonAbrirTurno));
            OnPropertyChanged(nameof(MostrarBotonesMovimientoEfectivo));
            OnPropertyChanged(nameof(PuedeVerHistorialCortes));
            OnPropertyChanged(nameof(PuedeVerDetalleCompletoCorte));
            OnPropertyChanged(nameof(MostrarCifrasEnDetalle));
            OnPropertyChanged(nameof(OcultarCifrasEnDetalle));
            OnPropertyChanged(nameof(NoEsCorteCiegas));
            OnPropertyChanged(nameof(EsCorteCiegas));
        }

        private void OnSesionUsuarioCambiada()
        {
            // A session switch during a load or other operation is ignored entirely. The stale
            // flag is not set in that case.
            if (EstaProcesando)
            {
                return;
            }
            _requiereRecarga = true;
            // Forgets the user id of the last load, so the next OnActivarAsync comparison runs
            // against null.
            _usuarioIdUltimaCarga = null;

            // Reseteo de todos los modales a su estado original por seguridad despues del cambio de sesion
            RevelarCifrasDetalleAdmin = false;
            MostrarModalArqueo = false;
            MostrarModalArqueoX = false;
            MostrarModalConfirmacionZ = false;
            MostrarModalDetalleCorte = false;
            // Any counted cash left from the previous user is discarded together with the modals.
            LimpiarConteo();

            // The permission refresh and reload are marshalled to the WPF dispatcher, because this
            // handler may be raised from another thread. When no Application exists, nothing is
            // scheduled.
            System.Windows.Threading.DispatcherObject? dispObj = System.Windows.Application.Current;
            if (dispObj != null)
            {
                dispObj.Dispatcher?.InvokeAsync(async delegate
                {
                    NotificarPermisosSesion();
                    // Reloads only if a first load already happened. Otherwise the view's own
                    // activation performs the initial load.
                    if (_datosCargados)
                    {
                        await CargarTurnoAsync();
                    }
                });
            }
        }

        /// <summary>
        /// Carga asíncrona del turno de caja activo y el historial de cortes.
        /// </summary>
        [RelayCommand]
        public async Task InicializarAsync(bool forzarRecarga = false)
        {
            // Once data has loaded, only an explicit forzarRecarga=true makes this command hit the
            // services again.
            if (_datosCargados && !forzarRecarga)
            {
                // despues de inicializacion, datos obtenidos no necesitan cargarce nuevamente
                return;
            }
            await CargarTurnoAsync();
        }

        /// <inheritdoc />
        public async Task OnActivarAsync()
        {
            // Reloads on first activation, when a notifier event or session change marked the data
            // stale, or when the signed-in user differs from the one used for the last load.
            // Otherwise it just refreshes the permission bindings.
            bool usuarioCambio = _usuarioIdUltimaCarga != _sesion.UsuarioId;
            if (!_datosCargados || _requiereRecarga || usuarioCambio)
            {
                await CargarTurnoAsync();
            }
            else
            {
                NotificarPermisosSesion();
            }
        }

        [ObservableProperty]
        private string _textoEfectivoContado = string.Empty;

        [RelayCommand]
        public async Task CargarTurnoAsync()
        {
            TieneMensaje = false;
            EstaCargando = true;
            EstaProcesando = true;
            try
            {
                // The user id is recorded and the stale flag cleared before the awaits. Any change
                // event that arrives during this load therefore marks the data stale again, and is
                // not lost.
                _usuarioIdUltimaCarga = _sesion.UsuarioId;
                _requiereRecarga = false;

                ResultadoOperacion<bool> configCiegasRes = await _servicioCaja.EsCorteCiegasActivadoAsync();
                // A failed configuration read is treated as blind counting being off.
                EsCorteCiegas = configCiegasRes.IsExito && configCiegasRes.Datos;

                ResultadoOperacion<DtoResumenTurno?> resumenRes = await _servicioCaja.ObtenerResumenTurnoActualAsync();
                if (resumenRes.IsExito && resumenRes.Datos != null)
                {
                    Resumen = resumenRes.Datos;
                    HayTurnoAbierto = true;

                    // Autocalcular inmediatamente el valor 'Efectivo Contado' con el efectivo esperado al cargar el turno
                    CalcularEfectivoContado();

                    // Cargar datos reales del corte actual de kárdex y conciliación y detalle
                    await CargarKardexYConciliacionTurnoAsync();
                }
                else
                {
                    Resumen = null;
                    HayTurnoAbierto = false;
                    // With no open shift, there is no live kardex, so the history tab is preferred
                    // when the user may see it.
                    PestanaCajaActiva = PuedeVerHistorialCortes ? "historial" : "kardex";
                }

                // The history tab is reachable only with the history permission. This guard also
                // covers the open-shift branch, which leaves the previous tab untouched.
                if (!PuedeVerHistorialCortes && PestanaCajaActiva == "historial")
                {
                    PestanaCajaActiva = "kardex";
                }

                NotificarPermisosSesion();
                // History is loaded last, after the permission bindings are refreshed.
                // CargarHistorialAsync checks PuedeVerHistorialCortes itself and clears
                // EstaCargando in its own finally block.
                await CargarHistorialAsync();
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al cargar turno: " + ex.Message, true);
            }
            finally
            {
                // The data is marked as loaded even when loading threw. A later InicializarAsync
                // without forzarRecarga will then not retry, while OnActivarAsync still reloads if
                // the data is stale or the user changed.
                _datosCargados = true;
                EstaCargando = false;
                EstaProcesando = false;
            }
        }

        [RelayCommand]
        private void RegistrarEntrada()
        {
            // Each cash-movement command checks the permission first. It then raises
            // SolicitarModalMovimiento with a movement key ("entrada", "salida" or
            // "retiro_seguridad") that the subscriber uses to open the right modal. With no
            // subscriber, nothing happens.
            if (!PuedeRegistrarMovimientosEfectivo)
            {
                MostrarNotificacion("[AVISO] No cuentas con permiso para registrar movimientos de efectivo.", true);
                return;
            }
            SolicitarModalMovimiento?.Invoke("entrada");
        }

        [RelayCommand]
        private void RegistrarSalida()
        {
            if (!PuedeRegistrarMovimientosEfectivo)
            {
                MostrarNotificacion("[AVISO] No cuentas con permiso para registrar movimientos de efectivo.", true);
                return;
            }
            SolicitarModalMovimiento?.Invoke("salida");
        }

        [RelayCommand]
        private void RegistrarRetiro()
        {
            if (!PuedeRegistrarMovimientosEfectivo)
            {
                MostrarNotificacion("[AVISO] No cuentas con permiso para registrar movimientos de efectivo.", true);
                return;
            }
            SolicitarModalMovimiento?.Invoke("retiro_seguridad");
        }

        [RelayCommand]
        private void AbrirTurno()
        {
            if (!PuedeAbrirTurno)
            {
                MostrarNotificacion("[AVISO] No cuentas con permiso para abrir turnos de caja.", true);
                return;
            }
            // Opening the shift itself is left to whoever handles SolicitarAperturaModalTurno.
            // This method only checks the permission.
            SolicitarAperturaModalTurno?.Invoke();
        }

        private void MostrarNotificacion(string mensaje, bool esError)
        {
            if (esError)
                MostrarError(mensaje);
            else
                MostrarExito(mensaje);

            // EsError is assigned after the message call, so it ends up matching esError for the
            // latest notification.
            EsError = esError;
        }

        [RelayCommand]
        public async Task CargarHistorialAsync()
        {
            // Without permission, both lists and the counter are emptied and the service is never
            // called, so no earlier user's cuts stay visible.
            if (!PuedeVerHistorialCortes)
            {
                _todosLosCortes.Clear();
                HistorialCortes.Clear();
                TotalCortesRegistrados = 0;
                return;
            }

            EstaCargando = true;
            try
            {
                DateTime? fechaInicioUtc = null;
                DateTime? fechaFinUtc = null;

                // Calcular rango temporal en UTC según filtros de periodo locales del cajero
                if (FiltroPeriodo == "hoy")
                {
                    // Each period resolves to a local start and end day, and the InicioUtc and
                    // FinUtc of the returned range are passed to the service. "hoy" uses today for
                    // both ends.
                    var rangoHoy = ManejadorFechasGalneRen.RangoDiaLocalAUtc(DateTime.Today, DateTime.Today);
                    fechaInicioUtc = rangoHoy.InicioUtc;
                    fechaFinUtc = rangoHoy.FinUtc;
                }
                else if (FiltroPeriodo == "ayer")
                {
                    DateTime ayer = DateTime.Today.AddDays(-1);
                    var rangoAyer = ManejadorFechasGalneRen.RangoDiaLocalAUtc(ayer, ayer);
                    fechaInicioUtc = rangoAyer.InicioUtc;
                    fechaFinUtc = rangoAyer.FinUtc;
                }
                else if (FiltroPeriodo == "7dias")
                {
                    // Covers seven calendar days including today. If today is the 10th, the range
                    // runs from the 4th to the 10th.
                    var rango7 = ManejadorFechasGalneRen.RangoDiaLocalAUtc(DateTime.Today.AddDays(-6), DateTime.Today);
                    fechaInicioUtc = rango7.InicioUtc;
                    fechaFinUtc = rango7.FinUtc;
                }
                else if (FiltroPeriodo == "mes")
                {
                    // Runs from the first day of the current month through today. On the 17th,
                    // that is the 1st to the 17th.
                    var inicioMes = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
                    var rangoMes = ManejadorFechasGalneRen.RangoDiaLocalAUtc(inicioMes, DateTime.Today);
                    fechaInicioUtc = rangoMes.InicioUtc;
                    fechaFinUtc = rangoMes.FinUtc;
                }
                else if (FiltroDesde.HasValue && FiltroHasta.HasValue)
                {
                    var rangoCustom = ManejadorFechasGalneRen.RangoDiaLocalAUtc(FiltroDesde.Value, FiltroHasta.Value);
                    fechaInicioUtc = rangoCustom.InicioUtc;
                    fechaFinUtc = rangoCustom.FinUtc;
                }

                ResultadoOperacion<IEnumerable<DtoHistorialCorte>> res = await _servicioCaja.ObtenerHistorialCortesAsync(
                    desde: fechaInicioUtc,
                    hasta: fechaFinUtc);

                // On an unsuccessful result, the master list and the displayed list keep their
                // previous contents and no message is shown.
                if (res.IsExito && res.Datos != null)
                {
                    _todosLosCortes.Clear();
                    _todosLosCortes.AddRange(res.Datos);

                    AplicarFiltrosHistorial();
                }
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al cargar historial: " + ex.Message, true);
            }
            finally
            {
                EstaCargando = false;
            }
        }

        /// <summary>
        /// Filtra la lista maestra del historial en memoria para efectos de búsqueda rápida y clasificación local de la caja.
        /// </summary>
        public void AplicarFiltrosHistorial()
        {
            // The filters are always applied to the full master list, never to the currently
            // displayed subset, so loosening a filter brings rows back without a reload.
            var filtrados = FiltrarHistorialMemoria(_todosLosCortes, TextoBusqueda, FiltroTipo);
            HistorialCortes.ReemplazarTodo(filtrados);
            // The count reflects the filtered rows, not everything the service returned.
            TotalCortesRegistrados = HistorialCortes.Count;
            OnPropertyChanged(nameof(TieneCortesEnHistorial));
            OnPropertyChanged(nameof(NoTieneCortesEnHistorial));
        }

        /// <summary>
        /// Filtra la lista maestra de cortes en memoria procesando filtros nativos por tipo y búsqueda dinámica textual (Regla 005).
        /// Soporta tokenización orgánica para búsquedas compuestas con espacios.
        /// </summary>
        private static List<DtoHistorialCorte> FiltrarHistorialMemoria(
            IEnumerable<DtoHistorialCorte> origen,
            string busqueda,
            string filtroTipo)
        {
            var lista = origen;

            // Aplicar filtro de tipo de corte
            if (string.Equals(filtroTipo, TipoCorte.Final.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                lista = lista.Where(c => c.EsCorteZ);
            }
            else if (string.Equals(filtroTipo, TipoCorte.Parcial.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
            {
                lista = lista.Where(c => !c.EsCorteZ);
            }

            // Aplicar filtro de texto de búsqueda dinámica (Regla 005)
            if (!string.IsNullOrWhiteSpace(busqueda))
            {
                // The search text goes through the same normalisation and lowercasing as the
                // fields below, which keeps the ordinal comparisons consistent.
                string termino = NormalizadorTextoGalneRen.NormalizarParaBusqueda(busqueda.Trim()).ToLowerInvariant();
                string[] tokens = termino.Split(' ', StringSplitOptions.RemoveEmptyEntries);

                if (tokens.Length > 0)
                {
                    // Each token may match a different field. For example, "caja2 efectivo" keeps
                    // a cut whose box name contains "caja2" and whose notes contain "efectivo". A
                    // cut is dropped as soon as one token matches nowhere.
                    lista = lista.Where(c =>
                    {
                        string folioNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(c.Folio ?? string.Empty).ToLowerInvariant();
                        string usuNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(c.UsuarioNombre ?? string.Empty).ToLowerInvariant();
                        string cajaNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(c.CajaNombre ?? string.Empty).ToLowerInvariant();
                        string obsNorm = NormalizadorTextoGalneRen.NormalizarParaBusqueda(c.Observaciones ?? string.Empty).ToLowerInvariant();
                        // The closing time is matched as formatted text and is not normalised, so
                        // a token such as a day and month in dd/MM form can find cuts by date.
                        string fechaStr = c.CerradoEn.ToString("dd/MM/yyyy HH:mm");

                        // Comprobar que TODOS los tokens coincidan en algún campo de búsqueda
                        return tokens.All(tok =>
                            folioNorm.Contains(tok, StringComparison.Ordinal) ||
                            usuNorm.Contains(tok, StringComparison.Ordinal) ||
                            cajaNorm.Contains(tok, StringComparison.Ordinal) ||
                            obsNorm.Contains(tok, StringComparison.Ordinal) ||
                            fechaStr.Contains(tok, StringComparison.Ordinal));
                    });
                }
            }

            // The Where clauses are deferred until this point. ToList runs them once and hands
            // back a new list that HistorialCortes copies in.
            return lista.ToList();
        }

        [RelayCommand]
        private async Task ReimprimirCorteAsync(DtoHistorialCorte corte)
        {
            // A null row (for example from an empty command parameter) is ignored.
            if (corte == null) return;

            EstaProcesando = true;
            try
            {
                // 'ObtenerCorteParaReimpresionAsync' devuelve un 'DtoCorteImpresion'
                ResultadoOperacion<DtoCorteImpresion> res = await _servicioCaja.ObtenerCorteParaReimpresionAsync(corte.CorteId);

                if (res.IsExito && res.Datos != null)
                {
                    // Printing runs on a background task that is not awaited. EstaProcesando
                    // covers only the data fetch, the success message appears before printing
                    // ends, and printer exceptions are swallowed.
                    _ = Task.Run(async () =>
                    {
                        try { await _servicioImpresion.ImprimirTicketCorteAsync(res.Datos); }
                        catch { /* No bloqueante */ }
                    });
                    MostrarNotificacion($"[OK] Re-imprimiendo ticket de {corte.TipoEtiqueta} (Folio: {corte.Folio}).", false);
                }
                else
                {
                    MostrarNotificacion("No se pudo obtener datos para reimprimir: " + res.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al reimprimir comprobante: " + ex.Message, true);
            }
            finally
            {
                EstaProcesando = false;
            }
        }

        [RelayCommand]
        private void AlternarRevelarCifrasDetalle()
        {
            RevelarCifrasDetalleAdmin = !RevelarCifrasDetalleAdmin;
        }

        [RelayCommand]
        public async Task VerDetalleCorteAsync(DtoHistorialCorte corte)
        {
            if (corte == null) return;

            // Al abrir un corte pasado, restablecemos la revelación de cifras para resguardar integridad financiera
            RevelarCifrasDetalleAdmin = false;

            EstaProcesando = true;
            try
            {
                ResultadoOperacion<DtoCorteImpresion> res = await _servicioCaja.ObtenerCorteParaReimpresionAsync(corte.CorteId);

                if (res.IsExito && res.Datos != null)
                {
                    CorteDetalle = res.Datos;
                    PestanaModalDetalle = "resumen";

                    // Cargar también el Kárdex de movimientos del corte
                    await CargarKardexCorteDetalleAsync(corte.CorteId);

                    MostrarModalDetalleCorte = true;
                }
                else
                {
                    MostrarNotificacion("No se pudo obtener el detalle del corte: " + res.Mensaje, true);
                }
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al cargar detalle: " + ex.Message, true);
            }
            finally
            {
                EstaProcesando = false;
            }
        }

        [RelayCommand]
        private void CerrarModalDetalleCorte()
        {
            // Clears all detail state and the reveal flag, so the next cut that opens never
            // briefly shows the previous one's data.
            MostrarModalDetalleCorte = false;
            CorteDetalle = null;
            KardexCorteDetalle.Clear();
            ConciliacionCorteDetalle = null;
            RevelarCifrasDetalleAdmin = false;
        }

        [RelayCommand]
        private async Task ReimprimirCorteDesdeDetalleAsync()
        {
            if (CorteDetalle == null) return;

            EstaProcesando = true;
            try
            {
                // Unlike ReimprimirCorteAsync, this awaits the print, so EstaProcesando stays set
                // until printing ends. Print exceptions are still swallowed, so the success
                // message appears even if printing failed.
                await Task.Run(async () =>
                {
                    try { await _servicioImpresion.ImprimirTicketCorteAsync(CorteDetalle); }
                    catch { /* No bloqueante */ }
                });
                MostrarNotificacion($"[OK] Re-imprimiendo ticket de {CorteDetalle.Folio}.", false);
            }
            catch (Exception ex)
            {
                MostrarNotificacion("Error al reimprimir comprobante: " + ex.Message, true);
            }
            finally
            {
                EstaProcesando = false;
            }
        }
    }
}
