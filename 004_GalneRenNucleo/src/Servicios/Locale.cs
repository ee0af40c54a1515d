namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Hidden-string table used by ServicioConfiguracionPerifericos. The text is not decoded here; every
/// key reads as empty.
/// </summary>
internal static class Locale
{
    public static string Get(string clave) => string.Empty;
}
