/*
 * Follows sign-in and sign-out on the auth service, then checks the security log as the audit
 * screen reads it. The sequence is a password sign-in on activation, a sign-out, a wrong password,
 * a PIN sign-in for the same user, a wrong PIN and a final sign-out.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasSesion
{
    [Fact]
    public async Task EntrarPorContrasenaYPinRechazarContrasenaErroneaYSalir()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var porContrasena = await PasosTrabajos.ActivarYEntrarAsync(p);
        var sesion = p.Obtener<IAppSesion>();
        var auth = p.Obtener<IServicioAuth>();
        var caja = Assert.Single(await p.Obtener<IRepositorioNegocio>().ListarCajasPorSucursalAsync(porContrasena.SucursalId));
        Assert.Equal(("Administrador", caja.CajaId, "Matriz"), (sesion.UsuarioNombre, sesion.CajaId, sesion.SucursalNombre));

        await auth.CerrarSesionAsync();
        Assert.False(sesion.EstaAutenticado);

        // The third argument is passed as null! in every sign-in call here.
        var malo = await auth.IniciarSesionConPasswordAsync("admin", "otra", null!);
        Assert.False(malo.IsExito);
        Assert.False(sesion.EstaAutenticado);

        var porPin = await auth.IniciarSesionConPinAsync("1234", null!);
        Assert.True(porPin.IsExito, porPin.Mensaje);
        Assert.Equal(porContrasena.UsuarioId, sesion.UsuarioId);
        Assert.False((await auth.IniciarSesionConPinAsync("9999", null!)).IsExito);
        await auth.CerrarSesionAsync();

        // Bitácora de seguridad como la lee la pantalla de auditoría.
        var eventos = await p.Obtener<IRepositorioAuditoria>().ObtenerEventosSeguridadAsync(new DtoFiltroAuditoriaSeguridad());
        // Two successes (the password at activation and the PIN) and two sign-outs are expected.
        Assert.Equal(2, eventos.Count(e => e.Accion == "login_exitoso"));
        Assert.Equal(2, eventos.Count(e => e.Accion == "logout"));
        // Filtering on the admin's id picks out the wrong-password event, and exactly one such
        // event must exist.
        var fallido = Assert.Single(eventos, e => e.Accion == "login_fallido" && e.UsuarioId == porContrasena.UsuarioId);
        Assert.Equal("Contraseña incorrecta para el usuario 'admin'", fallido.DetalleFormateado);
    }
}
