namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Datos necesarios para generar la impresion de un comprobante de abono a CxC.
/// </summary>
public record DtoComprobanteAbono
{
    /// <summary>ID del abono registrado.</summary>
    public string AbonoId { get; init; } = string.Empty;

    /// <summary>ID del cliente.</summary>
    public string ClienteId { get; init; } = string.Empty;

    /// <summary>Nombre del cliente.</summary>
    public string ClienteNombre { get; init; } = string.Empty;

    /// <summary>Fecha y hora del abono.</summary>
    public DateTime Fecha { get; init; } = DateTime.Now;

    /// <summary>Monto del abono.</summary>
    public decimal MontoAbono { get; init; }

    /// <summary>Saldo antes del abono.</summary>
    public decimal SaldoAnterior { get; init; }

    /// <summary>Saldo restante despues del abono.</summary>
    public decimal SaldoPendiente { get; init; }

    /// <summary>Metodo de pago utilizado.</summary>
    public string FormaPago { get; init; } = "efectivo";

    /// <summary>Referencia de la transaccion bancaria.</summary>
    public string? Referencia { get; init; }

    /// <summary>Nota extra del abono.</summary>
    public string? Nota { get; init; }

    /// <summary>Cajero que cobro.</summary>
    public string CajeroNombre { get; init; } = string.Empty;

    /// <summary>Caja donde se registro.</summary>
    public string CajaNombre { get; init; } = string.Empty;
}

/// <summary>
/// Representa un renglon / movimiento en el Estado de Cuenta de un cliente.
/// </summary>
public record DtoItemEstadoCuenta
{
    /// <summary>Fecha y hora del movimiento.</summary>
    public DateTime Fecha { get; init; }

    /// <summary>Tipo de movimiento (ej. VENTA, ABONO, AJUSTE).</summary>
    public string Tipo { get; init; } = string.Empty;

    /// <summary>Concepto o descripcion del movimiento.</summary>
    public string Concepto { get; init; } = string.Empty;

    /// <summary>Monto cargado (aumenta saldo).</summary>
    public decimal Cargo { get; init; }

    /// <summary>Monto abonado (disminuye saldo).</summary>
    public decimal Abono { get; init; }

    /// <summary>Saldo encontrado acumulado tras este movimiento.</summary>
    public decimal Saldo { get; init; }
}

/// <summary>
/// Datos de resumen para el panel general o dashboard de Cuentas por Cobrar.
/// </summary>
public record DtoResumenCartera
{
    /// <summary>Cantidad total de clientes registrados.</summary>
    public int TotalClientes { get; init; }

    /// <summary>Cantidad de clientes que tienen saldo pendiente.</summary>
    public int ClientesConSaldo { get; init; }

    /// <summary>Total global de monto por cobrar en la cartera.</summary>
    public decimal TotalCarteraPorCobrar { get; init; }

    /// <summary>Total global de limite de credito autorizado a todos los clientes.</summary>
    public decimal TotalLimiteCreditoOtorgado { get; init; }
}
