using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Textos y códigos de ServicioFormaPago. Los miembros de nombre oculto (FP, UJ, WM, WN, WP, WQ,
/// WR, x, xx, xxxx) no se decodifican aquí y se leen vacíos.
/// </summary>
public static class ServicioFormaPagoR
{
    public const string valor_invalido = CodigosError.DatosInvalidos;
    public const string dato_no_encontrado = CodigosError.RegistroNoEncontrado;
    public const string invalid = CodigosError.OperacionNoPermitida;
    public const string return_ahora = CodigosError.ErrorInterno;

    public const string done = "Operación exitosa.";
    public const string error = "No se encontró la forma de pago.";
    public const string return_ = "No hay un negocio activo.";
    public const string exit_ = "El identificador de la forma de pago es obligatorio.";
    public const string unexpected = "El nombre y la clave de la forma de pago son obligatorios.";
    public const string clave_ = "Ya existe una forma de pago con la clave ";

    public static string FP => string.Empty;
    public static string UJ => string.Empty;
    public static string WM => string.Empty;
    public static string WN => string.Empty;
    public static string WP => string.Empty;
    public static string WQ => string.Empty;
    public static string WR => string.Empty;
    public static string x => string.Empty;
    public static string xx => string.Empty;
    public static string xxxx => string.Empty;
}
