using GalneRen.Nucleo.Dominio.DTOs;

namespace GalneRen.Nucleo.Utilidades;

/// <summary>
/// The resolved unit price, which step set it, and the wholesale tier applied when one was.
/// </summary>
public readonly record struct ResultadoPrecedenciaPrecio
{
    public decimal PrecioUnitario { get; init; }
    public OrigenPrecedenciaPrecio Origen { get; init; }
    public DtoEscalaMayoreo? EscalaAplicada { get; init; }

    /// <summary>True si el precio unitario resuelto proviene de oferta.</summary>
    public bool EsOferta => Origen == OrigenPrecedenciaPrecio.Oferta;

    /// <summary>True si el precio unitario resuelto proviene de mayoreo.</summary>
    public bool EsMayoreo => Origen == OrigenPrecedenciaPrecio.Mayoreo;

    /// <summary>True si el precio base vino de la lista específica asignada al cliente.</summary>
    public bool EsListaAsignada => Origen == OrigenPrecedenciaPrecio.ListaAsignada;
}

/// <summary>
/// Precedencia única para resolver el precio unitario.
/// </summary>
public static class ManejadorPrecedenciaPrecios
{
    /// <summary>
    /// Resolución en orden sobre menor precio unitario: base → lista asignada → oferta → mejor escala mayoreo.
    /// </summary>
    public static ResultadoPrecedenciaPrecio Resolver(
        decimal precioLista,
        decimal? precioOfertaVigente,
        decimal cantidad,
        IReadOnlyList<DtoEscalaMayoreo>? escalas,
        decimal? precioMayoreoSimple,
        decimal minimoMayoreoSimple,
        decimal? precioListaAsignada = null)
    {
        // The general list price is the starting point, so with no better candidate the origin
        // stays Lista.
        var precio = precioLista;
        var origen = OrigenPrecedenciaPrecio.Lista;
        DtoEscalaMayoreo? escalaAplicada = null;

        /*
         * Lista asignada del cliente: sobreescribe el precio base si es menor que el de la lista general.
         * No bloquea mayoreos ni ofertas posteriores.
         */
        if (precioListaAsignada is { } pla && pla > 0m && MejorGana(pla, precio))
        {
            precio = pla;
            origen = OrigenPrecedenciaPrecio.ListaAsignada;
        }

        // Oferta: si es menor que el precio vigente, reemplaza.
        if (precioOfertaVigente is > 0m && MejorGana(precioOfertaVigente.Value, precio))
        {
            precio = precioOfertaVigente.Value;
            origen = OrigenPrecedenciaPrecio.Oferta;
        }

        // Escalas: la de mayor cantidad mínima cumplida reemplaza si es menor que el precio vigente.
        if (escalas is { Count: > 0 })
        {
            // Only the tier with the highest minimum the quantity reaches is considered, not the
            // cheapest one. With tiers {10→9, 20→9.5} and quantity 25, the result is 9.5.
            var mejorEscala = escalas
                .Where(e => cantidad >= e.CantidadMinima && e.PrecioUnitario > 0m)
                .OrderByDescending(e => e.CantidadMinima)
                .FirstOrDefault();

            // A tier that does not beat the current price leaves the offer or list price in place.
            if (mejorEscala is not null && MejorGana(mejorEscala.PrecioUnitario, precio))
            {
                precio = mejorEscala.PrecioUnitario;
                origen = OrigenPrecedenciaPrecio.Mayoreo;
                escalaAplicada = mejorEscala;
            }
        }
        else if (precioMayoreoSimple is > 0m
                 && minimoMayoreoSimple > 0m
                 && cantidad >= minimoMayoreoSimple
                 && MejorGana(precioMayoreoSimple.Value, precio))
        {
            /*
             * Sin escalas: se usa el mayoreo simple.
             */
            precio = precioMayoreoSimple.Value;
            origen = OrigenPrecedenciaPrecio.Mayoreo;
        }

        // Each step only replaces a price when it is lower, so order matters just for ties: an
        // equal later candidate does not change the origin.
        return new ResultadoPrecedenciaPrecio
        {
            PrecioUnitario = precio,
            Origen = origen,
            EscalaAplicada = escalaAplicada,
        };
    }

    /// <summary>
    /// Un candidato gana si es menor al precio actual, o si el precio actual es 0 o negativo.
    /// </summary>
    internal static bool MejorGana(decimal candidato, decimal precioActual) =>
        precioActual <= 0m || candidato < precioActual;
}
