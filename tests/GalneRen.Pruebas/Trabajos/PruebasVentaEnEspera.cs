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
        var refresco = await PruebasVenta.ProductoAsync(p, "Agua 1L", "7503000000016", 12m, 10m);
        var espera = p.Obtener<IRepositorioVentaEnEspera>();

        var primera = new DtoVentaEnEspera { Numero = 1, Referencia = "Espera #1", Nota = "Agua 1L", Partidas = [PruebasVenta.Partida(refresco, 3)] };
        var segunda = new DtoVentaEnEspera { Numero = 2, Referencia = "Espera #2", Nota = "Agua 1L", DescuentoGlobal = 2m, FechaHora = DateTime.Now.AddMinutes(1), Partidas = [PruebasVenta.Partida(refresco, 1)] };
        await espera.GuardarAsync(primera);
        await espera.GuardarAsync(segunda);
        await espera.ActualizarNotaAsync(primera.Id, "Señora del mandil");

        var lista = (await espera.ObtenerTodasAsync()).ToList();
        Assert.Equal([2, 1], lista.Select(v => v.Numero));
        Assert.Equal((10m, "Espera #2"), (lista[0].Total, lista[0].Referencia));
        var retomada = lista[1];
        Assert.Equal(("Señora del mandil", 36m), (retomada.Nota, retomada.Total));
        var partida = Assert.Single(retomada.Partidas);
        Assert.Equal((refresco.ProductoId, 3m, 12m), (partida.ProductoId, partida.Cantidad, partida.PrecioUnitario));

        // Retomar: la venta sale de la espera y se cobra.
        await espera.EliminarAsync(retomada.Id);
        var venta = await p.Obtener<IServicioVenta>().ProcesarVentaAsync(PruebasVenta.Cobro(retomada.Partidas, "efectivo", 50m));
        Assert.True(venta.IsExito, venta.Mensaje + venta.DetalleTecnico);
        Assert.Equal(14m, venta.Datos!.Cambio);
        Assert.Equal(segunda.Id, Assert.Single(await espera.ObtenerTodasAsync()).Id);

        await espera.LimpiarTodasAsync();
        Assert.Empty(await espera.ObtenerTodasAsync());
    }
}
