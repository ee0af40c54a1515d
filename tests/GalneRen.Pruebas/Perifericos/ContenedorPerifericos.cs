using System.Collections.Concurrent;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Servicios;
using GalneRen.Perifericos;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace GalneRen.Pruebas.Perifericos;

/// <summary>
/// The peripherals as App's RegistrarServicios joins them: AddPerifericosGalneRen, plus what the
/// other parts register and these services use. AddDatosGalneRen (001), AddSincronizacionGalneRen
/// (002) and AddNucleoServicios (004) are not in the build yet, so their lines these services need
/// are repeated here as they write them; the preference store (001, Firebird) is kept in memory.
/// </summary>
internal static class ContenedorPerifericos
{
    public static ServiceProvider Crear()
    {
        var servicios = new ServiceCollection();
        servicios.AddLogging();

        servicios.AddPerifericosGalneRen();

        // AddSincronizacionGalneRen
        servicios.TryAddSingleton<HttpClient>();
        // AddNucleoServicios
        servicios.AddSingleton<IAppSesion, AppSesion>();
        servicios.AddTransient<IServicioConfiguracionPerifericos, ServicioConfiguracionPerifericos>();
        // AddDatosGalneRen registers RepositorioPreferencias over Firebird
        servicios.AddSingleton<IRepositorioPreferencias, PreferenciasEnMemoria>();

        return servicios.BuildServiceProvider();
    }

    private sealed class PreferenciasEnMemoria : IRepositorioPreferencias
    {
        private readonly ConcurrentDictionary<string, string> _valores = new();

        public Task<string?> ObtenerPreferenciaAsync(string negocioId, string clave)
            => Task.FromResult(_valores.TryGetValue($"{negocioId}:{clave}", out var v) ? v : null);

        public Task GuardarPreferenciaAsync(string negocioId, string clave, string valor)
        {
            _valores[$"{negocioId}:{clave}"] = valor;
            return Task.CompletedTask;
        }

        public Task<Dictionary<string, string>> ObtenerTodasPorModuloAsync(string negocioId, string prefijoModulo)
            => Task.FromResult(_valores
                .Where(kv => kv.Key.StartsWith($"{negocioId}:{prefijoModulo}", StringComparison.Ordinal))
                .ToDictionary(kv => kv.Key[(negocioId.Length + 1)..], kv => kv.Value));

        public Task GuardarPreferenciasLoteAsync(string negocioId, IDictionary<string, string> preferencias)
        {
            foreach (var kv in preferencias) _valores[$"{negocioId}:{kv.Key}"] = kv.Value;
            return Task.CompletedTask;
        }
    }
}
