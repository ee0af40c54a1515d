/*
 * Holds the bindable state for supplier entry, the unit modal and the composite recipe modal. Each
 * field carries [ObservableProperty], so the CommunityToolkit source generator emits a public
 * property with change notification, named without the underscore and with a capital first letter
 * (_nuevoProvRfc becomes NuevoProvRfc).
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using Microsoft.Extensions.DependencyInjection;
using System.Text.Json;

namespace GalneRen.Interfaz.ModelosVista.Catalogo
{
    public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
    {
        /// <summary>
        /// These supplier fields are separate from the NuevoProv set below. Each one starts at an
        /// empty string or zero.
        /// </summary>
        [ObservableProperty] private string _nuevoProveedorEmail = string.Empty;
        [ObservableProperty] private string _nuevoProveedorDireccion = string.Empty;
        [ObservableProperty] private int _nuevoProveedorDiasCredito;
        [ObservableProperty] private bool _mostrarAltaRapidaProveedor = false;
        [ObservableProperty] private string _nuevoProvRazonSocial = string.Empty;
        [ObservableProperty] private string _nuevoProvRfc = string.Empty;
        [ObservableProperty] private string _nuevoProvTelefono = string.Empty;
        [ObservableProperty] private string _nuevoProvContacto = string.Empty;
        [ObservableProperty] private string _nuevoProvEmail = string.Empty;
        [ObservableProperty] private string _nuevoProvDireccion = string.Empty;
        [ObservableProperty] private int _nuevoProvDiasCredito;
        /// <summary>
        /// The message and the flag are separate properties, so the view can bind visibility to the
        /// bool without testing the string.
        /// </summary>
        [ObservableProperty] private string _errorAltaRapidaProveedor = string.Empty;
        [ObservableProperty] private bool _tieneErrorAltaRapidaProveedor = false;
        [ObservableProperty] private bool _mostrarModalUnidad = false;
        [ObservableProperty] private string? _unidadIdEnEdicion = string.Empty;
        [ObservableProperty] private string _nuevaUnidadNombre = string.Empty;
        [ObservableProperty] private string _nuevaUnidadClave = string.Empty;
        [ObservableProperty] private string _nuevaUnidadClaveSat = string.Empty;
        [ObservableProperty] private bool _nuevaUnidadPermiteDecimales = false;
        [ObservableProperty] private string _nuevaUnidadCategoria = string.Empty;
        [ObservableProperty] private bool _nuevaUnidadEsReferenciaBase = false;
        /// <summary>
        /// The factor is held both as a decimal and as text. Both start at 1, so the numeric value
        /// and the displayed value agree before any input.
        /// </summary>
        [ObservableProperty] private decimal _nuevaUnidadFactorConversion = 1m;
        [ObservableProperty] private string _nuevaUnidadFactorConversionTexto = "1";
        /// <summary>
        /// This stays null until a category option is assigned.
        /// </summary>
        [ObservableProperty] private OpcionCategoriaUnidad? _nuevaUnidadCategoriaSeleccionada;
        [ObservableProperty] private string _modalErrorMensaje = string.Empty;
        [ObservableProperty] private bool _modalTieneError = false;
        [ObservableProperty] private bool _mostrarModalRecetaCompuesto = false;
        [ObservableProperty] private string _recetaProductoPadreId = string.Empty;
        [ObservableProperty] private string _recetaProductoPadreNombre = string.Empty;
        [ObservableProperty] private decimal _recetaProductoPadrePrecioVenta = 0;
        /// <summary>
        /// The recipe modal has its own error pair, separate from ModalTieneError and
        /// ModalErrorMensaje used by the unit modal.
        /// </summary>
        [ObservableProperty] private bool _recetaModalTieneError = false;
        [ObservableProperty] private string _recetaModalMensajeError = string.Empty;
    }
}
