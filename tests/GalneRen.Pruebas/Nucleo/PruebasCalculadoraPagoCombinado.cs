/*
 * Checks CalculadoraPagoCombinado, which splits a sale total among several payment parts and
 * returns the amounts in centavos. Change and any credit are assigned to specific parts. Parte
 * builds a part that allows change and is not credit unless told otherwise.
 */
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Servicios;

namespace GalneRen.Pruebas.Nucleo;

public class PruebasCalculadoraPagoCombinado
{
    private static DtoPagoCobro Parte(string forma, decimal monto, bool cambio = true, bool credito = false) =>
        new() { ClaveFormaPago = forma, Monto = monto, PermiteCambio = cambio, EsCredito = credito };

    [Fact]
    public void ElCambioSeAsignaDesdeLaUltimaParteQueLoPermite()
    {
        var r = CalculadoraPagoCombinado.Calcular(
            new[] { Parte("efectivo", 50m), Parte("Tarjeta", 20m, cambio: false), Parte("efectivo", 60m) },
            100m, null, "T1", DateTime.UtcNow);

        Assert.True(r.IsExito);
        Assert.Equal(13000, r.Datos!.TotalRecibidoCentavos);
        Assert.Equal(3000, r.Datos.CambioCentavos);
        // The parts total 50 + 20 + 60 = 130 pesos against 100, so 3000 centavos of change go to
        // the third part, the last one that allows change; the card part gets none.
        Assert.Equal(new[] { 0, 0, 3000 }, r.Datos.Pagos.Select(p => p.Cambio));
        // The payment form is lowercased: Tarjeta becomes tarjeta.
        Assert.Equal("tarjeta", r.Datos.Pagos[1].FormaPago);
        Assert.All(r.Datos.Pagos, p => Assert.Equal("T1", p.TicketId));
    }

    [Fact]
    public void ElCreditoExigeClienteNoDaCambioYSeCuentaAparte()
    {
        var partes = new[] { Parte("efectivo", 40m), Parte("x", 60m, credito: true) };
        // A credit part with no client id (null) is refused.
        Assert.False(CalculadoraPagoCombinado.Calcular(partes, 100m, null, "T", DateTime.UtcNow).IsExito);

        var r = CalculadoraPagoCombinado.Calcular(partes, 100m, "C1", "T", DateTime.UtcNow);
        Assert.True(r.IsExito);
        Assert.Equal(6000, r.Datos!.CreditoCentavos);
        // The credit part is stored as credito whatever its ClaveFormaPago, and its 60 pesos are
        // reported as 6000 credit centavos.
        Assert.Equal("credito", r.Datos.Pagos[1].FormaPago);
    }

    [Fact]
    public void RechazaFaltantesExcedentesSinCambioYPartesInvalidas()
    {
        var ahora = DateTime.UtcNow;
        // Refused in turn: 90 is short of 100, 120 on a part that allows no change, a blank form
        // key, a zero-amount part, no parts at all, and eleven parts.
        Assert.False(CalculadoraPagoCombinado.Calcular(new[] { Parte("efectivo", 90m) }, 100m, null, "T", ahora).IsExito);
        Assert.False(CalculadoraPagoCombinado.Calcular(new[] { Parte("tarjeta", 120m, cambio: false) }, 100m, null, "T", ahora).IsExito);
        Assert.False(CalculadoraPagoCombinado.Calcular(new[] { Parte(" ", 100m) }, 100m, null, "T", ahora).IsExito);
        Assert.False(CalculadoraPagoCombinado.Calcular(new[] { Parte("efectivo", 0m), Parte("efectivo", 100m) }, 100m, null, "T", ahora).IsExito);
        Assert.False(CalculadoraPagoCombinado.Calcular(Array.Empty<DtoPagoCobro>(), 100m, null, "T", ahora).IsExito);
        Assert.False(CalculadoraPagoCombinado.Calcular(Enumerable.Repeat(Parte("efectivo", 10m), 11).ToList(), 100m, null, "T", ahora).IsExito);
    }
}
