/*
 * Holds the card-terminal settings: provider, device id, display name, a 90-second timeout, and
 * flags for auto-charging when card is chosen and for printing the voucher on the terminal. Starts
 * disabled.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class ConfiguracionTerminalPago
{
    public bool   Habilitado        { get; set; }
    public ProveedorTerminalPago Proveedor { get; set; } = ProveedorTerminalPago.MercadoPago;
    public string DeviceId          { get; set; } = string.Empty;
    public string NombreTerminal    { get; set; } = string.Empty;
    public int    TimeoutSegundos   { get; set; } = 90;
    public bool   CobroAutomaticoAlSeleccionarTarjeta { get; set; } = true;
    public bool   ImprimirVoucherEnTerminal           { get; set; } = true;
}
