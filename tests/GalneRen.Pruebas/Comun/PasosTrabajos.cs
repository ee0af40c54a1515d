using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Pruebas.Comun;

/// <summary>Pasos comunes de las pruebas de trabajos: primera activación, entrada del administrador y turno.</summary>
public static class PasosTrabajos
{
    /// <summary>Activa el negocio como servidor principal, entra como el administrador por contraseña y, con fondo, abre turno.</summary>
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
