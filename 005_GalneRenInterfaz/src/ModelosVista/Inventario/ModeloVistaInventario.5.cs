using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Interfaz.ModelosVista.Inventario
{
    /// <summary>
    /// ViewModel para la vista de Inventario
    /// </summary>
    public partial class ModeloVistaInventario : Comun.ModeloVistaBase, IActivableVista
    {
        #region Propiedades Observable - Auditoría

        [ObservableProperty]
        private int _auditoriaTotalMovimientos;

        [ObservableProperty]
        private bool _auditoriaEstaCargando;

        #endregion

        #region Visibilidad de Columnas de Auditoría

        /// <summary>
        /// Every audit column starts hidden because bool fields default to false.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaSku;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaCodigo;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaCategoria;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaProveedor;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaUnidad;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaAntes;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaDespues;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaCosto;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaImporteTotal;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaPerdida;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaUsuario;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaReferencia;

        [ObservableProperty]
        private bool _mostrarColumnaAuditoriaNota;

        #endregion

        #region Propiedades Observable - Datos

        /// <summary>
        /// Starts empty rather than null so text handling needs no null check before the first
        /// keystroke.
        /// </summary>
        [ObservableProperty]
        private string _busquedaTexto = string.Empty;

        [ObservableProperty]
        private string _filtroSemaforo = "Todos";

        [ObservableProperty]
        private DtoStockProducto? _productoSeleccionado;

        /// <summary>
        /// Created up front so bindings to summary fields read a default object instead of null
        /// before the first load.
        /// </summary>
        [ObservableProperty]
        private DtoResumenInventario _resumen = new();

        /// <summary>
        /// The field holds one collection instance; replacing it raises a change notification,
        /// while adding or removing items notifies through the collection itself.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DtoSucursalAlmacen> _sucursalesAlmacen = new();

        /// <summary>
        /// NotifyPropertyChangedFor re-raises PropertyChanged for TieneMultiplesAlmacenes and
        /// SucursalActivaNombre, so their bindings refresh whenever the selected branch changes;
        /// any new property derived from it needs its own attribute here.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(TieneMultiplesAlmacenes))]
        [NotifyPropertyChangedFor(nameof(SucursalActivaNombre))]
        private DtoSucursalAlmacen? _sucursalSeleccionada;

        #endregion

        #region Visibilidad de Columnas de Stock

        /// <summary>
        /// Only SKU, brand and minimum start visible; the remaining stock columns are hidden until
        /// toggled.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarColumnaSku = true;

        [ObservableProperty]
        private bool _mostrarColumnaCodigo;

        [ObservableProperty]
        private bool _mostrarColumnaCategoria;

        [ObservableProperty]
        private bool _mostrarColumnaMarca = true;

        [ObservableProperty]
        private bool _mostrarColumnaProveedor;

        [ObservableProperty]
        private bool _mostrarColumnaUbicacion;

        [ObservableProperty]
        private bool _mostrarColumnaMinimo = true;

        [ObservableProperty]
        private bool _mostrarColumnaMaximo;

        [ObservableProperty]
        private bool _mostrarColumnaCosto;

        [ObservableProperty]
        private bool _mostrarColumnaValorStock;

        [ObservableProperty]
        private bool _mostrarColumnaPrecio;

        #endregion
    }
}
