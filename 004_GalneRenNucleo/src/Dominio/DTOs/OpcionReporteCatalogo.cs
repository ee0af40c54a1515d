using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// Define los metadatos visuales de una tarjeta analítica para renderizado de UI.
    /// </summary>
    public record OpcionReporteCatalogo
    {
        public TipoReporteAnalitico Tipo { get; init; }
        public string Titulo { get; init; } = string.Empty;
        public string Descripcion { get; init; } = string.Empty;
        /// <summary>
        /// Entries that set no icon or group fall back to these defaults, so every card still shows
        /// an icon and a group.
        /// </summary>
        public string Icono { get; init; } = "DocumentTable24";
        public string Grupo { get; init; } = "General";
    }
}
