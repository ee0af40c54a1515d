namespace GalneRen.Nucleo.Recursos;

/// <summary>
/// Hidden-string table that ServicioCompras.Registro reads as Resources.resco_NN. The text is not decoded here; each
/// member reads as empty.
/// </summary>
internal static class Resources
{
    public static string resco_20 => string.Empty;
    public static string resco_23 => string.Empty;
    public static string resco_24 => string.Empty;
    public static string resco_27 => string.Empty;
    public static string resco_29 => string.Empty;
    public static string resco_31 => string.Empty;
    public static string resco_32 => string.Empty;
    public static string resco_35 => string.Empty;
    public static string resco_36 => string.Empty;
    public static string resco_37 => string.Empty;
    public static string resco_38 => string.Empty;
    public static string resco_38a => string.Empty;
    public static string resco_39 => string.Empty;
    public static string resco_40 => string.Empty;
    public static string resco_65 => string.Empty;
}
