/*
 * Mutable description of an available update: whether one exists, current and new version strings,
 * download details, and an optional SHA-256 hash with size.
 */
namespace GalneRen.Nucleo.Dominio.DTOs;

public class DtoInfoActualizacion
{
    public bool HayNuevaVersion { get; set; }
    /// <summary>
    /// VersionActual starts as "1.0.0", while the other strings start empty.
    /// </summary>
    public string VersionActual { get; set; } = "1.0.0";
    public string VersionNueva { get; set; } = string.Empty;
    public string Fecha { get; set; } = string.Empty;
    public string UrlDescarga { get; set; } = string.Empty;
    public string NotasVersion { get; set; } = string.Empty;
    /// <summary>
    /// Version reads and writes VersionNueva directly, so setting either property changes both.
    /// </summary>
    public string Version
    {
        get => VersionNueva;
        set => VersionNueva = value;
    }
    public bool EsObligatoria { get; set; }
    public string? Sha256 { get; set; }
    public long TamanoBytes { get; set; }
}
