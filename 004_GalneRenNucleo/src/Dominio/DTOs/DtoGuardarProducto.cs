/*
 * Immutable record holding the data for saving one product: identity, category, barcodes,
 * packaging, prices and offers, taxes, stock limits and options for copying to other branches. Its
 * properties are init-only, so they are set in an object initializer or copied with a `with`
 * expression. Because it is a record, two instances with the same values are equal, but the List
 * properties are compared by reference, not by content.
 */
using System;
using System.Collections.Generic;

namespace GalneRen.Nucleo.Dominio.DTOs;

public record DtoGuardarProducto
{
    /// <summary>
    /// Non-nullable strings start empty rather than null, so an unset ID reads as an empty string.
    /// </summary>
    public string ProductoId                    { get; init; } = string.Empty;
    public string CategoriaId                   { get; init; } = string.Empty;
    public string Nombre                        { get; init; } = string.Empty;
    public string? Descripcion                  { get; init; }
    public string CodigoBarras                  { get; init; } = string.Empty;
    public string? CodigoInterno                { get; init; }
    /// <summary>
    /// Defaults to "pieza" when the caller does not set a unit.
    /// </summary>
    public string Unidad                        { get; init; } = "pieza";
    public bool   EsGranel                      { get; init; }

    // Empaque / caja
    public string? EmpaqueCompra                { get; init; }
    /// <summary>
    /// Defaults to 1.0, so a product with no packaging data counts one unit per package.
    /// </summary>
    public decimal CantidadPorEmpaque           { get; init; } = 1.0m;
    public string? CodigoBarrasEmpaque          { get; init; }
    public decimal? PrecioEmpaque               { get; init; }
    public bool PermiteVentaEmpaque             { get; init; }

    // Precios
    public decimal PrecioCosto                  { get; init; }
    public decimal PrecioVenta                  { get; init; }
    public decimal? PrecioMayoreo               { get; init; }
    public int MinimoMayoreo                    { get; init; }
    public decimal? PrecioOferta                { get; init; }
    public DateTime? OfertaDesde                { get; init; }
    public DateTime? OfertaHasta                { get; init; }

    public string? ImagenPath                   { get; init; }
    public string? MarcaId                      { get; init; }
    public string? ProveedorId                  { get; init; }
    public string? UnidadId                     { get; init; }
    
    public bool EsServicio                      { get; init; }
    /// <summary>
    /// Starts at 1 rather than 0 when the caller does not set it.
    /// </summary>
    public int PoliticaStock                    { get; init; } = 1;
    public string? Ubicacion                    { get; init; }
    /// <summary>
    /// Both flags start true, so a new product is active and for sale unless the caller turns them
    /// off.
    /// </summary>
    public bool Activo                          { get; init; } = true;
    public bool DisponibleParaVenta             { get; init; } = true;
    public bool EsFavorito                      { get; init; }

    public bool EsCompuesto { get; init; }
    
    // Tasas fiscales
    public string? ImpuestoVentaId              { get; init; }
    public string? ImpuestoCompraId             { get; init; }
    public string? ImpuestoIepsId               { get; init; }

    // SAT
    public string? ClaveProdServSat             { get; init; } = "01010101";
    public string? ObjetoImpuestoSat            { get; init; } = "02";
    public string? ClaveUnidadSat               { get; init; } = "H87";
    // Multi-tienda
    public bool ReplicarATodasLasSucursales      { get; init; }
    public string? SucursalId                    { get; init; }
    public List<string>? SucursalesIdsDestino    { get; init; }
    public bool ReplicarOfertaATodasLasSucursales { get; init; }
    public List<string>? SucursalesIdsOferta      { get; init; }

    // Escalas de mayoreo (múltiples niveles)
    public List<DtoEscalaMayoreo>? EscalasMayoreo { get; init; }
    public decimal StockMinimo { get; init; }
    public decimal? StockMaximo { get; init; }
    public bool EsRetornable { get; init; }
    public string? EnvaseProductoId { get; init; }
    public bool EsEnvase { get; init; }
}
