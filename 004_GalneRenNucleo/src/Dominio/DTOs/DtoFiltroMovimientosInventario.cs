namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Filter for the inventory movement report. Null optional fields apply no restriction; Limite
/// defaults to 200 rows, and nothing here rejects zero or negative values.
/// </summary>
public record DtoFiltroMovimientosInventario
{
    /// <summary>
    /// Identificador de la sucursal seleccionada.
    /// </summary>
    public string SucursalId { get; init; } = string.Empty;

    /// <summary>
    /// Fecha inicial UTC del filtro.
    /// </summary>
    public DateTime? FechaInicioUtc { get; init; }

    /// <summary>
    /// Fecha final UTC del filtro.
    /// </summary>
    public DateTime? FechaFinUtc { get; init; }

    /// <summary>
    /// Tipo técnico del movimiento.
    /// </summary>
    public string? TipoMovimiento { get; init; }

    /// <summary>
    /// Usuario propietario del turno.
    /// </summary>
    public string? UsuarioId { get; init; }

    /// <summary>
    /// Texto libre para producto, SKU, nota o usuario.
    /// </summary>
    public string? TextoBusqueda { get; init; }

    /// <summary>
    /// Máximo de renglones a recuperar.
    /// </summary>
    public int Limite { get; init; } = 200;
}
