namespace GalneRen.Nucleo.Dominio.Entidades;

/// <summary>
/// Un pago dentro de un ticket. Soporta pago mixto (varias filas con el mismo TicketId).
/// Montos en CENTAVOS.
/// </summary>
public class PagoTicket
{
    /// <summary>
    /// Several payments on one ticket make up a split payment.
    /// </summary>
    public string PagoId     { get; set; } = string.Empty;
    public string TicketId   { get; set; } = string.Empty;
    public string FormaPago  { get; set; } = "efectivo"; // efectivo | tarjeta | transferencia | otro

    /// <summary>
    /// Amount given, in centavos.
    /// </summary>
    public int Monto  { get; set; }
    /// <summary>
    /// Change returned, in centavos. Normally non-zero only for payment methods that allow change.
    /// </summary>
    public int Cambio { get; set; }

    public string? Referencia { get; set; }

    public decimal MontoDecimal  => Monto  / 100m;
    /// <summary>
    /// E.g. 500 → 5.00.
    /// </summary>
    public decimal CambioDecimal => Cambio / 100m;

    public DateTime CreadoEn { get; set; } = DateTime.UtcNow;
}
