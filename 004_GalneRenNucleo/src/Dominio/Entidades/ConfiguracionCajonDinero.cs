/*
 * Holds the cash-drawer settings: an enabled flag, the opening mode, an optional serial port and a
 * byte sequence kept as comma-separated hex text. New instances start enabled and cash-only.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.Entidades;

public class ConfiguracionCajonDinero
{
    public bool                  Habilitado        { get; set; } = true;
    public ModoAperturaCajon     Modo              { get; set; }
    public string?               PuertoCom         { get; set; }
    public string                SecuenciaHex      { get; set; } = "1B,70,00,19,FA";
    public bool                  AbrirSoloEnEfectivo { get; set; } = true;
}
