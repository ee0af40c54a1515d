using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Sincronizacion;

/// <summary>
/// Alias fino de la clase oficial del nodo de sincronización.
/// Mantiene compatibilidad con instancias antiguas sin duplicar la lógica.
/// </summary>
public class ServicioSincronizacion : ServicioSincronizacionNube
{
    /// <summary>
    /// Only passes its arguments to the base class; all sync behaviour and status publishing come
    /// from ServicioSincronizacionNube.
    /// </summary>
    public ServicioSincronizacion(
        IRepositorioSync repositorioSync,
        IClienteApiNube clienteNube,
        ILogger<ServicioSincronizacionNube> logger)
        : base(repositorioSync, clienteNube, logger)
    {
    }
}
