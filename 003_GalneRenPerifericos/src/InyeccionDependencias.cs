using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Perifericos.Checadores.Anviz;
using GalneRen.Perifericos.Biometria;

namespace GalneRen.Perifericos
{
    /// <summary>
    /// Registra los servicios de hardware en el contenedor de inyección de dependencias.
    /// Los drivers de periféricos se implementan en módulos separados en el mismo proyecto.
    /// </summary>
    public static class InyeccionDependencias
    {
        /// <summary>
        /// Registra todos los periféricos disponibles.
        /// </summary>
        public static IServiceCollection AddPerifericosGalneRen(this IServiceCollection servicios)
        {
            // Impresoras — implementadas en Perifericos.Impresora
            servicios.AddTransient<IServicioImpresion, Impresora.ServicioImpresion>();
            servicios.AddTransient<IServicioEtiquetas, Etiquetas.ServicioEtiquetas>();

            // Periféricos de caja
            servicios.AddTransient<IServicioCajonDinero, CajonDinero.ServicioCajonDinero>();

            // Báscula — singleton para mantener conexiones serial/TCP abiertas entre consultas
            servicios.AddSingleton<IServicioBascula, Bascula.ServicioBascula>();

            // Terminal de pago MercadoPago Point
            servicios.AddTransient<IServicioTerminalPago, TerminalesPago.Proveedores.AdaptadorMercadoPagoPoint>();
            // The factory is a singleton, so the IEnumerable of transient adapters it receives is
            // resolved once. Those adapter instances then live as long as the factory, not one per
            // request. Adding a second IServicioTerminalPago registration adds it to that same
            // list.
            servicios.AddSingleton<IFabricaTerminalPago, TerminalesPago.FabricaTerminalPago>();
            servicios.AddSingleton<IServicioOAuthMercadoPago, TerminalesPago.OAuth.ServicioOAuthMercadoPago>();

            // Checador — Anviz GC150
            servicios.AddTransient<IAdaptadorChecador, AdaptadorAnvizGc150>();

            // Lector de huella DigitalPersona
            // Registramos ambas implementaciones para que la fábrica decida cuál usar
            servicios.AddTransient<AdaptadorDigitalPersonaUareU>();
            // Both fingerprint adapters are registered as concrete types so FabricaLectorHuella
            // can resolve either one from the provider. The simulator is a singleton while the
            // DigitalPersona adapter is transient.
            servicios.AddSingleton<AdaptadorLectorHuellaSimulador>();

            // Registramos la interfaz principal usando la fábrica
            servicios.AddSingleton<ILectorHuellaDigital>(sp => 
                FabricaLectorHuella.CrearLector(sp));

            return servicios;
        }
    }
}
