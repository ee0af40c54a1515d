/*
 * Holds one product row in an order-selection list. It keeps a selection flag and a suggested
 * quantity that the user changes with the increment and decrement commands, next to stock, cost
 * and tax data fixed when the row is built. Quantity changes refresh the estimated subtotal texts,
 * and both selection and quantity changes invoke OnCambioSeleccionOCantidad so the owner can
 * recompute its totals. Stock status and the short unit label are derived again on each read.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ItemSeleccionPedido : ObservableObject
{
    [ObservableProperty]
    private bool _estaSeleccionado = false;

    [ObservableProperty]
    private decimal _cantidadSugerida = 1;

    public string ProductoId { get; init; } = string.Empty;
    public string CodigoBarras { get; init; } = string.Empty;
    public string CodigoInterno { get; init; }
    public string Nombre { get; init; } = string.Empty;
    public string CategoriaId { get; init; }
    public string CategoriaNombre { get; init; } = "Sin Categoría";
    public string MarcaId { get; init; }
    public string MarcaNombre { get; init; } = "Sin Marca";
    public decimal StockActual { get; init; }
    public decimal StockMinimo { get; init; } = 5;
    public string Unidad { get; init; } = string.Empty;
    public string UnidadId { get; init; }
    public decimal CostoUnitario { get; init; }
    public decimal PrecioVentaActual { get; init; }
    public bool EsGranel { get; init; }

    // Información de impuestos
    public decimal ImpuestoCompraPorcentaje { get; init; }
    public decimal ImpuestoIepsPorcentaje { get; init; }

    // Alerta de modificación bidireccional para sincronizar totales del padre
    public Action? OnCambioSeleccionOCantidad { get; set; }

    partial void OnEstaSeleccionadoChanged(bool value)
    {
        OnCambioSeleccionOCantidad?.Invoke();
    }

    partial void OnCantidadSugeridaChanged(decimal value)
    {
        // SubtotalEstimado is computed and not observable, so bound cells only show the new amount
        // because of these manual notifications.
        OnPropertyChanged(nameof(SubtotalEstimado));
        OnPropertyChanged(nameof(SubtotalEstimadoFormato));
        OnCambioSeleccionOCantidad?.Invoke();
    }

    [RelayCommand]
    public void IncrementarCantidad()
    {
        CantidadSugerida += 1;
        // Incrementing also selects the row, so the callback can fire twice: once for the quantity
        // and once for the selection.
        if (!EstaSeleccionado) EstaSeleccionado = true;
    }

    [RelayCommand]
    public void DecrementarCantidad()
    {
        // Stops at 1 or below, but a fractional value such as 1.5 still steps down to 0.5.
        if (CantidadSugerida > 1)
        {
            CantidadSugerida -= 1;
        }
    }

    // Propiedades calculadas (de solo lectura) para la UI de WpfUi
    public decimal SubtotalEstimado => CantidadSugerida * CostoUnitario;
    
    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    public string SubtotalEstimadoFormato => SubtotalEstimado.ToString("C2", CulturaMx);
    public string CostoUnitarioFormato => CostoUnitario.ToString("C2", CulturaMx);
    
    public bool EsAgotado => StockActual <= 0;
    /// <summary>
    /// Positive stock is low when it is at or below the larger of StockMinimo and 5. For example,
    /// with StockMinimo 3 and stock 4, the row shows STOCK BAJO.
    /// </summary>
    public bool EsStockBajo => StockActual > 0 && (StockActual <= StockMinimo || StockActual <= 5m);
    public string EstadoStockTexto => EsAgotado ? "AGOTADO" : (EsStockBajo ? "STOCK BAJO" : "EN STOCK");
    public string EstadoStockVariante => EsAgotado ? "Peligro" : (EsStockBajo ? "Advertencia" : "Neutral");
    
    public string StockActualFormato 
    {
        get 
        {
            // Abreviar dinámicamente la unidad de medida
            string unit = Unidad?.Trim().ToLowerInvariant() ?? string.Empty;
            // Unknown units fall back to their first four characters, so "bolsa" shows as "bols".
            string unitDisplay = unit switch
            {
                "pieza" or "piezas" or "pza" or "pzas" => "pza",
                "kilos" or "kilo" or "kilogramo" or "kilogramos" or "kg" => "kg",
                "gramo" or "gramos" or "gr" or "g" => "g",
                "litro" or "litros" or "lt" or "l" => "lt",
                "mililitro" or "mililitros" or "ml" => "ml",
                "metro" or "metros" or "m" => "m",
                "paq" or "paquete" or "paquetes" => "paq",
                "caja" or "cajas" or "cja" => "cja",
                _ => unit.Length > 4 ? unit.Substring(0, 4) : unit
            };
            
            // Bulk items show three decimals, and other items are rounded to whole numbers.
            if (!EsGranel)
                return $"{StockActual:N0} {unitDisplay}";
            else
                return $"{StockActual:N3} {unitDisplay}";
        }
    }
}
