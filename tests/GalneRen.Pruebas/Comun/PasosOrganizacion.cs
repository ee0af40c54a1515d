using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Pruebas.Comun;

/// <summary>Primer arranque como lo haría un usuario nuevo: activación inicial y entrada del administrador.</summary>
public static class PasosOrganizacion
{
    public static async Task<DtoUsuarioSesion> ActivarYEntrarAsync(ProgramaPrueba p)
    {
        var datos = ProgramaPrueba.DatosActivacion();
        var configuracion = p.Obtener<IServicioConfiguracion>();
        var activacion = await configuracion.RealizarActivacionInicialAsync(datos);
        Assert.True(activacion.IsExito, activacion.Mensaje + " " + activacion.DetalleTecnico);
        var caja = (await configuracion.ListarCajasDisponiblesAsync()).First();
        var entrada = await p.Obtener<IServicioAuth>().IniciarSesionConPasswordAsync(datos.UsernameAdmin, datos.PasswordAdmin, caja.CajaId);
        Assert.True(entrada.IsExito, entrada.Mensaje);
        return entrada.Datos!;
    }
}
