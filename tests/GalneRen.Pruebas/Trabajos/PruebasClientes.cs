/*
 * Exercises customer credit end to end. A customer is created with a limit of 1000, and duplicates
 * of its name, RFC or phone are refused. A credit sale of 300 raises the balance, and a cash
 * payment of 100 lowers it to 200. A payment larger than what is owed is refused. The account
 * statement, portfolio summary and balance filter are then checked against those figures.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasClientes
{
    [Fact]
    public async Task ClienteConCreditoVentaAbonoEstadoDeCuentaYCartera()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 200m);
        var clientes = p.Obtener<IServicioCliente>();
        var alta = await clientes.GuardarClienteAsync(new DtoGuardarCliente { Nombre = "Juan Pérez", Rfc = "PEJJ800101AB1", Telefono = "5550001111", LimiteCredito = 1000m });
        Assert.True(alta.IsExito, alta.Mensaje);
        var id = alta.Datos!;
        // Each of these three saves repeats one field of the existing customer (name, RFC, phone)
        // and each is refused.
        Assert.False((await clientes.GuardarClienteAsync(new DtoGuardarCliente { Nombre = "Juan Pérez" })).IsExito);
        Assert.False((await clientes.GuardarClienteAsync(new DtoGuardarCliente { Nombre = "J. Pérez", Rfc = "PEJJ800101AB1" })).IsExito);
        Assert.False((await clientes.GuardarClienteAsync(new DtoGuardarCliente { Nombre = "Juanito", Telefono = "5550001111" })).IsExito);
        // 500 fits within the 1000 limit and Datos is true; 1500 exceeds it and the call itself
        // fails.
        Assert.True((await clientes.ValidarCreditoDisponibleAsync(id, 500m)).Datos);
        Assert.False((await clientes.ValidarCreditoDisponibleAsync(id, 1500m)).IsExito);

        // Venta a crédito de 300
        var producto = (await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto { Nombre = "Despensa básica", PrecioVenta = 300m, PoliticaStock = 2 })).Datos!;
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(new DtoCobroVenta
        {
            Items = [new DtoItemTicket { ProductoId = producto, Nombre = "Despensa básica", Cantidad = 1m, PrecioUnitario = 300m, PrecioMenudeo = 300m }],
            Subtotal = 300m, Total = 300m, FormaPagoPrincipal = FormaPago.Credito, ClienteId = id, ClienteNombre = "Juan Pérez"
        });
        Assert.True(venta.IsExito, venta.Mensaje);
        Assert.Equal(300m, (await clientes.ObtenerClienteAsync(id)).Datos!.SaldoActual);
        // The balance of 300 plus 800 makes 1100, above the 1000 limit, so the check fails.
        Assert.False((await clientes.ValidarCreditoDisponibleAsync(id, 800m)).IsExito);

        var abono = await clientes.RegistrarAbonoAsync(new DtoRegistrarAbono { ClienteId = id, Monto = 100m, FormaPago = FormaPago.Efectivo, Nota = "Abono semanal" });
        Assert.True(abono.IsExito, abono.Mensaje);
        // SaldoAnterior is 300 and SaldoPendiente is 300 - 100 = 200.
        Assert.Equal((300m, 200m), (abono.Datos!.SaldoAnterior, abono.Datos.SaldoPendiente));
        Assert.Equal(200m, (await clientes.ObtenerClienteAsync(id)).Datos!.SaldoActual);
        // 500 is more than the 200 still owed, so the payment is refused.
        Assert.False((await clientes.RegistrarAbonoAsync(new DtoRegistrarAbono { ClienteId = id, Monto = 500m, FormaPago = FormaPago.Efectivo })).IsExito);

        var estado = (await clientes.ObtenerEstadoCuentaAsync(id)).Datos!.ToList();
        // Order() sorts the (Cargo, Abono) pairs so the check does not depend on statement order:
        // the payment (0, 100) comes before the charge (300, 0).
        Assert.Equal([(0m, 100m), (300m, 0m)], estado.Select(m => (m.Cargo, m.Abono)).Order());
        // The first movement as returned carries the current balance of 200.
        Assert.Equal(200m, estado.First().Saldo);
        var cartera = (await clientes.ObtenerResumenCarteraAsync()).Datos!;
        // One customer, one with a balance, 200 receivable and the 1000 limit granted.
        Assert.Equal((1, 1, 200m, 1000m), (cartera.TotalClientes, cartera.ClientesConSaldo, cartera.TotalCarteraPorCobrar, cartera.TotalLimiteCreditoOtorgado));
        Assert.Contains((await clientes.ListarClientesAsync(soloConSaldo: true)).Datos!, c => c.ClienteId == id);
    }
}
