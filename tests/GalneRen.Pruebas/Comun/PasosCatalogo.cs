using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Pruebas.Comun;

/// <summary>Paso común de los trabajos de catálogo, compras, inventario y clientes.</summary>
public static class PasosCatalogo
{
    /// <summary>Primera activación y entrada del administrador con su contraseña, como un usuario nuevo.</summary>
    public static async Task<DtoUsuarioSesion> ActivarYEntrarAsync(ProgramaPrueba p)
    {
        var activacion = await p.Obtener<IServicioConfiguracion>().RealizarActivacionInicialAsync(ProgramaPrueba.DatosActivacion());
        Assert.True(activacion.IsExito, activacion.Mensaje);
        var caja = ConfiguracionCajaActual();
        var sesion = await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync("admin", "Admin123!", caja);
        Assert.True(sesion.IsExito, sesion.Mensaje + " " + sesion.CodigoError);
        return sesion.Datos!;
    }

    private static string ConfiguracionCajaActual() =>
        GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar().TerminalCajaId ?? string.Empty;
}
