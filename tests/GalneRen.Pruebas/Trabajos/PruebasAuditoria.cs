/*
 * Reads the security audit log after real sign-in events: a failed and a good login by a new
 * cashier, and a PIN check by the administrator. A local function sends every query with a limit
 * of 1000, and the test then checks the results with filters for action, user, text and date
 * range.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasAuditoria
{
    [Fact]
    public async Task LaBitacoraDeSeguridadListaLosEventosConSusFiltros()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        // ActivarYEntrarAsync logs in the administrator, so the first login in the log is theirs.
        var admin = await PasosTrabajos.ActivarYEntrarAsync(p);
        var ana = await PruebasUsuarios.CrearUsuarioAsync(p, "ana", "cajero");
        // Events the program itself writes: a failed and a good login, and a supervisor check.
        Assert.False((await PruebasUsuarios.EntrarAsync(p, "ana", "equivocada")).IsExito);
        Assert.True((await PruebasUsuarios.EntrarAsync(p, "ana")).IsExito);
        // Validating the administrator's PIN for "caja.retiro_autorizado" writes an audit event
        // under that action.
        Assert.True((await p.Obtener<IServicioAuth>().ValidarPinAsync(ProgramaPrueba.DatosActivacion().PinAdmin, "caja.retiro_autorizado")).IsExito);
        var auditoria = p.Obtener<IRepositorioAuditoria>();
        // `with` copies the filter with Limite set to 1000, so no query here is cut off by a
        // smaller default limit.
        async Task<IReadOnlyList<DtoEventoAuditoriaSeguridad>> Eventos(DtoFiltroAuditoriaSeguridad f) =>
            await auditoria.ObtenerEventosSeguridadAsync(f with { Limite = 1000 });

        var todos = await Eventos(new DtoFiltroAuditoriaSeguridad { Accion = "todos" });
        // The log comes back newest first, so reversing it gives time order: administrator login,
        // the cashier's login, then the administrator's PIN check. The failed login has its own
        // action and isn't included.
        Assert.Equal(new[] { admin.UsuarioId, ana.UsuarioId, admin.UsuarioId },
            todos.Where(e => e.Accion == ConstantesAuditoria.Login || e.Accion == "caja.retiro_autorizado").Select(e => e.UsuarioId).Reverse());
        // Checks each adjacent pair: no event is newer than the one listed before it.
        Assert.True(todos.Zip(todos.Skip(1)).All(par => par.First.OcurridoEn >= par.Second.OcurridoEn));

        var fallidos = await Eventos(new DtoFiltroAuditoriaSeguridad { Accion = ConstantesAuditoria.LoginFallido });
        Assert.Equal(ana.UsuarioId, Assert.Single(fallidos).UsuarioId);
        var deAna = await Eventos(new DtoFiltroAuditoriaSeguridad { UsuarioId = ana.UsuarioId });
        // Newest first again, so the successful login comes before the failed one that happened
        // earlier.
        Assert.Equal(new[] { ConstantesAuditoria.Login, ConstantesAuditoria.LoginFallido }, deAna.Select(e => e.Accion));
        Assert.All(deAna, e => Assert.Equal("ana", e.UsuarioNombre));
        // Upper-case search text finds the lower-case action, so the text search ignores case.
        var porTexto = await Eventos(new DtoFiltroAuditoriaSeguridad { TextoBusqueda = "RETIRO_AUTORIZADO" });
        Assert.Equal(admin.UsuarioId, Assert.Single(porTexto).UsuarioId);
        // A start date one day ahead leaves no events.
        Assert.Empty(await Eventos(new DtoFiltroAuditoriaSeguridad { FechaInicioUtc = DateTime.UtcNow.AddDays(1) }));
        // A window from one hour ago to one hour ahead holds every event of this test, so its
        // count equals the unfiltered count.
        Assert.Equal(todos.Count, (await Eventos(new DtoFiltroAuditoriaSeguridad
        {
            FechaInicioUtc = DateTime.UtcNow.AddHours(-1), FechaFinUtc = DateTime.UtcNow.AddHours(1)
        })).Count);
    }
}
