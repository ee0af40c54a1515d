/*
 * Pins the money rounding, margin and date helpers of the core utilities with worked values.
 */
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Pruebas.Nucleo;

public class PruebasUtilidadesNucleo
{
    [Fact]
    public void MonedaRedondeaAlejandoseDeCeroYLeeCentavosDeLaBase()
    {
        // 10.005 pesos is 1000.5 centavos, rounded away from zero to 1001; the negative amount
        // gives -1001.
        Assert.Equal(1001, 10.005m.APrecioCentavos());
        Assert.Equal(-1001, (-10.005m).APrecioCentavos());
        Assert.Equal(19.99m, ManejadorMonedaGalneRen.CentavosAPesos(1999L));
        Assert.Equal(19.995m, ManejadorMonedaGalneRen.CentavosAPesos("1999.5"));
        // DBNull and unparseable text both read as 0 pesos instead of failing.
        Assert.Equal(0m, ManejadorMonedaGalneRen.CentavosAPesos(DBNull.Value));
        Assert.Equal(0m, ManejadorMonedaGalneRen.CentavosAPesos("abc"));
    }

    [Fact]
    public void MargenSobreCostoYSobreVenta()
    {
        Assert.Equal(130m, ManejadorMargenGalneRen.CalcularPrecioVenta(100m, 30m, MetodoCalculoMargen.SobreCosto));
        // Over the sale price, a 30% margin gives 100 / (1 - 0.30) = 142.857..., rounded to
        // 142.86.
        Assert.Equal(142.86m, ManejadorMargenGalneRen.CalcularPrecioVenta(100m, 30m, MetodoCalculoMargen.SobreVenta));
        // A 150% margin over the sale price would divide by a negative amount; the test expects
        // 100000 instead.
        Assert.Equal(100000m, ManejadorMargenGalneRen.CalcularPrecioVenta(100m, 150m, MetodoCalculoMargen.SobreVenta));
        // Over cost, a -150% margin would give -50, which the test expects as 0.
        Assert.Equal(0m, ManejadorMargenGalneRen.CalcularPrecioVenta(100m, -150m, MetodoCalculoMargen.SobreCosto));
        Assert.Equal(25m, ManejadorMargenGalneRen.CalcularMargenPorcentaje(80m, 100m, MetodoCalculoMargen.SobreCosto));
        Assert.Equal(20m, ManejadorMargenGalneRen.CalcularMargenPorcentaje(80m, 100m, MetodoCalculoMargen.SobreVenta));
        // (80 - 100) / 80 = -25%: over the sale price, the margin is divided by the sale price
        // even when it is a loss.
        Assert.Equal(-25m, ManejadorMargenGalneRen.CalcularMargenPorcentaje(100m, 80m, MetodoCalculoMargen.SobreVenta));
        Assert.Equal(0m, ManejadorMargenGalneRen.CalcularGananciaMonetaria(100m, 80m));
    }

    [Fact]
    public void FechasSinZonaSeLeenComoUtcYLosFinesAMedianocheIncluyenElDia()
    {
        var utc = new DateTime(2026, 3, 5, 18, 0, 0, DateTimeKind.Unspecified);
        // A date with unspecified kind is treated as UTC before it is converted to local time.
        Assert.Equal(DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime(), ManejadorFechasGalneRen.AFechaLocal(utc));
        Assert.Equal(DateTimeKind.Utc, ManejadorFechasGalneRen.AFechaUtc("2026-03-05T10:00:00")!.Value.Kind);
        Assert.Null(ManejadorFechasGalneRen.AFechaUtc("no es fecha"));

        var (inicio, fin) = ManejadorFechasGalneRen.RangoDiaLocalAUtc(new DateTime(2026, 3, 5, 13, 0, 0), new DateTime(2026, 3, 5));
        // The range covers the whole local day, from its start to one tick before the next day.
        Assert.Equal(TimeSpan.FromDays(1) - TimeSpan.FromTicks(1), fin - inicio);

        var hoy = DateTime.Today;
        // An end date at local midnight stays valid until the end of that day, but not into the
        // next day.
        Assert.True(ManejadorFechasGalneRen.EsVigenteFechaFinLocal(hoy, hoy.AddHours(23)));
        Assert.False(ManejadorFechasGalneRen.EsVigenteFechaFinLocal(hoy.AddDays(-1), hoy.AddHours(1)));
        Assert.Equal(new TimeSpan(8, 0, 0), ManejadorFechasGalneRen.ParsearHoraAmigable("8"));
        Assert.Equal(new TimeSpan(8, 30, 0), ManejadorFechasGalneRen.ParsearHoraAmigable("8:30"));
    }
}
