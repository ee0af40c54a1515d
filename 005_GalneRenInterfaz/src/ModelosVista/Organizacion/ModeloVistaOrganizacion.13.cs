using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

    /// <summary>
    /// ModeloVista para la gestión de sucursales, cajas y usuarios (RF-003, RF-004, RF-005).
    /// </summary>
    public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
    {
        #region Propiedades de Formulario de Sucursal

        /// <summary>
        /// Prefijo del formulario de sucursal.
        /// </summary>
        [ObservableProperty]
        private string _formSucursalPrefijo = string.Empty;

        /// <summary>
        /// Dirección del formulario de sucursal.
        /// </summary>
        [ObservableProperty]
        private string _formSucursalDireccion = string.Empty;

        /// <summary>
        /// Teléfono del formulario de sucursal.
        /// </summary>
        [ObservableProperty]
        private string _formSucursalTelefono = string.Empty;

        /// <summary>
        /// Indica si la sucursal es principal.
        /// </summary>
        [ObservableProperty]
        private bool _formSucursalEsPrincipal = false;

        /// <summary>
        /// Lista de precio por defecto de la sucursal (RF-211).
        /// </summary>
        [ObservableProperty]
        private string? _formSucursalListaPrecioDefaultId = null;

        /// <summary>
        /// Lista de precios disponibles para la sucursal seleccionada.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<ListaPrecio> _listasPreciosDisponibles = new();

        /// <summary>
        /// Indica si se deben replicar precios automáticamente.
        /// </summary>
        [ObservableProperty]
        private bool _formReplicarPrecios = false;

        /// <summary>
        /// ID de la sucursal origen para replicar precios (null = toda la red).
        /// </summary>
        [ObservableProperty]
        private string? _formSucursalOrigenId = null;

        /// <summary>
        /// Lista de todas las sucursales disponibles para replicar.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Sucursal> _sucursalesParaReplicar = new();

        /// <summary>
        /// Indica si hay sucursales disponibles para replicar.
        /// </summary>
        [ObservableProperty]
        private bool _tieneSucursalesParaReplicar = false;

        /// <summary>
        /// Indica si se debe mostrar la sección de replicación.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarSeccionReplicacion = false;

        /// <summary>
        /// Indica si se debe crear una caja inicial al guardar.
        /// </summary>
        [ObservableProperty]
        private bool _formSucursalCrearCajaInicial = false;

        /// <summary>
        /// Mensaje explicativo para el usuario sobre qué se copiará automáticamente.
        /// </summary>
        [ObservableProperty]
        private string _mensajeExplicativoReplicacion = string.Empty;

        #endregion

        #region Propiedades de Detalle de Sucursal

        /// <summary>
        /// Indica si el modal de detalle de sucursal está visible.
        /// </summary>
        [ObservableProperty]
        private bool _modalDetalleSucursalVisible = false;

        /// <summary>
        /// Sucursal cuyo detalle se está visualizando.
        /// </summary>
        [ObservableProperty]
        private Sucursal? _sucursalDetalle;

        /// <summary>
        /// Colección de cajas pertenecientes a la sucursal seleccionada para detalle.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Caja> _cajasDetalleSucursal = new();

        /// <summary>
        /// Colección de usuarios asignados a la sucursal seleccionada para detalle.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Usuario> _usuariosDetalleSucursal = new();

        /// <summary>
        /// Indica si no hay cajas asociadas para mostrar empty state.
        /// </summary>
        [ObservableProperty]
        private bool _noHayCajasDetalle = false;

        /// <summary>
        /// Indica si no hay usuarios asignados para mostrar empty state.
        /// </summary>
        [ObservableProperty]
        private bool _noHayUsuariosDetalle = false;

        #endregion

        #region Propiedades de Usuarios (RF-005)

        /// <summary>
        /// Texto ingresado por el usuario en la caja de busqueda de usuarios.
        /// Filtra la lista por username o rol al instante.
        /// </summary>
        [ObservableProperty]
        private string _textoBusquedaUsuario = string.Empty;

        /// <summary>
        /// Cantidad de usuarios que actualmente cumplen la busqueda.
        /// Es la cifra que aparece a la izquierda del texto "usuarios registrados"
        /// en la cabecera de la vista. Cuando no hay filtro, coincide con el total.
        /// </summary>
        [ObservableProperty]
        private int _totalUsuarios;

        /// <summary>
        /// Filtro de estado seleccionado para mostrar usuarios.
        /// </summary>
        [ObservableProperty]
        private string _filtroEstadoUsuarios = "Activos";

        /// <summary>
        /// Usuario seleccionado para editar sus datos.
        /// </summary>
        [ObservableProperty]
        private Usuario? _usuarioSeleccionado;

        /// <summary>
        /// Indica si no hay usuarios para mostrar empty state.
        /// </summary>
        [ObservableProperty]
        private bool _noHayUsuarios = false;

        /// <summary>
        /// Indica si el modal de usuario está visible.
        /// </summary>
        [ObservableProperty]
        private bool _modalUsuarioVisible = false;

        /// <summary>
        /// Indica si se está editando un usuario existente.
        /// </summary>
        [ObservableProperty]
        private bool _esEdicionUsuario = false;

        /// <summary>
        /// ID del usuario en el formulario (vacío si es nuevo).
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioId = string.Empty;

        /// <summary>
        /// Nombre del usuario en el formulario.
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioNombre = string.Empty;

        /// <summary>
        /// Username del usuario en el formulario.
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioUsername = string.Empty;

        /// <summary>
        /// Contraseña del usuario en el formulario.
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioPassword = string.Empty;

        /// <summary>
        /// PIN del usuario en el formulario.
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioPin = string.Empty;

        /// <summary>
        /// Rol del usuario en el formulario.
        /// </summary>
        [ObservableProperty]
        private string _formUsuarioRol = string.Empty;

        #endregion
    }
