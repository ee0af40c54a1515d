/*
 * Exercises tickets put on hold: saving, listing, editing a note, taking one back to charge it,
 * and clearing them all. Two held tickets are saved, and the test checks the listing's order,
 * totals and restored lines. The one taken back is deleted from the hold list before it is
 * charged. The remaining one is then cleared together with the rest.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Pruebas.Comun;

namespace GalneRen.Pruebas.Trabajos;

public class PruebasVentaEnEspera
{
    [Fact]
    public async Task GuardarListarRetomarYBorrarTicketsEnEspera()
    {
        ProgramaPrueba.Configurar();
        await using var p = await ProgramaPrueba.IniciarAsync();
        await PasosTrabajos.ActivarYEntrarAsync(p, fondoTurno: 500m);
        var productos = new List<DtoProductoCatalogo>();
        foreach (var n in Enumerable.Range(1, 5))
            productos.Add(await PruebasVenta.ProductoAsync(p, $"Agua {n}L", $"750300000001{n}", 12m, 10m));
        var refresco = productos[0];
        var espera = p.Obtener<IRepositorioVentaEnEspera>();

        // Cinco partidas dan un partidas_json de más de 4000 caracteres.
        var primera = new DtoVentaEnEspera { Numero = 1, Referencia = "Espera #1", Nota = "Agua 1L", Partidas = [.. productos.Select(pr => PruebasVenta.Partida(pr, 3))] };
        // The second ticket is stamped one minute later so it sorts first; one unit at 12 minus a
        // global discount of 2 gives 10.
        var segunda = new DtoVentaEnEspera { Numero = 2, Referencia = "Espera #2", Nota = "Agua 1L", DescuentoGlobal = 2m, FechaHora = DateTime.Now.AddMinutes(1), Partidas = [PruebasVenta.Partida(refresco, 1)] };
        await espera.GuardarAsync(primera);
        await espera.GuardarAsync(segunda);
        // The note edit must replace the note saved with the first ticket.
        await espera.ActualizarNotaAsync(primera.Id, "Señora del mandil");

        var lista = (await espera.ObtenerTodasAsync()).ToList();
        // Newest first: ticket 2 is listed before ticket 1.
        Assert.Equal([2, 1], lista.Select(v => v.Numero));
        Assert.Equal((10m, "Espera #2"), (lista[0].Total, lista[0].Referencia));
        var retomada = lista[1];
        // Five lines of 3 × 12 give 36 each, 180 in all, and the edited note comes back.
        Assert.Equal(("Señora del mandil", 180m), (retomada.Nota, retomada.Total));
        // Every line returns with its product, quantity 3 and unit price 12 intact after the round
        // trip through storage.
        Assert.Equal(productos.Select(pr => (pr.ProductoId, 3m, 12m)), retomada.Partidas.Select(pa => (pa.ProductoId, pa.Cantidad, pa.PrecioUnitario)));

        // Retomar: la venta sale de la espera y se cobra.
        await espera.EliminarAsync(retomada.Id);
        // Charging the restored lines, 180 paid with 200 in cash, leaves 20 in change.
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro(retomada.Partidas, "efectivo", 200m));
        Assert.True(venta.IsExito, venta.Mensaje + venta.DetalleTecnico);
        Assert.Equal(20m, venta.Datos!.Cambio);
        // Only the second ticket is still on hold.
        Assert.Equal(segunda.Id, Assert.Single(await espera.ObtenerTodasAsync()).Id);

        await espera.LimpiarTodasAsync();
        Assert.Empty(await espera.ObtenerTodasAsync());
    }
}
