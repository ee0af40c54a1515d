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
    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosAsync(string? idSucursal, string? filtro)
    {
        var (idNegocio, _) = await ObtenerContextoAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(Sentencias.SQL_NEGOCIO_INVALIDO, ConstantesServicios.CodigoErrorValidacion);

        // The caller's branch id is not used as given; only the id returned by this check reaches
        // the repository, so a branch from another business never filters the query.
        var resolucion = await ResolverSucursalDelNegocioAsync(idSucursal);
        // A success with an empty id is also treated as a failure; when the check gives no error
        // code, the validation code is used.
        if (!resolucion.IsExito || string.IsNullOrEmpty(resolucion.Datos))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(resolucion.Mensaje, resolucion.CodigoError ?? ConstantesServicios.CodigoErrorValidacion);

        var idSucursalValidada = resolucion.Datos;
        var productos = await _repositorioCatalogos.ListarProductosAsync(idNegocio, idSucursalValidada, filtro);
        return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(productos, Sentencias.SQL_CONSULTA_EXITOSA);
    }

    public async Task<ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>> ListarProductosPosAsync(string? filtro)
    {
        // The till listing takes the branch straight from the context, without the ownership check
        // used for the branch listing.
        var (idNegocio, idSucursal) = await ObtenerContextoAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Falla(Sentencias.SQL_NEGOCIO_INVALIDO, ConstantesServicios.CodigoErrorValidacion);

        var lista = await _repositorioCatalogos.ListarProductosPosAsync(idNegocio, idSucursal, filtro);
        return ResultadoOperacion<IEnumerable<DtoProductoCatalogo>>.Exito(lista, Sentencias.SQL_CONSULTA_EXITOSA);
    }

    /// <summary>Mismo conjunto que <see cref="ListarImpuestosAsync"/>, sin exigir permiso de administración de impuestos (p. ej. tarjeta de producto en el POS).</summary>
    public async Task<IReadOnlyList<Impuesto>> ListarImpuestosParaPosAsync()
    {
        if (_repositorioImpuestos == null)
            return Array.Empty<Impuesto>();

        var (idNegocio, _) = await ObtenerContextoAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return Array.Empty<Impuesto>();

        var todos = await _repositorioImpuestos.ListarPorNegocioAsync(idNegocio);
        // Taxes flagged as deleted are filtered out in memory; an empty list is returned rather
        // than a failure when there is no repository or no business in context.
        return todos.Where(i => !i.Eliminado).ToList();
    }

    public async Task<IReadOnlyList<TipoEmpaque>> ListarEmpaquesAsync()
    {
        if (_repositorioTiposEmpaque == null)
            return Array.Empty<TipoEmpaque>();

        var (idNegocio, _) = await ObtenerContextoAsync();
        if (string.IsNullOrEmpty(idNegocio))
            return Array.Empty<TipoEmpaque>();

        var lista = (await _repositorioTiposEmpaque.ListarEmpaquesAsync(idNegocio)).ToList();
        if (lista.Count == 0)
        {
            // Seeding happens only when the business has no packaging types at all, and the list
            // is read again so the caller gets the seeded rows rather than the empty result.
            await _repositorioTiposEmpaque.SembrarEmpaquesPredeterminadosAsync(idNegocio);
            lista = (await _repositorioTiposEmpaque.ListarEmpaquesAsync(idNegocio)).ToList();
        }

        return lista;
    }

    /// <summary>
    /// Lista las sucursales disponibles en el repositorio de sucursales; si no hay repositorio, la lista viene vacía.
    /// </summary>
    public async Task<IReadOnlyList<Sucursal>> ListarSucursalesAsync()
    {
        if (_repositorioSucursales == null)
            return Array.Empty<Sucursal>();

        // Inactive branches are dropped here after the repository call, so callers only ever see
        // active branches.
        var lista = await _repositorioSucursales.ListarSucursalesAsync(null, false);
        return lista.Where(s => s.Activa).ToList();
    }

    public async Task<ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>> ObtenerEscalasMayoreoAsync(string idProducto)
    {
        if (string.IsNullOrWhiteSpace(idProducto))
            return ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>.Falla(Sentencias.MENSAJE_NEGOCIO_INVALIDO, ConstantesServicios.CodigoErrorValidacion);
        // Only the branch from the context is used; the business id is not checked, so tiers are
        // requested even without a business in context.
        var (_, idSucursal) = await ObtenerContextoAsync();
        var escalas = await _repositorioCatalogos.ObtenerEscalasMayoreoAsync(idProducto, idSucursal);
        return ResultadoOperacion<IReadOnlyList<DtoEscalaMayoreo>>.Exito(escalas, Sentencias.SQL_CONSULTA_EXITOSA);
    }

    public async Task<ResultadoOperacion<byte[]>> ObtenerImagenProductoAsync(string idProducto)
    {
        if (string.IsNullOrWhiteSpace(idProducto))
            return ResultadoOperacion<byte[]>.Falla(ConstantesServicios.MensajeErrorInternoIdProducto, ConstantesServicios.CodigoErrorValidacion, null, null);
        // The id is trimmed before lookup, so surrounding spaces do not cause a miss.
        var bytes = await _repositorioCatalogos.ObtenerImagenProductoBytesAsync(idProducto.Trim());
        // A null or zero-length image is reported as not found, and never as a success with empty
        // content.
        if (bytes == null || bytes.Length == 0)
            return ResultadoOperacion<byte[]>.Falla(ConstantesServicios.MensajeErrorImagenNoEncontrada, ConstantesServicios.MensajeErrorImagenFiltroFormato, null, null);
        return ResultadoOperacion<byte[]>.Exito(bytes, Sentencias.SQL_CONSULTA_EXITOSA);
    }
}
