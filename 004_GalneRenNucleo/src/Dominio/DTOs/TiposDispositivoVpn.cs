/*
 * String constants naming the three device types used for VPN registration.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public static class TiposDispositivoVpn
{
    public const string ServidorFirebird = "servidor_firebird";
    public const string TerminalCaja = "terminal_caja";
    public const string ComandaMovil = "comanda_movil";
}
