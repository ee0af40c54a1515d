/*
 * Enums for where a resolved price came from and purchase tariff kinds, which start at 1.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public enum OrigenPrecioResuelto
{
    PrecioBase = 0,
    TarifaSucursal = 1,
    TarifaCliente = 2,
    EscalaMayoreo = 3,
    OfertaTemporal = 4
}

public enum TipoTarifaCompra
{
    ListaPrecio = 1,
    EscalaMayoreo = 2,
    MayoreoSimple = 3
}
