namespace GalneRen.Nucleo.Contratos;

/// <summary>
/// Generador centralizado y thread-safe de folios secuenciales con prefijo.
/// Soporta distintos scopes (caja / sucursal / global) y operaciones atómicas con lock.
/// </summary>
public interface IServicioFolio
{
    /// <summary>
    /// Genera el siguiente folio disponible para el prefijo y ámbito indicados.
    /// Incrementa el contador de forma atómica sin colisiones de concurrencia.
    /// </summary>
    Task<string> GenerarSiguienteFolioAsync(string prefijo, string? cajaId = null, string? sucursalId = null);

    /// <summary>
    /// Genera un folio sin prefijo-scope complejo: secuencial simple por entidad (VENT, COMP, CORT, etc).
    /// </summary>
    Task<string> GenerarSecuencialSimpleAsync(string prefijo, string ambitoId = "GLOBAL", int longitudDigitos = 5);

    /// <summary>
    /// Obtiene el siguiente folio que se asignaría sin consumirlo.
    /// </summary>
    Task<string> ObtenerSiguienteFolioPrevistoAsync(string prefijo, string? cajaId = null, string? sucursalId = null);
}
