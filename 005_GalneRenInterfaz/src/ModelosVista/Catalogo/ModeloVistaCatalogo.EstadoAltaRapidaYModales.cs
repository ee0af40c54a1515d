using System.IO;
using Microsoft.Extensions.Hosting;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.ObjetosValor;
using GalneRen.Nucleo.Servicios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Logicas.Catalogo;
using GalneRen.Nucleo.Contratos.Cuentas;
using GalneRen.Interfaz.ModelosVista.Dialogo;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Dtos.Comun.Respuesta;
using GalneRen.Nucleo.Entidades;


namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    // Modelo de vista para la gestión del catálogo de artículos y sus reglas de precios por sucursal
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        #region Alta rapida (backend offline-first)

        // Unidad de medida seleccionada en alta rápida para un nuevo artículo
        [ObservableProperty]
        private UnidadMedida _altaRapidaUnidadSeleccionada = null!;

        // Activa modo ráfaga: conserva el nombre base e incrementa el suffix de barcode
        [ObservableProperty]
        private bool _altaRapidaModoRafaga;

        // Categoría técnica obligatoria para alta rápida offline-first (seleccionada por el cajero)
        [ObservableProperty]
        private Categoria? _altaRapidaCategoriaSeleccionada;

        // Indica si el estado del bloque de alta rápida es error
        [ObservableProperty]
        private bool _altaRapidaTieneError;

        // Mensaje del bloque de alta rápida cuando hay error
        [ObservableProperty]
        private string _altaRapidaMensajeError = string.Empty;

        // Indica si el estado del bloque de alta rápida es éxito
        [ObservableProperty]
        private bool _altaRapidaTieneExito;

        // Mensaje del bloque de alta rápida cuando se guardó correctamente
        [ObservableProperty]
        private string _altaRapidaMensajeExito = string.Empty;

        // Indica si está en curso la consulta al catálogo nube por PLU
        [ObservableProperty]
        private bool _altaRapidaBuscandoNube;

        // Path local de imagen seleccionada en Alta Rápida; se persiste en rutaImagen
        [ObservableProperty]
        private string? _altaRapidaImagenPath;

        /// <summary>
        /// Preview of the image picked in quick add. A WPF ImageSource belongs to the thread that
        /// created it unless frozen, so assign it from the UI thread.
        /// </summary>
        [ObservableProperty]
        private ImageSource? _altaRapidaImagenPreview;

        /// <summary>
        /// Label for where the quick-add image comes from. It shows "Sin imagen" until an image is
        /// chosen.
        /// </summary>
        [ObservableProperty]
        private string _altaRapidaFuenteTexto = "Sin imagen";

        #endregion

        #region Layout y Tabs

        // Sucursal que se usará para etiqueta cuando el alcance es ExactaSucursal
        [ObservableProperty]
        private Sucursal? _sucursalEtiquetaSeleccionada;

        // Indica si el alcance seleccionado es aplicar a todas las sucursales
        [ObservableProperty]
        private bool _esAlcanceTodos = true;

        // Indica si el alcance seleccionado es aplicar a una categoría completa
        [ObservableProperty]
        private bool _esAlcanceCategoria;

        // Indica si el alcance seleccionado es manual, es decir un selector de artículos específico
        [ObservableProperty]
        private bool _esAlcanceManual;

        // Categoría que se usará para etiqueta cuando el alcance es una categoría específica
        [ObservableProperty]
        private Categoria? _categoriaEtiquetaSeleccionada;

        // Texto de búsqueda de artículos que se muestra en la pestaña de etiquetas para filtrar la lista y facilitar la selección manual de artículos
        [ObservableProperty]
        private string _busquedaArticuloEtiqueta = string.Empty;

        // Cantidad de artículos seleccionados en la pestaña de etiquetas cuando el alcance es manual
        [ObservableProperty]
        private int _totalArticulosSeleccionados = 0;

        #endregion

        #region Gestion de Categorias

        // Indica si el modal centrado es visible para crear o editar una categoría
        [ObservableProperty]
        private bool _mostrarModalCategoria;

        // Guarda el Id de la categoría en edición para poder actualizar en vez de crear una nueva
        [ObservableProperty]
        private string? _categoriaIdEnEdicion = string.Empty;

        // Categorías para crear o actualizar en el modal
        [ObservableProperty]
        private string _nuevaCategoriaNombre = string.Empty;
        /// <summary>
        /// Starts from the DefaultCategoryColorHex constant, so a new category opens with that
        /// colour. Resetting the dialog with the same constant keeps new categories consistent.
        /// </summary>
        [ObservableProperty]
        private string _nuevaCategoriaColor = DefaultCategoryColorHex;

        #endregion

        #region Gestion de Marcas

        /// <summary>
        /// Shows the centred dialog for creating or editing a brand.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarModalMarca;

        /// <summary>
        /// Id of the brand being edited. It starts as an empty string, not null, so code that tells
        /// create from update has to handle both values.
        /// </summary>
        [ObservableProperty]
        private string? _marcaIdEnEdicion = string.Empty;

        /// <summary>
        /// Name entered in the brand dialog.
        /// </summary>
        [ObservableProperty]
        private string _nuevaMarcaNombre = string.Empty;

        /// <summary>
        /// Description entered in the brand dialog.
        /// </summary>
        [ObservableProperty]
        private string _nuevaMarcaDescripcion = string.Empty;

        #endregion

        #region Gestion de Proveedores

        /// <summary>
        /// Shows the centred dialog for creating or editing a supplier.
        /// </summary>
        [ObservableProperty]
        private bool _mostrarModalProveedor;

        /// <summary>
        /// Id of the supplier being edited. Like the brand id, it starts as an empty string rather
        /// than null, so code that picks create or update must handle both.
        /// </summary>
        [ObservableProperty]
        private string? _proveedorIdEnEdicion = string.Empty;

        // Datos del proveedor en edición
        [ObservableProperty]
        private string _nuevoProveedorRazon = string.Empty;

        /// <summary>
        /// RFC entered for the supplier.
        /// </summary>
        [ObservableProperty]
        private string _nuevoProveedorRfc = string.Empty;

        /// <summary>
        /// Phone number entered for the supplier.
        /// </summary>
        [ObservableProperty]
        private string _nuevoProveedorTel = string.Empty;

        /// <summary>
        /// Contact entered for the supplier.
        /// </summary>
        [ObservableProperty]
        private string _nuevoProveedorContacto = string.Empty;

        #endregion
    }
}
