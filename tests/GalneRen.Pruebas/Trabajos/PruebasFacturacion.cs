/*
 * Sells two units of a 40-peso product and prepares an invoice for that ticket with receptor
 * fiscal data. It then registers a stamped result with oversized XML and original-chain text and
 * reads the invoice back by ticket. The checks show that the receptor RFC is normalised, the total
 * is kept in cents and the long texts are stored uncut.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasFacturacion
{
    [Fact]
    public async Task FacturarTicketYRegistrarTimbradoConXmlLargo()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var producto = await PruebasVenta.ProductoAsync(p, "Aceite 1L", "7504000000015", 40m, 10m);
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro([PruebasVenta.Partida(producto, 2)], "efectivo", 100m));
        Assert.True(venta.IsExito, venta.Mensaje + venta.DetalleTecnico);

        var facturacion = p.Obtener<IServicioFacturacion>();
        // The RFC is given in lowercase with a trailing space; the read-back expects it trimmed
        // and uppercased.
        var preparada = await facturacion.PrepararFacturaTicketAsync(venta.Datos!.TicketId, new DtoDatosFiscalesReceptor("xaxx010101000 ", "Público en general", "06000", "616"));
        Assert.True(preparada.IsExito, preparada.Mensaje);

        // Un XML timbrado de unos 6000 caracteres y una cadena original de más de 4000.
        var xml = "<cfdi:Comprobante>" + new string('x', 6000) + "</cfdi:Comprobante>";
        var (selloSat, selloCfdi, cadena) = (new string('S', 344), new string('C', 344), "||4.0|" + new string('9', 4100) + "||");
        var timbrada = await facturacion.RegistrarComprobanteTimbradoAsync(preparada.Datos!.ComprobanteId, "6F9619FF-8B86-D011-B42D-00C04FC964FF", xml, selloSat, selloCfdi, cadena, "https://verificacfdi.facturaelectronica.sat.gob.mx/?id=6F9619FF");
        Assert.True(timbrada.IsExito, timbrada.Mensaje);

        var guardada = (await facturacion.ObtenerComprobantePorTicketAsync(venta.Datos.TicketId)).Datos!;
        // 2 units × 40 = 80.00, kept as 8000 cents.
        Assert.Equal(("timbrada", "XAXX010101000", 8000), (guardada.Estado, guardada.RfcReceptor, guardada.TotalCentavos));
        Assert.Equal((xml, selloSat, selloCfdi, cadena), (guardada.XmlTimbrado, guardada.SelloSat, guardada.SelloCfdi, guardada.CadenaOriginal));
    }
}
