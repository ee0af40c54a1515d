using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO inmutable con la foto operativa del stock de un producto para la pantalla de Inventarios.
///
/// Todos los campos son de solo lectura (init) para mantener la inmutabilidad de cara a los
/// consumidores de la aplicación.
/// </summary>
public record DtoStockProducto
{
    // ── Identificadores ───────────────────────────────────────────────
    public string ProductoId { get; init; } = string.Empty;
    public string? CodigoBarras { get; init; } = string.Empty;
    public string? CodigoInterno { get; init; }

    public string Sku => CodigoInterno ?? string.Empty;

    /// <summary>
    /// The barcode is hidden when it is blank or repeats the internal code, ignoring case and
    /// surrounding spaces, so the grid doesn't show the same code twice.
    /// </summary>
    public string CodigoBarrasVisible =>
        string.IsNullOrWhiteSpace(CodigoBarras) || string.Equals(CodigoBarras.Trim(), Sku.Trim(), StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : CodigoBarras!;

    // ── Información básica del producto ───────────────────────────────
    public string Nombre { get; init; } = string.Empty;
    public string? Descripcion { get; init; }
    public bool EsCompuesto { get; init; }
    public bool Activo { get; init; } = true;

    /// <summary>Disponibilidad operativa para venta. Un producto puede permanecer
    /// activo por historial o stock, pero estar retirado intencionalmente de venta.</summary>
    public bool DisponibleParaVenta { get; init; } = true;

    // ── Nombres de entidades relacionadas para mostrar en UI ──────────
    public string CategoriaNombre { get; init; } = "Sin Categoría";
    public string MarcaNombre { get; init; } = "Sin Marca";
    public string ProveedorNombre { get; init; } = "Sin Proveedor";
    public string SucursalId { get; init; } = string.Empty;

    // ── Control de Stock Final ────────────────────────────────────────
    public decimal Cantidad { get; init; }
    public decimal StockActual => Cantidad; // Alias descriptivo para UI
    public decimal CantidadMin { get; init; }
    public decimal? CantidadMax { get; init; }
    public string? Ubicacion { get; init; }

    // ── Precios y Rentabilidad ────────────────────────────────────────
    public decimal PrecioVenta { get; init; }
    public string? ListaPrecioNombre { get; init; }
    public decimal PrecioCosto { get; init; }
    public decimal CostoPromedio { get; init; }

    /// <summary>
    /// Average cost is used when it is positive; otherwise the list cost is used. A zero average
    /// therefore never produces a zero cost.
    /// </summary>
    public decimal CostoEfectivo =>
        CostoPromedio > 0 ? CostoPromedio : PrecioCosto;

    /// <summary>
    /// Zero or negative stock is valued at 0, so negative quantities never reduce totals.
    /// </summary>
    public decimal ValorStockCosto =>
        Cantidad > 0 ? Math.Round(Cantidad * CostoEfectivo, 2) : 0;

    public decimal ValorStockPrecio =>
        Cantidad > 0 ? Math.Round(Cantidad * PrecioVenta, 2) : 0;

    public decimal MargenPorcentaje
    {
        get
        {
            // A price of zero or less returns 0, which avoids dividing by zero.
            if (PrecioVenta <= 0)
            {
                return 0;
            }

            // Example: a price of 150 and an effective cost of 100 give (50 / 150) × 100 = 33.3.
            // The margin turns negative when cost is above price.
            return Math.Round((((PrecioVenta - CostoEfectivo) / PrecioVenta) * 100m), 1);
        }
    }

    // ── Unidad y empaque ──────────────────────────────────────────────
    public bool EsGranel { get; init; }
    public string? UnidadId { get; init; }
    public string UnidadMedida { get; init; } = string.Empty;
    public string? EmpaqueCompra { get; init; }
    public decimal CantidadPorEmpaque { get; init; } = 1.0m;
    public string? CodigoBarrasEmpaque { get; init; }
    public decimal? PrecioEmpaque { get; init; }
    public bool PermiteVentaEmpaque { get; init; }

    // ── Derivados útiles para indicadores ─────────────────────────────
    public bool TieneEmpaqueMultiple => CantidadPorEmpaque > 1.0m;

    /// <summary>Resumen de stock separado en empaques + resto. Solo relevante para
    /// productos con empaque múltiple.</summary>
    public string ResumenStockEmpaque
    {
        get
        {
            // Both size checks are needed: a pack size of 1 or less, or zero or negative stock,
            // gives an empty summary. The guard also keeps the division and modulo below from
            // running with a zero pack size.
            if (!TieneEmpaqueMultiple || CantidadPorEmpaque <= 0 || Cantidad <= 0)
                return string.Empty;

            // Example: 27.5 units with 12 per pack gives 2 packs and a remainder of 3.5, shown as
            // "2 Caja(s) + 3.5 kg".
            var empaques = (int)Math.Floor(Cantidad / CantidadPorEmpaque);
            // The remainder is rounded to three decimals to match the "0.###" format, so bulk
            // quantities don't show a long decimal tail.
            var resto = Math.Round(Cantidad % CantidadPorEmpaque, 3);
            var nombreEmpaque = string.IsNullOrWhiteSpace(EmpaqueCompra) ? "Empaque" : EmpaqueCompra;

            if (empaques > 0 && resto > 0)
                return $"{empaques} {nombreEmpaque}(s) + {resto:0.###} {UnidadMedida}";
            if (empaques > 0)
                return $"{empaques} {nombreEmpaque}(s)";
            // Stock below one full pack shows only the remainder in base units.
            return $"{resto:0.###} {UnidadMedida}";
        }
    }

    // ── Lógica Semáforo ───────────────────────────────────────────────
    public EstadoSemaforoStock EstadoSemaforo
    {
        get
        {
            // Zero or negative stock always reports as out of stock, even when the minimum is also
            // zero.
            if (Cantidad <= 0) return EstadoSemaforoStock.Agotado;
            // The minimum itself counts as low stock, because the comparison includes equality.
            if (Cantidad <= CantidadMin) return EstadoSemaforoStock.Bajo;
            return EstadoSemaforoStock.Optimo;
        }
    }

    public string EstadoTexto => EstadoSemaforo switch
    {
        EstadoSemaforoStock.Agotado => "Agotado",
        EstadoSemaforoStock.Bajo => "Stock Bajo",
        _ => "Óptimo"
    };
}

/// <summary>
/// Petición para registrar un ajuste operativo directo en inventario.
/// </summary>
public record DtoAjusteStock
{
    public string ProductoId { get; init; } = string.Empty;
    public string SucursalId { get; init; }
    public string? UsuarioId { get; init; }
    public TipoMovimientoInventario Tipo { get; init; } = TipoMovimientoInventario.Ajuste;
    public decimal Cantidad { get; init; }
    public bool EsConteoFisico { get; init; } = false;
    public string? ReferenciaId { get; init; }
    public string? Nota { get; init; } = string.Empty;
}
