/*
 * Holds the scale settings: device type, brand and serial-port parameters. A new instance defaults
 * to the simulator on COM1 at 9600 baud, 8 data bits, no parity, one stop bit and a 1500 ms
 * timeout.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class ConfiguracionBascula
{
    public TipoBascula Tipo         { get; set; } = TipoBascula.Simulador;
    public MarcaBascula Marca  { get; set; }
    public string      PuertoCom    { get; set; } = "COM1";
    public int         Baudios      { get; set; } = 9600;
    public int         DataBits     { get; set; } = 8;
    public string      Paridad      { get; set; } = "None";
    public string      StopBits     { get; set; } = "One";
    public int         TimeoutMs    { get; set; } = 1500;
}
