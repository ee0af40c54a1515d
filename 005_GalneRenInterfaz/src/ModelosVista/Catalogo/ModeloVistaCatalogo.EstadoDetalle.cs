/*
 * Holds the observable state of the catalog's product detail view: the date, text and period
 * filters for the kardex and purchase lists, the selected detail tab, the stock indicator, the
 * cost and margin figures, and the flags for the purchase-order modal and the editor. Each field
 * gets a generated public property that raises change notifications. Changing the filter text
 * calls the matching filter hook. Selecting a tab loads its list only while that list is still
 * empty.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Entidades;
using GalneRen.Nucleo.Dominio.ValueObjects;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Logica;
using GalneRen.Nucleo.Servicios;
using GalneRen.Nucleo.Constantes;
using GalneRen.Nucleo.Contratos;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Collections.Concurrent;
using GalneRen.Operacion.Etiquetas;
using GalneRen.Operacion.Etiquetas.Frmt;

namespace GalneRen.Interfaz.ModelosVista.Catalogo;

public partial class ModeloVistaCatalogo : ModeloVistaBase, IActivableVista
{
    [ObservableProperty]
    private DateTime? _detalleKardexFechaFin;

    [ObservableProperty]
    private string _detalleKardexTextoFiltro = "";

    /// <summary>
    /// The period defaults to the key "6M" and is also the starting value for purchases, so both
    /// lists begin on the same period.
    /// </summary>
    [ObservableProperty]
    private string _detalleKardexPeriodoActivo = "6M";

    /// <summary>
    /// The generated setter runs this hook only when the new text differs from the old, so setting
    /// the same filter again does not filter twice.
    /// </summary>
    partial void OnDetalleKardexTextoFiltroChanged(string value) => AlCambiarFiltroKardex();

    [ObservableProperty]
    private DateTime? _detalleComprasFechaInicio;

    [ObservableProperty]
    private DateTime? _detalleComprasFechaFin;

    [ObservableProperty]
    private string _detalleComprasTextoFiltro = "";

    [ObservableProperty]
    private string _detalleComprasPeriodoActivo = "6M";

    partial void OnDetalleComprasTextoFiltroChanged(string value) => AlCambiarFiltroCompras();

    [ObservableProperty]
    private int _pestanaDetalleSeleccionada;

    /// <summary>
    /// Each tab index loads its list once. Index 4 with no kardex rows calls AplicarPeriodoKardex,
    /// and index 5 with no purchase rows calls AplicarPeriodoCompras. If the tab is chosen again
    /// after rows are present, nothing reloads, and other indices do nothing.
    /// </summary>
    partial void OnPestanaDetalleSeleccionadaChanged(int value)
    {
        if (value == 4 && DetalleKardex.Count == 0)
        {
            AplicarPeriodoKardex();
        }
        else if (value == 5 && DetalleCompras.Count == 0)
        {
            AplicarPeriodoCompras();
        }
    }

    /// <summary>
    /// The colour is kept as a hex string so the view can bind it directly, and it stays grey until
    /// something assigns another value.
    /// </summary>
    [ObservableProperty]
    private string _detalleStockSemaforoColor = "#888888"; // Gris por defecto

    [ObservableProperty]
    private string _detalleStockVarianteBadge = "";

    [ObservableProperty]
    private string _detalleStockEstadoTexto = "";

    [ObservableProperty]
    private decimal _detalleUtilidadPesos;

    [ObservableProperty]
    private string _detalleMetodoCosteoClave = "";

    [ObservableProperty]
    private string _detalleMetodoCosteoTexto = "";

    [ObservableProperty]
    private string _detalleEtiquetaCostoActivo = "";

    [ObservableProperty]
    private decimal _detalleCostoActivo;

    [ObservableProperty]
    private decimal _detalleGananciaActiva;

    [ObservableProperty]
    private decimal _detalleMargenActivoPorcentaje;

    [ObservableProperty]
    private decimal _detallePrecioVenta;

    [ObservableProperty]
    private decimal _detalleUltimoCosto;

    [ObservableProperty]
    private decimal _detalleCostoPromedio;

    [ObservableProperty]
    private bool _detalleTieneCosteoDualDiferente;

    [ObservableProperty]
    private decimal _detalleCostoEfectivo;

    [ObservableProperty]
    private decimal _detalleGananciaEfectiva;

    [ObservableProperty]
    private decimal _detalleMargenEfectivoPorcentaje;

    [ObservableProperty]
    private decimal _detalleGananciaUltimoCosto;

    [ObservableProperty]
    private decimal _detalleMargenUltimoCostoPorcentaje;

    /// <summary>
    /// This placeholder text is shown until the badge text is replaced.
    /// </summary>
    [ObservableProperty]
    private string _detalleMargenBadgeTexto = "Pr. Ven.: --";

    [ObservableProperty]
    private bool _mostrarModalOrdenCompra;

    /// <summary>
    /// The order starts as null and holds a value only once one is assigned.
    /// </summary>
    [ObservableProperty]
    private DtoCompraDetallada? _ordenCompraDetallada;

    [ObservableProperty]
    private bool _mostrarEditor;

    [ObservableProperty]
    private bool _editorEsNuevo;
}
