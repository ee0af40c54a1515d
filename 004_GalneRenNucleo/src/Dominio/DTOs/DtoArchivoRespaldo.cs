using System;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa un archivo .mixbackup disponible en el equipo local.
    /// </summary>
    public class DtoArchivoRespaldo
    {
        /// <summary>
        /// Nombre del archivo físico (ej. GalneRen_Respaldo_2026-05-11.mixbackup).
        /// </summary>
        public string NombreArchivo { get; set; } = string.Empty;

        /// <summary>
        /// Ruta absoluta del archivo en disco.
        /// </summary>
        public string RutaCompleta { get; set; } = string.Empty;

        /// <summary>
        /// Tamaño en bytes del archivo.
        /// </summary>
        public long TamanoBytes { get; set; }

        /// <summary>
        /// Tamaño del archivo formateado en KB o MB.
        /// </summary>
        public string TamanoFormateado { get; set; } = string.Empty;

        /// <summary>
        /// Fecha de creación física del archivo en el sistema de archivos.
        /// </summary>
        public DateTime FechaCreacion { get; set; }
    }
}
