using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Gestiona la configuración de periféricos POS (impresora térmica, cajón de dinero).
/// </summary>
public interface IServicioConfiguracionPerifericos
{
    /// <summary>Obtiene la configuración de periféricos de un negocio.</summary>
    Task<ResultadoOperacion<ConfiguracionPerifericos>> ObtenerConfiguracionAsync(string negocioId, string? cajaId = null);

    /// <summary>Guarda la configuración de periféricos.</summary>
    Task<ResultadoOperacion<bool>> GuardarConfiguracionAsync(string negocioId, ConfiguracionPerifericos config, string? cajaId = null);
}
