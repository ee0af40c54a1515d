/*
 * Registers the interface layer's services, view models and views with the Microsoft dependency
 * injection container through three extension methods, each returning the same collection so the
 * calls can be chained. Transient types get a new instance every time they are resolved.
 * Singletons are created once by the built provider and then shared. All three methods must run
 * before the provider is built.
 */
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Interfaz;

public static class ConfiguracionDI
{
    /// <summary>
    /// Adds a shared HttpClient and binds the theme and typography contracts from the core layer to
    /// implementations in this layer.
    /// </summary>
    public static IServiceCollection AddInterfazServicios(this IServiceCollection servicios)
    {
        // Registered as its own concrete type, so any constructor that asks for HttpClient
        // receives this same instance for the provider's lifetime.
        servicios.AddSingleton<HttpClient>();
        // Only the contract is registered as the service type. Resolving the interface yields the
        // singleton, but resolving ServicioTema directly would fail because the concrete class is
        // not registered on its own.
        servicios.AddSingleton<GalneRen.Nucleo.Contratos.IServicioTema, GalneRen.Interfaz.Servicios.ServicioTema>();
        servicios.AddSingleton<GalneRen.Nucleo.Contratos.IServicioTipografia, GalneRen.Interfaz.Servicios.ServicioTipografia>();
        return servicios;
    }

    public static IServiceCollection AddModelosVistaGalneRen(this IServiceCollection servicios)
    {
        // Transient, so each resolution builds a fresh view model and state from an earlier dialog
        // is not carried into the next one.
        servicios.AddTransient<ModelosVista.Configuracion.ModeloVistaActivacion>();
        servicios.AddTransient<ModelosVista.Auth.ModeloVistaLogin>();
        servicios.AddTransient<ModelosVista.Cobro.ModeloVistaModalCobro>();
        servicios.AddTransient<ModelosVista.CajaTurnos.ModeloVistaAperturaTurno>();
        servicios.AddTransient<ModelosVista.CajaTurnos.ModeloVistaMovimientoCaja>();
        servicios.AddTransient<ModelosVista.Cobro.ModeloVistaHistorialTickets>();
        servicios.AddTransient<ModelosVista.Cobro.ModeloVistaModalRecargas>();
        servicios.AddTransient<ModelosVista.Cobro.ModeloVistaDevolucionEnvase>();
        servicios.AddTransient<ModelosVista.Cobro.ModeloVistaDevolucionVenta>();
        
        // Singleton view models keep their state for the provider's lifetime. If a singleton's
        // constructor takes a transient service, that single transient instance lives as long as
        // the singleton.
        servicios.AddSingleton<ModelosVista.Cobro.ModeloVistaCobro>();
        servicios.AddSingleton<ModelosVista.Catalogo.ModeloVistaCatalogo>();
        servicios.AddSingleton<ModelosVista.Compras.ModeloVistaCompras>();
        servicios.AddSingleton<ModelosVista.Inventario.ModeloVistaInventario>();
        servicios.AddSingleton<ModelosVista.Clientes.ModeloVistaClientes>();
        servicios.AddSingleton<ModelosVista.Promociones.ModeloVistaPromociones>();
        servicios.AddSingleton<ModelosVista.Reportes.ModeloVistaReportes>();
        servicios.AddSingleton<ModelosVista.CajaTurnos.ModeloVistaCorteCaja>();
        servicios.AddSingleton<ModelosVista.Configuracion.ModeloVistaConfiguracion>();
        servicios.AddSingleton<ModelosVista.Organizacion.ModeloVistaOrganizacion>();
        servicios.AddSingleton<ModelosVista.Configuracion.ModeloVistaPerifericos>();
        servicios.AddSingleton<ModelosVista.Traspasos.ModeloVistaTraspasos>();
        servicios.AddSingleton<ModelosVista.Auditoria.ModeloVistaAuditoria>();
        servicios.AddSingleton<ModelosVista.Ayuda.ModeloVistaAyuda>();
        servicios.AddSingleton<ModelosVista.Servicios.ModeloVistaServiciosElectronicos>();
        return servicios;
    }

    public static IServiceCollection AddVistasGalneRen(this IServiceCollection servicios)
    {
        // Modal dialogs and auxiliary windows are transient, so each request creates a new window
        // instance.
        servicios.AddTransient<Vistas.Configuracion.VistaActivacion>();
        servicios.AddTransient<Vistas.Auth.VistaLogin>();
        servicios.AddTransient<Vistas.Cobro.ModalCobro>();
        servicios.AddTransient<Vistas.Cobro.ModalHistorialTickets>();
        servicios.AddTransient<Vistas.Caja.ModalAperturaTurno>();
        servicios.AddTransient<Vistas.Caja.ModalMovimientoCaja>();
        servicios.AddTransient<Vistas.Cobro.ModalRecargasServicios>();
        servicios.AddTransient<Vistas.Cobro.ModalDevolucionEnvase>();
        servicios.AddTransient<Vistas.Cobro.ModalDevolucionVenta>();
        servicios.AddTransient<Vistas.VentanaError>();
        servicios.AddTransient<Vistas.Ayuda.VentanaVisorGuia>();
        
        // The main window and section views are singletons, so every request returns the same view
        // instance.
        servicios.AddSingleton<VentanaPrincipal>();
        servicios.AddSingleton<Vistas.Cobro.VistaCobro>();
        servicios.AddSingleton<Vistas.Catalogo.VistaCatalogo>();
        servicios.AddSingleton<Vistas.Compras.VistaCompras>();
        servicios.AddSingleton<Vistas.Inventario.VistaInventario>();
        servicios.AddSingleton<Vistas.Auditoria.VistaAuditoria>();
        servicios.AddSingleton<Vistas.Traspasos.VistaTraspasos>();
        servicios.AddSingleton<Vistas.Clientes.VistaClientes>();
        servicios.AddSingleton<Vistas.Promociones.VistaPromociones>();
        servicios.AddSingleton<Vistas.Reportes.VistaReportes>();
        servicios.AddSingleton<Vistas.Caja.VistaCorteCaja>();
        servicios.AddSingleton<Vistas.Configuracion.VistaConfiguracion>();
        servicios.AddSingleton<Vistas.Organizacion.VistaOrganizacion>();
        servicios.AddSingleton<Vistas.Configuracion.VistaPerifericos>();
        servicios.AddSingleton<Vistas.Ayuda.VistaAyuda>();
        servicios.AddSingleton<Vistas.Servicios.VistaServiciosElectronicos>();
        return servicios;
    }
}
