/*
 * Registers the cloud synchronization services, the VPN link and cloud plan services, and two
 * hosted background workers in the dependency container, returning the same collection so calls
 * can be chained.
 */
using System.Net.Http;
using GalneRen.Nucleo.Contratos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalneRen.Sincronizacion;

public static class InyeccionDependencias
{
    public static IServiceCollection AddSincronizacionGalneRen(this IServiceCollection servicios)
    {
        // TryAdd leaves any HttpClient registered earlier in place and only adds a shared one when
        // none exists.
        servicios.TryAddSingleton<HttpClient>();
        servicios.AddTransient<IClienteApiNube, ClienteApiNube>();
        servicios.AddSingleton<IServicioEnlaceVpn, ServicioEnlaceVpn>();
        servicios.AddSingleton<IServicioPlanNube, ServicioPlanNube>();
        servicios.AddSingleton<IServicioSincronizacionNube, ServicioSincronizacionNube>();
        // Resolving through the factory makes both interfaces return the same singleton instance;
        // the cast requires that implementation to also implement IServicioSincronizacion.
        servicios.AddSingleton<IServicioSincronizacion>(proveedor => (IServicioSincronizacion)proveedor.GetRequiredService<IServicioSincronizacionNube>());
        servicios.AddHostedService<WorkerSincronizacionNube>();
        servicios.AddHostedService<WorkerEventosNubeSse>();
        return servicios;
    }
}
