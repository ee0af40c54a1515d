using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Interfaz para el control de la apertura del cajón de dinero (cash drawer).
/// </summary>
public interface IServicioCajonDinero
{
    /// <summary>
    /// Envía el comando al hardware para abrir el cajón de dinero.
    /// </summary>
    /// <param name="configCajon">Configuración del tipo de cajón (RJ11, USB, ECP).</param>
    /// <param name="configImpresora">Configuración de la impresora (útil para el RJ11 conectado a la impresora).</param>
    /// <returns>Resultado que indica si el comando se envió con éxito.</returns>
    Task<ResultadoOperacion<bool>> AbrirCajonAsync(ConfiguracionCajonDinero? configCajon = null, ConfiguracionImpresora? configImpresora = null);
}
