using GalneRen.Nucleo.Dominio.Enumeraciones;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoCobroVenta
{
    /// <summary>
    /// Defaults to an empty array, so readers never see a null Items even when the caller leaves it
    /// out.
    /// </summary>
    public IEnumerable<DtoItemTicket> Items { get; init; } = Array.Empty<DtoItemTicket>();
    public decimal Subtotal { get; init; }
    public decimal Descuento { get; init; }
    public decimal DescuentoGlobal { get; init; }
    public decimal Impuestos { get; init; }
    public decimal Total { get; init; }
    public FormaPago FormaPagoPrincipal { get; init; }
    public string? ClaveFormaPago { get; init; }
    public string? NombreFormaPago { get; init; }
    public bool PermiteCambio { get; init; }
    public decimal MontoRecibido { get; init; }
    public string? ReferenciaPago { get; init; }

    /// <summary>Cliente asociado a la venta (nulo = publico general / sin cliente fiscal).</summary>
    public string? ClienteId { get; init; }
    public string? ClienteNombre { get; init; }

    /// <summary>Lista de precios con la que se calculo el ticket.</summary>
    public string? ListaPrecioId { get; init; }
    public string? ListaPrecioNombre { get; init; }

    /// <summary>Clave idempotente para evitar duplicar ventas en reintentos.</summary>
    public string? IdempotenciaKey { get; init; }

    /// <summary>Pagos combinados; si es null, el cobro es un pago unico.</summary>
    public IReadOnlyList<DtoPagoCobro>? Pagos { get; init; }

    /// <summary>
    /// True only when Pagos holds at least one entry, so an empty list is handled like null and the
    /// sale falls back to the single payment in FormaPagoPrincipal.
    /// </summary>
    public bool EsPagoCombinado => Pagos is { Count: > 0 };
}

public record DtoPagoCobro
{
    /// <summary>
    /// Both text fields default to an empty string rather than null, unlike their optional
    /// counterparts on DtoCobroVenta.
    /// </summary>
    public string ClaveFormaPago { get; init; } = string.Empty;
    public string NombreFormaPago { get; init; } = string.Empty;
    public decimal Monto { get; init; }
    public bool PermiteCambio { get; init; }
    public bool EsCredito { get; init; }
    public string? Referencia { get; init; }
}
