/*
 * Tests a partial return of a cash ticket. A second admin user with a PIN is added, three units of
 * cheese are sold, and one is returned. The same request fails without the PIN and succeeds with
 * it. The test then checks the refund, the stored record, the stock, the shift's cash outflow and
 * the quantity already returned. Requests above the remaining quantity are refused and leave stock
 * untouched.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasDevolucionVenta
{
    [Fact]
    public async Task DevolverParteDeUnTicketRegresaStockYSacaEfectivo()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        // The PIN hash stored here is what the "9876" passed to ProcessarDevolucionAsync is
        // checked against.
        await p.Obtener<IRepositorioUsuario>().GuardarUsuarioAsync(new Usuario
        {
            NegocioId = sesion.NegocioId, Nombre = "Supervisor", Username = "supervisor", Rol = "admin",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("Clave123!", 10), PinHash = BCrypt.Net.BCrypt.HashPassword("9876", 10)
        });
        var queso = await PruebasVenta.ProductoAsync(p, "Queso panela", "7505000000014", 45m, 10m);
        // Sells 3 units at 45 (135) paid with 200 in cash.
        var venta = (await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([PruebasVenta.Partida(queso, 3)], "efectivo", 200m))).Datos!;
        var devoluciones = p.Obtener<IServicioDevolucionVenta>();

        var consulta = await devoluciones.ConsultarTicketParaDevolucionAsync(venta.Folio);
        Assert.True(consulta.IsExito, consulta.Mensaje);
        var partida = Assert.Single(consulta.Datos!.Partidas);
        Assert.Equal((3m, 0m), (partida.CantidadComprada, partida.CantidadPreviamenteDevuelta));

        var solicitud = new DtoSolicitudDevolucionVenta(venta.TicketId, sesion.NegocioId, sesion.SucursalId, sesion.CajaId, sesion.UsuarioId,
            "Producto caducado", [new DtoItemSolicitudDevolucion(partida.DetalleTicketId, queso.ProductoId, 1m)]);
        // The same request without a PIN is refused.
        Assert.False((await devoluciones.ProcesarDevolucionAsync(solicitud)).IsExito);
        var devolucion = await devoluciones.ProcesarDevolucionAsync(solicitud, "9876");
        Assert.True(devolucion.IsExito, devolucion.Mensaje);
        // 1 unit × 45 = 45 refunded.
        Assert.Equal((venta.Folio, 45m), (devolucion.Datos!.TicketFolio, devolucion.Datos.TotalReembolsado));

        var guardada = (await devoluciones.ObtenerDevolucionPorFolioAsync(devolucion.Datos.FolioDevolucion)).Datos!;
        // The stored TotalReembolsado is 4500, in cents (45 × 100), while the result above reports
        // 45.
        Assert.Equal((venta.TicketId, 4500, "Producto caducado"), (guardada.TicketId, guardada.TotalReembolsado, guardada.Motivo));
        // 10 given to ProductoAsync, minus 3 sold, plus 1 returned, gives 8.
        Assert.Equal(8m, (await p.Obtener<IServicioInventario>().ObtenerStockProductoAsync(queso.ProductoId)).Datos!.Cantidad);
        var resumen = (await p.Obtener<IServicioCaja>().ObtenerResumenTurnoActualAsync()).Datos!;
        // The 45 refunded in cash shows up as the shift's outgoing money.
        Assert.Equal(45m, resumen.TotalSalidas);
        // One unit is now recorded as returned, so 2 remain returnable.
        Assert.Equal(1m, Assert.Single((await devoluciones.ConsultarTicketParaDevolucionAsync(venta.Folio)).Datos!.Partidas).CantidadPreviamenteDevuelta);
        // No se devuelve más de lo que queda.
        Assert.False((await devoluciones.ProcesarDevolucionAsync(solicitud with { Partidas = [new DtoItemSolicitudDevolucion(partida.DetalleTicketId, queso.ProductoId, 3m)] }, "9876")).IsExito);
        // La misma partida dos veces, cada una dentro de lo que queda pero juntas por encima, tampoco.
        Assert.False((await devoluciones.ProcesarDevolucionAsync(solicitud with { Partidas = [new DtoItemSolicitudDevolucion(partida.DetalleTicketId, queso.ProductoId, 2m), new DtoItemSolicitudDevolucion(partida.DetalleTicketId, queso.ProductoId, 2m)] }, "9876")).IsExito);
        // Stock is still 8, so the refused requests moved no inventory.
        Assert.Equal(8m, (await p.Obtener<IServicioInventario>().ObtenerStockProductoAsync(queso.ProductoId)).Datos!.Cantidad);
    }
}
