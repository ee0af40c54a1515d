using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalneRen.Interfaz.ModelosVista.Compras;

public partial class ItemCorregirCostoEdicion : ObservableObject
{
    /// <summary>
    /// These two flags break the loop between unit cost and line total, since each change handler
    /// sets the other property.
    /// </summary>
    private bool _estaActualizandoCosto = false;
    private bool _estaActualizandoSubtotal = false;

    public string ProductoId { get; init; } = string.Empty;
    public string ProductoNombre { get; init; } = string.Empty;
    public string CodigoBarras { get; init; } = string.Empty;
    
    [ObservableProperty]
    private bool _actualizarCatalogo = true;

    public string EmpaqueCompra { get; init; } = string.Empty;
    public decimal? CantidadPorEmpaque { get; init; }
    public decimal? CantidadEmpaques { get; init; }
    
    // Cantidad total original (ej. 50 unidades o 50 piezas)
    public decimal Cantidad { get; init; } = 1;
    public string CantidadFormato { get; init; } = string.Empty;

    public decimal CostoOriginal { get; init; }
    public decimal SubtotalOriginal { get; init; }

    private static readonly CultureInfo CulturaMx = CultureInfo.GetCultureInfo("es-MX");

    public string CostoOriginalFormato => CostoOriginal.ToString("C2", CulturaMx);
    public string SubtotalOriginalFormato => SubtotalOriginal.ToString("C2", CulturaMx);

    [ObservableProperty]
    private decimal _costoUnitario;

    [ObservableProperty]
    private decimal _subtotal;

    // Callback para forzar recalculos en el ViewModel Padre
    public Action? AlCambiarSubtotal { get; set; }

    /// <summary>
    /// Factor de cantidad que actúa como divisor para la distribución inversa.
    /// Prioriza CantidadEmpaques (número de cajas); si no repercute, la Cantidad Base (o 1).
    /// </summary>
    public decimal FactorCantidad
    {
        // For example, 4 boxes with 12 units each gives a divisor of 4, not 48. A zero or negative
        // quantity falls back to 1, so the divisor is never zero.
        get
        {
            if (CantidadEmpaques.HasValue && CantidadEmpaques.Value > 0)
                return CantidadEmpaques.Value;
            return Cantidad > 0 ? Cantidad : 1m;
        }
    }

    /// <summary>
    /// Interceptor: Cuando el usuario teclea el costo unitario, se actualiza el subtotal de la girilla.
    /// </summary>
    partial void OnCostoUnitarioChanged(decimal value)
    {
        // This skips the change when it comes from OnSubtotalChanged, so a typed subtotal is not
        // rounded again from the 4-decimal cost.
        if (_estaActualizandoSubtotal) return;
        try
        {
            _estaActualizandoCosto = true;
            // Line totals keep 2 decimals. For example, 3 × 10.3333 gives 31.00.
            Subtotal = Math.Round(FactorCantidad * value, 2, MidpointRounding.AwayFromZero);
            AlCambiarSubtotal?.Invoke();
        }
        finally
        {
            _estaActualizandoCosto = false;
        }
    }

    /// <summary>
    /// Interceptor: Cuando el usuario teclea el subtotal, se calcula el costo unitario inverso.
    /// </summary>
    partial void OnSubtotalChanged(decimal value)
    {
        if (_estaActualizandoCosto) return;
        try
        {
            _estaActualizandoSubtotal = true;
            if (FactorCantidad > 0)
            {
                // The unit cost keeps 4 decimals so the total can be rebuilt closely. For example,
                // 100 / 3 gives 33.3333.
                CostoUnitario = Math.Round(value / FactorCantidad, 4, MidpointRounding.AwayFromZero);
            }
            // The parent is notified even when the cost was not recomputed.
            AlCambiarSubtotal?.Invoke();
        }
        finally
        {
            _estaActualizandoSubtotal = false;
        }
    }
}
