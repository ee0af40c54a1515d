/*
 * Holds the catalog editor's bindable state as private fields: fiscal keys, stock limits, prices,
 * offer dates, error text, the active tab and label options. The CommunityToolkit
 * [ObservableProperty] generator turns each field into a public property, such as
 * EditorPrecioVenta from _editorPrecioVenta, that raises change notifications when its value
 * changes.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Security.Cryptography;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Interfaz.Servicios;
using GalneRen.Nucleo.Configuracion;
using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Soporte;
using Serilog;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

/// <summary>
/// ViewModel del panel Catalogo: productos, categorias y editor contextual.
/// </summary>
public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// String fields start as empty text rather than null.
    /// </summary>
    [ObservableProperty] private string _editorClaveProdServSat = "";
    [ObservableProperty] private string _editorObjetoImpuestoSat = "";
    [ObservableProperty] private int _editorPoliticaStock;
    [ObservableProperty] private decimal _editorStockMinimo;
    /// <summary>
    /// Nullable, unlike the stock minimum, which starts at zero, so the editor can hold no maximum
    /// at all.
    /// </summary>
    [ObservableProperty] private decimal? _editorStockMaximo;
    [ObservableProperty] private string _editorClaveUnidadSat = "";
    [ObservableProperty] private bool _puedeConvertirACompuesto;
    [ObservableProperty] private bool _tieneBloqueoCompuesto;
    [ObservableProperty] private string _motivoBloqueoCompuesto = "";
    [ObservableProperty] private bool _mostrarOpcionesFiscales;
    /// <summary>
    /// Declared nullable but initialized to empty, so it starts as empty text and may later be set
    /// to null.
    /// </summary>
    [ObservableProperty] private string? _editorUbicacion = "";
    [ObservableProperty] private decimal _editorPrecioCosto;
    [ObservableProperty] private decimal _editorPrecioVenta;
    [ObservableProperty] private decimal _costoRecetaCalculado;
    /// <summary>
    /// The mayoreo price can be null, while its minimum quantity is an int that starts at zero.
    /// </summary>
    [ObservableProperty] private decimal? _editorPrecioMayoreo;
    [ObservableProperty] private int _editorMinimoMayoreo;
    [ObservableProperty] private bool _mostrarSelectorAgregarTarifa;
    [ObservableProperty] private ListaPrecio? _listaPrecioSeleccionadaParaAgregar;
    [ObservableProperty] private decimal? _editorPrecioEspecial;
    [ObservableProperty] private bool _tieneEscalasMayoreoMultiples;
    [ObservableProperty] private string _guiaEscalasMayoreoTexto = "";
    [ObservableProperty] private decimal? _editorPrecioOferta;
    /// <summary>
    /// Both bounds of the offer date range start as null.
    /// </summary>
    [ObservableProperty] private DateTime? _editorOfertaDesde;
    [ObservableProperty] private DateTime? _editorOfertaHasta;
    [ObservableProperty] private string _editorMensajeError = "";
    /// <summary>
    /// Like the location, this field is nullable but starts as empty text.
    /// </summary>
    [ObservableProperty] private string? _editorImagenPath = "";
    [ObservableProperty] private bool _editorTieneError;
    [ObservableProperty] private int _pestanaEditorActiva;
    [ObservableProperty] private bool _mostrarModalEtiquetas;
    [ObservableProperty] private DtoProductoCatalogo? _etiquetaProductoSeleccionado;
    /// <summary>
    /// The copy count starts at 1 rather than the int default of 0.
    /// </summary>
    [ObservableProperty] private int _etiquetaCopias = 1;
    [ObservableProperty] private bool _esImpresionMasiva;
    [ObservableProperty] private int _totalProductosMasivos;
}
