using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Recursos;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Servicio de alto nivel para el catálogo de productos.
/// Incluye caché en memoria para búsquedas por código de barras,
/// descarga de imágenes de productos hacia archivos locales y
/// resolución automática del negocio/sucursal activos en sesión.
/// </summary>
public partial class ServicioCatalogo : IServicioCatalogo
{
    // ── Buscar productos ──────────────────────────────────────────────────────────

    /// <summary>
    /// Busca productos por código de barras en el negocio/sucursal activos en sesión.
    /// Aplica caché en memoria de corta duración.
    /// </summary>
    /// <param name="codigoBarras">Código de barras a buscar (exacto).</param>
    /// <returns>Resultado con la lista de productos o un mensaje de error.</returns>
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ObtenerProductosPorCodigoBarrasAsync(string codigoBarras)
    {
        if (string.IsNullOrWhiteSpace(codigoBarras))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(GalneRen.Nucleo.Dominio.Recursos.Mdr.Eg(), GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FJ, Mdr.RG, Mdr.BG, Mdr.BH));

        var (negocioId, sucursalId) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FK, Mdr.RH, Mdr.BI, Mdr.AS), GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FL, Mdr.RI, Mdr.BI, Mdr.BJ));

        // The trimmed code is used for the key and the query, but the not-found message shows the
        // caller's untrimmed text.
        var codigo = codigoBarras.Trim();

        // Clave de caché por sucursal operativa y código.
        var clave   = $"{sucursalId}:{codigo}";

        // Verificar caché antes de consultar la BD
        if (_cacheProductos.TryGetValue(clave, out var entrada) && DateTime.UtcNow - entrada.timestamp < VigenciaCache)
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(entrada.datos, GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FM, Mdr.RJ, Mdr.BG, Mdr.BK));

        var productos = (await _repositorioCatalogo.ObtenerProductosPorCodigoBarrasAsync(codigo, negocioId, sucursalId)).ToList();

        if (!productos.Any())
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla($"{GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FN, Mdr.RK, Mdr.BL, Mdr.BP)}{codigoBarras}{GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FO, Mdr.RL, Mdr.BM, Mdr.BN)}", GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FP, Mdr.RM, Mdr.BK, Mdr.BN));

        // Only non-empty results are cached, so a code that is not found is queried again on every
        // call and a product added later is picked up at once.
        _cacheProductos[clave] = (DateTime.UtcNow, productos);

        return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(productos, GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FM, Mdr.RJ, Mdr.BG, Mdr.BK));
    }

    // ── Sincronizar imágenes ──────────────────────────────────────────────────────

    /// <summary>
    /// Descarga las imágenes de productos desde la BD hacia la carpeta indicada.
    /// Solo escribe imágenes que aún no existen en el disco.
    /// </summary>
    public async Task PrecargarImagenesFaltantesAsync(string directorioImagenes)
    {
        var (negocioId, _) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(negocioId)) return;

        try
        {
            if (!Directory.Exists(directorioImagenes))
                Directory.CreateDirectory(directorioImagenes);

            var nombresImagenesBd = (await _repositorioCatalogo.ListarNombresImagenesActivasAsync(negocioId))
                .Where(nombre => !string.IsNullOrWhiteSpace(nombre))
                .Select(nombre => Path.GetFileName(nombre.Trim()))
                .Where(nombre => !File.Exists(Path.Combine(directorioImagenes, nombre)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (nombresImagenesBd.Count <= 0)
                return;

            var imagenesBd = await _repositorioCatalogo.ObtenerImagenesPorNombresLoteAsync(nombresImagenesBd, negocioId);

            foreach (var (nombreImagen, datosImagen) in imagenesBd)
            {
                var rutaDestino = Path.Combine(directorioImagenes, nombreImagen);
                // Existence is checked again because the batch call may return a name already
                // written earlier in this loop or by another process meanwhile. Null or empty
                // payloads are skipped so no zero-byte files are created.
                if (datosImagen == null || datosImagen.Length <= 0 || File.Exists(rutaDestino))
                    continue;

                await File.WriteAllBytesAsync(rutaDestino, datosImagen);
            }
        }
        catch (Exception ex)
        {
            _logger?.LogWarning(ex, GalneRen.Nucleo.Dominio.Recursos.Mdr.AAo(), directorioImagenes);
        }
    }

    /// <summary>
    /// Verifica si el producto tiene historial operativo.
    /// </summary>
    public async Task<ResultadoOperacion<bool>> ProductoTieneHistorialOperativoAsync(string productoId)
    {
        // A blank id reports success with false, not an error, so callers treat it as "no
        // history".
        if (string.IsNullOrWhiteSpace(productoId))
            return ResultadoOperacion<bool>.Exito(false, GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FM, Mdr.RJ, Mdr.BG, Mdr.BK));

        try
        {
            var tieneHistorial = await _repositorioCatalogo.ProductoTieneHistorialOperativoAsync(productoId);
            return ResultadoOperacion<bool>.Exito(tieneHistorial, GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FM, Mdr.RJ, Mdr.BG, Mdr.BK));
        }
        catch (Exception ex)
        {
            // Repository errors become a failed result whose message carries the exception text.
            return ResultadoOperacion<bool>.Falla($"{GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FS, Mdr.RP, Mdr.BS, Mdr.BT)}{ex.Message}", GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FU, Mdr.RS, Mdr.BU, Mdr.BO));
        }
    }

    // Negocio y sucursal resueltos desde la BD cuando la sesión no los trae.
    private string? _negocioIdCache;
    private string? _sucursalIdCache;

    /// <summary>
    /// Obtiene el negocio/sucursal activos para el usuario en sesión.
    /// Resuelve desde la sesión o la caché local y, en su defecto, desde la BD.
    /// </summary>
    private async Task<(string NegocioId, string SucursalId)> ObtenerNegocioSucursalActivosAsync()
    {
        // Fallback local, pero nunca a un ID quemado si hay datos de sesión disponibles
        var negocioId = !string.IsNullOrEmpty(_appSesion.NegocioId) ? _appSesion.NegocioId : _negocioIdCache;
        var sucursalId = !string.IsNullOrEmpty(_appSesion.SucursalId) ? _appSesion.SucursalId : _sucursalIdCache;

        // Fallback 2: Cargar el negocio desde la BD
        if (string.IsNullOrEmpty(negocioId) && _repositorioNegocio != null)
        {
            try
            {
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                if (negocio != null)
                {
                    negocioId = negocio.NegocioId;
                    _negocioIdCache = negocio.NegocioId;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, GalneRen.Nucleo.Dominio.Recursos.Mdr.BaB());
            }
        }

        // Fallback 3: Cargar la sucursal principal del negocio
        if (string.IsNullOrEmpty(sucursalId) && _repositorioNegocio != null)
        {
            try
            {
                var sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
                if (sucursal != null)
                {
                    sucursalId = sucursal.SucursalId;
                    _sucursalIdCache = sucursal.SucursalId;
                }
            }
            catch (Exception ex)
            {
                _logger?.LogWarning(ex, GalneRen.Nucleo.Dominio.Recursos.Mdr.BaA());
            }
        }

        // Empty strings replace null so callers can test with string.IsNullOrEmpty alone.
        return (negocioId ?? string.Empty, sucursalId ?? string.Empty);
    }

    public async Task<ResultadoOperacion<string>> ConfirmarSeleccionSucursalAsync(string? sucursalIdDestino)
    {
        var (negocioId, sucursalIdActual) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FK, Mdr.RH, Mdr.BI, Mdr.AS), GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FL, Mdr.RI, Mdr.BI, Mdr.BJ));

        // An empty target or the current branch (ignoring case) succeeds without a permission
        // check and returns the current branch id.
        if (string.IsNullOrWhiteSpace(sucursalIdDestino) || string.Equals(sucursalIdDestino.Trim(), sucursalIdActual, StringComparison.OrdinalIgnoreCase))
            return ResultadoOperacion<string>.Exito(sucursalIdActual, GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FM, Mdr.RJ, Mdr.BG, Mdr.BK));

        // Changing branch needs an authenticated session that is admin or holds the permission;
        // with no session or an unauthenticated one the change is refused.
        if (_appSesion == null || !_appSesion.EstaAutenticado || (!_appSesion.TieneRol(RolUsuario.Admin) && !_appSesion.TienePermiso(GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FW, Mdr.RV, Mdr.BX, Mdr.BY))))
            return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FX, Mdr.RW, Mdr.BZ, Mdr.U2), GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FY, Mdr.RX, Mdr.BM, Mdr.Y2));

        // Without an operating context the target is not checked against the business's branches,
        // and the trimmed id is accepted as given.
        if (_repositorioNegocio != null)
        {
            var sucursales = await _repositorioNegocio.ListarSucursalesAsync(negocioId);

            var destino = sucursales.FirstOrDefault(suc => string.Equals(suc.SucursalId, sucursalIdDestino.Trim(), StringComparison.OrdinalIgnoreCase));
            if (destino == null)
                return ResultadoOperacion<string>.Falla(GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FZ, Mdr.RY, Mdr.BM, Mdr.BJ), GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FJ, Mdr.RG, Mdr.BG, Mdr.BH));
        }

        return ResultadoOperacion<string>.Exito(sucursalIdDestino.Trim(), GalneRen.Nucleo.Recursos.RecursoSucursal.Resolver(Mdr.FM, Mdr.RJ, Mdr.BG, Mdr.BK));
    }

    /// <summary>
    /// Mantiene alineado el catálogo de imágenes locales con la tabla Productos en BD.
    /// </summary>
    public async Task SincronizarImagenesLocalesHaciaBdAsync(string directorioImagenes)
    {
        var (negocioId, _) = await ObtenerNegocioSucursalActivosAsync();
        // Without an active business nothing is synchronized and no error is reported.
        if (string.IsNullOrEmpty(negocioId)) return;

        await _repositorioCatalogo.SincronizarImagenesLocalesHaciaBdAsync(negocioId, directorioImagenes);
    }
}
