using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

public partial class ServicioCatalogo : IServicioCatalogo
{
    /// <summary>
    /// Lista productos de un negocio en una sucursal concreta, con existencias y precio minorista adaptados a esa
    /// sucursal. Si la sucursal no pertenece al negocio del contexto, responde un código de negocio inválido.
    /// </summary>
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosAsync(string? categoriaId = null, string? sucursalId = null)
    {
        // Cached lists live five minutes, one entry per category and branch filter.
        var cacheKey = $"productos:{categoriaId ?? "null"}:{sucursalId ?? "null"}";
        if (_cacheProductos.TryGetValue(cacheKey, out var cacheEntry))
        {
            if (DateTime.UtcNow - cacheEntry.timestamp < VigenciaCache)
                return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(cacheEntry.datos, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);
            _cacheProductos.TryRemove(cacheKey, out _);
        }

        var (idNegocio, _) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(TextosConsultaCatalogo.MENSAJE_NEGOCIO_NO_ACTIVO, ConstantesServicios.CodigoErrorValidacion);

        // The caller's branch id is not used as given; only the id returned by this check reaches
        // the repository, so a branch from another business never filters the query.
        var resolucion = await ConfirmarSeleccionSucursalAsync(sucursalId);
        // A success with an empty id is also treated as a failure; when the check gives no error
        // code, the validation code is used.
        if (!resolucion.IsExito || string.IsNullOrEmpty(resolucion.Datos))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(resolucion.Mensaje, resolucion.CodigoError ?? ConstantesServicios.CodigoErrorValidacion);

        var idSucursalValidada = resolucion.Datos;
        var productos = (await _repositorioCatalogo.ListarProductosAsync(idNegocio, idSucursalValidada, categoriaId)).ToList();
        _cacheProductos[cacheKey] = (DateTime.UtcNow, productos);
        return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(productos, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);
    }

    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosPosAsync(string? filtro)
    {
        // The till listing takes the branch straight from the context, without the ownership check
        // used for the branch listing.
        var (idNegocio, idSucursal) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(TextosConsultaCatalogo.MENSAJE_NEGOCIO_NO_ACTIVO, ConstantesServicios.CodigoErrorValidacion);

        var lista = await _repositorioCatalogo.ListarProductosPosAsync(idNegocio, idSucursal, filtro);
        return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(lista, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);
    }

    /// <summary>Mismo conjunto que <see cref="ListarImpuestosAsync"/>, sin exigir permiso de administración de impuestos (p. ej. tarjeta de producto en el POS).</summary>
    public async Task<IReadOnlyList<Impuesto>> ListarImpuestosActivosAsync()
    {
        if (_repositorioImpuesto == null)
            return Array.Empty<Impuesto>();

        var (idNegocio, _) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return Array.Empty<Impuesto>();

        var todos = await _repositorioImpuesto.ListarPorNegocioAsync(idNegocio);
        // Deleted and deactivated taxes are filtered out in memory; an empty list is returned rather
        // than a failure when there is no repository or no business in context.
        return todos.Where(i => i.EliminadoEn == null && i.Activo).ToList();
    }

    public async Task<IReadOnlyList<TipoEmpaque>> ListarTiposEmpaqueAsync()
    {
        if (_repositorioTipoEmpaque == null)
            return Array.Empty<TipoEmpaque>();

        var (idNegocio, _) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return Array.Empty<TipoEmpaque>();

        var lista = (await _repositorioTipoEmpaque.ListarEmpaquesAsync(idNegocio)).ToList();
        if (lista.Count == 0)
        {
            // Seeding happens only when the business has no packaging types at all, and the list
            // is read again so the caller gets the seeded rows rather than the empty result.
            await _repositorioTipoEmpaque.SembrarEmpaquesPredeterminadosAsync(idNegocio);
            lista = (await _repositorioTipoEmpaque.ListarEmpaquesAsync(idNegocio)).ToList();
        }

        return lista;
    }

    /// <summary>
    /// Guarda un tipo de empaque por nombre; si el negocio ya tiene uno con ese nombre, devuelve el existente.
    /// </summary>
    public async Task<ResultadoOperacion<TipoEmpaque>> GuardarTipoEmpaqueAsync(string nombre)
    {
        if (_repositorioTipoEmpaque == null || string.IsNullOrWhiteSpace(nombre))
            return ResultadoOperacion<TipoEmpaque>.Falla("El nombre del empaque es obligatorio.", ConstantesServicios.CodigoErrorValidacion);

        var (idNegocio, _) = await ObtenerNegocioSucursalActivosAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return ResultadoOperacion<TipoEmpaque>.Falla(TextosConsultaCatalogo.MENSAJE_NEGOCIO_NO_ACTIVO, ConstantesServicios.CodigoErrorValidacion);

        // The repository stores names without a duplicate check, so an existing type (matched
        // ignoring case) is returned instead of a second row.
        var existente = await _repositorioTipoEmpaque.ObtenerPorNombreAsync(idNegocio, nombre.Trim());
        if (existente != null)
            return ResultadoOperacion<TipoEmpaque>.Exito(existente, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);

        var empaque = new TipoEmpaque { NegocioId = idNegocio, Nombre = nombre.Trim() };
        await _repositorioTipoEmpaque.GuardarEmpaqueAsync(empaque);
        return ResultadoOperacion<TipoEmpaque>.Exito(empaque, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);
    }

    /// <summary>
    /// Lista las sucursales disponibles en el repositorio de sucursales; si no hay repositorio, la lista viene vacía.
    /// </summary>
    public async Task<IReadOnlyList<Sucursal>> ListarSucursalesActivasAsync()
    {
        if (_repositorioNegocio == null)
            return Array.Empty<Sucursal>();

        // Inactive branches are dropped here after the repository call, so callers only ever see
        // active branches.
        var lista = await _repositorioNegocio.ListarSucursalesAsync(null, false);
        return lista.Where(s => s.Activo).ToList();
    }

    public async Task<ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>> ObtenerEscalasMayoreoAsync(string idProducto)
    {
        if (string.IsNullOrWhiteSpace(idProducto))
            return ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>.Falla(TextosConsultaCatalogo.MENSAJE_NEGOCIO_INVALIDO, ConstantesServicios.CodigoErrorValidacion);
        // Only the branch from the context is used; the business id is not checked, so tiers are
        // requested even without a business in context.
        var (_, idSucursal) = await ObtenerNegocioSucursalActivosAsync();
        var escalas = await _repositorioCatalogo.ObtenerEscalasMayoreoAsync(idProducto, idSucursal);
        return ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>.Exito(escalas, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);
    }

    public async Task<ResultadoOperacion<byte[]>> ObtenerImagenProductoBytesAsync(string idProducto)
    {
        if (string.IsNullOrWhiteSpace(idProducto))
            return ResultadoOperacion<byte[]>.Falla(ConstantesServicios.MensajeErrorInternoIdProducto, ConstantesServicios.CodigoErrorValidacion, null, null);
        // The id is trimmed before lookup, so surrounding spaces do not cause a miss.
        var bytes = await _repositorioCatalogo.ObtenerImagenProductoBytesAsync(idProducto.Trim());
        // A null or zero-length image is reported as not found, and never as a success with empty
        // content.
        if (bytes == null || bytes.Length == 0)
            return ResultadoOperacion<byte[]>.Falla(ConstantesServicios.MensajeErrorImagenNoEncontrada, ConstantesServicios.CodigoImagenNoEncontrada, null, null);
        return ResultadoOperacion<byte[]>.Exito(bytes, TextosConsultaCatalogo.MENSAJE_CONSULTA_EXITOSA);
    }
}
