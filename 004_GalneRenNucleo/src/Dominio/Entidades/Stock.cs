/*
 * Holds the quantity of one product in one branch, with a minimum that defaults to zero and an
 * optional maximum. Nothing here compares Cantidad against either limit.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class Stock
    {
        public string StockId { get; set; } = string.Empty;
        public string ProductoId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;

        public decimal Cantidad { get; set; }
        public decimal CantidadMin { get; set; }
        public decimal? CantidadMax { get; set; }
        public string? Ubicacion { get; set; }
        public DateTime ActualizadoEn { get; set; } = DateTime.UtcNow;
    }
}
