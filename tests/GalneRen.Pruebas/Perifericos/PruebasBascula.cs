/*
 * Feeds one sample frame per brand to the adapter from FabricaAdaptadorBascula and checks the
 * parsed weight in kilograms, or the refusal.
 */
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Perifericos.Bascula;

namespace GalneRen.Pruebas.Perifericos;

public class PruebasBascula
{
    /// <summary>
    /// A frame of each brand's protocol as the brand's adapter reads it (ServicioBascula picks the
    /// adapter by the configured brand); null = refused (overload, unstable); under zero reads 0.
    /// </summary>
    [Theory]
    [InlineData(MarcaBascula.Generica, "\u0002  1.250 kg\r\n", 1.250)]
    [InlineData(MarcaBascula.Torrey, "+ 0.875\r\n", 0.875)]
    [InlineData(MarcaBascula.Rhino, "-0.120\r\n", 0.0)]
    [InlineData(MarcaBascula.Systel, "  2.040 kg\r\n", 2.040)]
    [InlineData(MarcaBascula.Cas, "ST,GS,+0001.500kg\r\n", 1.5)]
    [InlineData(MarcaBascula.Cas, "ST,GS,+  500g\r\n", 0.5)]
    [InlineData(MarcaBascula.Cas, "ST,OL\r\n", null)]
    [InlineData(MarcaBascula.Mettler, "S S     1.234 kg\r\n", 1.234)]
    [InlineData(MarcaBascula.Mettler, "S S    30,500 kg\r\n", 30.5)]
    [InlineData(MarcaBascula.Mettler, "S +\r\n", null)]
    [InlineData(MarcaBascula.Dibal, "\u0002$  01500\u0003", 1.5)]
    [InlineData(MarcaBascula.Ohaus, "   2.5 lb\r\n", 1.134)]
    [InlineData(MarcaBascula.Ohaus, "  1250 g\r\n", 1.25)]
    [InlineData(MarcaBascula.Ohaus, "?  1.000 kg\r\n", null)]
    public void TramaDeCadaMarcaDaElPesoEnKilos(MarcaBascula marca, string trama, double? kilos)
    {
        // Units are converted to kilograms: 500 g gives 0.5, 1250 g gives 1.25, and 2.5 lb is
        // 1.13398 kg, expected rounded to 1.134.
        var resultado = FabricaAdaptadorBascula.ObtenerAdaptador(marca).ParsearTrama(trama);

        if (kilos == null)
        {
            Assert.False(resultado.IsExito);
        }
        else
        {
            Assert.True(resultado.IsExito, resultado.Mensaje);
            // InlineData cannot hold decimal, so the expected weight arrives as a double and is
            // cast; decimal equality ignores trailing zeros, so 1.250 matches 1.25.
            Assert.Equal((decimal)kilos.Value, resultado.Datos);
        }
    }
}
