namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Contrato para el servicio de tipografía multiplataforma con escala parametrizable.
/// Centraliza la fuente oficial del sistema (Poppins) y los perfiles de ampliación
/// de tamaños tipográficos en toda la interfaz de usuario.
/// </summary>
public interface IServicioTipografia
{
    /// <summary>
    /// Obtiene el nombre de la familia de la fuente principal del sistema actualmente aplicada.
    /// </summary>
    string FuentePrimaria { get; }

    /// <summary>
    /// Obtiene el nombre del perfil de escala activo.
    /// Puede ser "Normal" (1.0x) o "Grande" (1.1x), configurado por tienda/caja.
    /// </summary>
    string PerfilEscala { get; }

    /// <summary>
    /// Obtiene el factor numérico del zoom de fuente activo.
    /// Valores comunes: 1.0 para Normal, 1.1 para Grande.
    /// </summary>
    double FactorEscala { get; }

    /// <summary>
    /// Lista las fuentes Sans-Serif incluidas que GalneRen puede usar como principal.
    /// </summary>
    IReadOnlyList<string> FuentesDisponibles { get; }

    /// <summary>
    /// Diccionario con los perfiles de escala disponibles y sus factores multiplicadores correspondientes.
    /// </summary>
    IReadOnlyDictionary<string, double> PerfilesEscala { get; }

    /// <summary>
    /// Evento disparado cuando la configuración tipográfica cambia en tiempo real.
    /// </summary>
    event Action TipografiaCambiada;

    /// <summary>
    /// Aplica la tipografía seleccionada y realiza un refresco visual de tiempo real.
    /// </summary>
    void AplicarTipografia(string fuente, string perfilEscala);

    /// <summary>
    /// Aplica dinámicamente el multiplicador de escala (ej. "Normal" o "Grande").
    /// </summary>
    void AplicarEscala(string perfilEscala);

    /// <summary>
    /// Aplica una fuente específica como la Sans-Serif principal de todo el sistema.
    /// </summary>
    void AplicarFuente(string fuente);

    /// <summary>
    /// Lee del servicio de ajustes la preferencia tipográfica del dispositivo actual y la aplica.
    /// </summary>
    Task CargarTipografiaGuardadaAsync(string? negocioId = null, string? cajaId = null);

    /// <summary>
    /// Guarda la preferencia de tipografía en la base de datos local.
    /// </summary>
    Task GuardarPreferenciaTipografiaAsync(string negocioId, string fuente, string perfilEscala, string? cajaId = null);
}
