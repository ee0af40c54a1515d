using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Datos.Repositorios.Organizacion;
using GalneRen.Datos.Repositorios.Ventas;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos.Repositorios;
using GalneRen.Nucleo.Entidades.Administracion;
using GalneRen.Nucleo.Utilidades;
using GalneRen.Licenciamiento.Servicios;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, GalneRen.Nucleo.Contratos.IActivableVista
{
    /// <summary>
    /// The [ObservableProperty] fields generate public properties with change notification. Bind to
    /// the generated property, not the field, or the partial On...Changed hooks and the UI updates
    /// never run.
    /// </summary>
    [ObservableProperty]
    private int _indicePestana;
    /// <summary>
    /// Every tab change rebuilds the tab-dependent state through RefrescarEstadoPestana. Setting
    /// the same index again raises no change, so nothing is refreshed.
    /// </summary>
    partial void OnIndicePestanaChanged(int value)
    {
        RefrescarEstadoPestana();
    }

    [ObservableProperty]
    private bool _mostrarTextoAcciones = true;
    /// <summary>
    /// Toggling whether action labels show also goes through RefrescarEstadoPestana, so tab state
    /// stays consistent with the label mode.
    /// </summary>
    partial void OnMostrarTextoAccionesChanged(bool value)
    {
        RefrescarEstadoPestana();
    }

    [ObservableProperty]
    private string _planNombre = "PLAN LOCAL";

    [ObservableProperty]
    private string _subtextoPlanActivo = "Plan activo del terminal";

    [ObservableProperty]
    private int _maxSucursales = 1;

    [ObservableProperty]
    private int _sucursalesUsadas = 0;

    /// <summary>
    /// The metric strings are separate from their counts and limits. Changing MaxSucursales or
    /// SucursalesUsadas does not update this text by itself; it must be set alongside them, for
    /// example 1 used of 3 gives "1 de 3".
    /// </summary>
    [ObservableProperty]
    private string _metricaSucursales = "0 de 1";

    [ObservableProperty]
    private int _maxCajas = 0;

    [ObservableProperty]
    private int _cajasUsadas = 0;

    [ObservableProperty]
    private string _metricaCajas = "0 de 1 por sucursal";

    [ObservableProperty]
    private string _etiquetaTarjetaCajas = "CAJAS POR SUCURSAL";

    [ObservableProperty]
    private string _modalidadCajasTexto = "Multicaja";

    /// <summary>
    /// EsMonocaja, EsMulticaja and EsCajaAdicional are independent flags. Nothing here keeps them
    /// exclusive, and all start false.
    /// </summary>
    [ObservableProperty]
    private bool _esMonocaja = false;

    [ObservableProperty]
    private bool _esMulticaja = false;

    [ObservableProperty]
    private bool _esCajaAdicional = false;

    [ObservableProperty]
    private int _maxUsuarios = 1;

    [ObservableProperty]
    private int _usuariosUsados = 0;

    [ObservableProperty]
    private string _metricaUsuarios = "0 de 1";

    // ── Soporte / Cobertura de Atención ──
    [ObservableProperty]
    private string _soporteVigenteTexto = "Soporte vigente";

    [ObservableProperty]
    private string _detalleSoporteTexto = "Cobertura activa. Renovación garantizada.";

    [ObservableProperty]
    private bool _soporteEsVigente = true;

    [ObservableProperty]
    private string _hardwareIdTerminal = "A3F8-D2E9-B7C1";

    // ── Licencia ──
    [ObservableProperty]
    private string _estadoLicenciaTexto = "● Licencia no activa";

    [ObservableProperty]
    private string _vigenciaLicenciaTexto = "Sin vigencia registrada";

    [ObservableProperty]
    private string _cajaAutorizadaTexto = "—";

    [ObservableProperty]
    private string _addonsActivosTexto = "Sin add-ons activos";

    [ObservableProperty]
    private bool _modalActivarLicenciaVisible = false;

    [ObservableProperty]
    private string _claveLicenciaInput = "";

    [ObservableProperty]
    private string _mensajeResultadoActivacion = "";

    [ObservableProperty]
    private bool _esErrorActivacion = false;

    [ObservableProperty]
    private bool _copiadoExitoso = false;

    [ObservableProperty]
    private bool _esModoPrueba = false;

    [ObservableProperty]
    private bool _estaLicenciado = false;

    [ObservableProperty]
    private bool _licenciaBloqueada = false;

}
