/*
 * Tests returnable containers. A container product and a returnable water product are created,
 * with the water linked to the container. A sale charges a deposit line for the container, and a
 * loan voucher is registered from that line. Returning the voucher marks it "devuelto" and adds to
 * the shift summary, and a second return is refused. A second voucher whose deadline is moved into
 * the past by SQL is settled as "vendido".
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasEnvases
{
    [Fact]
    public async Task PrestarEnvaseEnUnaVentaDevolverloYLiquidarElValeVencido()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var catalogo = p.Obtener<IServicioCatalogo>();
        var inventario = p.Obtener<IServicioInventario>();
        var envaseId = (await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Envase garrafón", CodigoBarras = "7506000000013", PrecioVenta = 50m, EsEnvase = true })).Datos!;
        // EsRetornable plus EnvaseProductoId ties the water to the container product created just
        // above.
        var aguaId = (await catalogo.GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Agua garrafón 20L", CodigoBarras = "7506000000020", PrecioVenta = 40m, EsRetornable = true, EnvaseProductoId = envaseId })).Datos!;
        foreach (var id in new[] { envaseId, aguaId })
            Assert.True((await inventario.RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = id, Cantidad = 10m, EsConteoFisico = true })).IsExito);
        var envase = (await catalogo.ObtenerProductoPorIdAsync(envaseId)).Datos!;
        var agua = (await catalogo.ObtenerProductoPorIdAsync(aguaId)).Datos!;
        Assert.Equal((true, envaseId), (agua.EsRetornable, agua.EnvaseProductoId));
        var envases = p.Obtener<IServicioEnvases>();

        // Venta con depósito de garantía por el envase y el vale que el cobro registra después.
        async Task<PrestamoEnvase> VenderConValeAsync()
        {
            var deposito = PruebasVenta.Partida(envase, 2);
            // These two flags turn the container line into a deposit and tie it to the water it
            // was lent with.
            deposito.EsDepositoGarantia = true;
            deposito.ProductoRetornableOrigenId = agua.ProductoId;
            var venta = (await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([PruebasVenta.Partida(agua, 2), deposito], "efectivo", 200m))).Datos!;
            var vale = await envases.RegistrarPrestamoAsync(new DtoRegistrarPrestamoEnvase(sesion.NegocioId, sesion.SucursalId, sesion.CajaId, sesion.UsuarioId, venta.TicketId,
                await envases.ObtenerDiasVigenciaConfiguradosAsync(sesion.NegocioId),
                venta.Partidas.Where(x => x.EsDepositoGarantia).Select(x => new DtoPartidaPrestamoEnvase(x.ProductoId, x.ProductoRetornableOrigenId, x.Nombre, x.Cantidad, (int)(x.PrecioUnitario * 100))).ToList()));
            Assert.True(vale.IsExito, vale.Mensaje);
            return vale.Datos!;
        }

        var prestamo = await VenderConValeAsync();
        var consulta = (await envases.ConsultarValePorFolioAsync(prestamo.FolioVale, sesion.SucursalId)).Datos!;
        // 2 containers × 50 = 100 in deposit. DiasVigencia is 7, read from the configuration.
        Assert.Equal((2m, 100m, 7, "pendiente"), (consulta.CantidadTotal, consulta.ImporteTotalGarantia, consulta.DiasVigencia, consulta.Estado));
        Assert.False(string.IsNullOrEmpty(consulta.FolioTicket));

        var devuelto = await envases.ProcesarDevolucionAsync(new DtoDevolucionEnvase { FolioVale = prestamo.FolioVale, SucursalId = sesion.SucursalId, CajaId = sesion.CajaId, UsuarioId = sesion.UsuarioId });
        Assert.True(devuelto.IsExito, devuelto.Mensaje);
        Assert.Equal("devuelto", (await envases.ConsultarValePorFolioAsync(prestamo.FolioVale, sesion.SucursalId)).Datos!.Estado);
        var resumen = (await p.Obtener<IServicioCaja>().ObtenerResumenTurnoActualAsync()).Datos!;
        Assert.Equal((1, 100m), (resumen.EnvasesDevueltosConteo, resumen.EnvasesDevueltosMonto));
        // Returning the same voucher again is refused.
        Assert.False((await envases.ProcesarDevolucionAsync(new DtoDevolucionEnvase { FolioVale = prestamo.FolioVale, SucursalId = sesion.SucursalId, CajaId = sesion.CajaId })).IsExito);

        // Un segundo vale cuya fecha límite ya pasó queda liquidado como vendido.
        var vencido = await VenderConValeAsync();
        // Direct SQL sets the deadline to one day ago in UTC, so the voucher counts as expired
        // without waiting.
        await using (var conexion = await p.Obtener<IConexionBD>().AbrirConexionAsync())
            await conexion.ExecuteAsync("UPDATE envases_prestamos SET fecha_limite = @limite WHERE prestamo_id = @id;", new { limite = DateTime.UtcNow.AddDays(-1), id = vencido.PrestamoId });
        var liquidados = await envases.LiquidarValesVencidosAsync(sesion.SucursalId, sesion.UsuarioId);
        Assert.True(liquidados.IsExito, liquidados.Mensaje);
        // Only 1 is settled: the first voucher is already returned and its deadline is still
        // ahead.
        Assert.Equal(1, liquidados.Datos);
        Assert.Equal("vendido", (await envases.ConsultarValePorFolioAsync(vencido.FolioVale, sesion.SucursalId)).Datos!.Estado);
    }
}
