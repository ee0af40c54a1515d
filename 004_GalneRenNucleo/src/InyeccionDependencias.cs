using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Servicios;
using GalneRen.Nucleo.Servicios.ServiciosElectronicos;

namespace GalneRen.Nucleo;

/// <summary>
/// Fábrica para configurar la inyección de dependencias en la capa de Núcleo.
/// </summary>
public static class InyeccionDependencias
{
    /// <summary>
    /// Agrega todos los servicios del núcleo al contenedor de servicios especificado.
    /// </summary>
    /// <param name="servicios">Colección de servicios de .NET.</param>
    /// <returns>Colección de servicios modificada.</returns>
    public static IServiceCollection AddNucleoServicios(this IServiceCollection servicios)
    {
        // Servicios Singleton: Deben mantener el estado durante toda la sesión
        servicios.AddSingleton<IAppSesion, AppSesion>();
        // A singleton is created once and shared by every consumer, so anything it depends on is
        // held for the whole process, even if that dependency was registered as transient.
        servicios.AddSingleton<IServicioLicencia, ServicioLicencia>();

        // Servicios Transient: Operaciones CRUD rápidas que requieren una nueva instancia por uso
        servicios.AddTransient<IServicioConfiguracion, ServicioConfiguracion>();
        // Transient services get a new instance on every resolution. This makes them safe to
        // inject into short-lived screens, but they hold no state between calls.
        servicios.AddTransient<IServicioAuth, ServicioAuth>();
        servicios.AddTransient<IServicioCatalogo, ServicioCatalogo>();
        servicios.AddTransient<IServicioMarca, ServicioMarca>();
        servicios.AddTransient<IServicioProveedor, ServicioProveedor>();
        servicios.AddTransient<IServicioUnidadMedida, ServicioUnidadMedida>();

        // Servicios Operativos
        servicios.AddTransient<IServicioCompras, ServicioCompras>();
        // Consumers ask for IServicioExportacion and receive the Excel implementation. To change
        // the export format, this registration is the only line to change.
        servicios.AddTransient<IServicioExportacion, ServicioExportacionExcel>();
        servicios.AddTransient<IServicioVenta, ServicioVenta>();
        servicios.AddTransient<IServicioCaja, ServicioCaja>();
        servicios.AddTransient<IServicioInventario, ServicioInventario>();
        servicios.AddTransient<IServicioTraspaso, ServicioTraspaso>();
        servicios.AddTransient<IServicioCliente, ServicioCliente>();
        servicios.AddTransient<IServicioReportes, ServicioReportes>();
        servicios.AddTransient<IServicioConfiguracionPerifericos, ServicioConfiguracionPerifericos>();
        servicios.AddTransient<IServicioAtajosCobro, ServicioAtajosCobro>();
        servicios.AddTransient<IServicioPromociones, ServicioPromociones>();
        servicios.AddTransient<IServicioProductoCompuesto, ServicioProductoCompuesto>();
        servicios.AddTransient<IServicioFormaPago, ServicioFormaPago>();
        servicios.AddTransient<IServicioFacturacion, ServicioFacturacion>();
        servicios.AddTransient<IServicioConfiguracionPasarelas, ServicioConfiguracionPasarelas>();

        // Servicios de Infraestructura y Soporte
        servicios.AddSingleton<IProveedorVariablesTicket, ProveedorVariablesTicket>();
        // These singletons live as long as the container does, so any state they keep must
        // tolerate concurrent use from every screen.
        servicios.AddSingleton<IServicioActualizacion, ServicioActualizacion>();
        servicios.AddSingleton<IServicioAyuda, ServicioAyuda>();
        servicios.AddSingleton<ICatalogoPlantillasDisenoCobro, CatalogoPlantillasDisenoCobro>();
        servicios.AddSingleton<IServicioDisenoCobro, ServicioDisenoCobro>();

        // Servicio de notificación de cambios (Singleton para mantener las suscripciones)
        servicios.AddSingleton<IServicioNotificacionCambios, ServicioNotificacionCambios>();

        // Servicio de Motor de Precios (se mantiene Singleton por eficiencia computacional)
        servicios.AddSingleton<IServicioMotorPrecios, ServicioMotorPrecios>();

        // Pagos electrónicos: adaptadores nativos + fábrica singleton
        servicios.AddSingleton<AdaptadorSimuladorServicios>();
        // The adapters are registered by their concrete type, with no interface, so only code that
        // names the class can resolve them, such as the factory below.
        servicios.AddSingleton<AdaptadorTaecelServicios>();
        servicios.AddSingleton<FabricaProveedoresServicios>();
        // The service is transient but can depend on the singleton factory. The reverse would not
        // work, because a singleton would capture one transient instance forever.
        servicios.AddTransient<IServicioServiciosElectronicos, ServicioServiciosElectronicos>();
        servicios.AddTransient<IServicioEnvases, ServicioEnvases>();
        servicios.AddTransient<IServicioDevolucionVenta, ServicioDevolucionVenta>();
        servicios.AddTransient<IServicioControlAsistencia, ServicioControlAsistencia>();

        // Biometría: Singleton
        servicios.AddSingleton<IServicioBiometria, ServicioBiometria>();

        // Returning the same collection lets callers chain further registrations.
        return servicios;
    }
}
