using System;

namespace GalneRen.Nucleo.Dominio.Constantes;

/// <summary>
/// URLs canónicas de la capa Cloud (cero referencias técnicas visibles al cliente final).
/// </summary>
public static class ConfiguracionNubeGalneRen
{
    /// <summary>
    /// Single production endpoint; every fallback in ResolverUrlApi returns this value.
    /// </summary>
    public const string UrlApiProduccion = "https://api.ventas-nube.example";
    public const string UrlApiPredeterminada = UrlApiProduccion;

    /// <summary>
    /// Si el archivo local quedó en modo desarrollo/pruebas antiguo, devolvemos la URL oficial.
    /// </summary>
    public static string ResolverUrlApi(string? urlGuardada)
    {
        // Null, empty or whitespace-only settings fall back to production instead of failing.
        if (string.IsNullOrWhiteSpace(urlGuardada))
            return UrlApiProduccion;

        var url = urlGuardada.Trim().TrimEnd('/');
        // Loopback and the retired host are matched anywhere in the string, case-insensitively, so
        // any saved URL containing them is replaced by production.
        if (url.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            || url.Contains("127.0.0.1", StringComparison.OrdinalIgnoreCase)
            || url.Contains("api.ventas-antigua.example", StringComparison.OrdinalIgnoreCase))
            return UrlApiProduccion;

        // Any other URL is kept as entered (after trimming), so custom endpoints survive.
        return url;
    }
}
