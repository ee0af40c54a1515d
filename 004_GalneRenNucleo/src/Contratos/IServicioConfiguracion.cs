using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Interfaz para el servicio de configuración inicial y verificación del sistema.
/// </summary>
public interface IServicioConfiguracion
{
    /// <summary>
    /// Verifica si ya existe un negocio, sucursal y caja configurados.
    /// </summary>
    /// <returns>True si ya está configurado; de lo contrario false.</returns>
    Task<bool> EstaConfiguradoAsync();

    /// <summary>
    /// Realiza la configuración inicial del sistema creando el negocio y primera sucursal/caja.
    /// </summary>
    /// <param name="dto">Datos de configuración inicial.</param>
    /// <returns>Resultado de la operación.</returns>
    Task<ResultadoOperacion<bool>> RealizarActivacionInicialAsync(DtoActivacionInicial dto);

    /// <summary>
    /// Inserta datos de ejemplo para desarrollo y pruebas.
    /// </summary>
    /// <param name="negocioId">ID del negocio ya creado.</param>
    /// <param name="codigoPais">Código ISO del país.</param>
    /// <param name="giroNegocio">Categoría de negocio para datos contextuales.</param>
    /// <returns>Resultado de la operación.</returns>
    Task<ResultadoOperacion<bool>> InicializarDatosPorDefectoAsync(string negocioId, string codigoPais, string? giroNegocio = null);

    /// <summary>
    /// Obtiene el negocio configurado en el sistema.
    /// </summary>
    /// <returns>Negocio o null si no existe.</returns>
    Task<Dominio.Entidades.Negocio?> ObtenerNegocioAsync();

    /// <summary>
    /// Obtiene la lista detallada de cajas activas, opcionalmente filtradas por sucursal.
    /// </summary>
    /// <param name="sucursalId">ID de la sucursal (opcional).</param>
    /// <returns>Lista de cajas disponibles.</returns>
    Task<IEnumerable<Dominio.Entidades.Caja>> ListarCajasDisponiblesAsync(string? sucursalId = null);

    // ── Verificación de servidor remoto (post-login en equipo cliente) ────────

    /// <summary>
    /// Prueba la conectividad TCP/IP a un servidor remoto de GalneRen.
    /// No requiere que el sistema esté configurado previamente.
    /// </summary>
    /// <param name="servidor">Hostname o IP del servidor (ej. "192.168.1.100").</param>
    /// <param name="puerto">Puerto TCP (ej. 3050, 5432).</param>
    /// <param name="rutaBaseDatos">
    /// Ruta a la BD en el servidor (opcional).
    /// Ej: "C:\GalneRen\galneren.fdb" o "/var/lib/firebird/data/galneren.fdb"
    /// </param>
    /// <returns>
    /// <c>Ok</c> con información del servidor si hay conexión; <c>Fail</c> con mensaje descriptivo si no.
    /// </returns>
    Task<ResultadoOperacion<string>> ProbarConexionServidorAsync(string servidor, int puerto, string? rutaBaseDatos = null);

    /// <summary>
    /// Obtiene las sucursales activas del negocio instalado en el servidor remoto.
    /// </summary>
    /// <param name="servidor">Hostname o IP del servidor.</param>
    /// <param name="puerto">Puerto TCP.</param>
    /// <param name="rutaBaseDatos">Ruta a la BD en el servidor.</param>
    /// <returns>Lista de sucursales disponibles o fallo con razón.</returns>
    Task<ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>> ObtenerSucursalesServidorAsync(
        string servidor, int puerto, string? rutaBaseDatos = null);

    /// <summary>
    /// Obtiene las cajas activas del servidor remoto.
    /// </summary>
    /// <param name="servidor">Hostname o IP del servidor.</param>
    /// <param name="puerto">Puerto TCP.</param>
    /// <param name="rutaBaseDatos">Ruta a la BD en el servidor.</param>
    /// <returns>Lista de cajas disponibles o fallo con razón.</returns>
    Task<ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>> ObtenerCajasServidorAsync(
        string servidor, int puerto, string? rutaBaseDatos = null);

    /// <summary>
    /// Valida el PIN o contraseña de administrador de una sucursal en el servidor remoto.
    /// </summary>
    /// <param name="servidor">Hostname o IP del servidor.</param>
    /// <param name="puerto">Puerto TCP.</param>
    /// <param name="pinOPassword">PIN (4-6 dígitos numéricos) o contraseña del administrador.</param>
    /// <param name="rutaBaseDatos">Ruta a la BD en el servidor.</param>
    /// <returns><c>Ok</c> si el acceso es correcto; <c>Fail</c> si no.</returns>
    Task<ResultadoOperacion<string>> ValidarAdminRemotoAsync(
        string servidor, int puerto, string? rutaBaseDatos, string pinOPassword);

    /// <summary>
    /// Configura <b>este equipo</b> como terminal cliente de un servidor remoto GalneRen
    /// y activa el modo cliente.
    /// </summary>
    Task<ResultadoOperacion<string>> VincularTerminalClienteAsync(
        DtoVinculacionTerminal dto, IProgress<DtoProgresoVinculacion>? progreso = null);
}
