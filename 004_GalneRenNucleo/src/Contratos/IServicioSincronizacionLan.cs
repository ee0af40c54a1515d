using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// LAN sync contract. SincronizarVentasPendientesAsync only forwards to
/// SincronizarVentasLocalesAServidorAsync, so both return the same count.
/// ActualizarCacheCatalogoLocalAsync downloads without progress reporting and keeps only IsExito,
/// dropping the DtoResultadoDescargaLan detail and any error message.
/// </summary>
public interface IServicioSincronizacionLan : IServicioSincronizacionOffline
{
    /// <summary>
    /// Detecta operaciones realizadas localmente sin conexión y las empuja al Servidor de la Red Local.
    /// </summary>
    Task<int> SincronizarVentasLocalesAServidorAsync();

    /// <summary>
    /// Vincula este equipo técnicamente con el Servidor LAN e importa el personal activo y configuraciones.
    /// </summary>
    Task<bool> SincronizarPersonalYEstacionAsync(IProgress<DtoProgresoVinculacion>? progreso = null);

    /// <summary>
    /// Descarga en lote el catálogo principal, clientes y precios local desde el servidor local/nube.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoDescargaLan>> DescargarCatalogoServidorALocalAsync(IProgress<DtoProgresoVinculacion>? progreso = null);

    /// <summary>
    /// Audita de forma intensiva y automática la integridad de datos locales contra el servidor.
    /// </summary>
    Task<ResultadoOperacion<DtoResultadoDescargaLan>> VerificarIntegridadLocalAsync(string? cajaId = null);

    /// <summary>
    /// Obtiene la lista de transacciones locales pendientes que no han sido sincronizadas al servidor/nube.
    /// </summary>
    Task<List<DtoTransaccionPendienteSync>> ObtenerTransaccionesPendientesAsync();

    /// <summary>
    /// Sincroniza las ventas pendientes locales hacia el servidor. (Salida POS / Toggle Offline)
    /// </summary>
    Task<int> SincronizarVentasPendientesAsync() => SincronizarVentasLocalesAServidorAsync();

    /// <summary>
    /// Actualiza la caché local de catálogo desde el servidor. (Salida POS / Toggle Offline)
    /// </summary>
    async Task<bool> ActualizarCacheCatalogoLocalAsync() => (await DescargarCatalogoServidorALocalAsync()).IsExito;
}
