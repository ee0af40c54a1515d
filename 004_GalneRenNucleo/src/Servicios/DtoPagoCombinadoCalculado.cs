using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Resultado del cálculo de pagos combinados en una venta.
/// </summary>
public sealed record DtoPagoCombinadoCalculado
{
    /// <summary>
    /// Pagos que componen el cobro.
    /// </summary>
    public List<PagoTicket> Pagos { get; init; } = new();

    /// <summary>
    /// Total recibido sumando todos los pagos en centavos.
    /// </summary>
    public int TotalRecibidoCentavos { get; init; }

    /// <summary>
    /// Cambio entregado al cliente en centavos.
    /// </summary>
    public int CambioCentavos { get; init; }

    /// <summary>
    /// Monto a crédito en centavos.
    /// </summary>
    public int CreditoCentavos { get; init; }
}
