using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Contenedor del desglose financiero agrupado por método de pago en un corte de caja.
/// </summary>
public record DtoVentaPorFormaPago
{
    /// <summary>
    /// Forma de pago registrada en el sistema.
    /// </summary>
    public FormaPago FormaPago { get; init; }

    /// <summary>
    /// Nombre descriptivo mostrado en los tickets y reportes impresos.
    /// </summary>
    public string FormaPagoNombre
    {
        get
        {
            // Enum values without a case here fall through to their enum member name, so new
            // payment methods still display, though without a friendly label.
            return FormaPago switch
            {
                FormaPago.Efectivo => "Efectivo",
                FormaPago.Tarjeta => "Tarjeta Bancaria",
                FormaPago.TarjetaDebito => "Tarjeta de Débito",
                FormaPago.TarjetaCredito => "Tarjeta de Crédito",
                FormaPago.Transferencia => "Transferencia / SPEI",
                FormaPago.Credito => "Crédito a Cliente",
                FormaPago.Vales => "Vales de Despensa",
                _ => FormaPago.ToString()
            };
        }
    }

    /// <summary>
    /// Monto total acumulado y cobrado por esta vía de pago en la jornada.
    /// </summary>
    public decimal MontoTotal { get; init; }

    /// <summary>
    /// Número de cobros o movimientos realizados con este método (frecuencia).
    /// </summary>
    public int NumeroTransacciones { get; init; }

    /// <summary>
    /// Porcentaje de participación respecto al total general de cobros del corte (%).
    /// </summary>
    public decimal PorcentajeParticipacion { get; set; }

    // =========================================================
    // PROPIEDADES FORMATEADAS (UI-READY)
    // =========================================================
    public string MontoFormato => MontoTotal.ToString("C2");
    /// <summary>
    /// The share is assigned after construction by whoever knows the overall total; it is not
    /// derived from MontoTotal here and defaults to 0.
    /// </summary>
    public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";
}
