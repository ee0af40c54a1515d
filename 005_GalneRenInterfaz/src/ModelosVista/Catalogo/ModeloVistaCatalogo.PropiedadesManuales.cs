/*
 * Holds the bindable state of the product catalogue screen: search text, category and brand
 * filters, selected product, notice flags, table column visibility and the product detail modal
 * with its kardex and purchase lists. Every member is a CommunityToolkit.Mvvm observable property,
 * so the generator supplies the public property and raises change notifications that the view's
 * bindings follow. The rest of the class lives in other partial declarations.
 */
using System;
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;

using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

#pragma warning disable MVVMTK0034

/// <summary>
/// ViewModel del Catálogo de Productos: búsqueda, filtros, tabla paginada,
/// detalle expandible de stock por sucursal y acciones de ABM.
/// </summary>
public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Field-style observable properties: the toolkit generates a public property named without the
    /// underscore and with an uppercase first letter, e.g. TarifaSucursalActivaVariante, which only
    /// notifies when the new value differs.
    /// </summary>
    [ObservableProperty]
    private string _tarifaSucursalActivaVariante = "";

    [ObservableProperty]
    private string _sucursalActivaNombre = "";

    /// <summary>
    /// Starts false, so a value is only copied to every branch when the user turns this on.
    /// </summary>
    [ObservableProperty]
    private bool _replicarOfertaATodasLasSucursales = false;

    #region Propiedades — Datos

    /// <summary>
    /// Partial-property style: the generator writes the accessor bodies. The initializer gives the
    /// starting value without raising a change notification.
    /// </summary>
    [ObservableProperty]
    public partial string TextoBusqueda { get; set; } = string.Empty;

    [ObservableProperty]
    public partial Categoria? CategoriaFiltro
    {
        get; set;
    }

    [ObservableProperty]
    public partial Marca? MarcaFiltro
    {
        get; set;
    }

    [ObservableProperty]
    public partial DtoProductoCatalogo? ProductoSeleccionado
    {
        get; set;
    }

    [ObservableProperty]
    public partial bool TieneAviso { get; set; } = false;

    [ObservableProperty]
    public partial bool AvisoEsError
    {
        get; set;
    }

    /// <summary>
    /// Starts at -1 instead of the int default of 0.
    /// </summary>
    [ObservableProperty]
    public partial int FiltroEstado { get; set; } = -1;
    #endregion

    #region Propiedades — Visibilidad de Columnas

    /// <summary>
    /// Every column starts visible. Each flag notifies on its own, so hiding one column leaves the
    /// others untouched.
    /// </summary>
    [ObservableProperty]
    public partial bool MostrarColumnaFavorito { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaSku { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaCodigo { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaCategoria { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaMarca { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaProveedor { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaUbicacion { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaCosto { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaCostoPromedio { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaPrecio { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaMargen { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaMayoreo { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaListaPrecio { get; set; } = true;
    [ObservableProperty]
    public partial bool MostrarColumnaUnidad { get; set; } = true;
    /// <summary>
    /// With no initializer this starts at the enum's zero value.
    /// </summary>
    [ObservableProperty]
    public partial MetodoCalculoMargen MetodoCalculoMargenActivo
    {
        get; set;
    }
    [ObservableProperty]
    public partial bool MostrarModalDetalle { get; set; } = false;
    [ObservableProperty]
    public partial DtoProductoCatalogo? DetalleProducto
    {
        get; set;
    }
    [ObservableProperty]
    public partial DtoStockProducto? DetalleStock
    {
        get; set;
    }
    /// <summary>
    /// Starts as an empty collection, so a binding never sees null before any detail has loaded.
    /// </summary>
    [ObservableProperty]
    public partial ObservableCollection<DtoItemKardex> DetalleKardex
    {
        get; set;
    } = [];
    [ObservableProperty]
    public partial ObservableCollection<DtoHistorialCompraProducto> DetalleCompras
    {
        get; set;
    } = [];

    /// <summary>
    /// Kardex and purchases each have their own loading flag, so either list can show progress
    /// while the other is still loading.
    /// </summary>
    [ObservableProperty]
    public partial bool CargandoDetalleKardex
    {
        get; set;
    }

    [ObservableProperty]
    public partial bool CargandoDetalleCompras
    {
        get; set;
    }

    /// <summary>
    /// Nullable, so the date can be left unset.
    /// </summary>
    [ObservableProperty]
    public partial DateTime? DetalleKardexFechaInicio
    {
        get; set;
    }

    #endregion
}
