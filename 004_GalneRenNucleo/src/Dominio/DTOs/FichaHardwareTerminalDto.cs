/*
 * Immutable record of identifying fields for a Windows machine, with a one-line readable summary
 * built from them.
 */
using System;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// Datos técnicos de hardware extraídos dinámicamente de WMI/Registry para identificar equipos Windows.
/// </summary>
public record FichaHardwareTerminalDto
{
    public string HardwareId { get; init; } = string.Empty;
    public string NombreEquipo { get; init; } = string.Empty;
    public string UsuarioWindows { get; init; } = string.Empty;
    public string SistemaOperativo { get; init; } = string.Empty;
    public string Procesador { get; init; } = string.Empty;
    public string PlacaMadre { get; init; } = string.Empty;
    public string SmbiosUuid { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to the UTC time at which the record instance is created, unless an initializer sets
    /// it.
    /// </summary>
    public DateTime RegistradoEnUtc { get; init; } = DateTime.UtcNow;

    /// <summary>
    /// Rebuilt on every read; empty fields leave blank segments between the separators.
    /// </summary>
    public string ResumenLegible =>
        $"{NombreEquipo} | {Procesador} | {PlacaMadre} | {SistemaOperativo} [Usuario: {UsuarioWindows}]";
}
