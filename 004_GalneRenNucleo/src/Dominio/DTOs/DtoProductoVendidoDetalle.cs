using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa el resumen analítico de un producto dentro del periodo de reporte.
    /// </summary>
    public record DtoProductoVendidoDetalle
    {
        /// <summary>
        /// Identificador único (UUID) del producto en el catálogo.
        /// </summary>
        public string ProductoId { get; init; } = string.Empty;

        /// <summary>
        /// Código de barras escaneable del producto.
        /// </summary>
        public string CodigoBarras { get; init; } = string.Empty;

        /// <summary>
        /// Nombre descriptivo del artículo.
        /// </summary>
        public string Nombre { get; init; } = string.Empty;

        /// <summary>
        /// Departamento o rubro al que pertenece el producto.
        /// </summary>
        public string Categoria { get; init; } = "Sin Categoría";

        /// <summary>
        /// Cantidad total de unidades vendidas en el periodo (soporta piezas fraccionarias).
        /// </summary>
        public decimal CantidadVendida { get; init; } = 0m;

        /// <summary>
        /// Monto total generado por las ventas del producto en pesos MXN.
        /// </summary>
        public decimal TotalVendido { get; init; } = 0m;

        /// <summary>
        /// Costo total consumido por las unidades vendidas en pesos MXN.
        /// </summary>
        public decimal CostoTotal { get; init; } = 0m;

        /// <summary>
        /// Monto total de descuentos aplicados sobre el producto en el periodo.
        /// </summary>
        public decimal DescuentoTotal { get; init; } = 0m;

        /// <summary>
        /// Número de tickets o transacciones distintas en las que participó el producto.
        /// </summary>
        public int NumeroTickets { get; init; } = 0;

        /// <summary>
        /// Utilidad bruta obtenida por la venta del producto (TotalVendido - CostoTotal).
        /// </summary>
        public decimal UtilidadGenerada => TotalVendido - CostoTotal;

        /// <summary>
        /// Margen de contribución porcentual del producto sobre sus ventas totales.
        /// </summary>
        public decimal MargenPorcentaje => TotalVendido > 0m ? Math.Round((UtilidadGenerada / TotalVendido) * 100m, 1) : 0m;

        /// <summary>
        /// Precio de venta promedio efectivo (TotalVendido / CantidadVendida).
        /// </summary>
        public decimal PrecioPromedio => CantidadVendida > 0m ? Math.Round(TotalVendido / CantidadVendida, 2) : 0m;

        /// <summary>
        /// Costo unitario promedio expresado en pesos (CostoTotal / CantidadVendida).
        /// </summary>
        public decimal CostoUnitario => CantidadVendida > 0m ? Math.Round(CostoTotal / CantidadVendida, 2) : 0m;

        /// <summary>
        /// Porcentaje decimal que representa la participación de este producto sobre el total del periodo (0.0 a 100.0).
        /// </summary>
        public decimal PorcentajeParticipacion { get; set; } = 0m;

        /// <summary>
        /// Representación textual formateada de la cantidad (ej. "12.50").
        /// </summary>
        public string CantidadFormato => $"{CantidadVendida:N2}";

        /// <summary>
        /// Representación textual formateada del total vendido (ej. "$1,250.00").
        /// </summary>
        public string TotalVendidoFormato => TotalVendido.ToString("C2");

        /// <summary>
        /// Representación textual formateada del costo total (ej. "$935.00").
        /// </summary>
        public string CostoTotalFormato => CostoTotal.ToString("C2");

        /// <summary>
        /// Representación textual formateada del costo unitario (ej. "$7.48").
        /// </summary>
        public string CostoUnitarioFormato => CostoUnitario.ToString("C2");

        /// <summary>
        /// Representación textual formateada del descuento total aplicado (ej. "$50.00").
        /// </summary>
        public string DescuentoTotalFormato => DescuentoTotal.ToString("C2");

        /// <summary>
        /// Representación textual formateada de la utilidad generada (ej. "$315.00").
        /// </summary>
        public string UtilidadFormato => UtilidadGenerada.ToString("C2");

        /// <summary>
        /// Representación textual formateada del margen porcentual (ej. "25.2%").
        /// </summary>
        public string MargenFormato => $"{MargenPorcentaje:F1}%";

        /// <summary>
        /// Representación textual formateada del precio promedio unitario (ej. "$10.00").
        /// </summary>
        public string PrecioPromedioFormato => PrecioPromedio.ToString("C2");

        /// <summary>
        /// Representación textual formateada del porcentaje de participación (ej. "15.4%").
        /// </summary>
        public string PorcentajeFormato => $"{PorcentajeParticipacion:F1}%";
    }
}
