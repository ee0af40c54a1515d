namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Resultado de una operación de restauración de respaldo.
    /// </summary>
    public class DtoResultadoRestauracion
    {
        /// <summary>
        /// Indica si la restauración se realizó exitosamente.
        /// </summary>
        public bool Exito { get; set; }

        /// <summary>
        /// Mensaje descriptivo del resultado de la operación.
        /// </summary>
        public string Mensaje { get; set; } = string.Empty;

        /// <summary>
        /// Ruta del archivo .mixbackup utilizado para la restauración.
        /// </summary>
        public string RutaArchivoRestaurado { get; set; } = string.Empty;

        /// <summary>
        /// Ruta de la copia preventiva de seguridad de la base de datos anterior.
        /// </summary>
        public string RutaCopiaPreventiva { get; set; } = string.Empty;

        /// <summary>
        /// Nombre del negocio incluido en el paquete del respaldo.
        /// </summary>
        public string NegocioNombre { get; set; } = string.Empty;

        /// <summary>
        /// Cantidad total de productos restaurados.
        /// </summary>
        public int TotalProductos { get; set; }

        /// <summary>
        /// Cantidad total de tickets de venta restaurados.
        /// </summary>
        public int TotalTickets { get; set; }

        /// <summary>
        /// Cantidad total de imágenes restauradas.
        /// </summary>
        public int TotalImagenes { get; set; }

        /// <summary>
        /// Fecha y hora en que se realizó la restauración.
        /// </summary>
        public System.DateTime FechaRestauracion { get; set; } = System.DateTime.Now;

        /// <summary>
        /// Indica si el sistema requiere reiniciarse para aplicar los cambios.
        /// </summary>
        public bool RequiereReinicio { get; set; } = true;
    }
}
