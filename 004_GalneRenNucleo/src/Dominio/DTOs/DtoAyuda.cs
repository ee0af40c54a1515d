using System;
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs
{
    /// <summary>
    /// DTO de contenido estructurado para visualizar la guía de usuario
    /// </summary>
    public record DtoGuiaManual
    {
        public string Clave { get; init; } = string.Empty;
        public string Titulo { get; init; } = string.Empty;
        public string Subtitulo { get; init; } = string.Empty;
        public string Introduccion { get; init; } = string.Empty;
        /// <summary>
        /// Holds markup as text; whoever renders it decides how it is interpreted.
        /// </summary>
        public string ContenidoHtml { get; init; } = string.Empty;
        /// <summary>
        /// Collections default to empty arrays, so a guide built without sections or questions can
        /// be enumerated without null checks.
        /// </summary>
        public IReadOnlyList<DtoSeccionGuia> Secciones { get; init; } = Array.Empty<DtoSeccionGuia>();
        public IReadOnlyList<DtoPreguntaFrecuente> PreguntasFrecuentes { get; init; } = Array.Empty<DtoPreguntaFrecuente>();
    }

    /// <summary>
    /// DTO de sección interna de la guía
    /// </summary>
    public record DtoSeccionGuia
    {
        public int Numero { get; init; }
        public string Titulo { get; init; } = string.Empty;
        public string Contenido { get; init; } = string.Empty;
        /// <summary>
        /// Null means the section has no highlighted tip; the text fields above default to empty
        /// instead.
        /// </summary>
        public string? TipDestacado { get; init; }
        public string? RutaCaptura { get; init; }
    }

    /// <summary>
    /// DTO de pregunta frecuente
    /// </summary>
    public record DtoPreguntaFrecuente
    {
        public string Pregunta { get; init; } = string.Empty;
        public string Respuesta { get; init; } = string.Empty;
    }

    /// <summary>
    /// DTO de definición de atajo secuencial de teclado
    /// </summary>
    public record DtoAtajoTeclado
    {
        public string Tecla { get; init; } = string.Empty;
        public string Titulo { get; init; } = string.Empty;
        public string Accion { get; init; } = string.Empty;
        /// <summary>
        /// An atajo created without a category or badge variant lands under these default values.
        /// </summary>
        public string Categoria { get; init; } = "Cobro y Venta";
        public string BadgeVariante { get; init; } = "primario";
    }

    /// <summary>
    /// DTO de resultado encontrado al buscar en la guía del sistema
    /// </summary>
    public record DtoResultadoBusquedaAyuda
    {
        public string ModuloClave { get; init; } = string.Empty;
        public string ModuloTitulo { get; init; } = string.Empty;
        /// <summary>
        /// Hits built without an icon key show this default icon name.
        /// </summary>
        public string ModuloIcono { get; init; } = "BookOpen24";
        public string SeccionTitulo { get; init; } = string.Empty;
        /// <summary>
        /// Holds the matched excerpt as plain text; empty when no fragment was set.
        /// </summary>
        public string FragmentoCoincidencia { get; init; } = string.Empty;
    }
}
