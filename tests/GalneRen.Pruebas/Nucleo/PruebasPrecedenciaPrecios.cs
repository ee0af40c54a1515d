using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Pruebas.Nucleo;

public class PruebasPrecedenciaPrecios
{
    [Fact]
    public void OfertaYMayoreoSoloReemplazanCuandoSonMenores()
    {
        var escalas = new List<DtoEscalaMayoreo>
        {
            new() { CantidadMinima = 10, PrecioUnitario = 8m },
            new() { CantidadMinima = 20, PrecioUnitario = 7m },
        };

        var soloLista = ManejadorPrecedenciaPrecios.Resolver(10m, null, 1m, escalas, null, 0m);
        Assert.Equal(10m, soloLista.PrecioUnitario);
        Assert.Equal(OrigenPrecedenciaPrecio.Lista, soloLista.Origen);

        var oferta = ManejadorPrecedenciaPrecios.Resolver(10m, 9m, 5m, escalas, null, 0m);
        Assert.True(oferta.EsOferta);
        Assert.Equal(9m, oferta.PrecioUnitario);

        // Se toma la escala de mayor mínimo alcanzado (20 → 7), no la primera que se cumple.
        var mayoreo = ManejadorPrecedenciaPrecios.Resolver(10m, 9m, 25m, escalas, null, 0m);
        Assert.True(mayoreo.EsMayoreo);
        Assert.Equal(7m, mayoreo.PrecioUnitario);
        Assert.Equal(20, mayoreo.EscalaAplicada!.CantidadMinima);

        // Lista asignada menor que la general gana; una mayor no cambia nada.
        Assert.True(ManejadorPrecedenciaPrecios.Resolver(10m, null, 1m, null, null, 0m, 9.5m).EsListaAsignada);
        Assert.Equal(OrigenPrecedenciaPrecio.Lista, ManejadorPrecedenciaPrecios.Resolver(10m, null, 1m, null, null, 0m, 11m).Origen);

        // Sin escalas, el mayoreo simple aplica desde su mínimo.
        var simple = ManejadorPrecedenciaPrecios.Resolver(10m, null, 6m, null, 8.5m, 6m);
        Assert.Equal(8.5m, simple.PrecioUnitario);
        Assert.Equal(10m, ManejadorPrecedenciaPrecios.Resolver(10m, null, 5m, null, 8.5m, 6m).PrecioUnitario);
    }
}
