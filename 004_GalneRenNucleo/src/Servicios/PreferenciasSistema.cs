namespace GalneRen.Nucleo.Servicios;

/// <summary>Claves de preferencias del sistema que lee ServicioVenta.</summary>
public static class PreferenciasSistema
{
    /// <summary>Política de emisión de tickets a crédito y de mayoreo ("Bloqueo" o vacío bloquea).</summary>
    public const string PermitirEmisionTicketsCreditoMayoreo = "ventas_permitir_tickets_credito_mayoreo";
}
