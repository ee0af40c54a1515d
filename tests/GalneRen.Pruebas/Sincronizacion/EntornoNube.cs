/*
 * Sets up the program for the cloud sync tests: starts the cloud stub, configures the program on a
 * new database file, starts it, and opens a session for a fixed business, branch, till and user.
 * Tests then save cloud settings with ConfigurarNubeAsync, queue events with EncolarEventoAsync
 * and count what is still pending with ContarPendientesAsync, all through services from the same
 * provider. DisposeAsync disposes that provider first and the stub second.
 */
using GalneRen.Datos;
using GalneRen.Datos.Helpers;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Perifericos;
using GalneRen.Pruebas.Comun;
using GalneRen.Sincronizacion;
using Microsoft.Extensions.DependencyInjection;
using NubeGalneRen;

namespace GalneRen.Pruebas.Sincronizacion;

/// <summary>
/// The program joined as App.RegistrarServicios joins it, on a fresh migrated database, with a
/// logged-in session and the cloud stand-in running on 127.0.0.2.
/// </summary>
internal sealed class EntornoNube : IAsyncDisposable
{
    /// <summary>
    /// Local business id used both in the session and as the owner of the cloud preferences.
    /// </summary>
    public const string NegocioId = "negocio-prueba";
    /// <summary>
    /// Business code on the cloud side; tests pass it to the stub to issue tokens or to register
    /// the business.
    /// </summary>
    public const string CodigoNegocioNube = "NEG-PRUEBA-001";

    public ServidorNubeGalneRen Nube { get; }
    public ServiceProvider Servicios { get; }

    private EntornoNube(ServidorNubeGalneRen nube, ServiceProvider servicios)
    {
        Nube = nube;
        Servicios = servicios;
    }

    /// <summary>
    /// The stub starts first so its Url is known before any settings are saved. Each environment
    /// gets a database path of its own from BaseDatosPrueba.
    /// </summary>
    public static async Task<EntornoNube> CrearAsync()
    {
        var nube = new ServidorNubeGalneRen();
        await nube.IniciarAsync();

        ProgramaPrueba.Configurar(rutaBd: BaseDatosPrueba.NuevaRuta("sync"));
        var proveedor = (await ProgramaPrueba.IniciarAsync()).Servicios;
        // Preferences and queued events are tied to the session's business, so the session has to
        // exist before any test step.
        proveedor.GetRequiredService<IAppSesion>().IniciarSesion(new DtoUsuarioSesion
        {
            UsuarioId = "usuario-prueba",
            NegocioId = NegocioId,
            SucursalId = "sucursal-prueba",
            CajaId = "caja-prueba"
        });
        return new EntornoNube(nube, proveedor);
    }

    /// <summary>
    /// Throws when T isn't registered, so a missing registration fails the test right away.
    /// </summary>
    public T Servicio<T>() where T : notnull => Servicios.GetRequiredService<T>();

    /// <summary>Cloud settings as the Configuración screen saves them.</summary>
    public async Task ConfigurarNubeAsync(string? token = null, string? codigoNegocio = null, string? url = null)
    {
        var preferencias = Servicio<IRepositorioPreferencias>();
        // Turns sync on; without it the other cloud keys would be saved but not used.
        await preferencias.GuardarPreferenciaAsync(NegocioId, Constantes.ClaveSincronizacionHabilitada, "true");
        await preferencias.GuardarPreferenciaAsync(NegocioId, Constantes.ClaveApiUrl, url ?? Nube.Url);
        // A null token is saved as an empty string, which leaves the program with no token; a 401
        // on the first send then forces login with the business code.
        await preferencias.GuardarPreferenciaAsync(NegocioId, Constantes.ClaveApiToken, token ?? string.Empty);
        // The code is written only when given, so tests that leave it null keep whatever is
        // already stored.
        if (codigoNegocio is not null)
            await preferencias.GuardarPreferenciaAsync(NegocioId, Constantes.ClaveNegocioIdNube, codigoNegocio);
    }

    /// <summary>Queues a change for the cloud the way the repositories do.</summary>
    public async Task<string> EncolarEventoAsync(string entidad = "inventario_movimientos")
    {
        // The same GUID is used as the entity id and as the event id, so the return value matches
        // the EventoId the cloud records.
        var eventoId = Guid.NewGuid().ToString("N");
        await using var conexion = await Servicio<IConexionBD>().AbrirConexionAsync();
        // Passing null as the second argument queues the event outside any transaction, on the
        // connection opened just above.
        await HelperSyncPendientes.EncolarEventoAsync(conexion, null, "movimiento_creado", entidad, eventoId,
            "{\"cantidad\":1}", ConstantesSync.DestinoNube, eventoId: eventoId);
        return eventoId;
    }

    /// <summary>
    /// Counts from the sync repository, the same count the status reports as pending.
    /// </summary>
    public Task<int> ContarPendientesAsync() => Servicio<IRepositorioSync>().ContarEventosPendientesAsync();

    public async ValueTask DisposeAsync()
    {
        // The program goes first so its workers stop before the stub they talk to.
        await Servicios.DisposeAsync();
        await Nube.DisposeAsync();
    }
}
