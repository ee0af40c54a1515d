using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion
{
    /// <summary>
    /// The toolkit generates a public FormCajaCajonModo property from this field, and only writes
    /// through that property raise change notifications. "NO_APLICA" is the starting mode, so any
    /// code checking the mode must use that exact spelling.
    /// </summary>
    [ObservableProperty] private string _formCajaCajonModo = "NO_APLICA";
    [ObservableProperty] private bool _formCajaCajonSoloEfectivo = false;

    // Campos de vinculacion de equipo
    [ObservableProperty] private string _formCajaEquipoVinculadoInfo = "";
    [ObservableProperty] private string _formCajaHwid = "";
    [ObservableProperty] private string _formCajaNombreEquipo = "";
    [ObservableProperty] private bool _formCajaTieneEquipoVinculado = false;
    [ObservableProperty] private string _formCajaLicenciaToken = "";

    // ==================== PROPIEDADES OBSERVABLES - ROLES ====================

    [ObservableProperty] private Rol? _rolSeleccionado;
    /// <summary>
    /// Starts false, so the empty-role state stays hidden until something sets it after loading.
    /// </summary>
    [ObservableProperty] private bool _noHayRoles = false;
    [ObservableProperty] private bool _modalRolVisible = false;
    [ObservableProperty] private bool _esEdicionRol = false;

    // Campos del formulario modal - Rol
    [ObservableProperty] private string _formRolId = string.Empty;
    [ObservableProperty] private string _formRolClave = string.Empty;
    [ObservableProperty] private string _formRolNombre = string.Empty;
    [ObservableProperty] private string _formRolDescripcion = string.Empty;
    [ObservableProperty] private bool _formRolActivo = true;
    [ObservableProperty] private bool _formRolEsSistema = false;

    // ==================== PROPIEDADES OBSERVABLES - MODAL ELIMINAR ROL ====================

    [ObservableProperty] private bool _modalEliminarRolVisible = false;
    /// <summary>
    /// RolAEliminar and RolReasignacionSeleccionado are set independently, so nothing here stops
    /// both from pointing at the same role.
    /// </summary>
    [ObservableProperty] private Rol? _rolAEliminar;
    [ObservableProperty] private Rol? _rolReasignacionSeleccionado;
    [ObservableProperty] private string _mensajeAdvertenciaEliminarRol = string.Empty;

    // ==================== FILTROS Y BUSQUEDAS ====================

    [ObservableProperty] private string _textoBusquedaRol = string.Empty;
    /// <summary>
    /// The totals start at zero and are not computed from any list here. They change only when code
    /// assigns them.
    /// </summary>
    [ObservableProperty] private int _totalRoles = 0;

    // ==================== VISTA DETALLE ROL ====================

    [ObservableProperty] private DtoRolInfo? _rolSeleccionadoInfo;

    // ==================== PROPIEDADES OBSERVABLES - SUCURSALES ====================

    [ObservableProperty] private string _textoBusquedaSucursal = string.Empty;
    [ObservableProperty] private int _totalSucursales = 0;
    /// <summary>
    /// "Todas" is the starting filter value, so any code comparing the filter must use that exact
    /// spelling.
    /// </summary>
    [ObservableProperty] private string _filtroEstadoSucursales = "Todas";
    [ObservableProperty] private Sucursal? _sucursalSeleccionada;
    [ObservableProperty] private bool _noHaySucursales = false;
    [ObservableProperty] private bool _modalSucursalVisible = false;
    [ObservableProperty] private bool _esEdicionSucursal = false;

    // Campos del formulario modal - Sucursal
    [ObservableProperty] private string _formSucursalId = string.Empty;
    [ObservableProperty] private string _formSucursalNombre = string.Empty;
}
