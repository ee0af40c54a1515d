/*
 * Manages units of measure for the current business. Listing and saving first resolve the business
 * id, from the session or else from the business repository, and fail early when none is found.
 * Listing seeds the default units for that business before reading them. Saving validates the
 * input, canonicalizes the key and name, rejects duplicates within the business, fills defaults,
 * then inserts or updates. Deletion refuses units that products still reference.
 */
using System.Text.Json;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

public class ServicioUnidadMedida : IServicioUnidadMedida
{
    private readonly IRepositorioUnidadMedida _repositorio;
    private readonly IAppSesion _appSesion;
    /// <summary>
    /// Optional; when null, only the session can supply the business id.
    /// </summary>
    private readonly IRepositorioNegocio? _repositorioNegocio;

    public ServicioUnidadMedida(
        IRepositorioUnidadMedida repositorioUnidad,
        IAppSesion appSesion,
        IRepositorioNegocio? repositorioNegocio = null)
    {
        _repositorio = repositorioUnidad;
        _appSesion = appSesion;
        _repositorioNegocio = repositorioNegocio;
    }

    /// <summary>
    /// Uses the session's NegocioId when set; otherwise asks the business repository, passing null.
    /// Any exception there is swallowed, so a failed lookup returns an empty string, which callers
    /// treat as no session.
    /// </summary>
    private async Task<string> ObtenerNegocioIdAsync()
    {
        var nid = _appSesion.NegocioId;
        if (string.IsNullOrEmpty(nid) && _repositorioNegocio != null)
        {
            try
            {
                var negocio = await _repositorioNegocio.ObtenerNegocioAsync(null);
                if (negocio != null)
                    nid = negocio.NegocioId;
            }
            catch { }
        }
        return nid ?? string.Empty;
    }

    public async Task<ResultadoOperacion<IEnumerable<UnidadMedida>>> ListarUnidadesAsync()
    {
        var nid = await ObtenerNegocioIdAsync();
        if (string.IsNullOrEmpty(nid))
            return ResultadoOperacion<IEnumerable<UnidadMedida>>.Falla(Idiomas.SesionNoDisponible_, Traduccion.General_ErrorConexion);

        // Seeding runs on every listing, before the read, so the returned list includes the
        // default units for this business.
        await _repositorio.SembrarUnidadesPredeterminadasAsync(nid);
        var unidades = await _repositorio.ListarUnidadesAsync(nid);
        return ResultadoOperacion<IEnumerable<UnidadMedida>>.Exito(unidades, Idiomas.Recuperado_);
    }

    public async Task<ResultadoOperacion<string>> GuardarUnidadAsync(DtoGuardarUnidadMedida dto)
    {
        var nid = await ObtenerNegocioIdAsync();
        if (string.IsNullOrEmpty(nid))
            return ResultadoOperacion<string>.Falla(Idiomas.SesionNoDisponible_, Traduccion.General_ErrorConexion);

        if (string.IsNullOrWhiteSpace(dto.Nombre) || string.IsNullOrWhiteSpace(dto.Clave))
            return ResultadoOperacion<string>.Falla(Idiomas.RegistroIncompleto_, Traduccion.General_ErrorConexion);

        // The key is stored and checked for duplicates in trimmed lowercase form, so " KG "
        // becomes "kg".
        var claveCanon = dto.Clave.Trim().ToLowerInvariant();

        // Verificar duplicado de clave (excluyendo esta unidad si es edicion)
        var existeClave = await _repositorio.ExisteClaveAsync(claveCanon, nid, dto.UnidadId);
        if (existeClave)
            return ResultadoOperacion<string>.Falla($"{Idiomas.automc}{claveCanon}{Idiomas.automd}", Traduccion.registroYaExiste_);

        // Verificar duplicado de nombre
        var nombreCanon = dto.Nombre.Trim();
        // The name is only trimmed and keeps its case. Passing dto.UnidadId lets an edited unit
        // keep its own name.
        var existeNombre = await _repositorio.ExisteNombreAsync(nombreCanon, nid, dto.UnidadId);
        if (existeNombre)
            return ResultadoOperacion<string>.Falla($"{Idiomas.automa}{nombreCanon}{Idiomas.automd}", Traduccion.registroYaExiste_);

        // Blank ClaveSat and Categoria take fixed defaults; ClaveSat is uppercased and Categoria
        // lowercased. A FactorConversion of zero or less becomes 1.0, so -3 is stored as 1.0.
        var unidad = new UnidadMedida
        {
            UnidadId      = dto.UnidadId ?? string.Empty,
            NegocioId     = nid,
            Clave         = claveCanon,
            Nombre        = nombreCanon,
            PermiteDecimales = dto.PermiteDecimales,
            ClaveSat      = string.IsNullOrWhiteSpace(dto.ClaveSat) ? Idiomas.autoa : dto.ClaveSat.Trim().ToUpperInvariant(),
            Categoria     = string.IsNullOrWhiteSpace(dto.Categoria) ? Idiomas.CategoriaDefault_ : dto.Categoria.Trim().ToLowerInvariant(),
            EsReferenciaBase = dto.EsReferenciaBase,
            FactorConversion = dto.FactorConversion <= 0 ? 1.0m : dto.FactorConversion,
            Activo        = dto.Activo
        };

        // A null or empty UnidadId means a new record, and the repository returns its id.
        // Otherwise the unit is updated, and a false result is reported as record not found.
        if (string.IsNullOrEmpty(dto.UnidadId))
        {
            var id = await _repositorio.GuardarUnidadAsync(unidad);
            return ResultadoOperacion<string>.Exito(id, Idiomas.Guardado_);
        }
        else
        {
            var ok = await _repositorio.ActualizarUnidadAsync(unidad);
            return ok
                ? ResultadoOperacion<string>.Exito(unidad.UnidadId, Idiomas.Actualizado_)
                : ResultadoOperacion<string>.Falla(Idiomas.RegistroNoEncontrado_, Traduccion.General_ErrorConexion);
        }
    }

    public async Task<ResultadoOperacion<bool>> EliminarUnidadAsync(string unidadId)
    {
        // Deletion does not resolve the business id; the usage count and the delete are keyed by
        // unit id alone.
        if (string.IsNullOrWhiteSpace(unidadId))
            return ResultadoOperacion<bool>.Falla(Traduccion.General_ErrorConexion, Traduccion.General_ErrorConexion);

        var enUso = await _repositorio.ContarProductosPorUnidadAsync(unidadId);
        // A count of 2, for example, fails with a message that puts the number between two text
        // parts, and no delete is attempted.
        if (enUso > 0)
            return ResultadoOperacion<bool>.Falla(
                $"{Idiomas.EliminarEnUsoParte1_}{enUso}{Idiomas.EliminarEnUsoParte2_}",
                Traduccion.General_Continuar);

        var ok = await _repositorio.EliminarUnidadAsync(unidadId);
        return ok
            ? ResultadoOperacion<bool>.Exito(true, Idiomas.Eliminado_)
            : ResultadoOperacion<bool>.Falla(Idiomas.RegistroNoEncontrado_, Traduccion.General_ErrorConexion);
    }
}
