/*
 * Tests the attendance service against RelojAnvizGc150, an in-process stub of the clock that
 * listens on its own host and port. The first test configures the device and reads its status. It
 * then downloads users and punches, links clock user 7 to the logged-in account and syncs the
 * punches into the database twice. It finishes by building the attendance report both from the
 * database and in memory. The second test checks that a zero tolerance survives a save and a read.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;
using GalneRen.Stubs.AnvizGc150;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasChecador
{
    [Fact]
    public async Task ElChecadorSeConfiguraSeDescarganUsuariosYMarcajesYSaleElReporteDeAsistencia()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        // The stub's communication password matches the Password saved in the configuration below.
        await using var reloj = new RelojAnvizGc150(contrasenaComunicacion: "13579");
        reloj.AgregarUsuario(new UsuarioAnviz(7, "Luis", Huella1: true));
        reloj.AgregarUsuario(new UsuarioAnviz(8, "Rosa", Tarjeta: 4401));
        var lunes = new DateTime(2026, 3, 2);
        // Luis (7) punches at 09:25 and 17:25; Rosa (8) only at 08:55.
        reloj.AgregarMarcaje(new MarcajeAnviz(7, lunes.AddHours(9).AddMinutes(25)));
        reloj.AgregarMarcaje(new MarcajeAnviz(7, lunes.AddHours(17).AddMinutes(25), Estado: 1));
        reloj.AgregarMarcaje(new MarcajeAnviz(8, lunes.AddHours(8).AddMinutes(55), Verificacion: 8));
        var asistencia = p.Obtener<IServicioControlAsistencia>();

        // Ip and Puerto are taken from the stub, so later calls reach it.
        var guardada = await asistencia.GuardarConfiguracionChecadorAsync(new DtoDispositivoChecador
        {
            Ip = reloj.Host, Puerto = reloj.Puerto, Password = "13579", HoraEntradaEsperada = "09:00", ToleranciaMinutos = 10, Activo = true
        });
        Assert.True(guardada.IsExito, guardada.Mensaje);
        var config = (await asistencia.ObtenerConfiguracionChecadorAsync()).Datos!;
        Assert.Equal((reloj.Host, reloj.Puerto, "09:00"), (config.Ip, config.Puerto, config.HoraEntradaEsperada));

        var estado = await asistencia.ProbarConexionAsync();
        Assert.True(estado.IsExito, estado.Mensaje);
        // TotalUsuarios is 2 because two users were added to the stub.
        Assert.Equal((2, reloj.NumeroSerie), (estado.Datos!.TotalUsuarios, estado.Datos.Serie));
        var usuarios = (await asistencia.DescargarUsuariosDispositivoAsync()).Datos!;
        // Order() sorts the names, so the check does not depend on the order the device returns
        // them in.
        Assert.Equal(new[] { "Luis", "Rosa" }, usuarios.Select(u => u.Nombre).Order());

        // Luis is linked to his GalneRen account; his punches carry it.
        Assert.True((await asistencia.VincularEmpleadoAsync(sesion.UsuarioId, 7)).IsExito);
        var marcajes = await asistencia.DescargarMarcajesDispositivoAsync();
        Assert.True(marcajes.IsExito, marcajes.Mensaje);
        // 3 punches in all. The link was made before this download, so each of user 7's punches
        // carries sesion.UsuarioId.
        Assert.Equal(3, marcajes.Datos!.Count);
        Assert.All(marcajes.Datos.Where(m => m.ChecadorUserId == 7), m => Assert.Equal(sesion.UsuarioId, m.EmpleadoId));
        Assert.NotNull((await asistencia.ObtenerConfiguracionChecadorAsync()).Datos!.UltimaSincronizacionUtc);

        // Sincronizar guarda los marcajes en la base sin repetirlos; de ahí leen los marcajes crudos y el reporte guardado.
        Assert.Equal(3, (await asistencia.SincronizarChecadorAsync()).Datos);
        // The second sync stores 0 new punches; rows already saved are not inserted again.
        var repetida = await asistencia.SincronizarChecadorAsync();
        Assert.True(repetida.IsExito && repetida.Datos == 0, repetida.Mensaje);
        Assert.Equal(3, (await asistencia.ObtenerMarcajesCrudosAsync(lunes, lunes)).Datos!.Count);
        // Uses the same day range, tolerance of 10 and 09:00 entry time as the in-memory report
        // below.
        var reporteBd = (await asistencia.ObtenerReporteAsistenciasAsync(lunes, lunes, null, 10, TimeSpan.FromHours(9))).Datos!;
        // 09:25 to 17:25 gives 8.0 hours. Lateness is 25 minutes, counted from 09:00 and not from
        // 09:10, even though the tolerance is 10.
        Assert.Equal((8.0, 25), reporteBd.Single(d => d.EmpleadoId == sesion.UsuarioId) is var l ? (l.TotalHorasLaboradas, l.MinutosRetardo) : default);

        // The attendance screen's report: hours between first and last punch, lateness past 09:00 + 10 min.
        var reporte = asistencia.GenerarReporteEnMemoria(marcajes.Datos, lunes, lunes, null, 10, TimeSpan.FromHours(9));
        var luis = reporte.Single(d => d.EmpleadoId == sesion.UsuarioId);
        // Luis has 2 punches; the hours and lateness match the database report.
        Assert.Equal((8.0, 2, 25), (luis.TotalHorasLaboradas, luis.CantidadMarcajes, luis.MinutosRetardo));
        Assert.True(luis.EsRetardo);
        // Rosa is not linked, so her row uses the id "U8" built from her clock user number. Her
        // 08:55 punch is before 09:00, so it is not late.
        Assert.False(reporte.Single(d => d.EmpleadoId == "U8").EsRetardo);
    }

    [Fact]
    public async Task UnaToleranciaDeCeroMinutosSeGuardaYSeLeeComoCero()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p);
        var asistencia = p.Obtener<IServicioControlAsistencia>();

        var guardada = await asistencia.GuardarConfiguracionChecadorAsync(new DtoDispositivoChecador
        {
            Ip = "127.0.0.1", Puerto = 5010, HoraEntradaEsperada = "09:00", ToleranciaMinutos = 0, Activo = true
        });
        Assert.True(guardada.IsExito, guardada.Mensaje);
        Assert.Equal(0, (await asistencia.ObtenerConfiguracionChecadorAsync()).Datos!.ToleranciaMinutos);
    }
}
