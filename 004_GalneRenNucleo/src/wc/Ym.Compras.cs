namespace wc
{
    /// <summary>
    /// Accessors of the hidden-string table that ServicioCompras.TarifasAfectadas reads through its alias _t and that the
    /// table did not declare. The text is not decoded here; each reads as empty.
    /// </summary>
    internal partial class ym
    {
        public static string oq() => string.Empty;
        public static string oR() => string.Empty;
        public static string or() => string.Empty;
        public static string oS() => string.Empty;
        public static string os() => string.Empty;
        public static string oT() => string.Empty;
        public static string ot() => string.Empty;
    }
}
