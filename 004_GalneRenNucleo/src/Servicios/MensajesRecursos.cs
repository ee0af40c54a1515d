/*
 * Exposes parameterless static methods to the invoicing service. None of them reads state or
 * arguments, so they can be called in any order and any number of times with the same result.
 */
namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Hidden-string table of ServicioFacturacion: only the members the callers use. The text is not decoded
/// here; each member reads as empty.
/// </summary>
internal static class MensajesRecursos
{
    /// <summary>
    /// Because these are methods rather than const fields, their values cannot appear in switch
    /// case labels, attribute arguments or other constant expressions, and each use is a method
    /// call.
    /// </summary>
    public static string Cl() => string.Empty;
    public static string GI() => string.Empty;
    public static string RQ() => string.Empty;
    public static string aR() => string.Empty;
    public static string aj() => string.Empty;
    public static string dK() => string.Empty;
    public static string dm() => string.Empty;
    public static string mG() => string.Empty;
    public static string sE() => string.Empty;
    public static string sF() => string.Empty;
    public static string sG() => string.Empty;
    public static string sH() => string.Empty;
    public static string sI() => string.Empty;
    public static string sJ() => string.Empty;
    public static string sK() => string.Empty;
    public static string sL() => string.Empty;
    public static string sd() => string.Empty;
    public static string se() => string.Empty;
    public static string sf() => string.Empty;
    public static string sg() => string.Empty;
    public static string sh() => string.Empty;
    public static string si() => string.Empty;
    public static string sj() => string.Empty;
    public static string sk() => string.Empty;
    public static string sl() => string.Empty;
}
