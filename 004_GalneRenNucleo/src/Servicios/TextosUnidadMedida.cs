/*
 * Texts and defaults, in Spanish, that the unit-of-measure service returns, plus three general
 * result texts in Traduccion. A message that has to carry a value is split into pieces that are
 * joined around that value.
 */
namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Mensajes y valores predeterminados de ServicioUnidadMedida.
/// </summary>
public static class Idiomas
{
    public const string SesionNoDisponible_ = "No hay una sesión activa con un negocio identificado.";
    public const string Recuperado_ = "Unidades de medida recuperadas.";
    public const string RegistroIncompleto_ = "El nombre y la clave de la unidad son obligatorios.";
    /// <summary>
    /// Joined as automc + key + automd, so the key kg gives "Ya existe una unidad con la clave
    /// 'kg'."; automa works the same way with the name.
    /// </summary>
    public const string automc = "Ya existe una unidad con la clave '";
    public const string automa = "Ya existe una unidad con el nombre '";
    public const string automd = "'.";
    /// <summary>Clave SAT predeterminada: H87 = Pieza.</summary>
    public const string autoa = "H87";
    public const string CategoriaDefault_ = "conteo";
    public const string Guardado_ = "Unidad de medida guardada correctamente.";
    public const string Actualizado_ = "Unidad de medida actualizada correctamente.";
    public const string RegistroNoEncontrado_ = "No se encontró la unidad de medida.";
    /// <summary>
    /// Joined as Parte1 + count + Parte2, so a count of 3 reads "...porque la usan 3 producto(s)."
    /// </summary>
    public const string EliminarEnUsoParte1_ = "No se puede eliminar la unidad porque la usan ";
    public const string EliminarEnUsoParte2_ = " producto(s).";
    public const string Eliminado_ = "Unidad de medida eliminada correctamente.";
}

/// <summary>
/// Textos generales que ServicioUnidadMedida devuelve como código de resultado.
/// </summary>
public static class Traduccion
{
    public const string General_ErrorConexion = "Error de conexión";
    public const string General_Continuar = "Continuar";
    public const string registroYaExiste_ = "El registro ya existe";
}
