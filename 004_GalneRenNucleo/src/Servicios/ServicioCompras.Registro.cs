/*
 * Registers a purchase order for the active business and a resolved destination branch, either as
 * a draft or as a completed purchase. It checks the operating context, supplier and lines, picks a
 * folio, and builds the order and its detail lines with money in cents. It then inserts a new
 * order or updates an existing draft through the purchases repository. For a completed purchase it
 * makes a second pass over the lines: it records an inventory entry for each one and, when
 * requested, updates costs, weighted average cost, sale prices across branches and secondary
 * rates. It then sends stock and catalog change notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Recursos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios
{
    /// <summary>
    /// Implementación del servicio de compras (Módulo 2).
    /// </summary>
    public partial class ServicioCompras : IServicioCompras
    {
        /// <summary>
        /// Public entry point for a completed purchase, which moves stock; it never saves the
        /// purchase as a draft.
        /// </summary>
        public Task<ResultadoOperacion<string>> RegistrarCompraAsync(DtoRegistrarCompra datos) => RegistrarOrdenCompraAsync(datos, comoBorrador: false);

        // A draft (a purchase order not yet received) is saved with its lines and moves no stock.
        private async Task<ResultadoOperacion<string>> RegistrarOrdenCompraAsync(DtoRegistrarCompra datos, bool comoBorrador)
        {
            // Both the business and the base branch must be active before anything is read or
            // written.
            var (negocioId, sucursalBaseId) = await ResolverContextoOperativoAsync();
            if (string.IsNullOrEmpty(negocioId) || string.IsNullOrEmpty(sucursalBaseId))
                return ResultadoOperacion<string>.Falla(Mensajes.NegocioSucursalNoActivos, Resources.resco_24);

            // The requested destination branch is resolved against the base branch; if the failure
            // carries no error code, resco_65 is used.
            var resultadoSucursal = await ResolverSucursalOperativaAsync(datos.SucursalIdDestino, sucursalBaseId);
            if (!resultadoSucursal.IsExito)
                return ResultadoOperacion<string>.Falla(resultadoSucursal.Mensaje, resultadoSucursal.CodigoError ?? Resources.resco_65);
            var sucursalId = resultadoSucursal.Datos!;

            if (string.IsNullOrWhiteSpace(datos.ProveedorId))
                return ResultadoOperacion<string>.Falla(Mensajes.ProveedorRequerido, Resources.resco_27);
            if (datos.Partidas == null || !datos.Partidas.Any())
                return ResultadoOperacion<string>.Falla(Mensajes.ProductoRequerido, Resources.resco_27);

            OrdenCompra? existing = null;
            // The existing order is loaded only when an id is supplied. It counts as an editable
            // draft only if its trimmed state matches the draft description, ignoring case; any
            // other state leads to a new order with a new id.
            if (!string.IsNullOrWhiteSpace(datos.OrdenId))
                existing = await _repositorioCompras.ObtenerOrdenPorIdAsync(datos.OrdenId);
            var editandoBorrador = existing != null && string.Equals(existing.Estado?.Trim(), EstadoOrdenCompra.Borrador.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);

            string folioFinal;
            if (string.IsNullOrWhiteSpace(datos.Folio))
            {
                // A draft being edited keeps its stored folio and skips folio generation. For a
                // new order, a failed generation or a blank generated folio aborts the operation.
                var folGen = editandoBorrador ? null : await GenerarSiguienteFolioAsync();
                if (folGen != null && (!folGen.IsExito || string.IsNullOrWhiteSpace(folGen.Datos)))
                    return ResultadoOperacion<string>.Falla(folGen.Mensaje, folGen.CodigoError ?? Resources.resco_20);
                folioFinal = editandoBorrador ? existing!.Folio : folGen!.Datos!;
            }
            else
            {
                // A supplied folio is trimmed. If a new order would reuse a folio that already
                // exists for this business and branch, the next generated folio replaces it. If
                // generation fails, the supplied folio is kept.
                folioFinal = datos.Folio.Trim();
                if (!editandoBorrador && await _repositorioCompras.ExisteFolioAsync(folioFinal, negocioId, sucursalId))
                {
                    var fol = await GenerarSiguienteFolioAsync();
                    if (fol.IsExito && !string.IsNullOrWhiteSpace(fol.Datos))
                        folioFinal = fol.Datos;
                }
            }

            // Math.Round without a mode rounds to even, so an exact midpoint such as 1234.5
            // becomes 1234. The tariff prices further down use AwayFromZero instead.
            int totalCentavos = (int)Math.Round(datos.Total * 100);
            // Reusing the draft's id lets the update replace the stored order and its lines.
            string ordenId = editandoBorrador ? existing!.OrdenId : Guid.NewGuid().ToString();
            var orden = new OrdenCompra
            {
                OrdenId = ordenId,
                NegocioId = negocioId,
                SucursalId = sucursalId,
                ProveedorId = datos.ProveedorId,
                UsuarioId = !string.IsNullOrEmpty(_appSesion.UsuarioId) ? _appSesion.UsuarioId : Resources.resco_23,
                Folio = folioFinal,
                TotalCentavos = totalCentavos,
                FechaCompra = DateTime.UtcNow,
                Estado = (comoBorrador ? EstadoOrdenCompra.Borrador : EstadoOrdenCompra.Completada).ObtenerDescripcion(),
                Notas = datos.Notas?.Trim()
            };

            // All lines are validated and built before any write, so a bad quantity or a negative
            // cost in any line aborts with nothing persisted.
            var detalles = new List<DetalleOrdenCompra>();
            foreach (var p in datos.Partidas)
            {
                if (p.Cantidad <= 0)
                    return ResultadoOperacion<string>.Falla($"{Resources.resco_37}{p.ProductoNombre}{Resources.resco_36}", Resources.resco_27);
                if (p.CostoUnitario < 0)
                    return ResultadoOperacion<string>.Falla($"{Resources.resco_38}{p.ProductoNombre}{Resources.resco_38a}", Resources.resco_27);
                // Stock quantity and unit cost are taken in storage units. The number of packs and
                // their size are kept only for pack purchases; otherwise the pack size is 1.
                var cantidadAlmacen = p.CantidadTotalAlmacen;
                var costoUnitCentavos = (int)Math.Round(p.CostoUnitarioAlmacen * 100);
                int subtotalCentavos = (int)Math.Round(p.Subtotal * 100);
                detalles.Add(new DetalleOrdenCompra
                {
                    DetalleId = Guid.NewGuid().ToString(),
                    OrdenId = orden.OrdenId,
                    ProductoId = p.ProductoId,
                    Cantidad = cantidadAlmacen,
                    CostoUnitarioCentavos = costoUnitCentavos,
                    SubtotalCentavos = subtotalCentavos,
                    EmpaqueCompra = p.ComprarPorEmpaque ? p.EmpaqueCompra : null,
                    CantidadPorEmpaque = p.ComprarPorEmpaque ? p.CantidadPorEmpaque : 1.0m,
                    CantidadEmpaques = p.ComprarPorEmpaque ? p.Cantidad : null
                });
            }

            string idRegistrado;
            // Updating a draft reports success as a bool, while inserting returns the id to hand
            // back.
            if (editandoBorrador)
            {
                var actualizado = await _repositorioCompras.ActualizarOrdenYDetallesAsync(orden, detalles);
                if (!actualizado)
                    return ResultadoOperacion<string>.Falla(Mensajes.BorradorOrdenNoActualizado, Resources.resco_20);
                idRegistrado = orden.OrdenId;
            }
            else
            {
                idRegistrado = await _repositorioCompras.RegistrarOrdenAsync(orden, detalles);
            }
            // Drafts stop here, without stock movement, cost or price changes, or notifications.
            if (comoBorrador)
                return ResultadoOperacion<string>.Exito(idRegistrado, $"{Resources.resco_40}{folioFinal}");

            // Second pass over the same lines; it runs only after the order is saved.
            foreach (var p in datos.Partidas)
            {
                var cantidadAlmacen = p.CantidadTotalAlmacen;
                var costoUnitCentavos = (int)Math.Round(p.CostoUnitarioAlmacen * 100);
                // Current stock is read per line, so both the movement's before and after
                // quantities and the average cost use the stock as it was before this line's
                // entry.
                var stockAnterior = await _repositorioInventario.ObtenerCantidadActualAsync(sucursalId, p.ProductoId);
                var stockDespues = stockAnterior + cantidadAlmacen;
                var nota = string.IsNullOrWhiteSpace(_appSesion.UsuarioId) ? null : _appSesion.UsuarioId;
                // The note spells out the pack breakdown only when the line was bought by a pack
                // of more than one unit; otherwise it cites just the folio.
                var notaMovimiento = p.ComprarPorEmpaque && p.TieneEmpaqueMultiple
                    ? $"{Resources.resco_39}{folioFinal}{Resources.resco_35}{p.Cantidad:F2}{Resources.resco_31}{p.EmpaqueCompra}{Resources.resco_32}{p.CantidadPorEmpaque:F2}{Resources.resco_31}{p.UnidadBase}"
                    : $"{Resources.resco_39}{folioFinal}{Resources.resco_29}";

                var movimiento = new GalneRen.Nucleo.Dominio.Entidades.MovimientoInventario
                {
                    MovimientoId = Guid.NewGuid().ToString(),
                    SucursalId = sucursalId,
                    ProductoId = p.ProductoId,
                    Tipo = TipoMovimientoInventario.Entrada.ObtenerDescripcion(),
                    Cantidad = cantidadAlmacen,
                    CantidadAntes = stockAnterior,
                    CantidadDespues = stockDespues,
                    ReferenciaId = folioFinal,
                    UsuarioId = nota,
                    Nota = notaMovimiento,
                    OcurridoEn = DateTime.UtcNow
                };
                // The result is discarded, so a failed movement does not stop the remaining lines
                // or the cost updates.
                _ = await _repositorioInventario.RegistrarMovimientoYAjustarStockAsync(movimiento);

                if (datos.ActualizarCostoProducto)
                {
                    var catalogoCosto = await _repositorioCatalogo.ObtenerProductoPorIdAsync(p.ProductoId, sucursalId);
                    var nuevoCostoCentavos = costoUnitCentavos;
                    // A zero unit cost falls back to the catalog's cost price, when that price is
                    // positive.
                    if (costoUnitCentavos <= 0 && catalogoCosto != null && catalogoCosto.PrecioCosto > 0)
                        nuevoCostoCentavos = (int)Math.Round(catalogoCosto.PrecioCosto * 100);
                    int? nuevoPrecioVentaCentavos = null;
                    if (p.AplicarNuevoPrecioVenta && p.NuevoPrecioVenta.HasValue && p.NuevoPrecioVenta.Value > 0)
                        nuevoPrecioVentaCentavos = (int)Math.Round(p.NuevoPrecioVenta.Value * 100);

                    // Masivo: compra real en bodega seleccionada vs registro de costo/precio en otras sucursales
                    int nuevoCostoPromedioCentavos;
                    // With no prior stock or no catalog entry, the new cost becomes the average.
                    // Otherwise the average is weighted by quantity. For example, 10 units at 2000
                    // plus 5 bought at 2600 gives (20000 + 13000) / 15 = 2200. The purchase side
                    // uses the raw unit cost, not the fallback cost.
                    if (stockAnterior <= 0 || catalogoCosto == null)
                        nuevoCostoPromedioCentavos = nuevoCostoCentavos;
                    else
                    {
                        // The previous average is preferred as the old cost; the cost price is
                        // used when that average is not positive.
                        var costoAnteriorCentavos = (int)Math.Round((catalogoCosto.CostoPromedio > 0 ? catalogoCosto.CostoPromedio : catalogoCosto.PrecioCosto) * 100);
                        var valorInventarioAnterior = stockAnterior * costoAnteriorCentavos;
                        var costoCompraRealCentavos = cantidadAlmacen * costoUnitCentavos;
                        var stockDespuesCalc = stockAnterior + cantidadAlmacen;
                        nuevoCostoPromedioCentavos = stockDespuesCalc > 0
                            ? (int)Math.Round((valorInventarioAnterior + costoCompraRealCentavos) / stockDespuesCalc)
                            : nuevoCostoCentavos;
                    }

                    // With no branches selected, only the purchase branch receives prices;
                    // duplicate ids are removed.
                    var sucursalIdsAct = datos.SucursalIdsActualizarPrecios;
                    if (sucursalIdsAct == null || !sucursalIdsAct.Any())
                        sucursalIdsAct = new List<string> { sucursalId };
                    else
                        sucursalIdsAct = sucursalIdsAct.Distinct().ToList();

                    int? nuevoPrecioVentaEmpaqueCentavos = null;
                    if (p.AplicarNuevoPrecioVentaEmpaque && p.NuevoPrecioVentaEmpaque.HasValue && p.NuevoPrecioVentaEmpaque.Value > 0)
                        nuevoPrecioVentaEmpaqueCentavos = (int)Math.Round(p.NuevoPrecioVentaEmpaque.Value * 100);

                    // The purchase branch always gets the new cost and average. Its sale price
                    // changes only if it is in the selected list. The pack sale price is applied
                    // only here.
                    _ = await _repositorioCatalogo.ActualizarCostosYPrecioAsync(p.ProductoId, sucursalId, nuevoCostoCentavos, nuevoCostoPromedioCentavos, sucursalIdsAct.Contains(sucursalId) ? nuevoPrecioVentaCentavos : null, nuevoPrecioVentaEmpaqueCentavos);
                    if (nuevoPrecioVentaCentavos.HasValue && nuevoPrecioVentaCentavos.Value > 0)
                    {
                        // Each other selected branch gets the same cost, average and sale price
                        // but no pack price, and only when a positive new sale price exists.
                        foreach (var sid in sucursalIdsAct)
                        {
                            if (sid != sucursalId)
                                await _repositorioCatalogo.ActualizarCostosYPrecioAsync(p.ProductoId, sid, nuevoCostoCentavos, nuevoCostoPromedioCentavos, nuevoPrecioVentaCentavos, null);
                        }
                    }

                    // Aplicar tarifas secundarias seleccionadas por el usuario
                    if (p.TarifasSecundariasAjuste != null && p.TarifasSecundariasAjuste.Any())
                    {
                        // Each checked tariff with a positive price is written as cents, with the
                        // midpoint rounded away from zero.
                        foreach (var tarifa in p.TarifasSecundariasAjuste)
                        {
                            if (!tarifa.AplicarCambio || tarifa.NuevoPrecio <= 0) continue;
                            var precioCentavos = (int)Math.Round(tarifa.NuevoPrecio * 100, MidpointRounding.AwayFromZero);
                            switch (tarifa.Tipo)
                            {
                                case TipoTarifaCompra.ListaPrecio:
                                    // List prices are skipped when no price-list repository is
                                    // available or the tariff has no id.
                                    if (_repositorioListasPrecio == null || string.IsNullOrWhiteSpace(tarifa.TarifaId)) break;
                                    await _repositorioListasPrecio.GuardarPrecioProductoAsync(tarifa.TarifaId, p.ProductoId, precioCentavos);
                                    break;
                                case TipoTarifaCompra.EscalaMayoreo:
                                    if (string.IsNullOrWhiteSpace(tarifa.TarifaId)) break;
                                    await _repositorioCatalogo.ActualizarPrecioEscalaMayoreoAsync(tarifa.TarifaId, precioCentavos);
                                    break;
                                case TipoTarifaCompra.MayoreoSimple:
                                    // The simple wholesale price is set per product, with no
                                    // branch argument.
                                    await _repositorioCatalogo.ActualizarPrecioMayoreoProductoAsync(p.ProductoId, precioCentavos);
                                    break;
                            }
                        }
                    }
                }
            }

            // The notifier is optional; the stock notice is sent once after all lines, not per
            // line.
            _notificador?.NotificarStockModificado();
            // Notificar también el catálogo general si se actualizó algún costo o precio
            if (datos.ActualizarCostoProducto)
                _notificador?.NotificarCatalogoModificado();

            // Returns the registered order id with a message that carries the final folio, which
            // may differ from the one supplied.
            return ResultadoOperacion<string>.Exito(idRegistrado, $"{Resources.resco_40}{folioFinal}");
        }
    }
}
