/*
 * Query side of the purchase service, for next folios, purchase history, purchase detail, branch
 * lists for price adjustment and restock suggestions. Most methods first resolve the operating
 * user and branch with ResolverContextoOperativoAsync, then delegate to the purchases, supplier or
 * business repository and wrap the outcome in ResultadoOperacion. ObtenerDetalleCompraAsync skips
 * the context and looks up by order id alone. Validation differs per method: some require both
 * user and branch, one only the branch, and ObtenerComprasPorProductoAsync none.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

public partial class ServicioCompras : IServicioCompras
{
    /// <summary>
    /// Both the repository folio and the locally built one return as success with message "OK", so
    /// callers get no sign of which path produced it. The local form is OC-CORP-yyyyMMdd-NNN, where
    /// Random.Next(100, 999) yields 100 to 998 because the upper bound is exclusive.
    /// </summary>
    public async Task<ResultadoOperacion<string>> GenerarSiguienteFolioAsync()
    {
        var (usr, suc) = await ResolverContextoOperativoAsync();
        // Only the branch is required here; the user goes to the repository with the
        // null-forgiving operator.
        if (string.IsNullOrEmpty(suc)) return ResultadoOperacion<string>.Falla("Selecciona una sucursal activa", CodigosError.DatosInvalidos);

        try {
            string nuevoFolio = await _repositorioCompras.ObtenerSiguienteFolioSugeridoAsync(usr!, suc);
            return ResultadoOperacion<string>.Exito(nuevoFolio, "OK");
        } catch {
            // Folio de respaldo si el repositorio no puede calcular el siguiente
            string targetFolio = $"OC-CORP-{DateTime.Now:yyyyMMdd}-{new Random().Next(100, 999)}";
            return ResultadoOperacion<string>.Exito(targetFolio, "OK");
        }
    }

    public async Task<ResultadoOperacion<IEnumerable<DtoResumenCompra>>> ListarHistorialComprasAsync(int limite = 100)
    {
        var (usr, suc) = await ResolverContextoOperativoAsync();
        // Both user and branch must be non-empty; limite reaches the repository unchanged, 100 by
        // default.
        if (string.IsNullOrEmpty(usr) || string.IsNullOrEmpty(suc)) return ResultadoOperacion<IEnumerable<DtoResumenCompra>>.Falla("Contexto de sesión inválido", CodigosError.DatosInvalidos);

        var res = await _repositorioCompras.ListarHistorialComprasAsync(usr, suc, limite);
        return ResultadoOperacion<IEnumerable<DtoResumenCompra>>.Exito(res, "OK");
    }

    /// <summary>
    /// Historial de compras de un producto; filtra por sucursal (vacía = sucursal activa).
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>> ObtenerComprasPorProductoAsync(string productoId, int limite = 50, string? sucursalId = null)
    {
        // A blank product id returns an empty successful list rather than a failure.
        if (string.IsNullOrWhiteSpace(productoId))
            return ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>.Exito(Array.Empty<DtoHistorialCompraProducto>(), "OK");
        try
        {
            var (usr, sucFallback) = await ResolverContextoOperativoAsync();
            // A whitespace-only sucursalId counts as absent, so "  " falls back to the active
            // branch. The context is not validated here, so a null user or branch reaches the
            // repository as is.
            var sucFiltro = !string.IsNullOrWhiteSpace(sucursalId) ? sucursalId : sucFallback;
            var res = await _repositorioCompras.ObtenerComprasPorProductoAsync(usr, sucFiltro, productoId, limite);
            return ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>.Exito(res, "OK");
        }
        catch (Exception ex)
        {
            // The exception message is embedded in the failure text, with code ErrorInterno.
            return ResultadoOperacion<IEnumerable<DtoHistorialCompraProducto>>.Falla($"Error al consultar historial de compras: {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    public async Task<ResultadoOperacion<DtoCompraDetallada>> ObtenerDetalleCompraAsync(string id)
    {
        // This method uses string literal error codes instead of CodigosError constants.
        if (string.IsNullOrWhiteSpace(id))
            return ResultadoOperacion<DtoCompraDetallada>.Falla("ID inválido", "IDENTIDAD_INVALIDA");

        var orden = await _repositorioCompras.ObtenerOrdenPorIdAsync(id);
        if (orden == null) return ResultadoOperacion<DtoCompraDetallada>.Falla("Compra no registrada", "NO_ENCONTRADO");

        Proveedor? prov = null;
        // The supplier lookup is optional. Without a ProveedorId or a supplier repository, or if
        // the lookup throws, prov stays null and the DTO shows "Proveedor desconocido" with null
        // RFC and phone.
        if (!string.IsNullOrEmpty(orden.ProveedorId) && _repositorioProveedor != null)
        {
            try { prov = await _repositorioProveedor.ObtenerProveedorPorIdAsync(orden.ProveedorId); } catch { }
        }

        // ToList materializes the lines so Partidas holds a list rather than a deferred query.
        var detalles = (await _repositorioCompras.ObtenerDetallesConProductoAsync(id)).ToList();
        var dto = new DtoCompraDetallada
        {
            OrdenId = orden.OrdenId,
            Folio = orden.Folio,
            ProveedorId = orden.ProveedorId,
            ProveedorNombre = prov?.RazonSocial ?? "Proveedor desconocido",
            ProveedorRfc = prov?.Rfc,
            ProveedorTelefono = prov?.Telefono,
            Total = orden.TotalDecimal,
            FechaCompra = orden.FechaCompra,
            Estado = orden.Estado,
            Notas = orden.Notas,
            Partidas = detalles
        };

        return ResultadoOperacion<DtoCompraDetallada>.Exito(dto, "OK");
    }

    // ─────────────────────────────────────────────────────────────────────────
    // AJUSTE DE PRECIOS POSTERIOR AL INGRESO DE COMPRA (OPCIONAL)
    // ─────────────────────────────────────────────────────────────────────────

    /// <summary>
    /// Lista las sucursales visibles para el usuario activo, marcando la sucursal activa.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>> ObtenerSucursalesAjustePrecioAsync()
    {
        var (usrPreferido, sucActiva) = await ResolverContextoOperativoAsync();
        // With no business repository the result is an empty success. The context has already been
        // resolved by this point.
        if (_repositorioNegocio == null)
            return ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>.Exito(Array.Empty<DtoSucursalAjustePrecio>(), "OK");

        try
        {
            // The list depends only on the active business.
            var sucursales = await _repositorioNegocio.ListarSucursalesAsync(usrPreferido!, false);

            // EsSucursalActual uses ordinal string equality with the active branch id; if
            // sucActiva is null or matches nothing, no entry is flagged.
            var dtos = sucursales.Select(s => new DtoSucursalAjustePrecio
            {
                SucursalId = s.SucursalId,
                Nombre = s.Nombre,
                EsSucursalActual = s.SucursalId == sucActiva
            }).ToList();

            return ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>.Exito(dtos, "OK");
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IEnumerable<DtoSucursalAjustePrecio>>.Falla($"Error al consultar sucursales: {ex.Message}", CodigosError.ErrorInterno);
        }
    }

    /// <summary>
    /// Productos con bajo stock filtrados por proveedor predeterminado.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>> ObtenerSugerenciasAbastecimientoAsync(string? proveedorId = null)
    {
        var (usr, suc) = await ResolverContextoOperativoAsync();
        // A null proveedorId is passed to the repository as is.
        if (string.IsNullOrEmpty(usr) || string.IsNullOrEmpty(suc))
            return ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>.Falla("Contexto de sesión inválido", CodigosError.DatosInvalidos);

        var res = await _repositorioCompras.ObtenerProductosBajoStockPorProveedorAsync(usr, suc, proveedorId);
        return ResultadoOperacion<IEnumerable<DtoSugerenciaAbastecimiento>>.Exito(res, "OK");
    }
}
