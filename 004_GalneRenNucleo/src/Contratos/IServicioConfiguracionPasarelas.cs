using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Servicio para gestionar la configuración y registros de pasarelas de pago.
/// </summary>
public interface IServicioConfiguracionPasarelas
{
    /// <summary>
    /// Lista todas las configuraciones de pasarelas registradas para un negocio.
    /// </summary>
    Task<ResultadoOperacion<IEnumerable<PasarelaPagoConfiguracion>>> ListarConfiguracionesAsync(string negocioId);

    /// <summary>
    /// Obtiene la configuración activa de una pasarela para un negocio y proveedor específico.
    /// </summary>
    Task<ResultadoOperacion<PasarelaPagoConfiguracion>> ObtenerConfiguracionActivaAsync(string negocioId, string sucursalId, Dominio.Enumeraciones.ProveedorTerminalPago proveedor);

    /// <summary>
    /// Registra o actualiza una configuración de pasarela.
    /// </summary>
    Task<ResultadoOperacion<bool>> GuardarConfiguracionAsync(DtoConfiguracionPasarela dto);

    /// <summary>
    /// Elimina una configuración de pasarela.
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarConfiguracionAsync(string pasarelaId);

    /// <summary>
    /// Elimina una configuración de pasarela buscando por negocio, sucursal y proveedor.
    /// </summary>
    Task<ResultadoOperacion<bool>> EliminarConfiguracionPorProveedorAsync(string negocioId, string sucursalId, Dominio.Enumeraciones.ProveedorTerminalPago proveedor);

    /// <summary>
    /// Obtiene una credencial desencriptada de la pasarela para pruebas de conexión o transacciones.
    /// </summary>
    Task<ResultadoOperacion<string>> ObtenerCredencialDesencriptadaAsync(string pasarelaId);
}
