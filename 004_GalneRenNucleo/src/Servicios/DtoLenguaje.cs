/*
 * Exposes a shared instance whose parameterless methods each return string.Empty. The class has no
 * fields, so every call gives the same result whatever the instance or call order.
 */
namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Hidden-string table of ServicioTraspaso: only the members the callers use. The text is not decoded
/// here; each member reads as empty.
/// </summary>
internal sealed class DtoLenguaje
{
    /// <summary>
    /// Created once by the static initializer and exposed with only a getter, so callers use this
    /// object instead of constructing one. The methods are instance methods, so each call needs an
    /// instance like this one. No constructor is declared, so new DtoLenguaje() is still possible
    /// inside this assembly and behaves identically.
    /// </summary>
    public static DtoLenguaje Instancia { get; } = new DtoLenguaje();

    /// <summary>
    /// Every method in this class returns string.Empty, never null, so a caller can concatenate the
    /// result or call string members on it without a null check.
    /// </summary>
    public string aR() => string.Empty;
    public string ad() => string.Empty;
    public string aj() => string.Empty;
    public string dAB() => string.Empty;
    public string dAn() => string.Empty;
    public string dAo() => string.Empty;
    public string dAp() => string.Empty;
    public string dAq() => string.Empty;
    public string dAr() => string.Empty;
    public string dAs() => string.Empty;
    public string dAt() => string.Empty;
    public string dAu() => string.Empty;
    public string dAv() => string.Empty;
    public string dAw() => string.Empty;
    public string dAx() => string.Empty;
    public string dAy() => string.Empty;
    public string dAz() => string.Empty;
    public string dBA() => string.Empty;
    public string dBB() => string.Empty;
    public string dBC() => string.Empty;
    public string dBD() => string.Empty;
    public string dBE() => string.Empty;
    public string dBF() => string.Empty;
    public string dBG() => string.Empty;
    public string dBH() => string.Empty;
    public string dBI() => string.Empty;
    public string dBJ() => string.Empty;
    public string dBK() => string.Empty;
    public string dBL() => string.Empty;
    public string dBM() => string.Empty;
    public string dBN() => string.Empty;
    public string dBO() => string.Empty;
    public string dBP() => string.Empty;
    public string dBQ() => string.Empty;
    public string dBS() => string.Empty;
    public string dBT() => string.Empty;
    public string dBU() => string.Empty;
    public string dBV() => string.Empty;
    public string dBW() => string.Empty;
    public string dBX() => string.Empty;
    public string dBY() => string.Empty;
    public string dBZ() => string.Empty;
    public string dBk() => string.Empty;
    public string dBv() => string.Empty;
    public string dBw() => string.Empty;
    public string dCa() => string.Empty;
    public string dK() => string.Empty;
    public string dc() => string.Empty;
    public string dd() => string.Empty;
    public string dm() => string.Empty;
    public string dti() => string.Empty;
    public string gT() => string.Empty;
    public string gU() => string.Empty;
    public string gV() => string.Empty;
    public string gb() => string.Empty;
    public string li() => string.Empty;
}
