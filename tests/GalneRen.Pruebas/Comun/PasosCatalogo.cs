using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Pruebas.Comun;

/// <summary>Paso común de los trabajos de catálogo, compras, inventario, promociones y clientes.</summary>
public static class PasosCatalogo
{
    /// <summary>
    /// Primera activación y entrada del administrador con su contraseña, como un usuario nuevo;
    /// con <paramref name="fondoTurno"/> abre además el turno de su caja.
    /// </summary>
    public static async Task<DtoUsuarioSesion> ActivarYEntrarAsync(ProgramaPrueba p, decimal? fondoTurno = null)
    {
        var activacion = await p.Obtener<IServicioConfiguracion>().RealizarActivacionInicialAsync(ProgramaPrueba.DatosActivacion());
        Assert.True(activacion.IsExito, activacion.Mensaje);
        var caja = GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar().TerminalCajaId ?? string.Empty;
        var sesion = await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync("admin", "Admin123!", caja);
        Assert.True(sesion.IsExito, sesion.Mensaje + " " + sesion.CodigoError);
        if (fondoTurno is { } fondo)
        {
            var turno = await p.Obtener<IServicioCaja>().AbrirTurnoAsync(new DtoAperturaTurno
            { CajaId = sesion.Datos!.CajaId, SucursalId = sesion.Datos.SucursalId, UsuarioId = sesion.Datos.UsuarioId, FondoInicial = fondo });
            Assert.True(turno.IsExito, turno.Mensaje);
        }
        return sesion.Datos!;
    }
}
