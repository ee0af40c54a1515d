/*
 * Records one stock movement for a product in a branch, with the quantity moved and the stock
 * before and after. Tipo defaults to "ajuste", and nothing here checks that CantidadDespues equals
 * CantidadAntes plus or minus Cantidad.
 */
using System;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    public class MovimientoInventario
    {
        public string MovimientoId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string ProductoId { get; set; } = string.Empty;
        public string Tipo { get; set; } = "ajuste";

        public decimal Cantidad { get; set; }
        public decimal CantidadAntes { get; set; }
        public decimal CantidadDespues { get; set; }
        public string? ReferenciaId { get; set; }
        public string? UsuarioId { get; set; }
        public string? Nota { get; set; }
        public DateTime OcurridoEn { get; set; } = DateTime.UtcNow;
    }
}
