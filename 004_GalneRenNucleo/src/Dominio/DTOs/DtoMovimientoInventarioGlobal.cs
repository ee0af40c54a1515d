using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// One report row. ImporteTotal and ImportePerdidaEstimado are computed on every read, so changing
/// Cantidad or CostoUnitario through a with-expression updates both.
/// </summary>
public record DtoMovimientoInventarioGlobal
{
    /// <summary>
    /// Identificador único del movimiento.
    /// </summary>
    public string MovimientoId { get; init; } = string.Empty;

    /// <summary>
    /// Fecha y hora local en que ocurrió el movimiento.
    /// </summary>
    public DateTime OcurridoEn { get; init; }

    /// <summary>
    /// Identificador del producto.
    /// </summary>
    public string ProductoId { get; init; } = string.Empty;

    /// <summary>
    /// Nombre comercial del producto.
    /// </summary>
    public string ProductoNombre { get; init; } = string.Empty;

    /// <summary>
    /// SKU del producto.
    /// </summary>
    public string Sku { get; init; } = string.Empty;

    /// <summary>
    /// Código de barras principal.
    /// </summary>
    public string CodigoBarras { get; init; } = string.Empty;

    /// <summary>
    /// Identificador técnico de la unidad de medida del producto.
    /// </summary>
    public string UnidadId { get; init; } = string.Empty;

    /// <summary>
    /// Abreviatura o símbolo de la unidad de medida.
    /// </summary>
    public string UnidadMedida { get; init; } = string.Empty;

    /// <summary>
    /// Tipo técnico del movimiento.
    /// </summary>
    public string Tipo { get; init; } = string.Empty;

    /// <summary>
    /// Cantidad del movimiento. Positiva o negativa según el efecto del tipo.
    /// </summary>
    public decimal Cantidad { get; init; }

    /// <summary>
    /// Existencia antes del movimiento.
    /// </summary>
    public decimal CantidadAntes { get; init; }

    /// <summary>
    /// Existencia después del movimiento.
    /// </summary>
    public decimal CantidadDespues { get; init; }

    /// <summary>
    /// Nombre del usuario que registró el movimiento.
    /// </summary>
    public string UsuarioNombre { get; init; } = string.Empty;

    /// <summary>
    /// Referencia opcional del movimiento (ticket, ID interno, etc).
    /// </summary>
    public string? ReferenciaId { get; init; }

    /// <summary>
    /// Nota operativa del movimiento.
    /// </summary>
    public string? Nota { get; init; }

    /// <summary>
    /// Nombre de la categoría operativa del producto.
    /// </summary>
    public string CategoriaNombre { get; init; } = string.Empty;

    /// <summary>
    /// Proveedor principal o preferente del producto cuando ya existe esa relación.
    /// </summary>
    public string ProveedorNombre { get; init; } = string.Empty;

    /// <summary>
    /// Costo unitario estimado para análisis de impacto económico.
    /// </summary>
    public decimal CostoUnitario { get; init; }

    /// <summary>
    /// Importe total del movimiento calculado con costo unitario.
    /// </summary>
    public decimal ImporteTotal => Math.Abs(Cantidad) * CostoUnitario;

    /// <summary>
    /// Loss only for rows whose Tipo matches the Merma description, ignoring case; any other type
    /// gives zero. Unlike ImporteTotal it keeps the sign, so Cantidad -3 at cost 10 gives -30,
    /// while ImporteTotal gives 30.
    /// </summary>
    public decimal ImportePerdidaEstimado =>
        string.Equals(
            Tipo,
            TipoMovimientoInventario.Merma.ObtenerDescripcion(),
            StringComparison.OrdinalIgnoreCase)
            ? Cantidad * CostoUnitario
            : 0m;

    /// <summary>
    /// Display text comes from FormateadorTipoMovimientoInventario rather than the raw Tipo,
    /// keeping the stored technical value separate from what the user sees.
    /// </summary>
    public string TipoTexto => FormateadorTipoMovimientoInventario.ObtenerTexto(Tipo);
}
