/*
 * Holds settable integer counts for users, products, prices, categories, stock, clients,
 * promotions and images, plus two derived flags for users and products.
 */
namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Dto de resultados de descarga de la red Lan
    /// </summary>
    public sealed class DtoResultadoDescargaLan
    {
        public int TotalUsuarios { get; set; }
        public int TotalProductos { get; set; }
        public int TotalPrecios { get; set; }
        public int TotalCategorias { get; set; }
        public int TotalStock { get; set; }
        public int TotalClientes { get; set; }
        public int TotalPromociones { get; set; }
        public int TotalImagenes { get; set; }

        /// <summary>
        /// Each flag is true only for a count above zero, so zero or negative counts read as false.
        /// </summary>
        public bool TieneUsuarios => TotalUsuarios > 0;
        public bool TieneProductos => TotalProductos > 0;
    }
}
