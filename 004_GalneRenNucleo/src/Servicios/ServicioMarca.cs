/*
 * Manages a business's catalogue of brands, returning each outcome as a ResultadoOperacion that
 * carries either a value or a message with an error code. Listing and saving first resolve the
 * business id from the session. If the session has none, they fall back to the default business
 * from the optional business repository, and fail with "NegocioInactivo" if neither gives an id.
 * Saving validates and trims the name, rejects duplicates, and then inserts or updates depending
 * on whether an id was supplied. Deletion is refused while any product still references the brand.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Nucleo.Servicios;

/// <summary>Gestión del catálogo de marcas con reglas de negocio y resultado de operación.</summary>
public class ServicioMarca : IServicioMarca
{
    private readonly IRepositorioMarca _repositorioMarca;
    private readonly IAppSesion _appSesion;
    /// <summary>
    /// Optional dependency: when it is null there is no fallback, so an empty session id makes
    /// listing and saving fail.
    /// </summary>
    private readonly IRepositorioNegocio? _repositorioNegocio;

    /// <summary>Constructor del servicio de marcas.</summary>
    public ServicioMarca(IRepositorioMarca repositorioMarca, IAppSesion appSesion, IRepositorioNegocio? repositorioNegocio = null)
    {
        _repositorioMarca = repositorioMarca;
        _appSesion = appSesion;
        _repositorioNegocio = repositorioNegocio;
    }

    /// <summary>
    /// Uses the session id when it is non-empty; otherwise it asks for the default business by
    /// passing null. Any exception from that lookup is swallowed, so callers simply see an empty
    /// id.
    /// </summary>
    private async Task<string> ObtenerNegocioIdAsync()
    {
        string negocioId = _appSesion.NegocioId;
        if (string.IsNullOrEmpty(negocioId) && _repositorioNegocio != null)
        {
            try
            {
                Negocio? negocio = await _repositorioNegocio.ObtenerNegocioAsync(null);
                if (negocio != null)
                    negocioId = negocio.NegocioId;
            }
            catch { /* ignorar fallo al obtener negocio por defecto */ }
        }
        // The null-coalescing guard means callers always receive a string and can test it with
        // IsNullOrEmpty alone.
        return negocioId ?? string.Empty;
    }

    /// <summary>Obtiene todas las marcas de la sucursal para listado.</summary>
    public async Task<ResultadoOperacion<IEnumerable<Marca>>> ListarMarcasAsync()
    {
        string negocioId = await ObtenerNegocioIdAsync();
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<IEnumerable<Marca>>.Falla("No hay sucursal activa.", "NegocioInactivo");
        var marcas = await _repositorioMarca.ListarMarcasAsync(negocioId);
        return ResultadoOperacion<IEnumerable<Marca>>.Exito(marcas, "Listado de marcas obtenido.");
    }

    /// <summary>Guarda una marca (creación u actualización) validando unicidad y datos.</summary>
    public async Task<ResultadoOperacion<string>> GuardarMarcaAsync(DtoGuardarMarca dto)
    {
        string negocioId = await ObtenerNegocioIdAsync();
        if (string.IsNullOrEmpty(negocioId))
            return ResultadoOperacion<string>.Falla("No hay sucursal activa.", "NegocioInactivo");
        if (string.IsNullOrWhiteSpace(dto.Nombre))
            return ResultadoOperacion<string>.Falla("El nombre de la marca es obligatorio.", "NombreVacio");
        string nombre = dto.Nombre.Trim();
        // The name is trimmed before this check, so " Sol " and "Sol" are compared as the same
        // name. The dto's own id is passed along with it.
        bool existe = await _repositorioMarca.ExisteNombreAsync(nombre, negocioId, dto.MarcaId);
        if (existe)
            return ResultadoOperacion<string>.Falla($"Ya existe una marca con el nombre «{nombre}».", "NombreDuplicado");
        // A null MarcaId is stored as an empty string, and a null description stays null rather
        // than being trimmed.
        var marca = new Marca
        {
            MarcaId = dto.MarcaId ?? string.Empty,
            NegocioId = negocioId,
            Nombre = nombre,
            Descripcion = dto.Descripcion?.Trim(),
            Activo = dto.Activo
        };
        // A null or empty id means creation, and the id the repository returns becomes the result
        // value. Any other id means an update, and a false return from the repository maps to
        // "ErrorAlGuardar".
        if (string.IsNullOrEmpty(dto.MarcaId))
        {
            string nuevoId = await _repositorioMarca.GuardarMarcaAsync(marca);
            return ResultadoOperacion<string>.Exito(nuevoId, "Marca guardada correctamente.");
        }
        bool actualizada = await _repositorioMarca.ActualizarMarcaAsync(marca);
        return actualizada
            ? ResultadoOperacion<string>.Exito(marca.MarcaId, "Marca actualizada correctamente.")
            : ResultadoOperacion<string>.Falla("No se pudo actualizar la marca.", "ErrorAlGuardar");
    }

    /// <summary>Elimina una marca por su identificador si no está asignada a productos. Retorna resultado.</summary>
    public async Task<ResultadoOperacion<bool>> EliminarMarcaAsync(string marcaId)
    {
        // Deletion works from the id alone and does not resolve the business id first.
        if (string.IsNullOrWhiteSpace(marcaId))
            return ResultadoOperacion<bool>.Falla("Identificador de marca no válido.", "MarcaInvalida");
        // Any positive count, for example 3, blocks deletion, and the message suggests
        // deactivating the brand instead.
        int productos = await _repositorioMarca.ContarProductosPorMarcaAsync(marcaId);
        if (productos > 0)
            return ResultadoOperacion<bool>.Falla($"No se puede eliminar: hay {productos} producto(s) asociado(s). Desactívela si ya no la usa.", "MarcaEnUso");
        bool ok = await _repositorioMarca.EliminarMarcaAsync(marcaId);
        return ok
            ? ResultadoOperacion<bool>.Exito(true, "Marca eliminada correctamente.")
            : ResultadoOperacion<bool>.Falla("No se pudo eliminar la marca.", "ErrorAlEliminar");
    }
}
