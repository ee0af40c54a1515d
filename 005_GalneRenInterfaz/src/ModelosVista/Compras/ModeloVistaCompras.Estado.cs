using CommunityToolkit.Mvvm.ComponentModel;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using Clipboard = System.Windows.Clipboard;
using UserControl = System.Windows.Controls.UserControl;
using Path = System.IO.Path;

namespace GalneRen.Interfaz.ModelosVista.Compras;

/// <summary>
/// ModeloVista de pantalla para gestión de compras de mercancía
/// Responsabilidades: listar compras, capturar nueva compra, visualizar detalles
/// </summary>
public partial class ModeloVistaCompras
{    
    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna: Folio
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaFolio = true;

    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna: Fecha
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaFecha = true;

    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna: Proveedor
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaProveedor = true;

    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna: Total
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaTotal = true;

    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna: Estado
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaEstado = true;

    /// <summary>
    /// Toggle persistente para controlar visibilidad de columna Partidas
    /// </summary>
    [ObservableProperty]
    private bool _mostrarColumnaPartidas = true;

    [ObservableProperty]
    private string _nuevoProvRazonSocial = string.Empty;

    [ObservableProperty]
    private string _nuevoProvRfc = string.Empty;

    [ObservableProperty]
    private string _nuevoProvTelefono = string.Empty;

    [ObservableProperty]
    private string _nuevoProvEmail = string.Empty;

    [ObservableProperty]
    private string _nuevoProvContacto = string.Empty;

    [ObservableProperty]
    private string _nuevoProvDireccion = string.Empty;

    /// <summary>
    /// Credit days for the quick-entry supplier; zero is the starting value.
    /// </summary>
    [ObservableProperty]
    private int _nuevoProvDiasCredito = 0;

    [ObservableProperty]
    private string _errorAltaRapidaProveedor = string.Empty;

    /// <summary>
    /// Kept alongside the error text so the view can bind visibility to a flag. The two have to be
    /// updated together.
    /// </summary>
    [ObservableProperty]
    private bool _tieneErrorAltaRapidaProveedor = false;

    [ObservableProperty]
    private bool _mostrarModalDetalle = false;

    /// <summary>
    /// Changing the selected purchase also raises change notifications for every status and
    /// permission property derived from it. A new property computed from this purchase must be
    /// added here, or bindings to it will keep showing the previous purchase.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EsCompletada))]
    [NotifyPropertyChangedFor(nameof(EsCancelada))]
    [NotifyPropertyChangedFor(nameof(EsBorrador))]
    [NotifyPropertyChangedFor(nameof(PuedeCancelarCompra))]
    [NotifyPropertyChangedFor(nameof(PuedeRecibirPedido))]
    [NotifyPropertyChangedFor(nameof(PuedeEditarPedido))]
    [NotifyPropertyChangedFor(nameof(PuedeCorregirCompra))]
    [NotifyPropertyChangedFor(nameof(PuedeCorregirCostos))]
    [NotifyPropertyChangedFor(nameof(EsCompraCerradaPorAntiguedad))]
    [NotifyPropertyChangedFor(nameof(MostrarDesgloseFiscalEnDetalle))]
    private DtoCompraDetallada? _compraDetalleSeleccionada;

    [ObservableProperty]
    private string _textoFiltroHistorial = string.Empty;

    [ObservableProperty]
    private bool _mostrarModalGenerarPedido = false;

    [ObservableProperty]
    private string _filtroArticuloPedido = string.Empty;

    /// <summary>
    /// Starts as an empty string rather than null, so the filter begins with no category chosen.
    /// The nullable type means code reading it must handle both null and empty.
    /// </summary>
    [ObservableProperty]
    private string? _categoriaIdPedidoSeleccionada = string.Empty;

    /// <summary>
    /// Like the category filter, it starts as an empty string and may also be null, so empty and
    /// null both have to be treated as no brand selected.
    /// </summary>
    [ObservableProperty]
    private string? _marcaIdPedidoSeleccionada = string.Empty;

    /// <summary>
    /// Counts the distinct products chosen for the order, while the next field counts their total
    /// units. For example, 3 products with 2, 5 and 1 units give 3 here and 8 there.
    /// </summary>
    [ObservableProperty]
    private int _totalProductosSeleccionadosPedido = 0;

    [ObservableProperty]
    private int _totalArticulosSeleccionadosPedido = 0;

    /// <summary>
    /// Estimated cost of the order being built. It is decimal so that summed money amounts do not
    /// pick up binary rounding error.
    /// </summary>
    [ObservableProperty]
    private decimal _totalMontoEstimadoPedido = 0;

    /// <summary>
    /// Rango de periodo en el filtro de historial de compras
    /// </summary>
    [ObservableProperty]
    private string _filtroPeriodoHistorial = "Todo";

}
