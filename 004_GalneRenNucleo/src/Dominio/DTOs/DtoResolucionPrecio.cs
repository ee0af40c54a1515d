using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Contenedor de resultados que almacena de forma transparente 
    /// los precios finales, el precio base original y los metadatos de la lista aplicada.
    /// </summary>
    public class DtoResolucionPrecio
    {
        /// <summary>
        /// Identificador único del producto evaluado.
        /// </summary>
        public string ProductoId { get; set; } = string.Empty;

        /// <summary>
        /// El precio final unitario en centavos que debe cobrarse en el punto de venta.
        /// </summary>
        public int PrecioFinalCentavos { get; set; }

        /// <summary>
        /// El precio original de lista base en centavos antes de aplicar ofertas o mayoreo.
        /// </summary>
        public int PrecioListaOriginalCentavos { get; set; }

        /// <summary>
        /// Nombre de la lista de precios comerciales que fue aplicada (ej. "Precio Principal", "Precio Mayoreo").
        /// </summary>
        public string NombreListaAplicada { get; set; } = string.Empty;

        /// <summary>
        /// Identificador único de la lista de precios aplicada.
        /// </summary>
        public string? ListaId { get; set; }

        /// <summary>
        /// Origen de dónde se extrajo el precio final.
        /// </summary>
        public OrigenPrecioResuelto Origen { get; set; }

        /// <summary>
        /// Indica si el cliente recibe un precio especial por oferta temporal vigente.
        /// </summary>
        public bool EsOferta { get; set; }

        /// <summary>
        /// Indica si el cliente recibe un precio por mayoreo escalonado por volumen.
        /// </summary>
        public bool EsMayoreo { get; set; }

        /// <summary>
        /// Diferencia de centavos entre el precio base y el final.
        /// </summary>
        public int DescuentoUnitarioCentavos =>
            Math.Max(0, PrecioListaOriginalCentavos - PrecioFinalCentavos);

        /// <summary>
        /// Precio final en pesos decimales (ej: $205.50).
        /// </summary>
        public decimal PrecioFinalDecimal => PrecioFinalCentavos / 100m;

        /// <summary>
        /// Precio base original en pesos decimales (ej: $210.00).
        /// </summary>
        public decimal PrecioListaOriginalDecimal => PrecioListaOriginalCentavos / 100m;

        /// <summary>
        /// Descuento total aplicado en pesos decimales (ej: $4.50).
        /// </summary>
        public decimal DescuentoUnitarioDecimal => DescuentoUnitarioCentavos / 100m;
    }
}
