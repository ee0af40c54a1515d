using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Modelo de datos que representa el manifiesto descriptivo de un respaldo corporativo .mixbackup.
    /// </summary>
    public class DtoManifiestoRespaldo
    {
        /// <summary>
        /// Versión del formato del respaldo.
        /// </summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>
        /// Nombre del sistema generador (ej. "GalneRen Enterprise").
        /// </summary>
        public string Sistema { get; set; } = string.Empty;

        /// <summary>
        /// Fecha y hora UTC de creación del paquete de respaldo.
        /// </summary>
        public string FechaUtc { get; set; } = string.Empty;

        /// <summary>
        /// Fecha y hora local de creación del paquete de respaldo.
        /// </summary>
        public string FechaLocal { get; set; } = string.Empty;

        /// <summary>
        /// Nombre del equipo o servidor donde se generó el respaldo.
        /// </summary>
        public string Equipo { get; set; } = string.Empty;

        /// <summary>
        /// Identificador único del negocio o sucursal al que pertenece el respaldo.
        /// </summary>
        public string NegocioId { get; set; } = string.Empty;

        /// <summary>
        /// Nombre comercial del negocio registrado en configuración.
        /// </summary>
        public string NegocioNombre { get; set; } = string.Empty;

        /// <summary>
        /// Cantidad total de productos comerciales incluidos en el respaldo.
        /// </summary>
        public int TotalProductos { get; set; }

        /// <summary>
        /// Cantidad total de tickets de venta históricos incluidos en el respaldo.
        /// </summary>
        public int TotalTickets { get; set; }

        /// <summary>
        /// Cantidad de archivos de imágenes comprimidos incluidos en el respaldo.
        /// </summary>
        public int TotalImagenes { get; set; }

        /// <summary>
        /// Motor de base de datos subyacente al cual pertenece la instancia del respaldo (SQLite o SQL Server).
        /// </summary>
        public string MotorBd { get; set; } = string.Empty;

        /// <summary>
        /// Tamaño total del paquete de respaldo en bytes.
        /// </summary>
        public long TamanoBytes { get; set; }

        /// <summary>
        /// Ruta física de almacenamiento del archivo comprimido.
        /// </summary>
        public string RutaArchivo { get; set; } = string.Empty;

        /// <summary>
        /// Cadena formateada con el tamaño del paquete de respaldo (ej. 14.2 MB).
        /// </summary>
        public string TamanoFormateado { get; set; } = string.Empty;
    }
}
