/*
 * Holds two groups of constants: alert texts, headings and formats for TraductorErrores, and the
 * culture and currency format for ManejadorMonedaGalneRen. All values are const, so they are
 * copied into every assembly that uses them, and a change takes effect only after those assemblies
 * are rebuilt.
 */
namespace GalneRen.Nucleo.Constantes;

/// <summary>Textos y formatos de TraductorErrores.</summary>
public static class TraductorErroresConstantes
{
    public const string AlertaOperacionFallidaGen = "No se pudo completar la operación. Intente de nuevo.";
    public const string AlertaSinConexionLocal = "No hay conexión con la base de datos. Verifique que el servidor esté encendido.";
    public const string AlertaArchivoOcupadoBloqueado = "Los datos están ocupados por otra operación. Espere un momento e intente de nuevo.";
    public const string AlertaRegistroDuplicadoIntento = "Ya existe un registro con esos datos.";
    public const string AlertaArchivoDatosNoEncontrado = "No se encontró el archivo de datos.";
    public const string AlertaCarpetaDatosNoExiste = "La carpeta de datos no existe.";
    public const string AlertaDiscoLleno = "No hay espacio suficiente en el disco.";
    public const string AlertaSinPermisosUsuario = "No tiene permisos para realizar esta operación.";
    public const string AlertaSinPermisosArchivoMutable = "No hay permisos para escribir en la carpeta de datos.";
    /// <summary>
    /// Starts with a colon and has no subject, so it reads correctly only after a name placed in
    /// front of it.
    /// </summary>
    public const string AlertaOperacionFallidaAmigablePlantilla = ": no se pudo completar la operación.";
    public const string AlertaFalloProcesamiento = "Ocurrió un error al procesar la solicitud.";
    public const string DetalleTecnicoVacioPlantilla = "Sin detalle técnico.";
    public const string EncabezadoExcepcionInterna = "Excepción interna:";
    public const string EncabezadoStackTrace = "Pila de llamadas:";
    public const string StackTraceNoDisponiblePlantilla = "(no disponible)";
    public const string PrefijoCodigoErrorReferencia = "ERR-";
    /// <summary>
    /// With Guid.ToString, the "N" format gives 32 hex digits and no hyphens, so ERR- plus such a
    /// Guid gives a 36-character code.
    /// </summary>
    public const string FormatoGuidCompletoSinGuiones = "N";
}

/// <summary>Cultura y formato de ManejadorMonedaGalneRen.</summary>
public static class ManejadorMonedaGalneRenConstantes
{
    /// <summary>
    /// With "C2" below, es-MX formats 1234.5 as $1,234.50: a peso sign, comma thousands separators
    /// and two decimals.
    /// </summary>
    public const string CulturaPredeterminadaCodigo = "es-MX";
    public const string FormatoMonedaSimple = "C2";
}
