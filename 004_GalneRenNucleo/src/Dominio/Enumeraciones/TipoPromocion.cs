using System.ComponentModel;

namespace GalneRen.Nucleo.Dominio.Enumeraciones;

/// <summary>
/// Define los 11 tipos de reglas de precios y promociones en el POS.
/// </summary>
public enum TipoPromocion
{
    /// <summary>
    /// 1. Llévate N y paga M: (Ej: 2x1, 3x2, 6x4). Clásico de cadenas de conveniencia.
    /// </summary>
    [Description("Llévate N y paga M (ej. 2x1, 3x2)")]
    NxM = 1,

    /// <summary>
    /// 2. Precio por Lote: (Ej: 3 piezas por $35.00). Aplica cuando cumples cantidad exacta.
    /// </summary>
    [Description("Precio por Lote (ej. 3 piezas por $35)")]
    PorLote = 2,

    /// <summary>
    /// 3. Descuento en la segunda unidad: (Ej: Lleva 2, paga la 1ra normal y la 2da al 50%).
    /// </summary>
    [Description("Descuento en la segunda unidad (ej. 2da al 50%)")]
    PorcentajeSegundo = 3,

    /// <summary>
    /// 4. Descuento por Porcentaje en Categoría o Marca: (Ej: 15% descuento en Lácteos o Bimbo).
    /// </summary>
    [Description("Descuento porcentual en Categoría o Marca (ej. 15% en Lácteos)")]
    PorcentajeCategoriaMarca = 4,

    /// <summary>
    /// 5. Combo o Venta Cruzada: (Ej: Refresco + Galleta por $30.00).
    /// </summary>
    [Description("Combo / Venta Cruzada (ej. Refresco + Galleta por $30)")]
    Combo = 5,

    /// <summary>
    /// 6. Mix & Match (Combinación Surtida): (Ej: Lleva 3 refrescos de la misma marca por $45.00).
    /// </summary>
    [Description("Mix & Match / Combinación Surtida (ej. 3 refrescos surtidos por $45)")]
    MixAndMatch = 6,

    /// <summary>
    /// 7. Descuento Escalonado por Volumen (Mayoreo por Tiers):
    /// (Ej: 1-10 pzs = $20.00, 11-50 pzs = $18.00, 51 o más = $16.50).
    /// </summary>
    [Description("Descuento Escalonado por Volumen (ej. mayoreo por tiers)")]
    EscalonadaPorVolumen = 7,

    /// <summary>
    /// 8. Descuento por Monto Mínimo en Ticket / Carrito: (Ej: $100.00 de descuento en
    /// compras mayores a $1,000.00).
    /// </summary>
    [Description("Descuento por Monto Mínimo en Carrito (ej. -$100 en compras > $1,000)")]
    MontoMinimoTicket = 8,

    /// <summary>
    /// 9. Descuento en Dinero por Pieza: (Ej: -$2.00 por cada pieza de este producto). NO es
    /// porcentaje; es un descuento en pesos directos.
    /// </summary>
    [Description("Descuento en Dinero por Pieza (ej. -$2.00 por cada pieza)")]
    DescuentoFijo = 9,

    /// <summary>
    /// 10. Precio Especial Fijo por Pieza (diferente de precio por lote): (Ej: A $40.00 cada
    /// uno si compras estos productos seleccionados).
    /// </summary>
    [Description("Precio Especial Fijo por Pieza (ej. a $40.00 c/u)")]
    PrecioFijo = 10,

    /// <summary>
    /// 11. Producto Gancho / Complemento: (Ej: En la compra de este producto A, lleva el
    /// producto B con un beneficio específico).
    /// </summary>
    [Description("Producto Gancho (En la compra de A, beneficio en B)")]
    ProductoGancho = 11
}
