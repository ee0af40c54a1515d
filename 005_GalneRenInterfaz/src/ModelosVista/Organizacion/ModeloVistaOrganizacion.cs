/*
 * This part of a partial view model holds the observable state for an organization screen:
 * fingerprint enrollment, cash registers, branches, roles, users and license or trial counters. It
 * also holds the repositories and services the screen uses. Each field marked [ObservableProperty]
 * is turned by the CommunityToolkit source generator into a public property that raises change
 * notifications for bindings. The only logic here is two read-only derived properties and the
 * routines that clear or reload a user's fingerprint list through the biometrics service.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Nullable because no finger option is selected until the user picks one.
    /// </summary>
    [ObservableProperty] private OpcionDedoMano? _dedoSeleccionadoOpcion;

    [ObservableProperty]
    private bool _modalEnrolamientoHuellaVisible;

    [ObservableProperty]
    private int _pasoEnrolamientoActual;

    /// <summary>
    /// Changing the capture flag also raises a notification for PuedeSeleccionarDedo, because that
    /// property is computed from this field and has no backing field of its own to notify.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeSeleccionarDedo))]
    private bool _estaCapturandoMuestraHuella;

    [ObservableProperty]
    private bool _paso1Completado;

    [ObservableProperty]
    private bool _paso2Completado;

    [ObservableProperty]
    private bool _paso3Completado;

    [ObservableProperty]
    private bool _paso4Completado;

    [ObservableProperty]
    private bool _enrolamientoExitoso;

    private CancellationTokenSource? _ctsEnrolamiento;

    /// <summary>
    /// Computed on every read as the inverse of the capture flag, so finger selection is allowed
    /// only while no sample is being captured.
    /// </summary>
    public bool PuedeSeleccionarDedo
    {
        get => !EstaCapturandoMuestraHuella;
    }

    /// <summary>
    /// Recomputed on every read from FormUsuarioNombre. A name of "  admin " gives "Registrando
    /// huella para: admin" after trimming. A null, empty or whitespace-only name falls back to the
    /// generic text.
    /// </summary>
    public string SubtituloModalEnrolamientoHuella
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(FormUsuarioNombre))
                return $"Registrando huella para: {FormUsuarioNombre.Trim()}";
            return "Asocia muestras dactilares para inicio de sesión y autorizaciones";
        }
    }
    [ObservableProperty]
    private int _totalCajas;

    /// <summary>
    /// The null! initializer only silences the nullable warning. The field still starts out null at
    /// runtime despite its non-nullable type.
    /// </summary>
    [ObservableProperty]
    private Sucursal _sucursalFiltroCajasSeleccionada = null!;

    [ObservableProperty]
    private Caja? _cajaSeleccionada;

    [ObservableProperty]
    private bool _mostrarColumnaPrefijoCaja;

    [ObservableProperty]
    private bool _mostrarColumnaSecuencialCaja;

    [ObservableProperty]
    private bool _noHayCajas;

    [ObservableProperty]
    private bool _modalCajaVisible;

    [ObservableProperty]
    private bool _esEdicionCaja;

    [ObservableProperty]
    private bool _estaCargandoCajas;

    /// <summary>
    /// These are readonly, so they can only be assigned in a constructor or initializer and keep
    /// the same instances for the view model's lifetime.
    /// </summary>
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IRepositorioUsuario _repositorioUsuario;
    private readonly IServicioLicencia _servicioLicencia;
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    private readonly IAppSesion _sesion;
    private readonly IRepositorioRol _repositorioRol;
    private readonly IServicioConfiguracionPerifericos _servicioConfiguracionPerifericos;
    private readonly IServicioImpresion _servicioImpresion;
    private readonly IServicioBascula _servicioBascula;
    private readonly IServicioCajonDinero _servicioCajonDinero;
    private readonly IServicioCaja _servicioCaja;
    private readonly IServicioEstadoConexion _servicioEstado;
    private readonly IServicioSincronizacionLan _servicioSincronizacionLan;
    private readonly IServicioNotificacionCambios _notificador;
    private readonly IRepositorioListasPrecio _repositorioListas;
    private readonly IServicioBiometria _servicioBiometria;

    /// <summary>Pestaña seleccionada en Organización.</summary>
    [ObservableProperty]
    private int _indicePestana;

    /// <summary>Solo <c>true</c> tras completar <see cref="CargarDatosAsync"/> sin errores (recargas al activar la vista).</summary>
    private bool _datosCargados;
    private bool _requiereRecarga;
    [ObservableProperty] private bool _mostrarTextoAcciones;

    [ObservableProperty]
    private int _maxSucursales;

    [ObservableProperty]
    private int _sucursalesUsadas;

    [ObservableProperty]
    private int _maxCajas;

    [ObservableProperty]
    private int _cajasUsadas;

    /// <summary>Licencia de un solo punto de venta (varias cajas del mismo equipo).</summary>
    [ObservableProperty]
    private bool _esMonocaja;

    /// <summary>Licencia con múltiples puntos de venta (varios equipos).</summary>
    [ObservableProperty]
    private bool _esMulticaja;

    /// <summary>Caja secundaria cuando ya existe otra caja activa en ese mismo equipo (necesita SecondaryCashRegisterIncluded).</summary>
    [ObservableProperty]
    private bool _esCajaAdicional;

    [ObservableProperty]
    private int _maxUsuarios;

    [ObservableProperty]
    private int _usuariosUsados;

    [ObservableProperty]
    private bool _modalActivarLicenciaVisible;

    [ObservableProperty]
    private bool _esErrorActivacion;

    [ObservableProperty]
    private bool _copiadoExitoso = false;

    /// <summary>
    /// Trial mode starts as true and the licensed flag starts as false, so the screen shows the
    /// trial state until other code changes these values.
    /// </summary>
    [ObservableProperty]
    private bool _esModoPrueba = true;

    /// <summary>True cuando hay token .lic con CustomerName (plan comercial activado).</summary>
    [ObservableProperty]
    private bool _estaLicenciado = false;

    [ObservableProperty]
    private bool _licenciaBloqueada = false;

    [ObservableProperty]
    private int _diasRestantesPrueba = 0;

    [ObservableProperty]
    private int _ticketsRestantesPrueba = 0;

    [ObservableProperty]
    private int _ticketsEmitidosPrueba = 0;

    [ObservableProperty]
    private double _progresoDiasPrueba = 0;

    [ObservableProperty]
    private double _progresoTicketsPrueba = 0;

    private bool _cargandoDatosOrganizacion;
    private CancellationTokenSource? _ctsAutoGuardadoRegimen;

    [ObservableProperty] private bool _guardandoDatosNegocio = false;
    /// <summary>
    /// Each probing flag also raises a notification for its matching PuedeProbar property, so
    /// bindings that depend on whether a test is running stay in step with it.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PuedeProbarImpresora))] private bool _probandoImpresoraCaja;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(PuedeProbarBascula))] private bool _probandoBasculaCaja;
    [ObservableProperty]
    private bool _resultadoPruebaBasculaEsExito;

    /// <summary>
    /// Written on one line, but the attribute still applies to the field that follows it.
    /// </summary>
    [ObservableProperty]
    private bool _formCajaTieneEquipoVinculado;
    [ObservableProperty]
    private Rol? _rolSeleccionado;

    [ObservableProperty]
    private bool _noHayRoles;

    [ObservableProperty]
    private bool _modalRolVisible;

    [ObservableProperty]
    private bool _esEdicionRol;

    [ObservableProperty]
    private bool _formRolEsSistema;

    [ObservableProperty]
    private bool _modalEliminarRolVisible;

    [ObservableProperty]
    private Rol? _rolAEliminar;

    [ObservableProperty]
    private Rol? _rolReasignacionSeleccionado;

    [ObservableProperty]
    private int _totalRoles;

    /// <summary>Fila seleccionada con conteo de usuarios calculado en memoria.</summary>
    [ObservableProperty]
    private DtoRolInfo? _rolSeleccionadoInfo;
    [ObservableProperty]
    private int _totalSucursales;

    [ObservableProperty]
    private Sucursal? _sucursalSeleccionada;

    [ObservableProperty]
    private bool _noHaySucursales;

    [ObservableProperty]
    private bool _modalSucursalVisible;

    [ObservableProperty]
    private bool _esEdicionSucursal;

    [ObservableProperty]
    private bool _formSucursalEsPrincipal;

    [ObservableProperty]
    private string? _formSucursalListaPrecioDefaultId;

    [ObservableProperty]
    private string? _formSucursalOrigenId;

    [ObservableProperty]
    private bool _tieneSucursalesParaReplicar;

    [ObservableProperty]
    private bool _mostrarSeccionReplicacion;

    [ObservableProperty]
    private bool _modalDetalleSucursalVisible;

    [ObservableProperty]
    private Sucursal? _sucursalDetalle;

    [ObservableProperty]
    private bool _noHayCajasDetalle;

    [ObservableProperty]
    private bool _noHayUsuariosDetalle;
    private int _versionCargaCajas;

    [ObservableProperty]
    private int _totalUsuarios;

    [ObservableProperty]
    private Usuario? _usuarioSeleccionado;

    [ObservableProperty]
    private bool _noHayUsuarios;

    [ObservableProperty]
    private bool _modalUsuarioVisible;

    [ObservableProperty]
    private bool _esEdicionUsuario;

    [ObservableProperty]
    private bool _esUsuarioSuperAdmin;

    [ObservableProperty]
    private string? _formUsuarioSucursalId;

    [ObservableProperty]
    private bool _formUsuarioAccesoGlobal;

    /// <summary>
    /// Empties both the displayed fingerprint list and the pending collection for a new user, so
    /// prints from one form session do not carry over into the next.
    /// </summary>
    public void LimpiarHuellasUsuario()
    {
        HuellasUsuario.Clear();
        _huellasPendientesNuevo.Clear();
    }

    /// <summary>
    /// RelayCommand generates an async command named CargarHuellasUsuarioCommand, with the Async
    /// suffix dropped, that passes its parameter through as the user id.
    /// </summary>
    [RelayCommand]
    public async Task CargarHuellasUsuarioAsync(string? usuarioId)
    {
        // The list is cleared before any check, so a blank id, a missing service or a failure
        // leaves it empty rather than still showing the previous user's prints.
        HuellasUsuario.Clear();
        // Returns quietly with an empty list, and no error message, when there is no user id to
        // look up or no biometrics service.
        if (string.IsNullOrWhiteSpace(usuarioId) || _servicioBiometria is null)
        {
            return;
        }

        try
        {
            var r = await _servicioBiometria.ListarHuellasUsuarioAsync(usuarioId);
            // The list is filled only when the result reports success and carries data. An
            // unsuccessful result leaves the list empty and shows no message, because only thrown
            // exceptions reach the catch below.
            if (r.EsExitoso && r.Datos is not null)
            {
                // Items are added one at a time to the existing collection, so the same instance
                // stays bound and each addition raises its own change.
                foreach (var d in r.Datos)
                {
                    HuellasUsuario.Add(d);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception from the service call is reported through MostrarError with its
            // message. The list stays cleared, because the items were removed before the call.
            MostrarError($"No se pudieron cargar las huellas: {ex.Message}");
        }
    }
}
