using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ItemTarifaAjusteCompra : ObservableObject
{
    /// <summary>Guarda el dueño de la tarifa (normal, proveedor o sucursal).</summary>
    public TipoTarifaCompra Tipo { get; init; }
    /// <summary>Solo aplica cuando la tarifa es de sucursal. Null para normal y de proveedor.</summary>
    public string? SucursalId { get; init; }
    public string TarifaId { get; init; } = string.Empty;
    public string NombreTarifa { get; init; } = string.Empty;
    public int CantidadMinima { get; init; } = 1;
    public decimal CostoAnterior { get; init; }
    public decimal PrecioActual { get; init; }
    public decimal NuevoCosto { get; init; }
    public decimal MargenActual { get; init; }
    public decimal PrecioSugerido { get; init; }
    public MetodoCalculoMargen MetodoMargen { get; set; } = MetodoCalculoMargen.SobreCosto;

    [ObservableProperty]
    private bool _aplicarCambio = true;

    [ObservableProperty]
    private decimal? _nuevoPrecio;

    [ObservableProperty]
    private decimal? _nuevoMargen;

    private bool _actualizandoBidireccional = false;

    /// <summary>Indica si el precio actual de venta se queda por debajo del nuevo costo de compra</summary>
    public bool QuedaBajoCosto { get; init; }
    /// <summary>Indica si el precio actual de venta es menor al nuevo costo de compra (venta a pérdida)</summary>
    public bool EsVentaAPerdida => PrecioActual < NuevoCosto;
    /// <summary>Indica si el precio actual de venta es igual al nuevo costo de compra (venta al costo)</summary>
    public bool EsVentaAlCosto => PrecioActual == NuevoCosto;
    
    /// <summary>Texto de alerta dinámico</summary>
    public string TextoEstadoTarifa => EsVentaAPerdida 
        ? "Venta a pérdida (inferior al costo)" 
        : (EsVentaAlCosto ? "Venta al costo (sin ganancia)" : string.Empty);

    /// <summary>Propiedades calculadas de formato para mostrar dinero en las celdas DataGrid</summary>
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    /// <summary>
    /// An earlier cost of zero or less shows "-" instead of $0.00.
    /// </summary>
    public string CostoAnteriorFormato => CostoAnterior > 0 ? CostoAnterior.ToString("C2", CulturaMx) : "-";
    public string PrecioActualFormato => PrecioActual.ToString("C2", CulturaMx);
    public string PrecioSugeridoFormato => PrecioSugerido.ToString("C2", CulturaMx);
    public string NuevoCostoFormato => NuevoCosto.ToString("C2", CulturaMx);
    public string MargenActualFormato => $"{MargenActual:0.0}%";

    [RelayCommand]
    public void UsarSugerido()
    {
        NuevoPrecio = PrecioSugerido;
    }

    /// <summary>
    /// Sincronización bidireccional de NuevoPrecio -> NuevoMargen en vista WPF
    /// </summary>
    partial void OnNuevoPrecioChanged(decimal? value)
    {
        // This skips the change when it comes from OnNuevoMargenChanged, so setting the price
        // there does not recompute the margin and overwrite what the user typed.
        if (_actualizandoBidireccional) return;
        try
        {
            _actualizandoBidireccional = true;
            // Without a positive cost, or with an empty or negative price, the margin is reset to
            // 0. This path does not divide by the cost.
            if (NuevoCosto > 0 && value.HasValue && value.Value >= 0)
            {
                NuevoMargen = ManejadorMargenGalneRen.CalcularMargenPorcentaje(NuevoCosto, value.Value, MetodoMargen);
            }
            else
            {
                // Setting the margin to 0 also fires OnNuevoMargenChanged, but the flag is still
                // set, so the price stays unchanged.
                NuevoMargen = 0;
            }
        }
        finally
        {
            _actualizandoBidireccional = false;
        }
    }

    /// <summary>
    /// Sincronización bidireccional de NuevoMargen -> NuevoPrecio en vista WPF
    /// </summary>
    partial void OnNuevoMargenChanged(decimal? value)
    {
        if (_actualizandoBidireccional) return;
        // A cleared margin leaves the price as it is.
        if (!value.HasValue) return;

        try
        {
            _actualizandoBidireccional = true;
            // With a cost of zero or less, the price is left untouched.
            if (NuevoCosto > 0)
            {
                decimal precioCalculado = ManejadorMargenGalneRen.CalcularPrecioVenta(NuevoCosto, value.Value, MetodoMargen);
                // The price is rounded to cents, and a negative margin can never give a negative
                // price.
                NuevoPrecio = Math.Max(0m, Math.Round(precioCalculado, 2, MidpointRounding.AwayFromZero));
            }
        }
        finally
        {
            _actualizandoBidireccional = false;
        }
    }
}
