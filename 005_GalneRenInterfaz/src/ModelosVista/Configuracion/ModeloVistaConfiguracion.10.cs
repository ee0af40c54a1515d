using System;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Entidades;
using GalneRen.Nucleo.Servicios;
using GalneRen.Interfaz.Dialogos;

using GalneRen.Sincronizacion.Modelos;

namespace GalneRen.Interfaz.ModelosVista.Configuracion;

/// <summary>
/// ViewModel de la pantalla de configuración del sistema.
/// Gestiona la carga, edición y guardado del perfil de la sucursal y periféricos conectados.
/// </summary>
public partial class ModeloVistaConfiguracion : ModeloVistaBase, IDisposable, IActivableVista
{

    [ObservableProperty]
    private string _ipMatrizVpn = "127.0.0.1";

    [ObservableProperty]
    private string _ipVpnAsignada = "10.88.0.10";

    [ObservableProperty]
    private string _proveedorVpn = "NetBird Cloud";


    [ObservableProperty]
    private string _cuentaNubeEmail = "administracion@tienda.example";

    [ObservableProperty]
    private string _subredVpnTienda = "10.88.0.0/24";

    [ObservableProperty]
    private long _latenciaMatrizMs = 0;

    [ObservableProperty]
    private int _eventosPendientes = 0;

    [ObservableProperty]
    private string _ultimaSincronizacionTexto = "Sin sincronizaciones";

    [ObservableProperty]
    private string _estadoConexionTexto = "Desconectado";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    private bool _estaEnLinea;

    /// <summary>
    /// Both cloud actions are re-evaluated whenever a sync starts or finishes, since their
    /// availability depends on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PuedeSincronizarNube))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarConexionNube))]
    private bool _estaSincronizando;

    /// <summary>
    /// Changes are mirrored through the computed ReinicioRequerido property that the view binds to.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReinicioRequerido))]
    private bool _requiereReinicio;

    /// <summary>
    /// Turning sync on or off re-raises the cloud status badge and the sync and test-connection
    /// availability, since all of them depend on this flag.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    [NotifyPropertyChangedFor(nameof(PuedeSincronizarNube))]
    [NotifyPropertyChangedFor(nameof(PuedeProbarConexionNube))]
    private bool _syncHabilitado;

    [ObservableProperty]
    private string _apiUrl = "https://api.tienda.example/api";

    /// <summary>
    /// Assigning the token re-raises the token-presence and configured-link flags and the cloud
    /// badge, so those flags and the badge track the token value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TieneTokenNube))]
    [NotifyPropertyChangedFor(nameof(TieneEnlaceNubeConfigurado))]
    [NotifyPropertyChangedFor(nameof(VarianteEstadoNube))]
    [NotifyPropertyChangedFor(nameof(TextoBadgeEstadoNube))]
    private string _apiToken = "";

    [ObservableProperty]
    private string _apiRefreshToken = "";

    [ObservableProperty]
    private int _intervaloSegundos = 60;

    [ObservableProperty]
    private string _fechaUltimoRespaldo = "Sin registros";

    /// <summary>
    /// Generating and restoring a backup both feed the busy flag and backup availability, so a
    /// change to either one re-raises the two computed properties.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstaOcupadoRespaldo))]
    [NotifyPropertyChangedFor(nameof(PuedeOperarRespaldos))]
    private bool _estaGenerandoRespaldo = false;

    [ObservableProperty]
    private string _mensajeProgresoRespaldo = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EstaOcupadoRespaldo))]
    [NotifyPropertyChangedFor(nameof(PuedeOperarRespaldos))]
    private bool _estaRestaurandoRespaldo = false;

    [ObservableProperty]
    private string _mensajeProgresoRestauracion = "";

    /// <summary>
    /// Several computed properties depend on this flag, so changing it re-raises the licence badge
    /// text and variant, the cloud status badge and both cloud action flags so the bound view
    /// refreshes them together.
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

    /// <summary>
    /// Only the licence badge text depends on the plan name, so the other licence properties are
    /// not re-raised here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TextoBadgeLicenciaNube))]
    private string _nombrePlanCloud = "Nube (Sin Licencia)";
}
