/*
 * Groups the printer, cash drawer, scale and payment terminal settings, each created with its
 * defaults so a new instance has all four.
 */
namespace GalneRen.Nucleo.Dominio.Entidades;

public class ConfiguracionPerifericos
{
    public ConfiguracionImpresora    Impresora     { get; set; } = new();
    public ConfiguracionCajonDinero  Cajon         { get; set; } = new();
    public ConfiguracionBascula      Bascula       { get; set; } = new();
    public ConfiguracionTerminalPago TerminalPago  { get; set; } = new();
}
