/*
 * Holds the state and commands behind the settings screen: full-screen mode, theme and typography
 * preview, tab access by permission, and the flags and counters that the cloud-sync, backup,
 * VPN-link and tax sections bind to. Most fields are generated observable properties, and their
 * NotifyPropertyChangedFor attributes recompute the dependent button and badge properties whenever
 * a flag flips. The full-screen flag can be set from two places: a window-driven sync that never
 * persists, or a user toggle that saves the preference and applies it to the main window. Tab
 * visibility depends on the session's permissions, and NotificarPermisosConfiguracion must be
 * called after a profile change so the view rebinds and an index that is no longer allowed is
 * moved.
 */
using System.Windows.Controls;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enums;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{
    // =========================================================================
    // PROPIEDADES REACTIVAS Y DE ESTADO INTERNO
    // =========================================================================

    [ObservableProperty]
    private bool _pantallaCompletaActiva;
    /// <summary>
    /// Is true only while SincronizarPantallaCompletaSinGuardar assigns PantallaCompletaActiva, so
    /// anything reacting to that assignment can tell a window-originated change from a user toggle.
    /// </summary>
    private bool _sincronizandoDesdeVentana;

    [ObservableProperty]
    private bool _mostrarModalCargaTipografia;

    /// <summary>
    /// Services and repositories the screen reads and writes through; being readonly, they can only
    /// be set during construction.
    /// </summary>
    private readonly IRepositorioPreferencias _repositorioPreferencias;
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IRepositorioImpuesto _repositorioImpuesto;
    private readonly IServicioSincronizacion _servicioSincronizacion;
    private readonly IClienteApiNube _clienteApiNube;
    private readonly IServicioTema _servicioTema;
    private readonly IServicioTipografia _servicioTipografia;
    private readonly IAppSesion _sesion;
    private readonly IServicioCaja _servicioCaja;
    private readonly IServicioEstadoConexion _servicioEstadoConexion;
    private readonly IServicioRespaldo _servicioRespaldo;
    private readonly IServicioAtajosCobro _servicioAtajosCobro;
    private readonly IServicioFormaPago _servicioFormaPago;
    private readonly IServicioDisenoCobro _servicioDisenoCobro;
    private readonly ICatalogoPlantillasDisenoCobro _catalogoPlantillasDisenoCobro;
    private readonly IServicioNotificacionCambios _notificador;
    private readonly IServicioConfiguracion _servicioConfiguracion;
    private readonly IServicioLicencia _servicioLicencia;
    private readonly IServicioEnlaceVpn _servicioEnlaceVpn;
    private readonly IRepositorioCatalogo _repositorioCatalogo;
    private readonly IRepositorioUnidadMedida _repositorioUnidadMedida;
    private readonly IRepositorioCliente _repositorioCliente;
    private readonly IRepositorioProveedor _repositorioProveedor;
    private readonly IRepositorioVenta _repositorioVenta;
    private readonly IRepositorioCaja _repositorioCaja;
    private readonly IRepositorioCompras _repositorioCompras;
    private readonly IRepositorioUsuario _repositorioUsuario;
    private readonly IRepositorioInventario _repositorioInventario;
    private readonly IServicioCatalogo _servicioCatalogo;

    /// <summary>
    /// Selected tab index; NotificarPermisosConfiguracion maps 0 to terminal network, 1 and 2 to
    /// payment design, 3 to taxes, 4 to backups and 5 to general.
    /// </summary>
    [ObservableProperty]
    private int _indicePestana;

    /// <summary>
    /// While a connection test runs, the cloud sync and test-connection availability properties are
    /// re-raised so bound buttons re-evaluate.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeSincronizarNube))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarConexionNube))]
    private bool _estaProbandoConexion;

    private bool _aplicandoPlantillaDiseno;
    private CancellationTokenSource? _ctsAutoGuardarDiseno;

    [ObservableProperty]
    private bool _nuevoImpuestoEsPredeterminado;

    [ObservableProperty]
    private bool _modoEdicionImpuesto;

    [ObservableProperty]
    private string? _impuestoIdEnEdicion;

    private bool _cargandoConfiguracion;
    private CancellationTokenSource? _ctsAutoGuardadoPreferencia;

    [ObservableProperty]
    private bool _corteCiegas;

    private bool _revertiendoPermitirSinStock;

    [ObservableProperty]
    private bool _permitirVentaSinStock;

    [ObservableProperty]
    private bool _recargasActivasPuntoVenta;

    [ObservableProperty]
    private bool _cobroManualEnvase;

    private bool _cambiandoMetodoCosteo;
    private bool _cambiandoMetodoCalculoMargen;

    [ObservableProperty]
    private bool _estaEnlazandoVpn;

    [ObservableProperty]
    private bool _esEnlaceVpnActivo;

    [ObservableProperty]
    private EstadoEnlaceMatriz _estadoEnlaceMatriz;

    [ObservableProperty]
    private long _latenciaMatrizMs;

    [ObservableProperty]
    private int _eventosPendientes;

    /// <summary>
    /// Online state feeds both the cloud status badge variant and its text.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    private bool _estaEnLinea;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeSincronizarNube))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarConexionNube))]
    private bool _estaSincronizando;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReinicioRequerido))]
    private bool _requiereReinicio;

    /// <summary>
    /// Enabling or disabling sync changes four dependent properties at once, covering both the
    /// badge and both cloud buttons.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    [NotifyPropertyChangedFor(nameof(PuedeSincronizarNube))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarConexionNube))]
    private bool _syncHabilitado;

    /// <summary>
    /// Generating and restoring share the same two dependents, so either operation in progress
    /// updates the busy indicator and backup button availability.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstaOcupadoRespaldo))]
    [NotifyPropertyChangedFor(nameof(PuedeOperarRespaldos))]
    private bool _estaGenerandoRespaldo;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstaOcupadoRespaldo))]
    [NotifyPropertyChangedFor(nameof(PuedeOperarRespaldos))]
    private bool _estaRestaurandoRespaldo;

    /// <summary>
    /// An active cloud plan affects seven derived properties: license badge text and variant,
    /// status badge, and both cloud actions.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneLicenciaNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeLicenciaNube))]
    [NotifyPropertyChangedFor(nameof(VarianteBadgeLicenciaNube))]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    [NotifyPropertyChangedFor(nameof(PuedeSincronizarNube))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarConexionNube))]
    private bool _tienePlanCloudActivo;

    [ObservableProperty]
    private int _cloudTotalProductos;

    [ObservableProperty]
    private int _cloudTotalCategorias;

    [ObservableProperty]
    private int _cloudTotalUnidades;

    [ObservableProperty]
    private int _cloudTotalClientes;

    [ObservableProperty]
    private int _cloudTotalProveedores;

    [ObservableProperty]
    private int _cloudTotalTickets;

    [ObservableProperty]
    private bool _estaSubiendoCatalogo;

    [ObservableProperty]
    private bool _mostrarProgresoSubidaNube;

    [ObservableProperty]
    private double _porcentajeSubidaNube;

    [ObservableProperty]
    private bool _estaBajandoNube;

    /// <summary>
    /// SincronizaciÃƒÂ³n ligera con la ventana real (flecha superior); no persiste en base de datos.
    /// </summary>
    public void SincronizarPantallaCompletaSinGuardar(bool activa)
    {
        // The flag is raised before the assignment so it is already visible when the generated
        // setter fires its notifications synchronously.
        _sincronizandoDesdeVentana = true;
        try
        {
            PantallaCompletaActiva = activa;
        }
        finally
        {
            // Reset in finally so a throwing change handler cannot leave later user toggles
            // treated as window-driven.
            _sincronizandoDesdeVentana = false;
        }
    }

    // Persiste la preferencia cuando el usuario cambia el toggle explÃƒÂ­citamente en Ajustes.
    private async Task GuardarPreferenciaPantallaCompletaAsync(bool activa)
    {
        // Failures are logged and swallowed, so the caller never sees an exception and the window
        // may stay in its previous mode.
        try
        {
            var negocioId = _sesion.NegocioId;
            // Without a business id nothing is saved, but the window is still switched below.
            if (!string.IsNullOrEmpty(negocioId))
            {
                await _repositorioPreferencias.GuardarPreferenciaAsync(
                    negocioId, "app_pantalla_completa", activa ? "true" : "false");
            }

            // The mode is applied only when the main window is a VentanaPrincipal; otherwise only
            // the preference is stored.
            if (System.Windows.Application.Current.MainWindow is VentanaPrincipal ventana)
                ventana.AplicarModoPantallaCompleta(activa);
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error al guardar preferencia de pantalla completa.");
        }
    }

    public bool EsTemaOscuro => TemaActual == "oscuro";
    public bool EsTemaClaro => TemaActual == "claro";

    /// <summary>
    /// A new FontFamily is built on every read from the selected font name.
    /// </summary>
    public System.Windows.Media.FontFamily FuentePreview => new(FuentePrimariaSeleccionada);

    /// <summary>
    /// An unknown profile name falls back to 1.0; a factor of 1.2 gives preview sizes of 24, 16.2
    /// and 14.4.
    /// </summary>
    public double FactorEscalaPreview =>
        _servicioTipografia.PerfilesEscala.TryGetValue(PerfilEscalaSeleccionado, out var factor) ? factor : 1.0;

    public double TamanoPreviewH2 => 20.0 * FactorEscalaPreview;
    public double TamanoPreviewCuerpo => 13.5 * FactorEscalaPreview;
    public double TamanoPreviewSecundario => 12.0 * FactorEscalaPreview;

    [RelayCommand]
    public async Task EstablecerTemaAsync(string tema)
    {
        // The theme booleans are computed from TemaActual, so they are raised explicitly here.
        TemaActual = tema;
        OnPropertyChanged(nameof(EsTemaOscuro));
        OnPropertyChanged(nameof(EsTemaClaro));

        // There is no try/catch, so a failing save propagates to the command and the success
        // message is skipped, although TemaActual has already changed. A theme of "oscuro"
        // produces "Tema OSCURO aplicado correctamente.".
        await _servicioTema.GuardarPreferenciaTemaAsync(_sesion.NegocioId, tema, _sesion.CajaId);
        MostrarMensaje($"Tema {tema.ToUpperInvariant()} aplicado correctamente.", esExito: true);
    }

    [RelayCommand]
    public async Task AplicarTipografiaAsync()
    {
        // The loading modal covers the save; finally hides it even when saving throws, and success
        // is reported only after the await completes.
        MostrarModalCargaTipografia = true;
        try
        {
            await _servicioTipografia.GuardarPreferenciaTipografiaAsync(_sesion.NegocioId, FuentePrimariaSeleccionada, PerfilEscalaSeleccionado, _sesion.CajaId);
            MostrarExito($"Tipografia guardada: {FuentePrimariaSeleccionada} ({PerfilEscalaSeleccionado}).");
        }
        finally
        {
            MostrarModalCargaTipografia = false;
        }
    }

    [RelayCommand]
    public async Task RestablecerTipografiaPredeterminadaAsync()
    {
        // Defaults are assigned before saving, so the preview updates even if the save then fails.
        FuentePrimariaSeleccionada = "Segoe UI Variable";
        PerfilEscalaSeleccionado = "normal";
        MostrarModalCargaTipografia = true;
        try
        {
            await _servicioTipografia.GuardarPreferenciaTipografiaAsync(_sesion.NegocioId, FuentePrimariaSeleccionada, PerfilEscalaSeleccionado, _sesion.CajaId);
            MostrarExito("Tipografia restablecida a los valores predeterminados.");
        }
        finally
        {
            MostrarModalCargaTipografia = false;
        }
    }

    // =========================================================================
    // PERMISOS GRANULARES POR PESTANA (reactivos al perfil activo)
    // =========================================================================
    public bool PuedeConfigurarRedTerminal => !_sesion.EstaAutenticado || _sesion.TienePermiso("config.red_terminal");
    /// <summary>
    /// Without an authenticated session every tab permission evaluates to true; after login each
    /// depends on its permission key.
    /// </summary>
    public bool PuedeConfigurarDisenoCobro => !_sesion.EstaAutenticado || _sesion.TienePermiso("config.diseno_cobro");
    public bool PuedeConfigurarImpuestos => !_sesion.EstaAutenticado || _sesion.TienePermiso("org.configuracion_fiscal");
    public bool PuedeConfigurarRespaldos => !_sesion.EstaAutenticado || _sesion.TienePermiso("config.respaldos");
    // Notifica a la vista que los permisos cambiaron (visibilidad/habilitado de pestanas).
    public void NotificarPermisosConfiguracion()
    {
        // These are plain computed properties, so the view only sees permission changes through
        // these explicit notifications.
        OnPropertyChanged(nameof(PuedeConfigurarRedTerminal));
        OnPropertyChanged(nameof(PuedeConfigurarDisenoCobro));
        OnPropertyChanged(nameof(PuedeConfigurarImpuestos));
        OnPropertyChanged(nameof(PuedeConfigurarRespaldos));

        // Volver a una pestana permitida si la actual quedo bloqueada por el cambio de perfil.
        var actualPermitida = IndicePestana switch
        {
            0 => PuedeConfigurarRedTerminal,
            1 => PuedeConfigurarDisenoCobro,
            2 => PuedeConfigurarDisenoCobro,
            3 => PuedeConfigurarImpuestos,
            4 => PuedeConfigurarRespaldos,
            5 => true,
            _ => false
        };
        // The fallback order is 0, 1, 3, 4 and then 5, so tab 2 is never picked as a fallback, and
        // any index outside 0–5 is also replaced. For example, on tab 3 with taxes revoked but
        // payment design allowed, the index becomes 1.
        if (!actualPermitida)
        {
            if (PuedeConfigurarRedTerminal) IndicePestana = 0;
            else if (PuedeConfigurarDisenoCobro) IndicePestana = 1;
            else if (PuedeConfigurarImpuestos) IndicePestana = 3;
            else if (PuedeConfigurarRespaldos) IndicePestana = 4;
            else IndicePestana = 5;   // General: siempre disponible para todos
        }
    }

    /// <summary>
    /// Blank or whitespace session names are replaced with fixed display labels.
    /// </summary>
    public string NombreNegocio => !string.IsNullOrWhiteSpace(_sesion.NegocioNombre) ? _sesion.NegocioNombre! : "GalneRen Central";
    public string NombreSucursal => !string.IsNullOrWhiteSpace(_sesion.SucursalNombre) ? _sesion.SucursalNombre! : "Sucursal Principal";
    /// <summary>
    /// With no cashier name, the label depends on whether a CajaId exists: no id shows the
    /// administration-only text, otherwise a generic cashier label.
    /// </summary>
    public string NombreCaja => string.IsNullOrWhiteSpace(_sesion.CajaNombre)
        ? (string.IsNullOrWhiteSpace(_sesion.CajaId) ? "Solo Administración (Sin Caja)" : "Caja Principal")
        : _sesion.CajaNombre!;
    /// <summary>
    /// Falls back to a generic administrator label when the session has no user name.
    /// </summary>
    public string UsuarioActivo => !string.IsNullOrWhiteSpace(_sesion.UsuarioNombre) ? _sesion.UsuarioNombre! : "Administrador";
}
