/*
 * Registers the data layer in the dependency injection container: Firebird connections to the
 * central server and to a local contingency database, the connection-state service and resilient
 * connection built over them, the LAN sync service, the connectivity monitor, the migrator, and
 * the repositories. Singletons are chained by resolving one another, so several interfaces share
 * one instance. The factory lambdas run on first resolution, not during registration, so
 * `ConfiguracionConexionLocal.Cargar()` reads the local configuration at that later moment.
 */
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Datos.ConexionBD;
using GalneRen.Datos.Repositorios;
using GalneRen.Datos.Servicios;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Datos;

/// <summary>
/// Extensión para registrar los servicios y repositorios de acceso a datos en el contenedor DI.
/// </summary>
public static class InyeccionDependencias
{
    /// <summary>
    /// Shortcut that only picks the database file; server and port are fixed to localhost and the
    /// default Firebird port, and the credentials take the defaults of the full overload.
    /// </summary>
    public static IServiceCollection AddDatosGalneRen(this IServiceCollection servicios, string rutaBd)
    {
        return AddDatosGalneRen(servicios, "localhost", ConfiguracionConexionLocal.PuertoFirebirdPorDefecto, rutaBd);
    }

    public static IServiceCollection AddDatosGalneRen(
        this IServiceCollection servicios,
        string servidor = "localhost",
        int puerto = ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
        string rutaBd = @"C:\GalneRen\Datos\galneren_server.fdb",
        string usuario = "SYSDBA",
        string contrasena = "<DB_PASSWORD>")
    {
        // Registrar el gestor del motor Firebird
        servicios.AddSingleton<GestorMotorFirebird>();

        // Only `rutaBd` falls back to the default file when blank; a blank `servidor` or `usuario`
        // is passed on unchanged.
        servicios.AddSingleton<ConexionBDFirebird>(sp =>
        {
            return new ConexionBDFirebird(
                servidor: servidor,
                puerto: puerto,
                rutaBaseDatos: string.IsNullOrWhiteSpace(rutaBd) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBd,
                usuario: usuario,
                contrasena: contrasena,
                logger: sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ConexionBDFirebird>>());
        });

        // Resolves to the same primary connection instance, so reconfiguring through this
        // interface changes the connection the monitor and sync service use.
        servicios.AddSingleton<IConexionReconfigurable>(sp => sp.GetRequiredService<ConexionBDFirebird>());
        // The validator receives only the credentials, not a connection, and is built once with
        // the values given here.
        servicios.AddSingleton<IValidadorConexionServidor>(_ => new ValidadorConexionServidor(usuario, contrasena));

        // 2. Registrar Conexión Secundaria/Contingencia Local
        servicios.AddSingleton<ConexionBDFirebirdRespaldo>(sp =>
        {
            // The contingency database is always on localhost at the default port whatever
            // `servidor` and `puerto` were given; only its file path comes from the local
            // configuration, with a fixed fallback when that is blank.
            var cfg = ConfiguracionConexionLocal.Cargar();
            string rutaContingenciaLocal = !string.IsNullOrWhiteSpace(cfg.RutaBdContingenciaFirebird)
                ? cfg.RutaBdContingenciaFirebird
                : @"C:\GalneRen\Datos\galneren_station.fdb";

            // The logger is typed for `ConexionBDFirebird`, so backup messages are logged under
            // the primary connection's category.
            return new ConexionBDFirebirdRespaldo(
                servidor: "localhost",
                puerto: ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
                rutaBaseDatos: rutaContingenciaLocal,
                usuario: usuario,
                contrasena: contrasena,
                logger: sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ConexionBDFirebird>>());
        });

        // 3. Registrar Servicio de Estado de Conexión
        servicios.AddSingleton<IServicioEstadoConexion>(sp =>
        {
            // The displayed server name prefers the configuration over the parameters, for example
            // `ServidorFirebird` "srv1" with port 3050 gives "srv1:3050", and falls back to
            // `servidor:puerto` only when the configured server is blank.
            var conn = sp.GetRequiredService<ConexionBDFirebird>();
            var cfg = ConfiguracionConexionLocal.Cargar();
            string rol = cfg.RolEstandarizado;
            
            return new Datos.Servicios.ServicioEstadoConexion(
                nombreServidor: !string.IsNullOrWhiteSpace(cfg.ServidorFirebird) ? $"{cfg.ServidorFirebird}:{cfg.PuertoFirebird}" : $"{servidor}:{puerto}",
                rolEstacion: rol,
                verificadorConexion: async () =>
                {
                    // Opening the primary connection is the whole check: it counts as reachable if
                    // the open succeeds, the connection is disposed at once, and any exception
                    // yields false.
                    try
                    {
                        await using var c = await conn.AbrirConexionAsync();
                        return true;
                    }
                    catch { return false; }
                },
                cajaAsignada: cfg.TerminalCajaId,
                motorRespaldo: TipoMotorBd.Firebird
            );
        });

        // 4. Registrar Conexión Resiliente Híbrida
        servicios.AddSingleton<ConexionResiliente>(sp => new ConexionResiliente(
            sp.GetRequiredService<ConexionBDFirebird>(),
            sp.GetRequiredService<ConexionBDFirebirdRespaldo>(),
            sp.GetRequiredService<IServicioEstadoConexion>()
        ));

        // Bind interfaces to Resilient Hybrid Connection
        servicios.AddSingleton<IConexionBD>(sp => sp.GetRequiredService<ConexionResiliente>());
        // Both interfaces resolve to one `ConexionResiliente`, so consumers of `IConexionBD` or
        // `IFabricaConexion` get the hybrid connection, while the sync service and monitor below
        // receive the primary connection directly.
        servicios.AddSingleton<IFabricaConexion>(sp => sp.GetRequiredService<ConexionResiliente>());

        // Registrar Servicio de Sincronización LAN
        servicios.AddSingleton<IServicioSincronizacionLan>(sp => new Datos.Servicios.ServicioSincronizacionLan(
            sp.GetRequiredService<ConexionBDFirebird>(),
            sp.GetRequiredService<ConexionBDFirebirdRespaldo>(),
            sp.GetRequiredService<IServicioEstadoConexion>(),
            sp.GetService<Microsoft.Extensions.Logging.ILogger<Datos.Servicios.ServicioSincronizacionLan>>()
        ));
        // The offline-sync interface is the same LAN sync singleton, not a second instance.
        servicios.AddSingleton<IServicioSincronizacionOffline>(sp => sp.GetRequiredService<IServicioSincronizacionLan>());

        // Registrar Monitor de Conectividad Servidor Central
        servicios.AddSingleton<IMonitorConectividadServidor>(sp => new Datos.Servicios.MonitorConectividadServidor(
            sp.GetRequiredService<ConexionBDFirebird>(),
            sp.GetRequiredService<IServicioEstadoConexion>(),
            sp.GetRequiredService<IServicioSincronizacionLan>()
        ));
        // The concrete monitor type casts the interface singleton, so both registrations return
        // one object; if the interface registration produced another type, this cast would throw
        // `InvalidCastException`.
        servicios.AddSingleton<Datos.Servicios.MonitorConectividadServidor>(sp =>
            (Datos.Servicios.MonitorConectividadServidor)sp.GetRequiredService<IMonitorConectividadServidor>());

        // Registrar Migrador de Base de Datos
        servicios.AddSingleton<IMigradorBaseDatos, MigradorBaseDatos>();

        // Same pattern as the monitor: the interface registration builds the migrator and the
        // concrete type reuses that instance.
        servicios.AddSingleton<MigradorBaseDatos>(sp =>
            (MigradorBaseDatos)sp.GetRequiredService<IMigradorBaseDatos>());


        // Registrar repositorios
        servicios.AddTransient<IRepositorioNegocio, RepositorioNegocio>();
        servicios.AddTransient<IRepositorioUsuario, RepositorioUsuario>();
        servicios.AddTransient<IRepositorioBiometria, RepositorioBiometria>();
        servicios.AddTransient<IRepositorioRol, RepositorioRol>();
        servicios.AddTransient<IRepositorioAsistencia, RepositorioAsistencia>();
        servicios.AddTransient<IRepositorioCatalogo, RepositorioCatalogo>();
        servicios.AddTransient<IRepositorioVenta, RepositorioVenta>();
        servicios.AddTransient<IRepositorioCaja, RepositorioCaja>();
        servicios.AddTransient<IRepositorioPreferencias, RepositorioPreferencias>();
        servicios.AddTransient<IRepositorioInventario, RepositorioInventario>();
        servicios.AddTransient<IRepositorioCliente, RepositorioCliente>();
        servicios.AddTransient<IRepositorioReportes, RepositorioReportes>();
        servicios.AddTransient<IRepositorioSync, RepositorioSync>();
        servicios.AddTransient<IRepositorioMarca, RepositorioMarca>();
        servicios.AddTransient<IRepositorioProveedor, RepositorioProveedor>();
        servicios.AddTransient<IRepositorioUnidadMedida, RepositorioUnidadMedida>();
        servicios.AddTransient<IRepositorioCompras, RepositorioCompras>();
        servicios.AddTransient<IRepositorioImpuesto, RepositorioImpuesto>();
        servicios.AddTransient<IRepositorioVentaEnEspera, RepositorioVentaEnEspera>();
        servicios.AddTransient<IRepositorioPromociones, RepositorioPromociones>();
        servicios.AddTransient<IRepositorioProductoCompuesto, RepositorioProductoCompuesto>();
        servicios.AddTransient<IRepositorioFormaPago, RepositorioFormaPago>();
        servicios.AddTransient<IRepositorioAtajosTeclado, RepositorioAtajosTeclado>();
        servicios.AddTransient<IRepositorioAuditoria, RepositorioAuditoria>();
        servicios.AddTransient<IRepositorioFacturacion, RepositorioFacturacion>();
        servicios.AddTransient<IRepositorioTipoEmpaque, RepositorioTipoEmpaque>();
        servicios.AddTransient<IRepositorioTraspaso, RepositorioTraspaso>();
        servicios.AddTransient<IRepositorioListasPrecio, RepositorioListasPrecio>();
        servicios.AddTransient<IRepositorioTransaccionesTerminal, RepositorioTransaccionesTerminal>();
        servicios.AddTransient<IRepositorioPasarelasPago, RepositorioPasarelasPago>();
        servicios.AddTransient<IRepositorioServiciosElectronicos, RepositorioServiciosElectronicos>();
        servicios.AddTransient<IRepositorioEnvases, RepositorioEnvases>();
        servicios.AddTransient<IRepositorioDevolucionVenta, RepositorioDevolucionVenta>();
        // Folio and backup services are transient like the repositories.
        servicios.AddTransient<IServicioFolio, ServicioFolio>();
        servicios.AddTransient<IServicioRespaldo, ServicioRespaldo>();


        // Registrar Servicio de Conversión de Unidades de Medida
        servicios.AddTransient<IServicioConversorUnidades, ServicioConversorUnidades>();

        // Returning the collection allows chaining further registrations.
        return servicios;
    }
}
