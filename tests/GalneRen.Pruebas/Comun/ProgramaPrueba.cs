using GalneRen.Datos;
using GalneRen.Datos.ConexionBD;
using GalneRen.Nucleo;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Perifericos;
using GalneRen.Sincronizacion;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Pruebas.Comun;

/// <summary>
/// El programa unido como lo une App.RegistrarServicios (AddDatosGalneRen → AddPerifericosGalneRen →
/// AddSincronizacionGalneRen → AddNucleoServicios) sobre una base nueva migrada por MigradorBaseDatos.
/// </summary>
public sealed class ProgramaPrueba : IAsyncDisposable
{
    public ServiceProvider Servicios { get; }
    public string RutaBd { get; }

    private ProgramaPrueba(ServiceProvider servicios, string rutaBd)
    {
        Servicios = servicios;
        RutaBd = rutaBd;
    }

    public T Obtener<T>() where T : notnull => Servicios.GetRequiredService<T>();

    /// <summary>
    /// Escribe el conexion.json de la estación en una carpeta nueva. El ajuste es AsyncLocal: se llama
    /// directamente en la prueba (no desde un método awaited) antes de <see cref="IniciarAsync"/>.
    /// </summary>
    public static string Configurar(string rolEstacion = "servidor", string? rutaBd = null, string? rutaLocal = null)
    {
        rutaBd ??= BaseDatosPrueba.NuevaRuta("programa");
        var carpeta = Path.Combine(Path.GetDirectoryName(rutaBd)!, "estacion_" + Guid.NewGuid().ToString("N"));
        ConfiguracionConexionLocal.RutaArchivoPersonalizada = Path.Combine(carpeta, "conexion.json");
        new ConfiguracionConexionLocal
        {
            RolEstacion = rolEstacion,
            ServidorFirebird = BaseDatosPrueba.Servidor,
            PuertoFirebird = BaseDatosPrueba.Puerto,
            RutaBdFirebird = rutaBd,
            RutaBdContingenciaFirebird = rutaLocal ?? rutaBd + ".local.fdb",
            UsuarioFirebird = BaseDatosPrueba.Usuario,
            PasswordFirebird = BaseDatosPrueba.Contrasena,
            EstaConfigurado = true
        }.Guardar();
        return rutaBd;
    }

    /// <summary>Construye los servicios con la configuración guardada y migra la base.</summary>
    public static async Task<ProgramaPrueba> IniciarAsync()
    {
        var programa = Unir();
        await programa.Obtener<IMigradorBaseDatos>().MigrarAsync();
        return programa;
    }

    /// <summary>
    /// Construye los servicios con la configuración guardada, sin crear ni abrir la base: para las
    /// pruebas que no usan datos (tras <see cref="Configurar"/>).
    /// </summary>
    public static ProgramaPrueba Unir()
    {
        var config = ConfiguracionConexionLocal.Cargar();
        var servicios = new ServiceCollection();
        servicios.AddLogging();
        servicios.AddDatosGalneRen(config.ServidorFirebird, config.PuertoFirebird, config.RutaBdFirebird,
            config.UsuarioFirebird, config.PasswordFirebird);
        servicios.AddPerifericosGalneRen();
        servicios.AddSincronizacionGalneRen();
        servicios.AddNucleoServicios();
        return new ProgramaPrueba(servicios.BuildServiceProvider(), config.RutaBdFirebird);
    }

    /// <summary>Los datos de la primera activación que usan las pruebas.</summary>
    public static DtoActivacionInicial DatosActivacion() => new()
    {
        NombreNegocio = "Abarrotes La Prueba",
        Rfc = "XAXX010101000",
        Telefono = "5512345678",
        Email = "prueba@galneren.test",
        NombreSucursal = "Matriz",
        DireccionSucursal = "Centro 1",
        NombreCaja = "Caja 1",
        NombreAdmin = "Administrador",
        UsernameAdmin = "admin",
        PasswordAdmin = "Admin123!",
        PinAdmin = "1234"
    };

    public async ValueTask DisposeAsync() => await Servicios.DisposeAsync();
}
