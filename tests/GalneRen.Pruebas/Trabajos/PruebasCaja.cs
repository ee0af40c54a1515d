/*
 * Runs the till-shift tasks through the cash service on an activated program: opening a shift,
 * cash movements, partial and final cuts with a blind count, cut history, reprinting and
 * correcting a count. Money moves in sequence: the opening float, then sales, entries and exits,
 * give the expected cash each cut is compared with. The logged-in user decides what a cut allows,
 * so the third test switches users on the same till.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasCaja
{
    [Fact]
    public async Task AbrirTurnoYRechazarUnSegundoEnLaMismaCaja()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p);
        var caja = p.Obtener<IServicioCaja>();

        // Opens with a 500 float for the session's till and user.
        var abierto = await caja.AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 500m });
        Assert.True(abierto.IsExito, abierto.Mensaje);
        var turno = (await caja.ObtenerTurnoActivoAsync()).Datos!;
        // The shift stores its float in cents: 500 is kept as 50000.
        Assert.Equal((abierto.Datos, sesion.CajaId, sesion.UsuarioId, 50000), (turno.TurnoId, turno.CajaId, turno.UsuarioId, turno.FondoInicial));

        // A second opening on the same till is refused while the first shift is open, and the
        // active shift stays the first one.
        var segundo = await caja.AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 100m });
        Assert.False(segundo.IsExito);
        Assert.Equal(abierto.Datos, (await caja.ObtenerTurnoActivoAsync()).Datos!.TurnoId);
    }

    [Fact]
    public async Task EntradaYSalidaDeEfectivoEnElResumenDelTurno()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var caja = p.Obtener<IServicioCaja>();

        var entrada = await caja.RegistrarMovimientoAsync(new DtoMovimientoCaja { Tipo = "entrada", Monto = 200m, Concepto = "Cambio extra" });
        Assert.True(entrada.IsExito, entrada.Mensaje);
        var salida = await caja.RegistrarMovimientoAsync(new DtoMovimientoCaja { Tipo = "salida", Monto = 150.50m, Concepto = "Pago a proveedor" });
        Assert.True(salida.IsExito, salida.Mensaje);

        var resumen = await caja.ObtenerResumenTurnoActualAsync();
        Assert.True(resumen.IsExito, resumen.Mensaje);
        // Expected cash in the drawer is float plus entries minus exits: 500 + 200 − 150.50 =
        // 549.50.
        Assert.Equal((500m, 200m, 150.50m, 549.50m),
            (resumen.Datos!.FondoInicial, resumen.Datos.TotalEntradas, resumen.Datos.TotalSalidas, resumen.Datos.EfectivoEsperadoEnCajon));
        var kardex = (await caja.ObtenerKardexTurnoAsync()).Datos!;
        Assert.Contains(kardex, m => m.Concepto == "Pago a proveedor");
    }

    [Fact]
    public async Task CortesXyZConArqueoCiegoHistorialReimpresionYRectificacion()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var cajero = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        // A second user with admin role and known password and PIN, to authorize and make cuts the
        // activation's user can't.
        await p.Obtener<IRepositorioUsuario>().GuardarUsuarioAsync(new Usuario
        {
            NegocioId = cajero.NegocioId, Nombre = "Supervisor", Username = "supervisor", Rol = "admin",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("Clave123!", 10), PinHash = BCrypt.Net.BCrypt.HashPassword("9876", 10)
        });
        var caja = p.Obtener<IServicioCaja>();
        var auth = p.Obtener<IServicioAuth>();
        var leche = await PruebasVenta.ProductoAsync(p, "Leche 1L", "7507000000012", 28m, 10m);
        // Two litres at 28 each make a cash sale of 56, paid with 100.
        Assert.True((await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([PruebasVenta.Partida(leche, 2)], "efectivo", 100m))).IsExito);
        await caja.RegistrarMovimientoAsync(new DtoMovimientoCaja { Tipo = "entrada", Monto = 100m, Concepto = "Cambio" });
        await caja.RegistrarMovimientoAsync(new DtoMovimientoCaja { Tipo = "salida", Monto = 50m, Concepto = "Garrafones" });
        // The shift in use, which every cut and correction below refers to.
        var turnoId = (await caja.ObtenerTurnoActivoAsync()).Datos!.TurnoId;

        // El administrador de la activación guarda como rol un texto oculto y entra con permisos de cajero: corte a ciegas, sin corte X.
        Assert.True((await caja.EsCorteCiegasActivadoAsync()).Datos);
        // For a user with cashier permissions the blind count is on and a partial cut is refused.
        Assert.False((await caja.RealizarCorteAsync(new DtoRealizarCorte { TurnoId = turnoId, Tipo = "parcial", EfectivoDeclarado = 606m })).IsExito);

        // Corte X del supervisor en la misma caja.
        Assert.True((await auth.IniciarSesionConPasswordAsync("supervisor", "Clave123!", cajero.CajaId)).IsExito);
        Assert.False((await caja.EsCorteCiegasActivadoAsync()).Datos);
        var x = await caja.RealizarCorteAsync(new DtoRealizarCorte { TurnoId = turnoId, Tipo = "parcial", EfectivoDeclarado = 606m });
        Assert.True(x.IsExito, x.Mensaje);
        // Expected cash is 500 float + 56 sales + 100 entry − 50 exit = 606; a declared 606 leaves
        // a difference of 0.
        Assert.Equal((56m, 100m, 50m, 606m, 0m), (x.Datos!.VentasEfectivo, x.Datos.TotalEntradas, x.Datos.TotalSalidas, x.Datos.EfectivoEsperado, x.Datos.Diferencia));
        // A partial cut leaves the shift open.
        Assert.NotNull((await caja.ObtenerTurnoActivoAsync()).Datos);

        // Corte Z del cajero con la autorización del supervisor; faltan 10 pesos.
        Assert.True((await auth.IniciarSesionConPasswordAsync("admin", "Admin123!", cajero.CajaId)).IsExito);
        // A final cut without a supervisor's authorization is refused.
        Assert.False((await caja.RealizarCorteAsync(new DtoRealizarCorte { TurnoId = turnoId, Tipo = "final", EfectivoDeclarado = 596m })).IsExito);
        // Validating credentials returns the supervisor's user id without changing the logged-in
        // user.
        var supervisor = (await auth.ValidarCredencialesAsync("supervisor", "Clave123!")).Datos!;
        var z = await caja.RealizarCorteAsync(new DtoRealizarCorte { TurnoId = turnoId, Tipo = "final", EfectivoDeclarado = 596m, AutorizadoPorUsuarioId = supervisor.UsuarioId });
        Assert.True(z.IsExito, z.Mensaje);
        // The difference is declared minus expected: 596 − 606 = −10.
        Assert.Equal((606m, 596m, -10m), (z.Datos!.EfectivoEsperado, z.Datos.EfectivoDeclarado, z.Datos.Diferencia));
        // A final cut closes the shift, so no shift is active any more.
        Assert.Null((await caja.ObtenerTurnoActivoAsync()).Datos);

        var historial = (await caja.ObtenerHistorialCortesAsync(cajero.CajaId)).Datos!.ToList();
        // Sorted by closing time, newest first, the final cut comes before the partial one.
        Assert.Equal(["final", "parcial"], historial.OrderByDescending(c => c.CerradoEn).Select(c => c.Tipo));
        var reimpresion = (await caja.ObtenerCorteParaReimpresionAsync(z.Datos.CorteId)).Datos!;
        Assert.Equal((z.Datos.Folio, 606m, 596m, -10m, 50m), (reimpresion.Folio, reimpresion.EfectivoEsperado, reimpresion.EfectivoDeclarado, reimpresion.Diferencia, reimpresion.TotalSalidas));

        // Rectificar el arqueo lo hace el supervisor: aparecieron los 10 pesos.
        var rectificacion = new DtoRectificarCorte { CorteId = z.Datos.CorteId, EfectivoRectificado = 606m, Motivo = "Billete bajo la gaveta" };
        // The cashier is logged in here, so the correction is refused.
        Assert.False((await caja.RectificarArqueoCorteAsync(rectificacion)).IsExito);
        Assert.True((await auth.IniciarSesionConPasswordAsync("supervisor", "Clave123!", cajero.CajaId)).IsExito);
        var rectificado = await caja.RectificarArqueoCorteAsync(rectificacion);
        Assert.True(rectificado.IsExito, rectificado.Mensaje);
        var corte = (await caja.ObtenerHistorialCortesAsync(cajero.CajaId)).Datos!.Single(c => c.CorteId == z.Datos.CorteId);
        // Correcting the count to 606 brings the difference to 0 and keeps the reason and the
        // supervisor's name.
        Assert.Equal((606m, 0m, "Billete bajo la gaveta", "Supervisor"), (corte.EfectivoRectificado, corte.DiferenciaRectificada, corte.MotivoRectificacion, corte.RectificadoPorNombre));
    }
}
