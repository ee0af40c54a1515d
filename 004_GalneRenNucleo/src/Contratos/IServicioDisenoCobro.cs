using GalneRen.Nucleo.Dominio.DTOs.DisenoCobro;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Servicio de gestión de la pantalla de Cobro Unificado.
/// Maneja preferencias de diseño (paleta, tipografía, radio de borde, editor JSON)
/// a nivel de sucursal.
/// </summary>
public interface IServicioDisenoCobro
{
    /// <summary>
    /// Obtiene la configuración de diseño completa de la sucursal actual (incluyendo presets y custom).
    /// </summary>
    Task<DtoPreferenciaDisenoCobro> ObtenerPreferenciaActualAsync(string negocioId);

    /// <summary>
    /// Guarda la configuración de diseño (presets o custom) y emite notificación de cambio
    /// para que terminales hijos refresquen su caché.
    /// </summary>
    Task<ResultadoOperacion<bool>> GuardarPreferenciaAsync(string negocioId, DtoPreferenciaDisenoCobro preferencia);

    /// <summary>
    /// Aplica una plantilla visual predefinida a la sucursal actual y la guarda.
    /// </summary>
    Task<ResultadoOperacion<DtoPreferenciaDisenoCobro>> AplicarPlantillaAsync(string negocioId, string clavePlantilla);

    /// <summary>
    /// Evento que se dispara cuando la preferencia de diseño cambia,
    /// permitiendo actualizar la UI en caliente (Hot-Swap).
    /// </summary>
    event EventHandler<DtoPreferenciaDisenoCobro> PreferenciaCambiada;
}
