using System;
using System.Linq;
using System.Threading.Tasks;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using wc;

namespace GalneRen.Nucleo.Servicios
{
    public partial class ServicioCompras : IServicioCompras
    {
        /// <summary>
        /// Completa una orden de compra: cambia su estado a Completada y genera, por
        /// cada item, un movimiento de inventario de tipo Entrada que incrementa el
        /// stock, ademas de actualizar el costo unitario y el costo promedio del producto.
        /// </summary>
        /// <param name="ordenId">Identificador de la orden de compra a marcar como recibida.</param>
        public async Task<ResultadoOperacion<bool>> RecibirPedidoAsync(string ordenId)
        {
            if (string.IsNullOrWhiteSpace(ordenId))
                return ResultadoOperacion<bool>.Falla(ym.oU(), ym.aj());

            var orden = await _repositorioCompras.ObtenerOrdenPorIdAsync(ordenId);
            if (orden == null)
                return ResultadoOperacion<bool>.Falla(ym.ms(), ym.dK());

            // Only draft orders can be received, compared case-insensitively, so a completed order
            // cannot add its stock a second time.
            if (!string.Equals(orden.Estado, EstadoOrdenCompra.Borrador.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                return ResultadoOperacion<bool>.Falla(ym.ou() + orden.Estado, ym.li());

            var detalles = (await _repositorioCompras.ObtenerDetallesOrdenAsync(ordenId)).ToList();
            if (!detalles.Any())
                return ResultadoOperacion<bool>.Falla(ym.oV(), ym.aj());

            var almacenId = orden.SucursalId;
            // The session user is preferred, and the order's creator is used when there is no
            // session user.
            var usuarioOperacionId = string.IsNullOrWhiteSpace(_appSesion.UsuarioId) ? orden.UsuarioId : _appSesion.UsuarioId;

            // Las notas de la orden se conservan al completar.
            var actualizado = await _repositorioCompras.ActualizarEstadoOrdenAsync(ordenId, EstadoOrdenCompra.Completada.ObtenerDescripcion(), orden.Notas);
            // The order is completed before any stock or cost moves, so a failed status update
            // leaves both untouched and a retry cannot add the stock a second time.
            if (!actualizado)
                return ResultadoOperacion<bool>.Falla(ym.oW(), ym.Na());

            foreach (var detalle in detalles)
            {
                // Cantidad actual del producto en el almacen destino, antes de sumar la entrada.
                var cantidadAntes = await _repositorioInventario.ObtenerCantidadActualAsync(almacenId, detalle.ProductoId);
                var cantidadDespues = cantidadAntes + detalle.Cantidad;

                var movimiento = new MovimientoInventario
                {
                    MovimientoId = Guid.NewGuid().ToString(ym.aG()),
                    SucursalId = almacenId,
                    ProductoId = detalle.ProductoId,
                    Tipo = TipoMovimientoInventario.Entrada.ObtenerDescripcion(),
                    Cantidad = detalle.Cantidad,
                    CantidadAntes = cantidadAntes,
                    CantidadDespues = cantidadDespues,
                    ReferenciaId = orden.Folio,
                    UsuarioId = usuarioOperacionId,
                    Nota = ym.ov() + orden.Folio + ym.gD(),
                    OcurridoEn = DateTime.UtcNow
                };
                await _repositorioInventario.RegistrarMovimientoYAjustarStockAsync(movimiento);

                // Costo del producto a partir de la compra recibida: se usa el costo del item y,
                // cuando es cero o negativo, el costo del catalogo. El costo promedio se pondera
                // con las existencias previas.
                var producto = await _repositorioCatalogo.ObtenerProductoPorIdAsync(detalle.ProductoId, almacenId);
                var costoCentavosItem = detalle.CostoUnitarioCentavos;
                var costoCentavos = costoCentavosItem;
                // A zero or negative item cost falls back to the catalogue cost. If that is not
                // positive either, the item cost is kept as it is.
                if (costoCentavosItem <= 0 && producto != null && producto.PrecioCosto > 0)
                    costoCentavos = (int)Math.Round(producto.PrecioCosto * 100m);

                var costoPromedio = costoCentavos;
                // With no prior stock or no product found, the average is just the received cost.
                if (cantidadAntes > 0 && producto != null)
                {
                    // Uses the catalogue cost when there is no positive average yet. Both are
                    // currency amounts, converted to cents here.
                    var costoPromedioActualCentavos = (int)Math.Round((producto.CostoPromedio > 0 ? producto.CostoPromedio : producto.PrecioCosto) * 100m);
                    var sumaCosto = cantidadAntes * costoPromedioActualCentavos;
                    var sumaEntradas = detalle.Cantidad * costoCentavos;
                    var denominador = cantidadAntes + detalle.Cantidad;
                    // Weighted average in cents. For example, 10 on hand at 500 plus 5 received at
                    // 800 gives (5000 + 4000) / 15 = 600.
                    costoPromedio = denominador > 0 ? (int)Math.Round((sumaCosto + sumaEntradas) / denominador) : costoCentavos;
                }
                await _repositorioCatalogo.ActualizarCostosYPrecioAsync(detalle.ProductoId, almacenId, costoCentavos, costoPromedio);
            }

            // Listeners are notified only after the order is completed. The broadcaster may be
            // absent, so the calls are skipped when it is null.
            _notificador?.NotificarStockModificado();
            _notificador?.NotificarCatalogoModificado();

            return ResultadoOperacion<bool>.Exito(true, ym.ow() + orden.Folio + ym.oX());
        }
    }
}
