namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Repositorio para preferencias y configuraciones generales persistentes.
/// Tabla PREFERENCIA del esquema oficial v1.1.
/// </summary>
public interface IRepositorioPreferencias
{
    /// <summary>Obtiene el valor de una preferencia por su clave.</summary>
    Task<string?> ObtenerPreferenciaAsync(string negocioId, string clave);

    /// <summary>Guarda o actualiza el valor de una preferencia.</summary>
    Task GuardarPreferenciaAsync(string negocioId, string clave, string valor);

    /// <summary>Obtiene todas las preferencias de un negocio que coinciden con un prefijo.</summary>
    Task<Dictionary<string, string>> ObtenerTodasPorModuloAsync(string negocioId, string prefijoModulo);

    /// <summary>Guarda un lote de preferencias en una sola transacción.</summary>
    Task GuardarPreferenciasLoteAsync(string negocioId, IDictionary<string, string> preferencias);
}
