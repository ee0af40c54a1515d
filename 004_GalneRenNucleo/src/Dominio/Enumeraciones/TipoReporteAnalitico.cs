/*
 * Lists the analytic report kinds, each with a Spanish display label in its Description attribute;
 * numbering starts at 1, so the default value 0 matches no member.
 */
using System.ComponentModel;

namespace GalneRen.Nucleo.Dominio.Enumeraciones
{
    public enum TipoReporteAnalitico
    {
        /// <summary>
        /// Explicit numbers keep each report's value fixed even if members are reordered.
        /// </summary>
        [Description("Resumen y Top 10")]
        ResumenEjecutivo = 1,
        
        [Description("Todos los Artículos Vendidos")]
        ProductosVendidosDetalle = 2,

        [Description("Ventas por Lista de Precios")]
        ListasDePrecios = 3,

        [Description("Ventas por Regla de Precio")]
        TiposDePrecio = 4,

        [Description("Ventas por Método de Pago")]
        FormasDePago = 5,

        [Description("Ventas por Categoría")]
        Categorias = 6,

        [Description("Ventas por Horario")]
        VentasPorHora = 7,

        [Description("Ventas por Cajero")]
        VentasPorCajero = 8
    }
}
