using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// Conversión costo↔venta según el método de cálculo de margen aplicable.
/// </summary>
/// <remarks>
/// <para><b>Sobre el costo (markup)</b>: <c>Precio = Costo × (1 + margen/100)</c>.<br/>
/// Margen = 30% sobre 100 → Precio = 130.<br/>
/// Inversa: <c>Margen = (Precio/Costo − 1) × 100</c>.</para>
/// <para><b>Sobre la venta (ganancia profesional)</b>: <c>Precio = Costo / (1 − margen/100)</c>.<br/>
/// Margen = 30% sobre 100 → Precio = 142.8571... (≈ 142.86).<br/>
/// Inversa: <c>Margen = (1 − Costo/Precio) × 100</c>; si Precio = 0 retorna 0.</para>
/// <para>Los precios se redondean a 2 decimales y los márgenes a 1 (AwayFromZero).</para>
/// </remarks>
public static class ManejadorMargenGalneRen
{
    /// <summary>Precio de venta a partir del costo y un margen, bajo el método indicado.</summary>
    public static decimal CalcularPrecioVenta(decimal costo, decimal margenPorcentaje, MetodoCalculoMargen metodo)
    {
        // A negative cost counts as 0, which in turn always yields a price of 0.
        if (costo < 0)
        {
            costo = 0m;
        }

        if (costo == 0m)
        {
            return 0m;
        }

        if (metodo == MetodoCalculoMargen.SobreVenta)
        {
            // A margin of 100% or more would divide by zero or go negative. It is capped at 99.9%,
            // so a cost of 100 gives a price of 100000.
            if (margenPorcentaje >= 100m)
            {
                margenPorcentaje = 99.9m;
            }

            var margenSobreVenta = 1m - (margenPorcentaje / 100m);
            // This guard is only reached when the margin is exactly 99.9 or the input has been
            // altered, since the cap already keeps the divisor above 0.
            if (margenSobreVenta <= 0m)
            {
                return costo;
            }

            var precioVenta = costo / margenSobreVenta;
            return Math.Round(precioVenta, 2, MidpointRounding.AwayFromZero);
        }

        // A negative margin lowers the price: -150% on 100 gives -50, which Math.Max raises to 0.
        var multiplicador = 1m + (margenPorcentaje / 100m);
        var resultado = costo * multiplicador;
        return Math.Round(Math.Max(0, resultado), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>Margen en % para un costo y un precio de venta, bajo el método indicado.</summary>
    public static decimal CalcularMargenPorcentaje(decimal costo, decimal precioVenta, MetodoCalculoMargen metodo)
    {
        if (costo < 0)
        {
            costo = 0m;
        }

        if (precioVenta < 0)
        {
            precioVenta = 0m;
        }

        if (metodo == MetodoCalculoMargen.SobreVenta)
        {
            if (precioVenta <= 0m)
            {
                return 0m;
            }

            // On the sale method the result can be negative when the price is below cost. Cost 100
            // and price 80 give -25.0.
            var margenSobreVenta = ((precioVenta - costo) / precioVenta) * 100m;
            return Math.Round(margenSobreVenta, 1, MidpointRounding.AwayFromZero);
        }

        if (costo <= 0m)
        {
            return 0m;
        }

        // On the cost method, cost 100 and price 130 give 30.0, while a price of 0 gives -100.0.
        var margenSobreCosto = ((precioVenta - costo) / costo) * 100m;
        return Math.Round(margenSobreCosto, 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>Ganancia monetaria absoluta (precio − costo) topada a 0.</summary>
    public static decimal CalcularGananciaMonetaria(decimal costo, decimal precioVenta)
    {
        if (costo < 0)
        {
            costo = 0m;
        }

        if (precioVenta < 0)
        {
            precioVenta = 0m;
        }

        // A loss is reported as 0, never as a negative amount.
        return Math.Max(0m, precioVenta - costo);
    }
}
