/*
 * Exposes a fixed set of two-letter properties and four short-named methods. Every property and
 * every method returns string.Empty. None takes arguments or keeps state, so calls may happen in
 * any order and any number of times, and each gives the same result.
 */
namespace GalneRen.Nucleo.Dominio.Recursos;

/// <summary>Tabla de textos ocultos (ServicioCatalogo.SesionEImagenes). Solo los miembros que se llaman.</summary>
public static class Mdr
{
    /// <summary>
    /// All 45 properties below are expression-bodied, so the value is evaluated on each read rather
    /// than stored.
    /// </summary>
    public static string AS => string.Empty;
    public static string BG => string.Empty;
    public static string BH => string.Empty;
    public static string BI => string.Empty;
    public static string BJ => string.Empty;
    public static string BK => string.Empty;
    public static string BL => string.Empty;
    public static string BM => string.Empty;
    public static string BN => string.Empty;
    public static string BO => string.Empty;
    public static string BP => string.Empty;
    public static string BS => string.Empty;
    public static string BT => string.Empty;
    public static string BU => string.Empty;
    public static string BX => string.Empty;
    public static string BY => string.Empty;
    public static string BZ => string.Empty;
    public static string FJ => string.Empty;
    public static string FK => string.Empty;
    public static string FL => string.Empty;
    public static string FM => string.Empty;
    public static string FN => string.Empty;
    public static string FO => string.Empty;
    public static string FP => string.Empty;
    public static string FS => string.Empty;
    public static string FU => string.Empty;
    public static string FW => string.Empty;
    public static string FX => string.Empty;
    public static string FY => string.Empty;
    public static string FZ => string.Empty;
    public static string RG => string.Empty;
    public static string RH => string.Empty;
    public static string RI => string.Empty;
    public static string RJ => string.Empty;
    public static string RK => string.Empty;
    public static string RL => string.Empty;
    public static string RM => string.Empty;
    public static string RP => string.Empty;
    public static string RS => string.Empty;
    public static string RV => string.Empty;
    public static string RW => string.Empty;
    public static string RX => string.Empty;
    public static string RY => string.Empty;
    public static string U2 => string.Empty;
    public static string Y2 => string.Empty;

    /// <summary>
    /// These four methods take no parameters and return the same value as the properties, so
    /// swapping a property read for a method call does not change a result.
    /// </summary>
    public static string AAo() => string.Empty;
    public static string BaA() => string.Empty;
    public static string BaB() => string.Empty;
    public static string Eg() => string.Empty;
}
