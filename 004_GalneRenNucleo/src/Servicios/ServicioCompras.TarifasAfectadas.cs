/*
 * Builds the list of sale prices touched by a new purchase cost for one product: the active price
 * lists, the branch's wholesale tiers and the product's single wholesale price. Each entry gets a
 * suggested price. That price keeps the margin the old cost had when the old cost is usable, and
 * otherwise uses a fixed default margin. It is rounded up to the next half unit and never goes
 * below the new cost. An entry is flagged for change only when its current price no longer exceeds
 * the new cost.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using _t = wc.ym;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Servicio de Gestión de Compras.
/// </summary>
public partial class ServicioCompras : IServicioCompras
{
public async Task<ResultadoOperacion<List<DtoTarifaAfectadaCompra>>> ObtenerTarifasAfectadasPorCostoAsync(string productoId, decimal nuevoCosto, decimal costoAnterior = 0, string? almacenId = null)
{
// A blank product id or a new cost of zero or less returns an empty success list, not a failure.
if (string.IsNullOrWhiteSpace(productoId) || nuevoCosto <= 0) return ResultadoOperacion<List<DtoTarifaAfectadaCompra>>.Exito(new List<DtoTarifaAfectadaCompra>(), _t.aR());
try
{
var (negocioId, configAlmacenId) = await ResolverContextoOperativoAsync();
// An explicit warehouse id overrides the configured one; if both are blank, the tier and wholesale
// sections are skipped.
string sucursalIdParaCalculo = !string.IsNullOrWhiteSpace(almacenId) ? almacenId! : configAlmacenId;

var resultados = new List<DtoTarifaAfectadaCompra>();
// Margins are measured over cost unless the business preference matches the over-sale option,
// compared case-insensitively.
var metodoMargen = MetodoCalculoMargen.SobreCosto;

if (_repositorioPreferencias != null && !string.IsNullOrWhiteSpace(negocioId))
{
string prefMargen = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId!, _t.oq());
if (string.Equals(prefMargen, _t.oR(), StringComparison.OrdinalIgnoreCase))
metodoMargen = MetodoCalculoMargen.SobreVenta;
}

// 1. Listas de Precios Activas
if (_repositorioListasPrecio != null && !string.IsNullOrWhiteSpace(negocioId)) {
// Inactive lists are fetched too and filtered out in the loop below.
var listas = await _repositorioListasPrecio.ListarPorNegocioAsync(negocioId, soloActivas: false);
var detallesListas = await _repositorioListasPrecio.ListarPreciosPorProductoAsync(productoId);
// A duplicate ListaId makes ToDictionary throw, which ends in the catch block as a failure result.
var mapaDetallesListas = detallesListas.ToDictionary(d => d.ListaId, d => d.PrecioVentaDecimal);

foreach(var lista in listas.Where(l => l.Activo)) {
// Lists with no price for this product, or a price of zero or less, produce no entry.
if (mapaDetallesListas.TryGetValue(lista.ListaId, out decimal precioActualLista) && precioActualLista > 0) {
// This is the margin the current price would leave at the new cost, reported for comparison.
decimal margenActual = ManejadorMargenGalneRen.CalcularMargenPorcentaje(nuevoCosto, precioActualLista, metodoMargen);

decimal precioSugerido;
// The old margin is only preserved when the old cost was positive and the price was above it;
// otherwise the margin would be zero or negative.
if (costoAnterior > 0 && precioActualLista > costoAnterior)
{
// Se conserva el porcentaje de margen que tenía la lista con el costo anterior
decimal margenOriginalLista = ManejadorMargenGalneRen.CalcularMargenPorcentaje(costoAnterior, precioActualLista, metodoMargen);
precioSugerido = ManejadorMargenGalneRen.CalcularPrecioVenta(nuevoCosto, margenOriginalLista, metodoMargen);
}
else
{
// Sin un costo anterior útil se sugiere un margen base del 20%
precioSugerido = ManejadorMargenGalneRen.CalcularPrecioVenta(nuevoCosto, 20m, metodoMargen);
}
// Rounds up to the next 0.50 and floors at the new cost. For example, 12.30 becomes 24.6 when
// doubled, 25 after the ceiling and 12.50 after halving; with a new cost of 13 the result is 13.
precioSugerido = Math.Max(nuevoCosto, Math.Ceiling(precioSugerido * 2m) / 2m);

// Prices still above the new cost are listed but not preselected for change.
bool requiereCambio = precioActualLista <= nuevoCosto;
resultados.Add(new DtoTarifaAfectadaCompra {
TarifaId = lista.ListaId,
Tipo = TipoTarifaCompra.ListaPrecio,
NombreTarifa = $"{_t.or()}{lista.Nombre}",
CantidadMinima = 1,
CostoAnterior = costoAnterior,
PrecioActual = precioActualLista,
NuevoCosto = nuevoCosto,
MargenActual = margenActual,
PrecioSugerido = precioSugerido,
NuevoPrecio = precioSugerido,
NuevoMargen = ManejadorMargenGalneRen.CalcularMargenPorcentaje(nuevoCosto, precioSugerido, metodoMargen),
AplicarCambio = requiereCambio
});
}
}
}

// 2. Escalas de Mayoreo
if (!string.IsNullOrWhiteSpace(sucursalIdParaCalculo))
{
var escalas = await _repositorioCatalogo.ObtenerEscalasMayoreoAsync(productoId, sucursalIdParaCalculo);
foreach (var escala in escalas)
{
decimal precioUnitario = escala.PrecioUnitario;
// Tiers with no positive unit price are skipped.
if (precioUnitario <= 0) continue;

decimal margenActual = ManejadorMargenGalneRen.CalcularMargenPorcentaje(nuevoCosto, precioUnitario, metodoMargen);

decimal precioSugerido;
if (costoAnterior > 0 && precioUnitario > costoAnterior)
{
decimal margenOriginalEscala = ManejadorMargenGalneRen.CalcularMargenPorcentaje(costoAnterior, precioUnitario, metodoMargen);
precioSugerido = ManejadorMargenGalneRen.CalcularPrecioVenta(nuevoCosto, margenOriginalEscala, metodoMargen);
}
else
{
// Tiers fall back to a 15% margin, while price lists use 20%.
precioSugerido = ManejadorMargenGalneRen.CalcularPrecioVenta(nuevoCosto, 15m, metodoMargen);
}
precioSugerido = Math.Max(nuevoCosto, Math.Ceiling(precioSugerido * 2m) / 2m);

bool requiereCambio = precioUnitario <= nuevoCosto;
resultados.Add(new DtoTarifaAfectadaCompra {
TarifaId = escala.EscalaId,
Tipo = TipoTarifaCompra.EscalaMayoreo,
NombreTarifa = $"{_t.oS()}{escala.CantidadMinima}{_t.os()}",
SucursalId = sucursalIdParaCalculo,
CantidadMinima = escala.CantidadMinima,
CostoAnterior = costoAnterior,
PrecioActual = precioUnitario,
NuevoCosto = nuevoCosto,
MargenActual = margenActual,
PrecioSugerido = precioSugerido,
NuevoPrecio = precioSugerido,
NuevoMargen = ManejadorMargenGalneRen.CalcularMargenPorcentaje(nuevoCosto, precioSugerido, metodoMargen),
AplicarCambio = requiereCambio
});
}
}

// 3. Precio Mayoreo Paralelo de Catálogo (Producto)
if (!string.IsNullOrWhiteSpace(sucursalIdParaCalculo))
{
// The product's own wholesale price is only considered when it is present and positive.
var prodBase = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, sucursalIdParaCalculo);
if (prodBase != null && prodBase.PrecioMayoreo.HasValue && prodBase.PrecioMayoreo.Value > 0)
{
decimal precioMayoreo = prodBase.PrecioMayoreo.Value;
decimal margenActualMayoreo = ManejadorMargenGalneRen.CalcularMargenPorcentaje(nuevoCosto, precioMayoreo, metodoMargen);

decimal precioSugeridoMayoreo;
if (costoAnterior > 0 && precioMayoreo > costoAnterior)
{
decimal margenOriginalMayoreo = ManejadorMargenGalneRen.CalcularMargenPorcentaje(costoAnterior, precioMayoreo, metodoMargen);
precioSugeridoMayoreo = ManejadorMargenGalneRen.CalcularPrecioVenta(nuevoCosto, margenOriginalMayoreo, metodoMargen);
}
else
{
precioSugeridoMayoreo = ManejadorMargenGalneRen.CalcularPrecioVenta(nuevoCosto, 15m, metodoMargen);
}
precioSugeridoMayoreo = Math.Max(nuevoCosto, Math.Ceiling(precioSugeridoMayoreo * 2m) / 2m);

// The entry uses productoId as its tariff id, since this price belongs to the product rather than
// to a list or tier.
bool requiereCambioMayoreo = precioMayoreo <= nuevoCosto;
resultados.Add(new DtoTarifaAfectadaCompra {
TarifaId = productoId,
Tipo = TipoTarifaCompra.MayoreoSimple,
NombreTarifa = _t.oT(),
CantidadMinima = prodBase.MinimoMayoreo > 0 ? prodBase.MinimoMayoreo : 1,
CostoAnterior = costoAnterior,
PrecioActual = precioMayoreo,
NuevoCosto = nuevoCosto,
MargenActual = margenActualMayoreo,
PrecioSugerido = precioSugeridoMayoreo,
NuevoPrecio = precioSugeridoMayoreo,
NuevoMargen = ManejadorMargenGalneRen.CalcularMargenPorcentaje(nuevoCosto, precioSugeridoMayoreo, metodoMargen),
AplicarCambio = requiereCambioMayoreo
});
}
}

// Entries are returned in section order: lists, then tiers, then the product wholesale price.
return ResultadoOperacion<List<DtoTarifaAfectadaCompra>>.Exito(resultados, _t.aR());
}
catch (Exception exTar)
{
// Any exception from resolving context, preferences or repositories is turned into a failure whose
// message ends with the exception text.
return ResultadoOperacion<List<DtoTarifaAfectadaCompra>>.Falla($"{_t.ot()}{exTar.Message}", _t.dm());
}
}
}
