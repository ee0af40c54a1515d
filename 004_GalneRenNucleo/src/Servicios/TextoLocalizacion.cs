/*
 * Holds read-only static string fields in small nested classes, each set to an empty string, plus
 * two methods in yl that return an empty string. Callers reach a member through its class, as
 * TextoLocalizacion.AA.lb, so members with equal names in different classes stay separate. Being
 * internal, every class here is visible only inside this assembly.
 */
namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Hidden-string table of ServicioInventario: only the members the callers use. The text is not decoded
/// here; each member reads as empty.
/// </summary>
internal static class TextoLocalizacion
{
    /// <summary>
    /// C# names are case-sensitive, so AA and Aa, AB and Ab, and the later pairs are distinct
    /// types. Renaming one so that it matches another exactly, case included, would give a
    /// duplicate type name and fail to compile.
    /// </summary>
    internal static class AA
    {
        /// <summary>
        /// These are static readonly, not const. The value is read from the field at run time
        /// instead of being copied into calling code, and it cannot be reassigned after type
        /// initialization.
        /// </summary>
        public static readonly string lb = string.Empty;
    }

    internal static class Aa
    {
        public static readonly string lg = string.Empty;
    }

    internal static class AB
    {
        public static readonly string bV = string.Empty;
    }

    internal static class Ab
    {
        public static readonly string lh = string.Empty;
    }

    internal static class AC
    {
        public static readonly string lc = string.Empty;
    }

    internal static class Ac
    {
        public static readonly string li = string.Empty;
    }

    internal static class AD
    {
        public static readonly string ld = string.Empty;
    }

    internal static class Ad
    {
        public static readonly string lj = string.Empty;
    }

    internal static class AE
    {
        public static readonly string le = string.Empty;
    }

    internal static class Ae
    {
        public static readonly string lk = string.Empty;
    }

    internal static class AF
    {
        public static readonly string lf = string.Empty;
    }

    internal static class Af
    {
        public static readonly string ll = string.Empty;
    }

    internal static class Ag
    {
        public static readonly string lm = string.Empty;
    }

    internal static class Ah
    {
        public static readonly string ln = string.Empty;
    }

    internal static class Ai
    {
        public static readonly string lo = string.Empty;
    }

    internal static class Aj
    {
        public static readonly string lp = string.Empty;
    }

    internal static class AK
    {
        public static readonly string iT = string.Empty;
    }

    internal static class Ak
    {
        public static readonly string lq = string.Empty;
    }

    internal static class AL
    {
        public static readonly string zz = string.Empty;
    }

    internal static class Al
    {
        public static readonly string lr = string.Empty;
    }

    internal static class AM
    {
        /// <summary>
        /// AM.kK has the same name as zN.kK, but they are separate fields, and code picks one only
        /// by qualifying it with its class.
        /// </summary>
        public static readonly string kK = string.Empty;
    }

    internal static class Am
    {
        public static readonly string ls = string.Empty;
    }

    internal static class An
    {
        public static readonly string lt = string.Empty;
    }

    internal static class AO
    {
        public static readonly string kM = string.Empty;
    }

    internal static class Ao
    {
        public static readonly string lu = string.Empty;
    }

    internal static class AP
    {
        public static readonly string kN = string.Empty;
    }

    internal static class AQ
    {
        public static readonly string kO = string.Empty;
    }

    /// <summary>
    /// FA's five fields belong to FA alone and are initialized with FA's type, independently of the
    /// other nested classes.
    /// </summary>
    internal static class FA
    {
        public static readonly string cg = string.Empty;
        public static readonly string iX = string.Empty;
        public static readonly string iY = string.Empty;
        public static readonly string lD = string.Empty;
        public static readonly string lE = string.Empty;
    }

    internal static class FF
    {
        public static readonly string lA = string.Empty;
    }

    internal static class FS
    {
        public static readonly string zy = string.Empty;
    }

    /// <summary>
    /// XD.kJ and zM.kJ are another pair of distinct fields that share a name.
    /// </summary>
    internal static class XD
    {
        public static readonly string kJ = string.Empty;
    }

    internal static class xn
    {
        public static readonly string jK = string.Empty;
    }

    internal static class yF
    {
        public static readonly string jE = string.Empty;
    }

    /// <summary>
    /// yl mixes fields and methods. aR and aj are invoked with parentheses and run their body on
    /// each call, while bo and rI are read as fields.
    /// </summary>
    internal static class yl
    {
        public static readonly string bo = string.Empty;
        public static readonly string rI = string.Empty;
        public static string aR() => string.Empty;
        public static string aj() => string.Empty;
    }

    internal static class yw
    {
        public static readonly string jw = string.Empty;
    }

    internal static class zG
    {
        public static readonly string kE = string.Empty;
    }

    internal static class zL
    {
        public static readonly string kI = string.Empty;
    }

    internal static class zM
    {
        public static readonly string kJ = string.Empty;
    }

    internal static class zN
    {
        public static readonly string kK = string.Empty;
    }

    internal static class zO
    {
        public static readonly string kL = string.Empty;
    }

    internal static class zP
    {
        public static readonly string kQ = string.Empty;
    }

    internal static class zQ
    {
        /// <summary>
        /// zQ.kN repeats AP.kN's name, and zR.kO repeats AQ.kO's name. Each pair names two separate
        /// fields.
        /// </summary>
        public static readonly string kN = string.Empty;
        public static readonly string kR = string.Empty;
    }

    internal static class zR
    {
        public static readonly string kO = string.Empty;
        public static readonly string kS = string.Empty;
    }

    internal static class zS
    {
        public static readonly string kP = string.Empty;
        public static readonly string kT = string.Empty;
    }

    internal static class zT
    {
        public static readonly string kU = string.Empty;
    }

    internal static class zU
    {
        public static readonly string kV = string.Empty;
    }

    internal static class zV
    {
        public static readonly string kW = string.Empty;
    }

    internal static class zW
    {
        public static readonly string kX = string.Empty;
    }

    internal static class zX
    {
        public static readonly string kY = string.Empty;
    }

    internal static class zY
    {
        public static readonly string kZ = string.Empty;
    }

    /// <summary>
    /// zZ.kZ and zY.kZ are distinct fields despite the shared name, so changing one does not change
    /// the other.
    /// </summary>
    internal static class zZ
    {
        public static readonly string kZ = string.Empty;
        public static readonly string la = string.Empty;
    }
}
