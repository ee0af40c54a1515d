/*
 * Records one sale, then walks the ticket history, the reprint view and a cancellation that needs
 * a supervisor PIN. Two extra users with different roles and PINs are created first, so the
 * cancellation attempts can show which PIN is accepted. The final checks confirm that the history
 * records who authorised the cancellation and that the sold stock comes back.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasHistorialTickets
{
    [Fact]
    public async Task HistorialReimpresionYCancelacionConPinDeSupervisor()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        // An inventory-role user with PIN 5555; it shows that a non-admin PIN is refused.
        await p.Obtener<IRepositorioUsuario>().GuardarUsuarioAsync(new Usuario
        {
            NegocioId = sesion.NegocioId, Nombre = "almacen", Username = "almacen", Rol = "inventarista",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("Clave123!", 10), PinHash = BCrypt.Net.BCrypt.HashPassword("5555", 10)
        });
        // An admin whose PIN 7777 authorises the cancellation; its Nombre is what the history
        // later shows as the canceller.
        await p.Obtener<IRepositorioUsuario>().GuardarUsuarioAsync(new Usuario
        {
            NegocioId = sesion.NegocioId, Nombre = "Gerente", Username = "gerente", Rol = "admin",
            PasswordHash = BCrypt.Net.BCrypt.HashPassword("Clave123!", 10), PinHash = BCrypt.Net.BCrypt.HashPassword("7777", 10)
        });
        var leche = await PruebasVenta.ProductoAsync(p, "Leche 1L", "7504000000015", 28m, 10m);
        var ventas = p.Obtener<IServicioVenta>();
        // The helper product starts with 10 units at 28; two sold gives 56, paid with 60.
        var venta = (await ventas.ProcesarVentaAsync(PruebasVenta.Cobro([PruebasVenta.Partida(leche, 2)], "efectivo", 60m))).Datos!;

        var historial = (await ventas.ObtenerHistorialVentasAsync()).Datos!;
        var fila = Assert.Single(historial);
        Assert.Equal((venta.Folio, 56m, false), (fila.Folio, fila.Total, fila.EstaCancelado));
        var reimpresion = (await ventas.ConsultarTicketAsync(fila.TicketId)).Datos!;
        // The change is 60 − 56 = 4.
        Assert.Equal((venta.Folio, 56m, 60m, 4m), (reimpresion.Folio, reimpresion.Total, reimpresion.MontoRecibido, reimpresion.Cambio));
        // The `is var r` pattern always matches, so this only unpacks the single line item.
        Assert.Equal((leche.ProductoId, 2m), Assert.Single(reimpresion.Partidas) is var r ? (r.ProductoId, r.Cantidad) : default);

        // La sesión no cancela sin PIN; el PIN de un inventarista no autoriza, ni el del usuario que crea la activación
        // (que se lee como cajero); el de un administrador sí.
        Assert.False((await ventas.CancelarVentaAsync(venta.TicketId, "Cliente se arrepintió", null, true)).IsExito);
        Assert.False((await ventas.CancelarVentaAsync(venta.TicketId, "Cliente se arrepintió", "5555", true)).IsExito);
        Assert.False((await ventas.CancelarVentaAsync(venta.TicketId, "Cliente se arrepintió", "1234", true)).IsExito);
        var cancelada = await ventas.CancelarVentaAsync(venta.TicketId, "Cliente se arrepintió", "7777", true);
        Assert.True(cancelada.IsExito, cancelada.Mensaje);

        fila = Assert.Single((await ventas.ObtenerHistorialVentasAsync()).Datos!);
        Assert.Equal((true, "Gerente", "Cliente se arrepintió"), (fila.EstaCancelado, fila.CanceladoPorNombre, fila.MotivoCancelacion));
        Assert.True((await ventas.ConsultarTicketAsync(venta.TicketId)).Datos!.EstaCancelado);
        // Stock was 10, the sale took 2, and the cancellation put them back.
        Assert.Equal(10m, (await p.Obtener<IServicioInventario>().ObtenerStockProductoAsync(leche.ProductoId)).Datos!.Cantidad);
    }
}
