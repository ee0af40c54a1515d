/*
 * Part of the catalog service that assigns barcodes to existing products, runs ranked product
 * searches, deletes orphaned local images, removes empty categories and deletes product images.
 * Most methods first resolve the active branch (and, for barcodes, the catalog space) through
 * ObtenerNegocioSucursalActivosAsync, and stop with a failed ResultadoOperacion when that context
 * is missing. Barcode assignment reloads the product, copies every stored field into a save DTO
 * with only the barcode replaced, saves it through GuardarProductoAsync, and then reloads it again
 * so the caller receives the stored state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Resultados;
using GalneRen.Infraestructura.Datos;

namespace GalneRen.Nucleo.Servicios
{
    public partial class ServicioCatalogo : IServicioCatalogo
    {
        /// <summary>Asigna un código de barras (manual o interno) a un producto existente del espacio de catálogo y lo vuelve a guardar.</summary>
        public async Task<ResultadoOperacion<DtoProductoCatalogo>> AsignarCodigoBarrasAsync(string productoId, string? codigoBarrasManual = null)
        {
            // Both identifiers are needed here: the space scopes the product lookups, and the
            // branch scopes the duplicate-barcode check.
            var (sucursalId, espacioId) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(sucursalId) || string.IsNullOrEmpty(espacioId))
            {
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(
                    GalneRen.Infraestructura.Datos.TextosUsuarioInventario.EspacioCatalogoNoDisponible(),
                    TextosUsuario.ErrorGeneral());
            }

            // The current product supplies every value copied into the save DTO below, so a
            // missing product ends the call before any barcode is generated.
            var actual = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, espacioId);
            if (actual == null)
            {
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(
                    GalneRen.Infraestructura.Datos.TextosUsuarioInventario.ProductoCatalogoNoEncontradoSucursal(), TextosUsuario.ProductoNoEncontradoGeneral());
            }

            string codigoBarras;

            // Sin código de barras manual → asignar código interno
            if (string.IsNullOrWhiteSpace(codigoBarrasManual))
            {
                // A null, empty or whitespace manual code falls into this branch and an internal
                // code is generated instead. A failed generation, or one that yields blank data,
                // fails the whole call and passes on the generator's message and error code.
                var gen = await GenerarCodigoBarrasInternoAsync();
                if (!gen.IsExito || string.IsNullOrWhiteSpace(gen.Datos))
                {
                    return ResultadoOperacion<DtoProductoCatalogo>.Falla(
                        gen.Mensaje,
                        gen.CodigoError ?? TextosUsuario.ErrorGeneral());
                }

                codigoBarras = gen.Datos;
            }
            else
            {
                // The code is trimmed before the duplicate check, so " 7501 " is checked and
                // stored as "7501".
                codigoBarras = codigoBarrasManual.Trim();
                // Verificar que no esté duplicado
                var existe = await _repositorioCatalogo.ExisteCodigoBarrasAsync(
                    codigoBarras, sucursalId, productoId);
                // The product's own id is passed alongside the branch, and any match reported by
                // the repository rejects the code as invalid.
                if (existe)
                    return ResultadoOperacion<DtoProductoCatalogo>.Falla(
                        $"El código de barras '{codigoBarras}' ya existe en esta sucursal.",
                        TextosUsuario.ValorInvalido());
            }

            // The DTO is rebuilt field by field from the stored product with only CodigoBarras
            // changed. Any field left out of this initializer would reach GuardarProductoAsync
            // with its default value instead of the stored one.
            var guardar = new DtoGuardarProducto
            {
                ProductoId       = actual.ProductoId,
                CategoriaId      = actual.CategoriaId,
                Nombre           = actual.Nombre,
                Descripcion      = actual.Descripcion,
                CodigoBarras     = codigoBarras,
                CodigoInterno    = actual.CodigoInterno,
                Unidad           = actual.Unidad,
                EsGranel         = actual.EsGranel,
                PrecioCosto      = actual.PrecioCosto,
                PrecioVenta      = actual.PrecioVenta,
                PrecioMayoreo    = actual.PrecioMayoreo,
                MinimoMayoreo    = actual.MinimoMayoreo,
                PrecioOferta     = actual.PrecioOferta,
                OfertaDesde      = actual.OfertaDesde,
                OfertaHasta      = actual.OfertaHasta,
                ImagenPath       = actual.ImagenPath,
                MarcaId          = actual.MarcaId,
                ProveedorId      = actual.ProveedorId,
                UnidadId         = actual.UnidadId,
                EsServicio       = actual.EsServicio,
                PoliticaStock    = actual.PoliticaStock,
                Ubicacion        = actual.Ubicacion,
                Activo           = actual.Activo,
                DisponibleParaVenta = actual.DisponibleParaVenta,
                EsFavorito       = actual.EsFavorito,
                EsCompuesto      = actual.EsCompuesto,
                ImpuestoVentaId  = actual.ImpuestoVentaId,
                ImpuestoCompraId = actual.ImpuestoCompraId,
                ImpuestoIepsId   = actual.ImpuestoIepsId,
                StockMinimo      = actual.StockMinimo,
                StockMaximo      = actual.StockMaximo,
                EmpaqueCompra    = actual.EmpaqueCompra,
                CantidadPorEmpaque = actual.CantidadPorEmpaque,
                CodigoBarrasEmpaque = actual.CodigoBarrasEmpaque,
                PermiteVentaEmpaque = actual.PermiteVentaEmpaque,
                PrecioEmpaque    = actual.PrecioEmpaque,
                EsRetornable     = actual.EsRetornable,
                EnvaseProductoId = actual.EnvaseProductoId,
                EsEnvase         = actual.EsEnvase,
            };

            var resGuardar = await GuardarProductoAsync(guardar, true);
            if (!resGuardar.IsExito)
                return ResultadoOperacion<DtoProductoCatalogo>.Falla(resGuardar.Mensaje, resGuardar.CodigoError ?? TextosUsuario.ErrorGeneral());

            // The product is read again after saving so the result reflects what was persisted. If
            // it cannot be found, the call fails even though the save succeeded.
            var creado = await _repositorioCatalogo.ObtenerProductoPorIdAsync(productoId, espacioId);
            return creado != null
                ? ResultadoOperacion<DtoProductoCatalogo>.Exito(creado, "Código de barras asignado.")
                : ResultadoOperacion<DtoProductoCatalogo>.Falla(TextosUsuario.ProductoNoEncontradoTrasGuardar(), TextosUsuario.ErrorGeneral());
        }

        // ─── Búsqueda en catálogo ────────────────────────────────────────

        public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> BuscarProductosAsync(
            string sucursalOrigenId, string busqueda, string categoriaId, int limite, bool soloConStock)
        {
            // Only the catalog branch is needed here; the stock branch comes from the confirmed
            // origin branch below.
            var (sucursalId, _) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(sucursalId))
            {
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(
                    GalneRen.Infraestructura.Datos.TextosUsuarioInventario.EspacioCatalogoNoDisponible(),
                    TextosUsuario.ErrorGeneral());
            }

            // The origin branch passed by the caller must be confirmed first, and its id becomes
            // the branch whose stock the repository search uses.
            var resSucursal = await ConfirmarSeleccionSucursalAsync(sucursalOrigenId);
            if (!resSucursal.IsExito || string.IsNullOrEmpty(resSucursal.Datos))
            {
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(
                    resSucursal.Mensaje,
                    resSucursal.CodigoError ?? TextosUsuario.ErrorGeneral());
            }

            var sucursalStockId = resSucursal.Datos;

            // A null or blank search returns an empty success without querying the repository.
            var q = busqueda?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(q))
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(Enumerable.Empty<DtoProductoCatalogo>());

            var brutos = await _repositorioCatalogo.BuscarProductosAsync(q, sucursalId, sucursalStockId, categoriaId, limite, soloConStock);
            var lista = brutos.ToList();
            if (lista.Count > 0)
            {
                // The repository results are re-ranked and trimmed to the limit. If ranking
                // returns nothing, the unranked list is returned instead: when the repository
                // finds 5 products and the engine keeps none, the caller still gets those 5.
                var ord = MotorBusquedaProductos.BuscarYOrdenar(lista, q, limite);
                var outList = ord.ToList();
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(outList.Count > 0 ? outList : lista);
            }
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(Enumerable.Empty<DtoProductoCatalogo>());
        }

        // ─── Limpiar imágenes huérfanas ──────────────────────────────────────────

        public async Task DepurarImagenesLocalesHuerfanasAsync(string carpetaFisica)
        {
            // A missing folder ends the cleanup silently, before any database access.
            if (!System.IO.Directory.Exists(carpetaFisica)) return;

            var (sucursalId, _) = await ObtenerNegocioSucursalActivosAsync();
            if (string.IsNullOrEmpty(sucursalId)) return;

            try
            {
                var rutasEnBD = await _repositorioCatalogo.ListarNombresImagenesActivasAsync(sucursalId);
                // Matching ignores case, so a file named "A1.webp" counts as referenced when the
                // database lists "a1.webp".
                var conjunto = new HashSet<string>(rutasEnBD, StringComparer.OrdinalIgnoreCase);

                var dir = new System.IO.DirectoryInfo(carpetaFisica);
                // Unreferenced files younger than two hours are kept. A file created at 10:00 UTC
                // survives a run at 11:30 and is deleted by any run after 12:00.
                var limiteTiempo = DateTime.UtcNow.AddHours(-2);

                // Only .webp files directly inside the folder are considered; subfolders and other
                // extensions are left untouched.
                foreach (var archivo in dir.GetFiles("*.webp"))
                {
                    if (!conjunto.Contains(archivo.Name))
                    {
                        if (archivo.CreationTimeUtc < limiteTiempo)
                        {
                            // A file that cannot be deleted is logged at debug level, and the loop
                            // continues with the next file.
                            try { archivo.Delete(); } catch (Exception ex) { _logger?.LogDebug(ex, "No se pudo eliminar la imagen huérfana: {Ruta}", archivo.FullName); }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures in the listing or the scan are logged and not rethrown, so callers get
                // no signal that the cleanup stopped early.
                _logger?.LogWarning(ex, "Falló la limpieza lógica de imágenes para {Carpeta}", carpetaFisica);
            }
        }

        // ─── Gestión de categorías ────────────────────────────────────────────

        public async Task<ResultadoOperacion<bool>> EliminarCategoriaAsync(string categoriaId)
        {
            // A blank id is rejected before any repository call.
            if (string.IsNullOrWhiteSpace(categoriaId))
                return ResultadoOperacion<bool>.Falla("ID de categoría inválido.", TextosUsuario.ValorInvalido());
            try
            {
                var conteo = await _repositorioCatalogo.ContarProductosPorCategoriaAsync(categoriaId);
                // Deletion is refused while any product references the category, and the message
                // reports the count, e.g. "tiene 3 producto(s)".
                if (conteo > 0)
                    return ResultadoOperacion<bool>.Falla(
                        $"No se puede eliminar: la categoría tiene {conteo} producto(s) asociado(s).",
                        TextosUsuario.AccionNoPermitidaEstadoActual());
                // A false result from the repository becomes a general failure rather than an
                // exception.
                var ok = await _repositorioCatalogo.EliminarCategoriaAsync(categoriaId);
                return ok
                    ? ResultadoOperacion<bool>.Exito(true, "Categoría eliminada.")
                    : ResultadoOperacion<bool>.Falla("No se pudo eliminar la categoría.", TextosUsuario.ErrorGeneral());
            }
            catch (Exception ex)
            {
                // Exceptions from the count or the delete are turned into a failed result that
                // includes the exception text.
                return ResultadoOperacion<bool>.Falla("Error eliminando categoría: " + ex.Message, TextosUsuario.ErrorGeneral());
            }
        }

        // ─── Eliminación de imágenes del producto ────────────────────────────────

        public async Task<ResultadoOperacion<bool>> EliminarImagenProductoAsync(string imagenPath)
        {
            if (string.IsNullOrWhiteSpace(imagenPath))
                return ResultadoOperacion<bool>.Falla("Ruta de imagen inválida.", TextosUsuario.ValorInvalido());
            // The trimmed path is passed on, and the repository call's outcome is not inspected.
            // Success is returned whenever that call completes without throwing, and any exception
            // propagates to the caller.
            await _repositorioCatalogo.EliminarImagenProductoAsync(imagenPath.Trim());
            return ResultadoOperacion<bool>.Exito(true, "Imagen eliminada.");
        }
    }
}
