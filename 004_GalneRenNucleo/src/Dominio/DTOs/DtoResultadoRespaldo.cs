using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Resultado de una operación de creación (exportación) de archivo de respaldo corporativo.
    /// </summary>
    public class DtoResultadoRespaldo
    {
        /// <summary>
        /// Ruta física absoluta donde se generó el archivo .mixbackup.
        /// </summary>
        public string RutaArchivo { get; set; } = string.Empty;

        /// <summary>
        /// Nombre base del archivo generado.
        /// </summary>
        public string NombreArchivo { get; set; } = string.Empty;

        /// <summary>
        /// Tamaño del paquete en bytes.
        /// </summary>
        public long TamanoBytes { get; set; }

        /// <summary>
        /// Tamaño del paquete formateado (KB o MB).
        /// </summary>
        public string TamanoFormateado { get; set; } = string.Empty;

        /// <summary>
        /// Cantidad total de productos incluidos en el respaldo.
        /// </summary>
        public int TotalProductos { get; set; }

        /// <summary>
        /// Cantidad total de tickets históricos incluidos en el respaldo.
        /// </summary>
        public int TotalTickets { get; set; }

        /// <summary>
        /// Cantidad de imágenes comprimidas incluidas en el respaldo.
        /// </summary>
        public int TotalImagenes { get; set; }

        /// <summary>
        /// Fecha y hora del momento en que se generó el respaldo.
        /// </summary>
        public DateTime FechaCreacion { get; set; } = DateTime.Now;

        /// <summary>
        /// Motor de base de datos al cual pertenece la copia de seguridad (SQLite o SQL Server).
        /// </summary>
        public string MotorBd { get; set; } = string.Empty;
    }
}
