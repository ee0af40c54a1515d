using GalneRen.Nucleo.Utilidades;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace GalneRen.Nucleo.Dominio.DTOs;

/// <summary>
/// DTO plano de catálogo de productos MixOS v6.2-UI (actualizado con empaques).
/// </summary>
/// <remarks>
/// Construido para enviar información plana y soportar bindings directos en la interfaz
/// sin necesidad de convertidores.
/// Incluye conveniencias formateadas para el estilo visual responsive (píldoras).
/// </remarks>
public record DtoProductoCatalogo
{
    // =========================================================
    // == IDENTIDAD & CATEGORÍA (Píldoras de estilo agrupadas)  ==
    // =========================================================

    public string ProductoId { get; init; } = string.Empty;
    public string? CategoriaId { get; init; }
    public string CategoriaNombre { get; init; } = "Sin Categoría";
    public string CategoriaColorHex { get; init; } = "#2563EB"; // Grupo 1: Color rectángulo píldora

    // =========================================================
    // == DESCRIPCIÓN & CODIFICACIÓN (Grupo 2: oscuro)          ==
    // =========================================================

    public string Nombre { get; init; } = string.Empty;
    public string? Descripcion { get; init; }
    public string CodigoBarras { get; init; } = string.Empty;
    public string? CodigoInterno { get; init; }

    // Alias amigable de SKU para interfaz visual
    public string Sku => CodigoInterno ?? string.Empty;

    // Oculta el código de barras visible si está vacío o repite el código interno
    public string? CodigoBarrasVisible =>
        string.IsNullOrWhiteSpace(CodigoBarras) ||
        string.Equals(CodigoBarras.Trim(), CodigoInterno?.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : CodigoBarras;

    public string Unidad { get; init; } = string.Empty;
    public bool EsGranel { get; init; }

    // =========================================================
    // == NUEVOS BANDERAS BÓVEDA (MIXOS v6.2 UI)                ==
    // =========================================================

    // Identificadores para artículos especiales de respaldo
    public bool EsArticuloComun => ProductoId == "prod_comun";

    // Restricciones de control del catálogo UI
    public bool PuedeEditar => !EsArticuloComun;
    public bool PuedeEliminar => !EsArticuloComun;
    /// <summary>
    /// Composite products can be edited but not duplicated.
    /// </summary>
    public bool PuedeDuplicar => !EsArticuloComun && !EsCompuesto;
    public bool PuedeImprimirEtiqueta => !EsArticuloComun;

    // =========================================================
    // == EMPAQUE DE COMPRA (MIXOS v6.0)                       ==
    // =========================================================

    // id_prod_empaque - Presentación de entrada/compra (ej: Media Caja, Paquete)
    public string EmpaqueCompra { get; init; } = string.Empty;

    // cant_prod_empaque - Cuántas unidades base trae el empaque (default 1)
    public decimal CantidadPorEmpaque { get; init; } = 1.0m;

    // nidi17 - Código de barras único del paquete impreso para escaneo de entrada
    public string? CodigoBarrasEmpaque { get; init; }

    // nidi18 - Precio o valor unitario del empaque en moneda local
    public decimal? PrecioEmpaque { get; init; }

    // nidi19 - Habilita o bloquea la selección de este empaque en los campos de venta POS
    public bool PermiteVentaEmpaque { get; init; }

    // Propiedades de formato para la interfaz
    public bool TieneEmpaqueMultiple => CantidadPorEmpaque > 1m;

    /// <summary>
    /// The text appears only when a package holds more than one base unit, for example "1 Caja = 12
    /// pza". The "0.###" format drops trailing zeros, so 12.500 prints as 12.5.
    /// </summary>
    public string ResumenEmpaqueTexto => TieneEmpaqueMultiple
        ? $"1 {EmpaqueCompra} = {CantidadPorEmpaque:0.###} {Unidad}"
        : string.Empty;

    /// <summary>
    /// A missing, zero or negative package price shows as "-" rather than a zero amount.
    /// </summary>
    public string PrecioEmpaqueFormato => (PrecioEmpaque.HasValue && PrecioEmpaque.Value > 0)
        ? PrecioEmpaque.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
        : "-";

    // =========================================================
    // == FINANZAS Y PRECIOS (Grupo 3: Verde pastel)           ==
    // =========================================================

    public decimal PrecioCosto { get; init; }
    public decimal CostoPromedio { get; init; }
    public decimal PrecioVenta { get; init; }
    public decimal? PrecioMayoreo { get; init; }
    public int MinimoMayoreo { get; init; }

    // =========================================================
    // == ESTADO VISUAL (Grupo 4 & Grupo 5)                  ==
    // =========================================================

    public bool Activo { get; init; } = true;
    public bool DisponibleParaVenta { get; init; } = true;
    public bool EsFavorito { get; init; }
    public string? ImagenPath { get; init; }
    public bool TieneImagen => !string.IsNullOrWhiteSpace(ImagenPath);

    // =========================================================
    // == CLASIFICACIÓN & RELACIONES (Grupo 5: Clasificación)   ==
    // =========================================================

    public string? MarcaId { get; init; }
    public string MarcaNombre { get; init; } = "Sin Marca";

    public string? ProveedorId { get; init; }
    public string ProveedorNombre { get; init; } = "Sin Proveedor";

    public string? UnidadId { get; init; }
    public bool EsServicio { get; init; }
    public bool EsCompuesto { get; init; }

    // =========================================================
    // == IMPUESTOS Y SAT MX (Grupo 7: pastel)                  ==
    // =========================================================

    public string? ImpuestoVentaId { get; init; }
    public string ImpuestoVentaNombre { get; init; } = string.Empty;
    public decimal ImpuestoVentaPorcentaje { get; init; }

    public string? ImpuestoCompraId { get; init; }
    public string ImpuestoCompraNombre { get; init; } = string.Empty;
    public decimal ImpuestoCompraPorcentaje { get; init; }

    public string? ImpuestoIepsId { get; init; }
    public string ImpuestoIepsNombre { get; init; } = string.Empty;
    public decimal ImpuestoIepsPorcentaje { get; init; }
    public bool TieneIeps => !string.IsNullOrEmpty(ImpuestoIepsId) && ImpuestoIepsPorcentaje > 0;

    // Campos PAC Dinámicos
    public string ClaveProdServSat { get; init; } = "01010101";
    public string ObjetoImpuestoSat { get; init; } = "02";
    public string ClaveUnidadSat { get; init; } = "H87";

    // =========================================================
    // == CONTROL DE INVENTARIO (Grupo 8: parche / exclusivo)  ==
    // =========================================================

    public int PoliticaStock { get; init; }
    public string? Ubicacion { get; init; }
    public bool EsRetornable { get; init; }
    public string? EnvaseProductoId { get; init; }
    public string? EnvaseNombre { get; init; }
    public decimal? PrecioEnvaseGarantia { get; init; }
    public bool EsEnvase { get; init; }

    // =========================================================
    // == STOCK Y ALERTAS (Grupo 9: Alerta semáforo color)     ==
    // =========================================================

    public decimal StockActual { get; init; }
    public decimal StockMinimo { get; init; }
    public decimal? StockMaximo { get; init; }

    /// <summary>
    /// TieneStock and EsAgotado are opposites for stock-tracked products; services and composite
    /// products always count as in stock and never as sold out.
    /// </summary>
    public bool TieneStock => EsServicio || EsCompuesto || (StockActual > 0);
    public bool EsAgotado => !EsServicio && !EsCompuesto && StockActual <= 0;
    /// <summary>
    /// Products with stock above zero count as low at or below StockMinimo; when StockMinimo is
    /// zero or less, a fixed threshold of 5 applies instead. Services and composite products are
    /// never low, because they bypass stock tracking.
    /// </summary>
    public bool EsStockBajo => !EsServicio && !EsCompuesto && StockActual > 0 && (StockMinimo > 0 ? StockActual <= StockMinimo : StockActual <= 5);

    /// <summary>
    /// Zero or negative stock shows as "AGOTADO (0)" even when the stored value is negative. Bulk
    /// items keep three decimals, for example 2.5 shows as "2.500 kg", and other items round to
    /// whole units.
    /// </summary>
    public string StockFormato => EsServicio ? "Servicio" : EsCompuesto ? "Receta" : StockActual <= 0 ? "AGOTADO (0)" : EsGranel ? $"{StockActual:N3} {Unidad}" : $"{StockActual:N0} {Unidad}";

    /// <summary>
    /// The check order decides the color: service and composite come before any stock test, and
    /// zero or negative stock takes precedence over low stock, so each product resolves to exactly
    /// one of the five colors.
    /// </summary>
    public string StockColorHex => EsServicio ? "#3B82F6" : EsCompuesto ? "#8B5CF6" : StockActual <= 0 ? "#EF4444" : EsStockBajo ? "#F59E0B" : "#10B981";

    // =========================================================
    // == CÁLCULOS & FORMATO (Grupo UX: Cálculos y Extras)     ==
    // =========================================================

    public decimal MargenGanancia => PrecioVenta > 0 ? Math.Round(((PrecioVenta - PrecioCosto) / PrecioVenta) * 100m, 1) : 0m;
    public string PrecioVentaFormato => PrecioVenta.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string PrecioCostoFormato => PrecioCosto.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));
    public string CostoPromedioFormato => CostoPromedio.ToString("C2", CultureInfo.GetCultureInfo("es-MX"));

    // MIXOS v6.0 - Escalas de mayoreo por cantidad
    public IReadOnlyList<DtoEscalaMayoreo>? EscalasMayoreo { get; init; }
    public bool TieneEscalasMayoreo => EscalasMayoreo != null && EscalasMayoreo.Count > 0;
    /// <summary>
    /// A single tier needs both a positive price and a positive minimum quantity, but any non-empty
    /// list of scales enables wholesale pricing by itself.
    /// </summary>
    public bool TieneMayoreo => (PrecioMayoreo.HasValue && PrecioMayoreo.Value > 0 && MinimoMayoreo > 0) || TieneEscalasMayoreo;
    /// <summary>
    /// When scales exist they take precedence over the single tier, and only the first entry's
    /// price is shown, followed by the count. The null-forgiving accesses rely on
    /// TieneEscalasMayoreo and TieneMayoreo having just confirmed their values.
    /// </summary>
    public string PrecioMayoreoFormato => TieneEscalasMayoreo
        ? $"{EscalasMayoreo![0].PrecioUnitarioFormato} ({EscalasMayoreo.Count} escalas)"
        : (TieneMayoreo ? $"{PrecioMayoreo!.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))} (≥{MinimoMayoreo})" : "-");

    // =========================================================
    // == PRECIO DE OFERTA (MIXOS v6.0)                        ==
    // =========================================================

    // Precio promocional vigente
    public decimal? PrecioOferta { get; init; }

    // Vigencia Desde de la oferta
    public DateTime? OfertaDesde { get; init; }

    // Vigencia Hasta de la oferta
    public DateTime? OfertaHasta { get; init; }

    // Valida si el horario actual está contenido dentro del rango de oferta
    public bool TieneOfertaVigente => PrecioOferta.HasValue && PrecioOferta.Value > 0 && ManejadorFechasGalneRen.EstaOfertaVigente(OfertaDesde, OfertaHasta);

    /// <summary>
    /// This format ignores the date range, so an expired offer still shows its price here.
    /// </summary>
    public string PrecioOfertaFormato => (PrecioOferta.HasValue && PrecioOferta.Value > 0)
        ? PrecioOferta.Value.ToString("C2", CultureInfo.GetCultureInfo("es-MX"))
        : "-";

    // MIXOS v6.2 - Variantes de Listas de Precio Mayoristas
    public string ListaPrecioNombre { get; init; } = "Precio Público";
    public int EsListaPredeterminada { get; init; } = 1;
    public int TienePrecioEnLista { get; init; }

    public bool MostrarBadgeLista => !string.IsNullOrWhiteSpace(ListaPrecioNombre);

    /// <summary>
    /// The default list uses the neutral badge, and any other list uses the purple badge.
    /// </summary>
    public string BadgeListaVariante => EsListaPredeterminada != 0 ? "neutro" : "purpura";

    /// <summary>
    /// Any non-zero EsListaPredeterminada counts as the default list, but TienePrecioEnLista is
    /// compared against exactly 1, so other non-zero values fall through to the base-price message.
    /// </summary>
    public string TooltipListaPrecio => EsListaPredeterminada != 0
        ? $"Tarifa regular de mostrador ({ListaPrecioNombre})."
        : (TienePrecioEnLista == 1
            ? $"Precio asignado por la lista '{ListaPrecioNombre}' para esta sucursal."
            : $"Esta sucursal opera bajo la lista '{ListaPrecioNombre}'. Al no contar con precio individual en la lista, toma el precio base.");
}
