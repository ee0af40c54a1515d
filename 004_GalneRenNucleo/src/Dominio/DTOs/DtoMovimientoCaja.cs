namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO de transferencia de datos para movimientos de caja manuales (entradas/salidas de efectivo).
/// </summary>
public record DtoMovimientoCaja
{
    /// <summary>
    /// Identificador del turno activo asociado al movimiento.
    /// </summary>
    public string TurnoId { get; init; } = string.Empty;

    /// <summary>
    /// Identificador de la caja donde se realiza el movimiento.
    /// </summary>
    public string CajaId { get; init; } = string.Empty;

    /// <summary>
    /// Identificador del usuario que registra el movimiento.
    /// </summary>
    public string UsuarioId { get; init; } = string.Empty;

    /// <summary>
    /// Tipo de movimiento. Valores válidos: "entrada", "salida".
    /// </summary>
    public string Tipo { get; init; } = "entrada";

    /// <summary>
    /// Monto del movimiento en la moneda local. Debe ser mayor a cero.
    /// </summary>
    public decimal Monto { get; init; }

    /// <summary>
    /// Concepto o descripción del movimiento.
    /// </summary>
    public string Concepto { get; init; } = string.Empty;
}
