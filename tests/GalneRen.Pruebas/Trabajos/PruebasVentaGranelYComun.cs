/*
 * Exercises selling a weighed bulk item and a free-form common item on one ticket. The weight
 * comes from a simulated scale, chosen through the till's peripheral settings. The reading must
 * match what the scale publishes on its weight stream. The test then checks the line amounts in
 * cents and the bulk stock left after the sale.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasVentaGranelYComun
{
    [Fact]
    public async Task VenderArticuloPesadoYArticuloComun()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        var sesion = await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        // A bulk product sold by the kilo at 180, starting from a physical count of 5 kg.
        var alta = await p.Obtener<IServicioCatalogo>().GuardarProductoAsync(new DtoGuardarProducto
        {
            Nombre = "Jamón de pierna", CodigoBarras = "2000001", Unidad = "kg", EsGranel = true, PrecioVenta = 180m, PrecioCosto = 100m, PoliticaStock = 1
        });
        Assert.True(alta.IsExito, alta.Mensaje);
        Assert.True((await p.Obtener<IServicioInventario>().RegistrarAjusteAsync(new DtoAjusteStock { ProductoId = alta.Datos!, Cantidad = 5m, EsConteoFisico = true })).IsExito);
        var jamon = (await p.Obtener<IServicioCatalogo>().ObtenerProductoPorIdAsync(alta.Datos!)).Datos!;
        Assert.True(jamon.EsGranel);

        // Báscula del tipo simulador guardada en los ajustes de periféricos de la caja y leída como la lee el cobro. Las claves
        // de esos ajustes son textos ocultos; el tipo leído es el simulador porque es el tipo predeterminado.
        var config = new ConfiguracionPerifericos();
        config.Bascula.Tipo = TipoBascula.Simulador;
        Assert.True((await p.Obtener<IServicioConfiguracionPerifericos>().GuardarConfiguracionAsync(sesion.NegocioId, config, sesion.CajaId)).IsExito);
        var bascula = p.Obtener<IServicioBascula>();
        // Starts at −1 so the assertion proves the stream really published a value.
        decimal publicado = -1m;
        // Records each weight the scale publishes; disposing the subscription stops recording at
        // the end of the test.
        using var suscripcion = bascula.FlujoPeso.Subscribe(kg => publicado = kg);
        bascula.PesoSimulado = 0.75m;
        var lectura = await bascula.LeerPesoAsync();
        Assert.True(lectura.IsExito, lectura.Mensaje);
        var peso = lectura.Datos;
        // The read and the published value are both the simulated 0.75 kg.
        Assert.Equal((0.75m, 0.75m), (peso, publicado));

        // The weight becomes the line quantity: 0.75 kg × 180 = 135.
        var pesado = PruebasVenta.Partida(jamon, peso);
        // A common item with an id not taken from the catalog and a stock of −1, marked as a
        // common and service line: 2 × 25 = 50.
        var comun = new DtoItemTicket { ProductoId = "prod_comun", Nombre = "Bolsa de hielo", CodigoBarras = "0", Cantidad = 2, PrecioUnitario = 25m, EsComun = true, EsServicio = true, StockDisponible = -1 };
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([pesado, comun], "efectivo", 200m));
        Assert.True(venta.IsExito, venta.Mensaje + venta.DetalleTecnico);
        // 135 + 50 = 185; paying 200 cash leaves 15 in change.
        Assert.Equal((185m, 15m), (venta.Datos!.Total, venta.Datos.Cambio));

        var detalles = (await p.Obtener<IRepositorioVenta>().ObtenerDetallesAsync(venta.Datos.TicketId)).ToList();
        var granel = Assert.Single(detalles, d => d.ProductoId == jamon.ProductoId);
        // The bulk line stores the weight as both PesoKg and quantity, and 135 as 13500 cents.
        Assert.Equal((true, 0.75m, 0.75m, 13500), (granel.EsGranel, granel.PesoKg, granel.Cantidad, granel.Importe));
        // The pattern `is var c` always matches, so the comparison is on the common line's name
        // snapshot and its 5000 cents.
        Assert.Equal(("Bolsa de hielo", 5000), Assert.Single(detalles, d => d.ProductoId == "prod_comun") is var c ? (c.NombreSnapshot, c.Importe) : default);
        // 5 kg less the 0.75 kg sold leaves 4.25.
        Assert.Equal(4.25m, (await p.Obtener<IServicioInventario>().ObtenerStockProductoAsync(jamon.ProductoId)).Datos!.Cantidad);
    }
}
