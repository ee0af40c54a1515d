namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Define la estructura informativa de un módulo o función dentro del Manual de Uso Interno.
/// </summary>
public record DtoModuloManual
{
    /// <summary>
    /// Identificador univoco interno, por ejemplo: "auditoria", "devoluciones", "turnos".
    /// </summary>
    public string Clave { get; init; } = string.Empty;

    /// <summary>
    /// Título principal del módulo visible en el navegador lateral y cabeceras.
    /// </summary>
    public string Titulo { get; init; } = string.Empty;

    /// <summary>
    /// Descripción breve del propósito principal del módulo dentro del negocio (establecimientos y supermercados).
    /// </summary>
    public string Subtitulo { get; init; } = string.Empty;

    /// <summary>
    /// Nombre del ícono visual basado en <see cref="Wpf.Ui.Controls.SymbolRegular"/>.
    /// </summary>
    public string IconoSymbol { get; init; } = "BookOpen24";

    /// <summary>
    /// Tag de navegación interna hacia la pantalla operativa mapeada (ej: "Devoluciones", "Turnos").
    /// </summary>
    public string TagNavegacion { get; init; } = string.Empty;

    /// <summary>
    /// Identificador del nombre del archivo markdown correspondiente dentro del directorio Manuales.
    /// </summary>
    public string NombreArchivo { get; init; } = string.Empty;

    /// <summary>
    /// Orden jerárquico de aparición en la lista lateral.
    /// </summary>
    public int Orden { get; init; }
}
