/*
 * Corrects the unit costs and subtotals of an existing purchase order's line items, recomputes the
 * order total and saves the order with its details, then for completed orders can push the
 * corrected per-unit cost into the catalog of the order's branch. Control runs in a fixed order:
 * validate the input, load the order, reject cancelled orders and orders older than 30 days, load
 * the details, match corrections to details by ProductoId, rewrite the cent amounts, sum, persist,
 * and only after that sync the catalog and notify. Expected failures return a ResultadoOperacion
 * failure with an error code, and any exception is caught and returned as an internal error.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace GalneRen.Nucleo.Servicios
{
    public partial class ServicioCompras : IServicioCompras
    {
        // 📦 MÉTODO PARA CORREGIR PRECIOS Y SUBTOTALES DE UNA ORDEN DE COMPRA
        public async Task<ResultadoOperacion<bool>> CorregirCostosCompraAsync(string ordenId, List<DtoItemCorregirCosto> preciosCorregidos)
        {
            try
            {
                // Empty, whitespace or null ids fail here, before the repository is queried.
                if (string.IsNullOrWhiteSpace(ordenId))
                    return ResultadoOperacion<bool>.Falla("Identificador de orden no válido.", CodigosError.DatosInvalidos);

                // A null or empty correction list is rejected, so the rest of the method always
                // has at least one correction to match.
                if (preciosCorregidos == null || !preciosCorregidos.Any())
                    return ResultadoOperacion<bool>.Falla("No se recibieron datos para corregir.", CodigosError.DatosInvalidos);

                var orden = await _repositorioCompras.ObtenerOrdenPorIdAsync(ordenId);
                if (orden == null)
                    return ResultadoOperacion<bool>.Falla("La orden de compra no existe.", CodigosError.RegistroNoEncontrado);

                // Impedir editar órdenes canceladas
                if (string.Equals(orden.Estado, EstadoOrdenCompra.Cancelada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                    return ResultadoOperacion<bool>.Falla("No se pueden modificar los precios de una orden cancelada.", CodigosError.DatosInvalidos);

                // Ventana de 30 días para editar
                var diasDesdeCompra = DateTime.UtcNow - orden.FechaCompra;
                // The check uses a strict greater-than, so an order exactly 30 days old can still
                // be edited; the difference is measured against UtcNow.
                if (diasDesdeCompra.TotalDays > 30)
                {
                    // The date is converted to local time only for the error message.
                    var fechaLocal = orden.FechaCompra.AFechaLocal();
                    string fechaStr = fechaLocal.ToString("dd/MM/yyyy");
                    return ResultadoOperacion<bool>.Falla($"La orden de compra a corregir está fuera del plazo de 30 días (Fecha original: {fechaStr}).", CodigosError.DatosInvalidos);
                }

                var detallesActuales = await _repositorioCompras.ObtenerDetallesOrdenAsync(ordenId);
                var listaDetalles = detallesActuales.ToList();
                // An order with no details is rejected rather than saved with a total of zero.
                if (!listaDetalles.Any())
                    return ResultadoOperacion<bool>.Falla("La orden de compra no tiene productos registrados.", CodigosError.DatosInvalidos);

                // Cruzamos los precios recibidos con los detalles guardados
                var preciosDict = preciosCorregidos.ToDictionary(x => x.ProductoId, x => x);

                // Details with no matching correction keep their stored cents but still count
                // toward the recomputed total. Corrections whose ProductoId is not in the order
                // are ignored.
                foreach (var item in listaDetalles)
                {
                    // If a duplicate ProductoId reaches the dictionary above, ToDictionary throws
                    // and the catch returns an internal error. A negative cost returns before
                    // saving, so in-memory edits to earlier items are discarded.
                    if (preciosDict.TryGetValue(item.ProductoId, out var precioNuevo))
                    {
                        // Validación extra por seguridad
                        if (precioNuevo.NuevoCostoUnitario < 0)
                            return ResultadoOperacion<bool>.Falla($"El costo ajustado para el artículo es inválido.", CodigosError.DatosInvalidos);

                        // Si viene un subtotal manual, se respeta tal cual
                        if (precioNuevo.NuevoSubtotalManual.HasValue && precioNuevo.NuevoSubtotalManual.Value >= 0)
                        {
                            // A negative manual subtotal fails the condition above and falls
                            // through to the computed branch.
                            item.SubtotalCentavos = (int)Math.Round(precioNuevo.NuevoSubtotalManual.Value * 100);
                            // The per-unit cost still comes from NuevoCostoUnitario, divided by
                            // units per package, regardless of the manual subtotal.
                            item.CostoUnitarioCentavos = (int)Math.Round((item.CantidadPorEmpaque > 0
                                ? Math.Round(precioNuevo.NuevoCostoUnitario / item.CantidadPorEmpaque.Value, 4, MidpointRounding.AwayFromZero)
                                : precioNuevo.NuevoCostoUnitario) * 100);
                        }
                        else
                        {
                            // Sin subtotal manual se calcula a partir del costo unitario
                            decimal cantidadParaCalculo = (item.CantidadEmpaques > 0) ? item.CantidadEmpaques.Value : item.Cantidad;
                            // Example: 3 packages at 120.00 gives 360.00, stored below as 36000
                            // cents. Without a package count, the plain quantity is used.
                            decimal subtotalNuevoDecimal = Math.Round(cantidadParaCalculo * precioNuevo.NuevoCostoUnitario, 2, MidpointRounding.AwayFromZero);
                            item.SubtotalCentavos = (int)Math.Round(subtotalNuevoDecimal * 100);

                            // Example: 120.00 per package with 12 per package gives 10.0000,
                            // stored as 1000 cents.
                            decimal costoUnitarioBase = (item.CantidadPorEmpaque > 0)
                                ? Math.Round(precioNuevo.NuevoCostoUnitario / item.CantidadPorEmpaque.Value, 4, MidpointRounding.AwayFromZero)
                                : precioNuevo.NuevoCostoUnitario;

                            item.CostoUnitarioCentavos = (int)Math.Round(costoUnitarioBase * 100);
                        }
                    }
                }

                // Recalcular el total general de la orden leyendo de la lista ya modificada
                orden.TotalCentavos = listaDetalles.Sum(d => d.SubtotalCentavos);
                // The total is the sum of the cent subtotals, so it matches the details exactly
                // with no further rounding.
                orden.ModificadoEn = DateTime.UtcNow;

                // The order is saved before any catalog change. A later exception in the catalog
                // loop still returns a failure, even though the corrected prices are already
                // stored.
                bool resRepo = await _repositorioCompras.ActualizarOrdenYDetallesAsync(orden, listaDetalles);
                if (!resRepo) return ResultadoOperacion<bool>.Falla("Error al persistir correcciones.", CodigosError.ErrorInterno);

                // SINCRONIZACIÓN CON EL CATÁLOGO (Si la orden se COMPLETÓ)
                bool seActualizoCatalogo = false;
                // Catalog sync applies only to completed orders, and only to items whose
                // correction sets ActualizarCostoCatalogo.
                if (string.Equals(orden.Estado, EstadoOrdenCompra.Completada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var item in listaDetalles)
                    {
                        if (preciosDict.TryGetValue(item.ProductoId, out var precioNuevo) && precioNuevo.ActualizarCostoCatalogo)
                        {
                            // This repeats the per-unit derivation used for CostoUnitarioCentavos,
                            // so the catalog receives the same cent value that was stored on the
                            // detail.
                            decimal costoBaseFinal = item.CantidadPorEmpaque > 0
                                ? Math.Round(precioNuevo.NuevoCostoUnitario / item.CantidadPorEmpaque.Value, 4, MidpointRounding.AwayFromZero)
                                : precioNuevo.NuevoCostoUnitario;

                            int costoBaseCentavos = (int)Math.Round(costoBaseFinal * 100);

                            // The same cent value goes into both cost parameters, and the last two
                            // arguments are passed as null.
                            await _repositorioCatalogo.ActualizarCostosYPrecioAsync(
                                item.ProductoId,
                                orden.SucursalId,
                                costoBaseCentavos,
                                costoBaseCentavos,
                                null, null
                            );
                            seActualizoCatalogo = true;
                        }
                    }
                }

                // Notificamos si hubo cambios de costos en el catálogo
                if (seActualizoCatalogo)
                {
                    // The notifier is optional, and it is called once, however many products were
                    // updated.
                    _notificador?.NotificarCatalogoModificado();
                }

                return ResultadoOperacion<bool>.Exito(true, $"✅ Precios de la orden {orden.Folio} corregidos exitosamente.");
            }
            catch (Exception ex)
            {
                // The full exception text is kept only in detalleTecnico; the message itself stays
                // generic.
                return ResultadoOperacion<bool>.Falla("Fallo crítico al editar precios.", CodigosError.ErrorInterno, detalleTecnico: ex.ToString());
            }
        }
    }
}
