using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Representa el resultado estandarizado de una operación de importación de catálogos (CSV/TXT).
    /// </summary>
    public class DtoResultadoImportacion
    {
        /// <summary>
        /// Indica si el proceso se completó exitosamente sin detener la ejecución.
        /// </summary>
        public bool Exitoso => Errores.Count == 0 || NuevosInsertados > 0 || Actualizados > 0;

        /// <summary>
        /// Mensaje descriptivo general del resultado de la operación.
        /// </summary>
        public string Mensaje { get; set; } = string.Empty;

        /// <summary>
        /// Número total de filas procesadas en el archivo de origen (excluyendo encabezados).
        /// </summary>
        public int TotalRegistros { get; set; }

        /// <summary>
        /// Alias para TotalRegistros (usado en validación estricta).
        /// </summary>
        public int TotalFilas => TotalRegistros;

        /// <summary>
        /// Número de productos nuevos insertados exitosamente en la base de datos.
        /// </summary>
        public int NuevosInsertados { get; set; }

        /// <summary>
        /// Alias para NuevosInsertados (usado en validación estricta).
        /// </summary>
        public int ProductosImportados => NuevosInsertados;

        /// <summary>
        /// Número de productos existentes que fueron actualizados.
        /// </summary>
        public int Actualizados { get; set; }

        /// <summary>
        /// Alias para Actualizados (usado en validación estricta).
        /// </summary>
        public int ProductosActualizados => Actualizados;

        /// <summary>
        /// Número de filas omitidas por datos inválidos, código de barras vacío o REGLAS ESTRICTAS DE PRECIO $0.00.
        /// </summary>
        public int Omitidos { get; set; }

        /// <summary>
        /// Número de categorías nuevas creadas automáticamente a partir del archivo.
        /// </summary>
        public int CategoriasCreadas { get; set; }

        /// <summary>
        /// Lista detallada de errores o advertencias encontradas fila por fila.
        /// </summary>
        public List<string> Errores { get; set; } = new List<string>();

        /// <summary>
        /// Número total de errores capturados durante la operación.
        /// </summary>
        public int TotalErrores => Errores.Count;
    }
}
