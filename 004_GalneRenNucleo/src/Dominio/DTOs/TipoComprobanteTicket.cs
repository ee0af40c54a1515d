/*
 * Kinds of printed ticket, from sale receipts to container vouchers.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public enum TipoComprobanteTicket
{
    Venta = 0,
    CorteCaja = 1,
    MovimientoCaja = 2,
    MovimientoInventario = 3,
    ValeEnvase = 4
}
