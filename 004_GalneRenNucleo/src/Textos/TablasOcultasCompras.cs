namespace GalneRen.Nucleo.Textos;

/// <summary>
/// Hidden-string table that ServicioCompras.Cancelacion reads as Textos.Servicios.MxNNN. The text is not decoded here;
/// each member reads as empty.
/// </summary>
internal static class Servicios
{
    public static string Mx016 => string.Empty;
    public static string Mx017 => string.Empty;
    public static string Mx018 => string.Empty;
    public static string Mx019 => string.Empty;
    public static string Mx020 => string.Empty;
    public static string Mx021 => string.Empty;
    public static string Mx022 => string.Empty;
    public static string Mx023 => string.Empty;
    public static string Mx024 => string.Empty;
    public static string Mx025 => string.Empty;
    public static string Mx026 => string.Empty;
    public static string Mx027 => string.Empty;
    public static string Mx028 => string.Empty;
    public static string Mx029 => string.Empty;
    public static string Mx029Anexo => string.Empty;
    public static string Mx030 => string.Empty;
    public static string Mx031 => string.Empty;
    public static string Mx032 => string.Empty;
    public static string Mx033 => string.Empty;
    public static string Mx034 => string.Empty;
    public static string Mx035 => string.Empty;
}

/// <summary>
/// Hidden-string table that ServicioCompras.Cancelacion reads as Textos.General.GNNN. The text is not decoded here; each
/// member reads as empty.
/// </summary>
internal static class General
{
    public static string GN09 => string.Empty;
}
