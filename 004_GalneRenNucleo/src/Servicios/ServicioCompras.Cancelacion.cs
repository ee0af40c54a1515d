using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using GalneRen.Nucleo.Utilidades;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Logica de negocio para el modulo de Compras.
/// </summary>
public partial class ServicioCompras : IServicioCompras
{
    // ================================================================================================
    // ANULACION DE ORDENES
    // ================================================================================================

    public async Task<ResultadoOperacion<bool>> CancelarCompraAsync(string ordenCompraId, string? motivoAnulacion)
    {
        if (string.IsNullOrWhiteSpace(ordenCompraId))
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx016, GalneRen.Nucleo.Textos.CodigosError.Validacion);
        }

        // 1) Obtener orden para reversar inventario.
        OrdenCompra? orden = await _repositorioCompras.ObtenerOrdenPorIdAsync(ordenCompraId);
        if (orden == null)
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx017, GalneRen.Nucleo.Textos.CodigosError.NoEncontrado);
        }

        if (string.Equals(orden.Estado, EstadoOrdenCompra.Cancelada.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx018, GalneRen.Nucleo.Textos.CodigosError.ReglaNegocio);
        }

        IEnumerable<DetalleOrdenCompra> detallesEnumerable =
            await _repositorioCompras.ObtenerDetallesOrdenAsync(ordenCompraId);
        List<DetalleOrdenCompra> detalles = detallesEnumerable.ToList();

        if (!detalles.Any())
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx019, GalneRen.Nucleo.Textos.CodigosError.Validacion);
        }

        // 2) Usuario ejecutor
        string sucursalId = orden.SucursalId;
        // The current user is recorded as the one voiding the order; without one, the order's own
        // user is used instead.
        string usuarioId = string.IsNullOrWhiteSpace(_appSesion.UsuarioId)
            ? orden.UsuarioId
            : _appSesion.UsuarioId;

        // A blank reason is replaced by a default text, so the movement note and the order notes
        // always carry some reason.
        string motivoLimpio = string.IsNullOrWhiteSpace(motivoAnulacion)
            ? GalneRen.Nucleo.Textos.Servicios.Mx020
            : motivoAnulacion.Trim();

        // 3) Verificar que cada producto tenga stock suficiente para revertir.
        // Las ordenes en borrador nunca aplicaron entrada de inventario, asi que se omiten reversas.
        string estadoOrden = orden.Estado?.Trim();
        // Draft orders never added stock, so they skip the age limit, the stock check, the
        // reversal and the stock notification, and are only marked cancelled.
        bool esBorradorOrden = string.Equals(
            estadoOrden,
            EstadoOrdenCompra.Borrador.ObtenerDescripcion(),
            StringComparison.OrdinalIgnoreCase);

        if (!esBorradorOrden)
        {
            // FechaCompra is compared with UtcNow, so it must be stored in UTC; an order older
            // than 30 days, counting fractions of a day, cannot be voided.
            TimeSpan antiguedad = DateTime.UtcNow - orden.FechaCompra;
            if (antiguedad.TotalDays > 30)
            {
                string fechaOrden = orden.FechaCompra.AFechaLocal().ToString(GalneRen.Nucleo.Textos.General.GN09);
                return ResultadoOperacion<bool>.Falla(
                    $"{GalneRen.Nucleo.Textos.Servicios.Mx021}{fechaOrden}{GalneRen.Nucleo.Textos.Servicios.Mx022}",
                    GalneRen.Nucleo.Textos.CodigosError.ReglaNegocio);
            }
        }

        // Every line is checked before any reversal is written, so a shortage on one product
        // leaves stock untouched for all of them rather than reversing only part of the order.
        if (!esBorradorOrden)
        {
            IEnumerable<DtoDetalleOrdenCompra> detallesConNombreEnumerable =
                await _repositorioCompras.ObtenerDetallesConProductoAsync(ordenCompraId);

            List<DtoDetalleOrdenCompra> detallesConNombre = detallesConNombreEnumerable.ToList();

            // A product on several lines is keyed once, with the name of its first line, so an
            // order holding the same product on two lines is checked like any other.
            var nombrePorProducto = detallesConNombre.DistinctBy(d => d.ProductoId).ToDictionary(d => d.ProductoId, d => d.ProductoNombre);
            var faltantes = new List<string>();
            foreach (DetalleOrdenCompra detalle in detalles.DistinctBy(d => d.ProductoId))
            {
                decimal stockActual = await _repositorioInventario.ObtenerCantidadActualAsync(sucursalId, detalle.ProductoId);
                // The lines for the same product are added together before the comparison, since
                // the reversal below removes all of them.
                decimal cantidadProducto = detalles.Where(d => d.ProductoId == detalle.ProductoId).Sum(d => d.Cantidad);
                if (stockActual < cantidadProducto)
                {
                    string nombre = nombrePorProducto.TryGetValue(detalle.ProductoId, out string? n) && !string.IsNullOrWhiteSpace(n)
                        ? n : detalle.ProductoId;
                    faltantes.Add($"{nombre} (se requiere {cantidadProducto:0.##} y hay {stockActual:0.##})");
                }
            }

            if (faltantes.Any())
            {
                string lista = string.Join(GalneRen.Nucleo.Textos.Servicios.Mx023, faltantes);
                return ResultadoOperacion<bool>.Falla(
                    $"{GalneRen.Nucleo.Textos.Servicios.Mx024}{lista}{GalneRen.Nucleo.Textos.Servicios.Mx025}",
                    GalneRen.Nucleo.Textos.CodigosError.ReglaNegocio);
            }
        }

        // 5) Marcar la orden como cancelada
        string notas = string.IsNullOrWhiteSpace(orden.Notas)
            ? $"{GalneRen.Nucleo.Textos.Servicios.Mx029}{motivoLimpio}{GalneRen.Nucleo.Textos.Servicios.Mx030}"
            : $"{orden.Notas}{GalneRen.Nucleo.Textos.Servicios.Mx029Anexo}{motivoLimpio}{GalneRen.Nucleo.Textos.Servicios.Mx030}";

        bool actualizado = await _repositorioCompras.ActualizarEstadoOrdenAsync(
            ordenCompraId,
            EstadoOrdenCompra.Cancelada.ObtenerDescripcion(),
            notas);

        // The order is cancelled before any stock is reversed, so a failed status update leaves
        // stock untouched and a retry cannot reverse it a second time.
        if (!actualizado)
        {
            return ResultadoOperacion<bool>.Falla(GalneRen.Nucleo.Textos.Servicios.Mx031, GalneRen.Nucleo.Textos.CodigosError.ErrorActualizacion);
        }

        if (!esBorradorOrden)
        {
            // 4) Procesar reversas
            foreach (DetalleOrdenCompra detalle in detalles)
            {
                // Stock is read again rather than reused from the check, so CantidadAntes reflects
                // any change made by a previous line in this loop.
                decimal stockActual = await _repositorioInventario.ObtenerCantidadActualAsync(sucursalId, detalle.ProductoId);
                // Floored at zero so the recorded after-quantity is never negative; with stock 8
                // and quantity 5 it is 3.
                decimal stockDespuesResta = Math.Max(0m, stockActual - detalle.Cantidad);

                var movimientoReversa = new MovimientoInventario
                {
                    MovimientoId = Guid.NewGuid().ToString(GalneRen.Nucleo.Textos.Servicios.Mx026),
                    SucursalId = sucursalId,
                    ProductoId = detalle.ProductoId,
                    Tipo = TipoMovimientoInventario.Salida.ObtenerDescripcion(), // reversa logica: salida
                    Cantidad = detalle.Cantidad,
                    CantidadAntes = stockActual,
                    CantidadDespues = stockDespuesResta,
                    ReferenciaId = orden.Folio,
                    UsuarioId = usuarioId,
                    Nota = $"{GalneRen.Nucleo.Textos.Servicios.Mx027}{orden.Folio}{GalneRen.Nucleo.Textos.Servicios.Mx028}{motivoLimpio}",
                    OcurridoEn = DateTime.UtcNow
                };

                // Each movement is saved as soon as it is built, so a failure partway leaves
                // earlier lines already reversed while the order is already cancelled.
                await _repositorioInventario.RegistrarMovimientoYAjustarStockAsync(movimientoReversa);
            }
        }

        if (!esBorradorOrden)
        {
            // Only non-draft orders touched stock, so only they announce a stock change.
            _notificador?.NotificarStockModificado();
        }

        string mensaje = esBorradorOrden
            ? $"{GalneRen.Nucleo.Textos.Servicios.Mx032}{orden.Folio}{GalneRen.Nucleo.Textos.Servicios.Mx033}"
            : $"{GalneRen.Nucleo.Textos.Servicios.Mx034}{orden.Folio}{GalneRen.Nucleo.Textos.Servicios.Mx035}";

        return ResultadoOperacion<bool>.Exito(true, mensaje);
    }
}
