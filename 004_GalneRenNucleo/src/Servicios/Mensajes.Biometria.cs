/*
 * Holds the biometric service's error codes, stored values and user texts as compile-time
 * constants in one part of the partial Mensajes class. Codes that already exist in CodigosError
 * are aliased rather than repeated, so both names yield the same string. Member names must stay
 * unique across every part of Mensajes, or the build fails.
 */
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Textos y códigos de ServicioBiometria. La clase es parcial: otros servicios agregan sus
/// miembros en su propio archivo.
/// </summary>
public static partial class Mensajes
{
    // Códigos (los que ya existen en CodigosError toman su valor).
    public const string DatosInvalidos = CodigosError.DatosInvalidos;
    /// <summary>
    /// Const fields that reference another const are copied into each caller at compile time, so a
    /// change in CodigosError reaches a caller only when that caller is rebuilt.
    /// </summary>
    public const string CodigoNoEncontrado = CodigosError.RegistroNoEncontrado;
    public const string CodigoPermisoDenegado = CodigosError.PermisoInsuficiente;
    public const string CuentaBloqueada = CodigosError.UsuarioInactivo;
    /// <summary>
    /// This has the same value as CodigosError.HuellaNoReconocida, so by value it cannot be told
    /// apart from that code.
    /// </summary>
    public const string HuellaNoAsociadaAusuarioActivo = CodigosError.HuellaNoReconocida;
    /// <summary>
    /// These two codes are local literals with no counterpart in CodigosError.
    /// </summary>
    public const string CodigoErrorPlantilla = "ERROR_PLANTILLA_HUELLA";
    public const string CodigoMuestrasInsuficientes = "MUESTRAS_HUELLA_INSUFICIENTES";

    // Auditoría y datos guardados.
    public const string InicioSesionConHuellaFallido = "login_huella_fallido";
    public const string DescripcionAuditoriaHuella = "auth_usuario_huellas";
    public const string IdentidadNoCoincide = "La huella capturada no coincide con ninguna identidad registrada.";
    public const string MetodoAutenticacionHuella = "huella";
    public const string FormatoPlantillaHuella = "ANSI_378";

    // Mensajes al usuario.
    public const string MuestraHuellaInvalida = "La muestra de huella capturada no es válida.";
    public const string PlantillaInvalida = "La muestra de huella para autorizar no es válida.";
    public const string SinHuellasRegistradas = "No hay huellas registradas en este negocio.";
    public const string HuellaNoReconocida = "Huella no reconocida. Intente de nuevo o use su contraseña o PIN.";
    public const string SinPermisoSupervisor = "El usuario identificado no tiene permiso de supervisor para autorizar esta acción.";
    public const string AprobadaSupervisoraHuellaDigital = "Autorización de supervisor aprobada con huella digital.";
    public const string UsuarioIdRequeridoConsulta = "Se requiere el usuario para consultar sus huellas.";
    public const string UsuarioIdRequeridoEliminacion = "Se requiere el usuario para eliminar la huella.";
    public const string NegocioYUsuarioRequeridos = "Se requieren el negocio y el usuario para registrar la huella.";
    /// <summary>
    /// The minimum of 4 samples exists only in this text. Nothing in this class checks it, so the
    /// number must be edited here by hand if the required count changes.
    /// </summary>
    public const string MuestrasInsuficientes = "Se necesitan al menos 4 muestras de la huella para registrarla.";
    public const string ErrorGuardarPlantilla = "No se pudo guardar la plantilla de huella.";
    public const string HuellaRegistradaCorrectamente = "Huella registrada correctamente.";
    public const string HuellaNoEliminada = "No se encontró la huella a eliminar.";
    public const string HuellaEliminadaCorrectamente = "Huella eliminada correctamente.";
}
