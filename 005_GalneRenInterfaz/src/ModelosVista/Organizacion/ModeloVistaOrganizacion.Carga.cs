/*
 * Declares the bindable state of the organization screen and drives how it is loaded. That state
 * covers fingerprints, cash registers and their peripherals, licence and plan metrics, ticket and
 * fiscal data, roles, branches and users. The constructor stores the injected services, resolves
 * the terminal hardware id and subscribes to change events that only set `_requiereRecarga`.
 * `OnActivarAsync` refreshes the permission-driven properties, corrects the selected tab, then
 * either loads everything through `InicializarAsync` or just refreshes the cash-register list.
 * `CargarDatosAsync` loads in a fixed order: the UI preference, business data, branches, terminal
 * assignment, column preferences, users and roles, with licence metrics recomputed around them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Seguridad;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    // --- HUELLAS ---
    public ObservableCollection<DtoPlantillaHuella> HuellasUsuario { get; } = new();
    /// <summary>
    /// `readonly` only fixes the reference, so the list itself can still be filled and cleared.
    /// Being a plain `List`, changes to it raise no UI notifications, unlike `HuellasUsuario`.
    /// </summary>
    private readonly List<HuellaPendienteNuevoUsuario> _huellasPendientesNuevo = new();

    // Sugerencias guiadas para dejar registrados dedos extra de respaldo
    public IReadOnlyList<OpcionDedoMano> DedosDisponibles { get; } = new List<OpcionDedoMano>
    {
        new OpcionDedoMano(DedoMano.IndiceDerecho, "Índice Derecho (Recomendado)"),
        new OpcionDedoMano(DedoMano.PulgarDerecho, "Pulgar Derecho (Respaldo)"),
        new OpcionDedoMano(DedoMano.IndiceIzquierdo, "Índice Izquierdo"),
        new OpcionDedoMano(DedoMano.PulgarIzquierdo, "Pulgar Izquierdo"),
        new OpcionDedoMano(DedoMano.MedioDerecho, "Medio Derecho"),
        new OpcionDedoMano(DedoMano.MedioIzquierdo, "Medio Izquierdo"),
        new OpcionDedoMano(DedoMano.AnularDerecho, "Anular Derecho"),
        new OpcionDedoMano(DedoMano.AnularIzquierdo, "Anular Izquierdo"),
        new OpcionDedoMano(DedoMano.MeniqueDerecho, "Meñique Derecho"),
        new OpcionDedoMano(DedoMano.MeniqueIzquierdo, "Meñique Izquierdo")
    };

    /// <summary>
    /// Each `[ObservableProperty]` field generates a public property of the same name without the
    /// underscore, raising change notifications. The initial strings are what the enrolment panel
    /// shows before anything assigns them.
    /// </summary>
    [ObservableProperty] private string _aliasDedoEnrolamiento = "Dedo Principal";
    [ObservableProperty] private string _instruccionEnrolamiento = "Coloca tu dedo en el lector óptico cuando estés listo.";
    [ObservableProperty] private string _mensajeEstadoEnrolamiento = string.Empty;
    /// <summary>
    /// Holds one raw byte array per captured sample of the same finger.
    /// </summary>
    private readonly List<byte[]> _muestrasEnrolamiento = new();

    // --- CAJAS (TERMINALES DE COBRO) ---
    public ObservableCollection<Caja> Cajas { get; } = new();
    /// <summary>
    /// Plain list beside the bound `Cajas` collection, so changes here are invisible to bindings
    /// until copied into `Cajas`.
    /// </summary>
    private readonly List<Caja> _todasCajas = new();

    [ObservableProperty] private string _textoBusquedaCaja = string.Empty;
    /// <summary>
    /// The status filter is a string that starts as "activas", the same starting value used by the
    /// branch and user status filters.
    /// </summary>
    [ObservableProperty] private string _filtroEstadoCajas = "activas";
    [ObservableProperty] private ObservableCollection<Sucursal> _sucursalesFiltroCajas = new();

    // Configuración de la terminal actual
    [ObservableProperty] private string _sucursalTerminalId = string.Empty;
    /// <summary>
    /// Together with `SucursalTerminalId`, this identifies which branch and cash register the
    /// current machine is assigned to. Empty means no assignment yet, matching the "Sin asignar"
    /// default text below.
    /// </summary>
    [ObservableProperty] private string _cajaTerminalId = string.Empty;
    [ObservableProperty] private string _estacionAsignadaTexto = "Sin asignar";

    // Preferencias de Columnas en Cajas
    [ObservableProperty] private bool _mostrarColumnaImpresoraCaja = true;
    /// <summary>
    /// The three column flags start visible. `CargarPreferenciasColumnasCajasAsync` runs during
    /// `CargarDatosAsync` and may replace these defaults.
    /// </summary>
    [ObservableProperty] private bool _mostrarColumnaBasculaCaja = true;
    [ObservableProperty] private bool _mostrarColumnaCajonCaja = true;

    // --- FORMULARIO DE CAJA ---
    [ObservableProperty] private string _formCajaId = string.Empty;
    [ObservableProperty] private string _formCajaNombre = string.Empty;
    [ObservableProperty] private string _formCajaPrefijo = string.Empty;
    /// <summary>
    /// The register sequence number starts at 1 for a new, empty form.
    /// </summary>
    [ObservableProperty] private int _formCajaSecuencial = 1;
    [ObservableProperty] private string _formCajaSucursalId = string.Empty;

    // Métricas del dashboard
    [ObservableProperty] private string _planNombre = string.Empty;
    [ObservableProperty] private string _subtextoPlanActivo = string.Empty;
    [ObservableProperty] private string _metricaSucursales = string.Empty;
    [ObservableProperty] private string _metricaCajas = string.Empty;
    [ObservableProperty] private string _etiquetaTarjetaCajas = "CAJAS REGISTRADAS";
    /// <summary>
    /// These card texts are only initial values until `ActualizarMetricasLicencia`, which the
    /// constructor already calls, sets the metrics.
    /// </summary>
    [ObservableProperty] private string _modalidadCajasTexto = "Monocaja";
    [ObservableProperty] private string _metricaUsuarios = string.Empty;

    // Soporte vigente
    [ObservableProperty] private string _soporteVigenteTexto = "Vigente";
    [ObservableProperty] private string _detalleSoporteTexto = string.Empty;
    /// <summary>
    /// Starts as true so the support card shows as current until licence metrics say otherwise.
    /// </summary>
    [ObservableProperty] private bool _soporteEsVigente = true;

    // Métricas de licencia
    [ObservableProperty] private string _hardwareIdTerminal = string.Empty;
    [ObservableProperty] private string _estadoLicenciaTexto = "Activa";
    [ObservableProperty] private string _vigenciaLicenciaTexto = "Perpetua";
    /// <summary>
    /// `CajaAutorizadaTexto` is text rather than a number, so it can be bound directly to a label.
    /// </summary>
    [ObservableProperty] private string _cajaAutorizadaTexto = "1";
    [ObservableProperty] private string _addonsActivosTexto = string.Empty;

    // Flujo para ingresar una clave nueva por UI
    [ObservableProperty] private string _claveLicenciaInput = string.Empty;
    [ObservableProperty] private string _mensajeResultadoActivacion = string.Empty;

    // Trial info
    [ObservableProperty] private int _maxTicketsPrueba = 500;
    [ObservableProperty] private string _fechaExpiracionPruebaTexto = string.Empty;

    // Fingerprint hardware
    [ObservableProperty] private string _nombreEquipoFisico = Environment.MachineName;
    [ObservableProperty] private string _usuarioWindowsFisico = Environment.UserName;

    // --- SECCIÓN: CONFIGURACIÓN DEL TICKET Y FISCAL ---
    [ObservableProperty] private string _negocioNombre = string.Empty;
    [ObservableProperty] private string _negocioRazonSocial = string.Empty;
    [ObservableProperty] private string _negocioRfc = string.Empty;
    [ObservableProperty] private string _negocioCodigoPostal = string.Empty;
    /// <summary>
    /// The fiscal regime default is kept as a string, not a number.
    /// </summary>
    [ObservableProperty] private string _negocioRegimenFiscal = "612"; 
    [ObservableProperty] private string _negocioGiro = "general";
    [ObservableProperty] private string _negocioTelefono = string.Empty;
    [ObservableProperty] private string _negocioDireccion = string.Empty;
    /// <summary>
    /// Setting the logo path also raises a change for `TieneLogo`, so anything bound to that
    /// computed property re-evaluates without being notified separately.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TieneLogo))] private string _negocioLogoPath = string.Empty;
    [ObservableProperty] private string _ticketMensajePie = "!Gracias por su compra!";
    [ObservableProperty] private string _formCajaImpresoraNombre = string.Empty;
    /// <summary>
    /// The paper width is a text value such as "80mm", not a numeric width.
    /// </summary>
    [ObservableProperty] private string _formCajaImpresoraAncho = "80mm";
    public ObservableCollection<string> ImpresorasDisponibles { get; } = new();

    // --- SECCIÓN: PERIFÉRICOS DE LA CAJA ---
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FormCajaBasculaEsSerial)), NotifyPropertyChangedFor(nameof(FormCajaBasculaEsActiva)), NotifyPropertyChangedFor(nameof(PuedeProbarBascula))]
    private string _formCajaBasculaTipo = "Ninguna";
    [ObservableProperty] private string _formCajaBasculaMarca = "Torrey";
    [ObservableProperty] private string _formCajaBasculaPuertoCom = "COM1";
    /// <summary>
    /// 9600 is one of the entries in `BaudiosDisponibles`, so a selector bound to that list starts
    /// on a valid item.
    /// </summary>
    [ObservableProperty] private int _formCajaBasculaBaudios = 9600;
    [ObservableProperty] private string _resultadoPruebaBascula = string.Empty;
    public ObservableCollection<string> PuertosComDisponibles { get; } = new();
    /// <summary>
    /// "Ninguna" is the default scale type above. Changing the type also raises changes for
    /// `FormCajaBasculaEsSerial`, `FormCajaBasculaEsActiva` and `PuedeProbarBascula`, which are
    /// derived from it.
    /// </summary>
    public ObservableCollection<string> TiposBasculaDisponibles { get; } = new() { "Ninguna", "SerialCOM", "Simulador" };
    public ObservableCollection<string> MarcasBasculaDisponibles { get; } = new() { "Torrey", "Rhino", "CAS", "Systel", "MettlerToledo", "Ohaus", "Dibal", "Generica" };
    public ObservableCollection<int> BaudiosDisponibles { get; } = new() { 2400, 4800, 9600, 19200, 38400, 115200 };
    [ObservableProperty] private bool _formCajaCajonHabilitado = true;
    /// <summary>
    /// "PorImpresora" is the first of the two values listed in `ModosCajonDisponibles`.
    /// </summary>
    [ObservableProperty] private string _formCajaCajonModo = "PorImpresora";
    [ObservableProperty] private bool _formCajaCajonSoloEfectivo = true;
    public ObservableCollection<string> ModosCajonDisponibles { get; } = new() { "PorImpresora", "SerialDirecto" };

    // --- VINCULACIÓN DE DISPOSITIVO FÍSICO DE LICENCIAS ---
    [ObservableProperty] private string _formCajaEquipoVinculadoInfo = "Sin computadora física vinculada actualmente.";
    /// <summary>
    /// These fields hold the data of the physical computer linked to the register being edited. The
    /// info text above is what the form shows when none is linked.
    /// </summary>
    [ObservableProperty] private string _formCajaHwid = string.Empty;
    [ObservableProperty] private string _formCajaNombreEquipo = string.Empty;
    [ObservableProperty] private string _formCajaLicenciaToken = string.Empty;

    // --- ROLES Y PERMISOS ---
    public ObservableCollection<Rol> Roles { get; } = new();
    /// <summary>
    /// `PermisosAgrupados` and `RolesParaReasignacion` are get-only collections, so they are
    /// changed in place and never replaced.
    /// </summary>
    public ObservableCollection<PermisoGrupoModel> PermisosAgrupados { get; } = new();
    public ObservableCollection<Rol> RolesParaReasignacion { get; } = new();
    [ObservableProperty] private string _formRolId = string.Empty;
    [ObservableProperty] private string _formRolClave = string.Empty;
    [ObservableProperty] private string _formRolNombre = string.Empty;
    [ObservableProperty] private string _formRolDescripcion = string.Empty;
    [ObservableProperty] private bool _formRolActivo = true;
    [ObservableProperty] private string _mensajeAdvertenciaEliminarRol = string.Empty;
    /// <summary>
    /// Plain backing list for roles, separate from the bound `Roles` collection.
    /// </summary>
    private readonly List<Rol> _todosRoles = new();
    [ObservableProperty] private string _textoBusquedaRol = string.Empty;

    /// <summary>
    /// A fixed array of three role keys. The user form's default role "cajero" is one of them.
    /// </summary>
    public IReadOnlyList<string> RolesDisponibles { get; } = new[] { "admin", "cajero", "inventarista" };

    // Lista de perfiles predeterminados de fábrica
    public ObservableCollection<DtoRolInfo> RolesDisponiblesInfo { get; } = new(DtoRolInfo.ObtenerRolesPredeterminados());

    // --- SUCURSALES ---
    public ObservableCollection<Sucursal> Sucursales { get; } = new();
    /// <summary>
    /// Plain backing list for branches, separate from the bound `Sucursales` collection.
    /// </summary>
    private readonly List<Sucursal> _todasSucursales = new();
    [ObservableProperty] private string _textoBusquedaSucursal = string.Empty;
    [ObservableProperty] private string _filtroEstadoSucursales = "activas"; // "activas" | "inactivas"
    [ObservableProperty] private string _formSucursalId = string.Empty;
    [ObservableProperty] private string _formSucursalNombre = string.Empty;
    [ObservableProperty] private string _formSucursalPrefijo = string.Empty;
    [ObservableProperty] private string _formSucursalDireccion = string.Empty;
    [ObservableProperty] private string _formSucursalTelefono = string.Empty;

    // Panel de reglas de precios replicados de lista universal
    [ObservableProperty] private ObservableCollection<ListaPrecio> _listasPreciosDisponibles = new();
    [ObservableProperty] private bool _formReplicarPrecios = true;
    [ObservableProperty] private ObservableCollection<Sucursal> _sucursalesParaReplicar = new();
    /// <summary>
    /// Creating an initial register with a new branch defaults to on, as does replicating prices.
    /// </summary>
    [ObservableProperty] private bool _formSucursalCrearCajaInicial = true;
    [ObservableProperty] private string _mensajeExplicativoReplicacion = string.Empty;

    // --- DETALLE DE SUCURSAL ---
    [ObservableProperty] private ObservableCollection<Caja> _cajasDetalleSucursal = new();
    [ObservableProperty] private ObservableCollection<Usuario> _usuariosDetalleSucursal = new();

    // --- USUARIOS ---
    public ObservableCollection<Usuario> Usuarios { get; } = new();
    /// <summary>
    /// Plain backing list for users, separate from the bound `Usuarios` collection.
    /// </summary>
    private readonly List<Usuario> _todosUsuarios = new();

    [ObservableProperty] private string _textoBusquedaUsuario = string.Empty;
    [ObservableProperty] private string _filtroEstadoUsuarios = "activas";

    [ObservableProperty] private string _formUsuarioId = string.Empty;
    [ObservableProperty] private string _formUsuarioNombre = string.Empty;
    [ObservableProperty] private string _formUsuarioUsername = string.Empty;
    /// <summary>
    /// Password and PIN are held as ordinary bindable strings while the user form is open.
    /// </summary>
    [ObservableProperty] private string _formUsuarioPassword = string.Empty;
    [ObservableProperty] private string _formUsuarioPin = string.Empty;
    [ObservableProperty] private string _formUsuarioRol = "cajero";
    [ObservableProperty] private ObservableCollection<Sucursal> _sucursalesParaUsuario = new();
    /// <summary>
    /// Get-only, unlike `SucursalesParaUsuario` above, so it is refilled in place.
    /// </summary>
    public ObservableCollection<ItemSucursalSeleccionUsuario> SucursalesSeleccionablesUsuario { get; } = new();
    [ObservableProperty] private bool _formUsuarioActivo = true;

    /// <summary>
    /// The first five dependencies are required. Every later one defaults to null, so any member
    /// using them has to cope with the service being absent.
    /// </summary>
    public ModeloVistaOrganizacion(
        IRepositorioNegocio repositorioNegocio,
        IRepositorioUsuario repositorioUsuario,
        IServicioLicencia servicioLicencia,
        IRepositorioPreferencias repositorioPreferencias,
        IAppSesion sesion,
        IRepositorioRol? repositorioRol = null,
        IServicioConfiguracionPerifericos? servicioConfiguracionPerifericos = null,
        IServicioImpresion? servicioImpresion = null,
        IServicioBascula? servicioBascula = null,
        IServicioCajonDinero? servicioCajonDinero = null,
        IServicioCaja? servicioCaja = null,
        IServicioEstadoConexion? servicioEstado = null,
        IServicioSincronizacionLan? servicioSincronizacionLan = null,
        IServicioNotificacionCambios? notificador = null,
        IRepositorioListasPrecio? repositorioListas = null,
        IServicioBiometria? servicioBiometria = null)
    {
        _repositorioNegocio = repositorioNegocio;
        _repositorioUsuario = repositorioUsuario;
        _servicioLicencia = servicioLicencia;
        _repositorioPreferencias = repositorioPreferencias;
        _sesion = sesion;
        _repositorioRol = repositorioRol;
        _servicioConfiguracionPerifericos = servicioConfiguracionPerifericos;
        _servicioImpresion = servicioImpresion;
        _servicioBascula = servicioBascula;
        _servicioCajonDinero = servicioCajonDinero;
        _servicioCaja = servicioCaja;
        _servicioEstado = servicioEstado;
        _servicioSincronizacionLan = servicioSincronizacionLan;
        _notificador = notificador;
        _repositorioListas = repositorioListas;
        _servicioBiometria = servicioBiometria;

        TituloModulo = "Mi Negocio y Organización";
        SubtituloModulo = "Gestione los datos del negocio, sucursales, terminales de cobro y equipo de trabajo";

        // Takes the hardware id from the licence service. It falls back to `GeneradorHardwareId`
        // only when that value is null, empty or whitespace.
        HardwareIdTerminal = _servicioLicencia.HardwareIdActual;
        if (string.IsNullOrWhiteSpace(HardwareIdTerminal))
        {
            HardwareIdTerminal = GeneradorHardwareId.ObtenerHardwareId();
        }

        if (_notificador != null)
        {
            // The handlers only raise `_requiereRecarga`; the reload itself waits until the next
            // `OnActivarAsync`. The lambdas capture this instance, so the notifier keeps it
            // referenced while subscribed.
            _notificador.SucursalGlobalCambiada += _ => _requiereRecarga = true;
            _notificador.PreferenciasModificadas += () => _requiereRecarga = true;
            _notificador.SucursalesModificadas += () => _requiereRecarga = true;
        }

        // Runs once here so the licence fields have values before any data load.
        ActualizarMetricasLicencia();
    }

    /// <summary>
    /// Skips the load once data is loaded, unless `forzarRecarga` is true.
    /// </summary>
    [RelayCommand]
    public async Task InicializarAsync(bool forzarRecarga = false)
    {
        if (_datosCargados && !forzarRecarga) return;

        // `_datosCargados` is set only after the await returns. If `CargarDatosAsync` throws, the
        // flag stays false and the next activation tries again.
        await CargarDatosAsync();
        _datosCargados = true;
    }

    /// <summary>
    /// Called each time the view becomes active.
    /// </summary>
    public async Task OnActivarAsync()
    {
        // Notificar a la UI para que refresque los IsEnabled de las secciones
        OnPropertyChanged(nameof(PuedeAdministrarSucursalesCajas));
        // These permission properties are computed, so they get no automatic notifications and are
        // raised by hand on every activation.
        OnPropertyChanged(nameof(PuedeAdministrarUsuarios));
        OnPropertyChanged(nameof(PuedeAdministrarRoles));
        OnPropertyChanged(nameof(PuedeAdministrarLicencia));

        // Validar fallback de pestaña
        AsegurarPestanaPermitida();

        // Licence metrics are refreshed on every activation, whether or not data is reloaded.
        ActualizarMetricasLicencia();

        // First activation: `_datosCargados` is false, so `InicializarAsync(false)` loads. After a
        // notifier event, `_requiereRecarga` is true, so `InicializarAsync(true)` gets past the
        // loaded guard. The flag is reset after the await.
        if (!_datosCargados || _requiereRecarga)
        {
            await InicializarAsync(forzarRecarga: _requiereRecarga);
            _requiereRecarga = false;
        }
        else
        {
            // With data already current, only tab 2 refreshes, reloading the registers for the
            // selected branch filter. The call is not awaited here, so activation returns before
            // it finishes.
            if (IndicePestana == 2)
            {
                // The null-conditional passes null when no branch filter is selected.
                CargarCajasPorSucursalAsync(SucursalFiltroCajasSeleccionada?.SucursalId);
            }
        }
    }

    /// <summary>
    /// Keeps `IndicePestana` on a tab the session may use.
    /// </summary>
    private void AsegurarPestanaPermitida()
    {
        // Tabs 0 to 2 share the branches and registers permission. Any index outside 0 to 5 counts
        // as invalid.
        bool esValida = IndicePestana switch
        {
            0 or 1 or 2 => PuedeAdministrarSucursalesCajas,
            3 => PuedeAdministrarUsuarios,
            4 => PuedeAdministrarRoles,
            5 => PuedeAdministrarLicencia,
            _ => false
        };

        if (!esValida)
        {
            // Fallback goes in a fixed priority order. Example: sitting on tab 3 without user
            // rights, but with branch rights, moves to 0. With none of the four permissions, the
            // index stays unchanged.
            if (PuedeAdministrarSucursalesCajas) IndicePestana = 0;
            else if (PuedeAdministrarUsuarios) IndicePestana = 3;
            else if (PuedeAdministrarRoles) IndicePestana = 4;
            else if (PuedeAdministrarLicencia) IndicePestana = 5;
        }
    }

    /// <summary>
    /// Manual reload command. The `EstaCargando` guard keeps a second call from overlapping one in
    /// progress, and `finally` always clears the flag.
    /// </summary>
    [RelayCommand]
    public async Task RecargarTodoAsync()
    {
        if (EstaCargando) return;
        EstaCargando = true;
        try
        {
            await CargarDatosAsync();
            ActualizarMetricasLicencia();
            // The success message appears only when the load and the metrics update completed
            // without an exception.
            MostrarExito("[OK] Información de organización actualizada.");
        }
        catch (Exception ex)
        {
            MostrarError($"Error al actualizar: {ex.Message}");
        }
        finally
        {
            EstaCargando = false;
        }
    }

    [RelayCommand]
    public void AlternarTextoAcciones()
    {
        // Only flips the in-memory flag.
        MostrarTextoAcciones = !MostrarTextoAcciones;
    }

    /// <summary>
    /// Stores the flag as "1" or "0" under a per-business preference key. It writes nothing when
    /// the session has no business id. Any exception is swallowed, so a failed save does not
    /// interrupt the UI.
    /// </summary>
    private async Task GuardarPreferenciaTextoAccionesAsync(bool valor)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
            {
                await _repositorioPreferencias!.GuardarPreferenciaAsync(
                    _sesion.NegocioId,
                    "ui.organizacion.mostrar_texto_acciones",
                    valor ? "1" : "0");
            }
        }
        catch { }
    }

    /// <summary>
    /// Licence metrics are computed both before and after the load, so they are set even if the
    /// body fails early.
    /// </summary>
    [RelayCommand]
    public async Task CargarDatosAsync()
    {
        ActualizarMetricasLicencia();

        // The whole sequence runs inside `EjecutarSeguroAsync` with a generic error message.
        await EjecutarSeguroAsync(async () =>
        {
            // Cargar preferencia de mostrar texto
            if (!string.IsNullOrWhiteSpace(_sesion.NegocioId))
            {
                try
                {
                    // A null result keeps the current setting. Any stored value other than "1"
                    // turns the action text off. A read failure is ignored and the load continues.
                    var val = await _repositorioPreferencias!.ObtenerPreferenciaAsync(_sesion.NegocioId, "ui.organizacion.mostrar_texto_acciones");
                    if (val != null)
                    {
                        MostrarTextoAcciones = val == "1";
                    }
                }
                catch { }
            }

            // 1. Cargar datos del negocio (Principal)
            await CargarDatosNegocioAsync();

            // 2. Cargar sucursales
            await CargarSucursalesAsync();

            // 3. Cargar los datos de la terminal actual
            await CargarAsignacionTerminalAsync();

            // 3b. Cargar preferencias de columnas de cajas
            await CargarPreferenciasColumnasCajasAsync();

            // 4. Usuarios y roles del equipo
            await CargarUsuariosAsync();

            // Roles load after users, in the last step before the final licence refresh.
            await CargarRolesAsync();

            // 5. Actualizar restricciones/licencia del plan comercial
            ActualizarMetricasLicencia();

        }, "Ocurrió un error al procesar la solicitud");
    }
}
