/*
 * Read-only records that describe a purchase order and its line items for display, with money
 * shown as es-MX currency strings. Each line item splits its tax-inclusive subtotal into a base
 * amount, IEPS and IVA by undoing the compounded rates. The order record adds up those per-line
 * figures to get its own totals. Every computed property is worked out again on each read, and
 * nothing is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoDetalleOrdenCompra
{
    public string DetalleId { get; init; } = string.Empty;
    public string OrdenId { get; init; } = string.Empty;
    public string ProductoId { get; init; } = string.Empty;
    public string ProductoNombre { get; init; } = string.Empty;
    public string? CodigoBarras { get; init; }
    public string UnidadId { get; init; }
    public string UnidadBase { get; init; } = string.Empty;
    public bool EsGranel { get; init; } = false;
    public decimal Cantidad { get; init; } = 1m;
    public decimal CostoUnitario { get; init; } = 0m;
    public decimal Subtotal { get; init; } = 0m;
    public string? EmpaqueCompra { get; init; }
    public decimal? CantidadPorEmpaque { get; init; }
    public decimal? CantidadEmpaques { get; init; }
    public decimal ImpuestoCompraPorcentaje { get; init; } = 0m;
    public decimal ImpuestoIepsPorcentaje { get; init; } = 0m;

    // Propiedades computadas
    public string CantidadFormato
    {
        get
        {
            // Si hay empaque detallado, mostrar en formato empaques
            if (CantidadEmpaques != null && CantidadEmpaques.Value > 0 && !string.IsNullOrWhiteSpace(EmpaqueCompra))
            {
                // The packaging form is used only when there is a positive package count and a
                // package name. For example, 3 packages of "Caja" with Cantidad 36 and an empty
                // UnidadBase reads "3 Caja (36.00 unidades)". This interpolation uses the current
                // culture, not es-MX.
                return $"{CantidadEmpaques.Value:N0} {EmpaqueCompra} ({Cantidad:N2} {(!string.IsNullOrWhiteSpace(UnidadBase) ? UnidadBase : "unidades")})";
            }
            // Fallback: mostrar cantidad simple
            return Cantidad.ToString("N2", CultureInfo.GetCultureInfo("es-MX"));
        }
    }

    public string CostoUnitarioFormato => CostoUnitario.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    public string SubtotalFormato => Subtotal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // Propiedades de desglose fiscal (IVA e IEPS)
    public decimal BaseFiscal => CalcularBaseFiscal(Subtotal, ImpuestoCompraPorcentaje, ImpuestoIepsPorcentaje);
    public decimal IvaMonto => CalcularIvaFiscal(Subtotal, ImpuestoCompraPorcentaje, ImpuestoIepsPorcentaje);
    public decimal IepsMonto => CalcularIepsFiscal(Subtotal, ImpuestoCompraPorcentaje, ImpuestoIepsPorcentaje);

    public string BaseFiscalFormato => BaseFiscal.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string IvaMontoFormato => IvaMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string IepsMontoFormato => IepsMonto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // Métodos de cálculo fiscal
    private static decimal CalcularBaseFiscal(decimal subtotal, decimal pctIva, decimal pctIeps)
    {
        // A zero or negative subtotal gives a zero base. The IEPS and IVA methods check the same
        // thing first, so they also return zero.
        if (subtotal <= 0) return 0m;
        
        // Asumiendo estructura: [Base + IEPS] * (1 + IVA) = Subtotal
        // Calculando la base inversa:
        var decIeps = pctIeps / 100m;
        var decIva = pctIva / 100m;
        // The rates compound: IEPS is charged on the base, and IVA on base plus IEPS. With
        // subtotal 124.72, IEPS 8% and IVA 16%, the factor is 1.08 × 1.16 = 1.2528, so the base is
        // 99.55.
        var factorTotal = (1 + decIeps) * (1 + decIva);
        
        // The factor is zero or less only when a rate is -100% or lower. In that case the subtotal
        // is returned as is, which avoids dividing by zero.
        if (factorTotal <= 0) return subtotal;
        return Math.Round(subtotal / factorTotal, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal CalcularIepsFiscal(decimal subtotal, decimal pctIva, decimal pctIeps)
    {
        if (subtotal <= 0 || pctIeps <= 0) return 0m;
        var basePrecio = CalcularBaseFiscal(subtotal, pctIva, pctIeps);
        var decIeps = pctIeps / 100m;
        // IEPS is worked out from the rounded base. In the example, 99.55 × 0.08 = 7.964, which
        // rounds to 7.96.
        return Math.Round(basePrecio * decIeps, 2, MidpointRounding.AwayFromZero);
    }

    private static decimal CalcularIvaFiscal(decimal subtotal, decimal pctIva, decimal pctIeps)
    {
        if (subtotal <= 0 || pctIva <= 0) return 0m;
        var basePrecio = CalcularBaseFiscal(subtotal, pctIva, pctIeps);
        var ieps = CalcularIepsFiscal(subtotal, pctIva, pctIeps);
        // IVA is whatever remains after the base and IEPS, so any rounding cents end up here and
        // the three parts add up to the subtotal. In the example, 124.72 − 99.55 − 7.96 = 17.21. A
        // negative remainder is clamped to zero.
        var impuestoTotal = subtotal - basePrecio - ieps;
        return Math.Max(0m, impuestoTotal);
    }
}

public record DtoCompraDetallada
{
    public string OrdenId { get; init; } = string.Empty;
    public string Folio { get; init; } = string.Empty;
    public string ProveedorId { get; init; } = string.Empty;
    public string ProveedorNombre { get; init; } = string.Empty;
    public string? ProveedorRfc { get; init; }
    public string? ProveedorTelefono { get; init; }
    public decimal Total { get; init; } = 0m;
    public DateTime FechaCompra { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to the text that ObtenerDescripcion returns for Completada.
    /// </summary>
    public string Estado { get; init; } = EstadoOrdenCompra.Completada.ObtenerDescripcion();
    public string? Notas { get; init; }
    public List<DtoDetalleOrdenCompra> Partidas { get; init; } = new();

    // Propiedades computadas
    public string TotalFormato => Total.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    /// <summary>
    /// FechaCompra is passed through AFechaLocal before formatting, and it defaults to
    /// DateTime.UtcNow.
    /// </summary>
    public string FechaFormato => ManejadorFechasGalneRen.AFechaLocal(FechaCompra).ToString("dd/MM/yyyy HH:mm");
    public int CantidadPartidas => Partidas.Count;
    /// <summary>
    /// Adds up raw quantities across every line whatever their unit, so bulk amounts and pieces are
    /// counted together.
    /// </summary>
    public decimal TotalPiezas => Partidas.Sum(p => p.Cantidad);
    
    // Propiedades de desglose fiscal (IVA e IEPS)
    public decimal TotalBase => Partidas.Sum(p => p.BaseFiscal);
    /// <summary>
    /// These totals add up the per-line rounded amounts rather than taxing the order Total, so they
    /// can differ from it by cents.
    /// </summary>
    public decimal TotalIva => Partidas.Sum(p => p.IvaMonto);
    public decimal TotalIeps => Partidas.Sum(p => p.IepsMonto);
    public bool TieneImpuestos => TotalIva > 0 || TotalIeps > 0;
    public bool TieneIeps => TotalIeps > 0;

    public string TotalBaseFormato => TotalBase.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalIvaFormato => TotalIva.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string TotalIepsFormato => TotalIeps.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
}
