/*
 * Manages the payment-method catalog for the current business by resolving its id, seeding default
 * methods, and listing, fetching, saving and deleting methods through the repository, with every
 * outcome wrapped in a ResultadoOperacion. Two static dictionaries are shared by every instance in
 * the process: one caches listings per business and active filter, and the other records which
 * businesses were already seeded. The first uncached listing for a business seeds it, and each
 * seed, insert, successful update or successful delete clears the whole listing cache for all
 * businesses. Lookups by id always go to the repository and skip the cache.
 */
namespace GalneRen.Nucleo.Servicios;

using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using System.Collections.Concurrent;

/// <summary>
/// Implementa la lógica del catálogo de formas de pago.
/// Delega el acceso a datos al repositorio y se apoya en él
/// para el sembrado inicial de las formas de pago predeterminadas.
/// </summary>
public class ServicioFormaPago : IServicioFormaPago
{
    /// <summary>
    /// Keyed by business id plus the soloActivas flag, so one business can hold two entries, one
    /// for active-only listings and one for all listings.
    /// </summary>
    private static readonly ConcurrentDictionary<string, List<FormaPagoPersonalizada>> _cacheFormasPago = new();
    /// <summary>
    /// Only the presence of a key matters: ListarFormasPagoAsync checks ContainsKey, and entries
    /// are never removed, so each business is seeded at most once per process through that path.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> _sembradoPorNegocio = new();

    private readonly IRepositorioFormaPago _repositorio;
    private readonly IAppSesion _appSesion;
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IRepositorioAtajosTeclado _repositorioAtajos;

    /// <summary>
    /// The business and shortcut repositories are optional: without the first, the business id
    /// comes only from the session, and without the second, the shortcut uniqueness check is
    /// skipped.
    /// </summary>
    public ServicioFormaPago(IRepositorioFormaPago repositorio, IAppSesion appSesion, IRepositorioNegocio? repositorioNegocio = null, IRepositorioAtajosTeclado? repositorioAtajos = null)
    {
        _repositorio = repositorio;
        _appSesion = appSesion;
        _repositorioNegocio = repositorioNegocio;
        _repositorioAtajos = repositorioAtajos;
    }

    private async Task<string> ResolverNegocioIdAsync()
    {
        // The session value takes priority, so the repository is queried only when the session has
        // no business id.
        if (!string.IsNullOrEmpty(_appSesion.NegocioId)) return _appSesion.NegocioId;
        if (_repositorioNegocio != null)
        {
            try
            {
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
                if (negocio != null) return negocio.NegocioId ?? string.Empty;
            }
            catch { }
        }
        // Reached when the session is empty and the repository is absent, returns null, or throws,
        // so callers end up with an empty id and reject the operation.
        return _appSesion.NegocioId ?? string.Empty;
    }

    /// <summary>
    /// Asegura que estén sembradas las formas de pago
    /// predeterminadas para el negocio actual.
    /// </summary>
    public async Task SembrarPredeterminadasSiNoExistenAsync()
    {
        var negocioId = await ResolverNegocioIdAsync();
        if (string.IsNullOrEmpty(negocioId))
            return;

        // Unlike ListarFormasPagoAsync, this calls the repository seed even if the business is
        // already marked as seeded.
        await _repositorio.SembrarFormasPagoPredeterminadasAsync(negocioId);
        _sembradoPorNegocio[negocioId] = true;
        // Clears every business's listings, so the next listing reads the seeded rows from the
        // repository.
        _cacheFormasPago.Clear();
    }

    public async Task<ResultadoOperacion<IEnumerable<FormaPagoPersonalizada>>> ListarFormasPagoAsync(bool soloActivas = true)
    {
        var negocioId = await ResolverNegocioIdAsync();
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<IEnumerable<FormaPagoPersonalizada>>.Falla(ServicioFormaPagoR.return_, ServicioFormaPagoR.valor_invalido);

        // Example: business "N1" with soloActivas true gives the key "N1_True".
        var cacheKey = $"{negocioId}_{soloActivas}";
        // A cache hit hands the same list object to every caller until some write clears the
        // cache.
        if (_cacheFormasPago.TryGetValue(cacheKey, out var cached))
            return ResultadoOperacion<IEnumerable<FormaPagoPersonalizada>>.Exito(cached, ServicioFormaPagoR.done);

        if (!_sembradoPorNegocio.ContainsKey(negocioId))
        {
            await _repositorio.SembrarFormasPagoPredeterminadasAsync(negocioId);
            _sembradoPorNegocio[negocioId] = true;
        }

        // ToList materializes the repository result once, so the cached value does not re-run the
        // query when it is enumerated.
        var formas = (await _repositorio.ListarFormasPagoAsync(negocioId, soloActivas)).ToList();
        _cacheFormasPago[cacheKey] = formas;
        return ResultadoOperacion<IEnumerable<FormaPagoPersonalizada>>.Exito(formas, ServicioFormaPagoR.done);
    }

    public async Task<ResultadoOperacion<FormaPagoPersonalizada>> ObtenerPorIdAsync(string formaPagoId)
    {
        // Whitespace-only ids are rejected here without contacting the repository.
        if (string.IsNullOrWhiteSpace(formaPagoId))
            return ResultadoOperacion<FormaPagoPersonalizada>.Falla(ServicioFormaPagoR.exit_, ServicioFormaPagoR.valor_invalido);

        var forma = await _repositorio.ObtenerPorIdAsync(formaPagoId);
        if (forma == null)
            return ResultadoOperacion<FormaPagoPersonalizada>.Falla(ServicioFormaPagoR.error, ServicioFormaPagoR.dato_no_encontrado);

        return ResultadoOperacion<FormaPagoPersonalizada>.Exito(forma, ServicioFormaPagoR.done);
    }

    public async Task<ResultadoOperacion<string>> GuardarFormaPagoAsync(FormaPagoPersonalizada formaPago)
    {
        // Resolver negocio dinámicamente (sesión -> repositorio de negocio)
        var negocioId = await ResolverNegocioIdAsync();

        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<string>.Falla(ServicioFormaPagoR.return_, ServicioFormaPagoR.valor_invalido);

        // Validaciones
        if (string.IsNullOrWhiteSpace(formaPago.Nombre) || string.IsNullOrWhiteSpace(formaPago.Clave))
            return ResultadoOperacion<string>.Falla(ServicioFormaPagoR.unexpected, ServicioFormaPagoR.valor_invalido);

        // Normalizar la clave: sin espacios, en minúscula (consistencia con el editor).
        formaPago.Clave = formaPago.Clave.Trim().ToLowerInvariant();
        // Both fields are trimmed on the caller's own object, which the repository then stores.
        // Example: a key of "  Efectivo " is stored as "efectivo".
        formaPago.Nombre = formaPago.Nombre.Trim();

        // The business id is always overwritten with the resolved one, whatever value the caller
        // supplied.
        formaPago.NegocioId = negocioId;

        // Verificar que la clave no esté en uso por otra forma para ese negocio,
        // excluyendo la propia al editar.
        bool claveEnUso = await _repositorio.ExisteClaveAsync(
            formaPago.Clave, negocioId, formaPago.FormaPagoId);
        // The method's own id is passed to the check so that an edit keeping its own key does not
        // count as a collision.
        if (claveEnUso)
            return ResultadoOperacion<string>.Falla(
                $"{ServicioFormaPagoR.clave_}{formaPago.Clave}{ServicioFormaPagoR.UJ}",
                ServicioFormaPagoR.valor_invalido);

        // Validar AtajoTeclado único si se proporciona
        if (!string.IsNullOrWhiteSpace(formaPago.AtajoTeclado) && _repositorioAtajos != null)
        {
            // Shortcuts are checked only when one is given and the shortcut repository exists, and
            // the scope argument is passed along as is.
            bool ocupado = await _repositorioAtajos.TeclaOcupadaAsync(negocioId, formaPago.AtajoTeclado, ServicioFormaPagoR.FP);
            if (ocupado)
            {
                return ResultadoOperacion<string>.Falla(
                    $"{ServicioFormaPagoR.xx}{formaPago.AtajoTeclado}{ServicioFormaPagoR.WN}",
                    ServicioFormaPagoR.valor_invalido);
            }
        }

        // An empty id means a new record, and the id created by the repository is returned.
        if (string.IsNullOrEmpty(formaPago.FormaPagoId))
        {
            var id = await _repositorio.GuardarFormaPagoAsync(formaPago);
            _cacheFormasPago.Clear();
            return ResultadoOperacion<string>.Exito(id, ServicioFormaPagoR.WM);

        }
        else
        {
            // An edit whose id is not in the repository fails before any update is attempted.
            var existente = await _repositorio.ObtenerPorIdAsync(formaPago.FormaPagoId);
            if (existente == null)
                return ResultadoOperacion<string>.Falla(ServicioFormaPagoR.error, ServicioFormaPagoR.dato_no_encontrado);

            // The cache is cleared only when the repository reports success, so a failed update
            // leaves existing listings untouched.
            bool actualizado = await _repositorio.ActualizarFormaPagoAsync(formaPago);
            if (actualizado)
            {
                _cacheFormasPago.Clear();
                return ResultadoOperacion<string>.Exito(formaPago.FormaPagoId, ServicioFormaPagoR.WR);

            }
            else
                return ResultadoOperacion<string>.Falla(ServicioFormaPagoR.WP, ServicioFormaPagoR.return_ahora);
        }
    }

    public async Task<ResultadoOperacion<bool>> EliminarFormaPagoAsync(string formaPagoId)
    {
        if (string.IsNullOrWhiteSpace(formaPagoId))
            return ResultadoOperacion<bool>.Falla(ServicioFormaPagoR.exit_, ServicioFormaPagoR.valor_invalido);

        var existente = await _repositorio.ObtenerPorIdAsync(formaPagoId);
        if (existente == null)
            return ResultadoOperacion<bool>.Falla(ServicioFormaPagoR.error, ServicioFormaPagoR.dato_no_encontrado);

        // Records flagged EsSistema can never be deleted through this service.
        if (existente.EsSistema)
            return ResultadoOperacion<bool>.Falla(ServicioFormaPagoR.x, ServicioFormaPagoR.invalid);

        bool eliminado = await _repositorio.EliminarFormaPagoAsync(formaPagoId);
        // A failed delete leaves the cache as it was, because nothing changed in storage.
        if (eliminado)
            _cacheFormasPago.Clear();
        return eliminado
            ? ResultadoOperacion<bool>.Exito(true, ServicioFormaPagoR.WQ)
            : ResultadoOperacion<bool>.Falla(ServicioFormaPagoR.xxxx, ServicioFormaPagoR.return_ahora);
    }
}
