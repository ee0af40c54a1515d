using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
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

        var abierto = await caja.AbrirTurnoAsync(new DtoAperturaTurno { FondoInicial = 500m });
        Assert.True(abierto.IsExito, abierto.Mensaje);
        var turno = (await caja.ObtenerTurnoActivoAsync()).Datos!;
        Assert.Equal((abierto.Datos, sesion.CajaId, sesion.UsuarioId, 50000), (turno.TurnoId, turno.CajaId, turno.UsuarioId, turno.FondoInicial));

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
        Assert.Equal((500m, 200m, 150.50m, 549.50m),
            (resumen.Datos!.FondoInicial, resumen.Datos.TotalEntradas, resumen.Datos.TotalSalidas, resumen.Datos.EfectivoEsperadoEnCajon));
        var kardex = (await caja.ObtenerKardexTurnoAsync()).Datos!;
        Assert.Contains(kardex, m => m.Concepto == "Pago a proveedor");
    }
}
