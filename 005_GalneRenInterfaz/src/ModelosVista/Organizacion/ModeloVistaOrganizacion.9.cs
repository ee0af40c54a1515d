using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.Servicios;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using Wpf.Ui.Controls;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using System.Windows;

namespace GalneRen.Interfaz.ModelosVista.Organizacion
{
    /// <summary>
    /// Modelo de vista del módulo Organización — gestión de Personal y Roles.
    /// </summary>
    public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
    {
        #region Estado de Enrolamiento Interno

        // Estado del modal de enrolamiento
        [ObservableProperty]
        private bool _modalEnrolamientoHuellaVisible;

        /// <summary>
        /// Starts at 0, the int default, before any enrollment step has run.
        /// </summary>
        [ObservableProperty]
        private int _pasoEnrolamientoActual;

        /// <summary>
        /// The generated setter also raises PropertyChanged for PuedeSeleccionarDedo, so bindings
        /// on that property re-evaluate whenever capture starts or stops. Any other computed
        /// property that depends on this flag must be added here too, or its bound control keeps a
        /// stale value.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(PuedeSeleccionarDedo))]
        private bool _estaCapturandoMuestraHuella;

        /// <summary>
        /// Default prompt shown until the enrollment flow writes a step-specific instruction.
        /// </summary>
        [ObservableProperty]
        private string _instruccionEnrolamiento = "Siga las instrucciones del lector";

        /// <summary>
        /// Initial status text, shown before the first capture.
        /// </summary>
        [ObservableProperty]
        private string _mensajeEstadoEnrolamiento = "Listo para comenzar";

        // Estados de los pasos del flujo
        [ObservableProperty]
        private bool _paso1Completado;

        /// <summary>
        /// Like Paso1Completado, each step flag starts false and only changes when the flow sets
        /// it.
        /// </summary>
        [ObservableProperty]
        private bool _paso2Completado;

        [ObservableProperty]
        private bool _paso3Completado;

        [ObservableProperty]
        private bool _paso4Completado;

        /// <summary>
        /// Stays false until the flow explicitly marks enrollment as successful.
        /// </summary>
        [ObservableProperty]
        private bool _enrolamientoExitoso;

        #endregion

        #region Propiedades

        /// <summary>
        /// Texto de busqueda para filtrar cajas en el DataGrid.
        /// </summary>
        [ObservableProperty]
        private string _textoBusquedaCaja = string.Empty;

        /// <summary>
        /// Total de cajas (filtradas y no filtradas).
        /// </summary>
        [ObservableProperty]
        private int _totalCajas;

        /// <summary>
        /// Filtro de estado activo/inactivo/todas.
        /// </summary>
        [ObservableProperty]
        private string _filtroEstadoCajas = "Todas";

        /// <summary>
        /// Sucursales disponibles para filtrar cajas (solo las asignadas al puesto).
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<Sucursal> _sucursalesFiltroCajas = new();

        /// <summary>
        /// Sucursal seleccionada en el filtro de cajas.
        /// </summary>
        [ObservableProperty]
        private Sucursal? _sucursalFiltroCajasSeleccionada;

        /// <summary>
        /// Caja actualmente seleccionada en el DataGrid.
        /// </summary>
        [ObservableProperty]
        private Caja? _cajaSeleccionada;

        /// <summary>
        /// ID de la sucursal asignada a la terminal.
        /// </summary>
        [ObservableProperty]
        private string _sucursalTerminalId = "";

        /// <summary>
        /// Starts as an empty string, like SucursalTerminalId above, rather than null, so bindings
        /// always receive a string.
        /// </summary>
        [ObservableProperty]
        private string _cajaTerminalId = "";

        /// <summary>
        /// Placeholder text that stays in place until a station value is written.
        /// </summary>
        [ObservableProperty]
        private string _estacionAsignadaTexto = "Sin estación asignada";

        /// <summary>
        /// The column-visibility flags all start false, so the optional register columns stay
        /// hidden until something turns them on.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarColumnaPrefijoCaja;

        [ObservableProperty]
        private bool _mostrarColumnaSecuencialCaja;

        [ObservableProperty]
        private bool _mostrarColumnaImpresoraCaja;

        [ObservableProperty]
        private bool _mostrarColumnaBasculaCaja;

        [ObservableProperty]
        private bool _mostrarColumnaCajonCaja;

        /// <summary>
        /// Starts false, so the empty-list state is not shown before any load has set it.
        /// </summary>
        [ObservableProperty]
        private bool _noHayCajas;

        /// <summary>
        /// Si el modal de alta/edición Premium de caja está visible.
        /// </summary>
        [ObservableProperty]
        private bool _modalCajaVisible;

        /// <summary>
        /// Si estamos editando una caja existente (false = nueva caja).
        /// </summary>
        [ObservableProperty]
        private bool _esEdicionCaja;

        /// <summary>
        /// ID de la caja que se está editando en el modal (vacío si es nueva).
        /// </summary>
        [ObservableProperty]
        private string _formCajaId = "";

        /// <summary>
        /// Nombre de la caja en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private string _formCajaNombre = "";

        /// <summary>
        /// Prefijo de la caja en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private string _formCajaPrefijo = "";

        /// <summary>
        /// Secuencial de la caja en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private int _formCajaSecuencial;

        /// <summary>
        /// Sucursal seleccionada en el modal de alta/edición.
        /// </summary>
        [ObservableProperty]
        private string _formCajaSucursalId = "";

        /// <summary>
        /// Si está cargando la lista de cajas.
        /// </summary>
        [ObservableProperty]
        private bool _estaCargandoCajas;

        #endregion
    }
}
