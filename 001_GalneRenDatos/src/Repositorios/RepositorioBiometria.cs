/*
 * Stores and reads users' fingerprint templates in the auth_usuario_huellas table through Dapper,
 * encrypting each template on write and decrypting it on read with a key tied to the business id.
 * The two read methods share the same column projection and row-to-DTO mapping through the private
 * FilaHuellaSql type, and both skip rows that have no template bytes. Writes go through one upsert
 * keyed by user and finger, and deletes remove rows either by user and finger or by user alone.
 * Every public method opens its own connection per call, logs any exception, and returns an empty
 * sequence or false instead of throwing.
 */
using Dapper;
using Microsoft.Extensions.Logging;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Seguridad;

namespace GalneRen.Datos.Repositorios;
/// <summary>
/// Holds no state between calls beyond the injected connection factory and logger, so each
/// operation stands alone.
/// </summary>
public class RepositorioBiometria : IRepositorioBiometria
{
    /// <summary>
    /// Source of a new connection for each call; every method disposes the one it opens when it
    /// leaves.
    /// </summary>
    private readonly IConexionBD _conexion;
    private readonly ILogger<RepositorioBiometria> _logger;

    public RepositorioBiometria(IConexionBD conexion, ILogger<RepositorioBiometria> logger)
    {
        _conexion = conexion;
        _logger = logger;
    }

    /// <summary>
    /// Returns only templates whose own row and whose user are both active, ordered by user name
    /// and then finger index. A blank business id short-circuits to an empty sequence without
    /// touching the database.
    /// </summary>
    public async Task<IEnumerable<DtoPlantillaHuella>> ObtenerTodasLasPlantillasActivasAsync(string negocioId)
    {
        if (string.IsNullOrWhiteSpace(negocioId)) return Enumerable.Empty<DtoPlantillaHuella>();

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"
                SELECT 
                    h.id AS Id,
                    h.negocio_id AS NegocioId,
                    h.usuario_id AS UsuarioId,
                    u.nombre AS NombreUsuario,
                    u.nombre_usuario AS Username,
                    h.dedo_indice AS DedoIndice,
                    h.alias_dedo AS AliasDedo,
                    h.formato AS Formato,
                    h.template_blob AS TemplateBlob,
                    h.activo AS Activo,
                    h.creado_en AS CreadoEn
                FROM auth_usuario_huellas h
                INNER JOIN auth_usuarios u ON h.usuario_id = u.usuario_id
                WHERE h.negocio_id = @NegocioId AND h.activo = 1 AND u.activo = 1
                ORDER BY u.nombre, h.dedo_indice;";

            // The SQL aliases match the FilaHuellaSql property names, which is how Dapper fills
            // each row; renaming a column alias without renaming the property leaves that property
            // at its default.
            var filas = await conexion.QueryAsync<FilaHuellaSql>(sql, new { NegocioId = negocioId });

            var lista = new List<DtoPlantillaHuella>();
            foreach (var fila in filas)
            {
                // Rows with a null or zero-length blob are dropped silently, so the result can
                // hold fewer items than the query returned.
                if (fila.TemplateBlob is null || fila.TemplateBlob.Length == 0) continue;
                // Decryption uses the business id stored on the row, so it succeeds only if the
                // template was encrypted with that same id in GuardarPlantillaAsync.
                var descifrado = CifradorBiometricoGalneRen.Descifrar(fila.TemplateBlob, fila.NegocioId);

                lista.Add(new DtoPlantillaHuella
                {
                    Id = fila.Id,
                    NegocioId = fila.NegocioId,
                    UsuarioId = fila.UsuarioId,
                    NombreUsuario = fila.NombreUsuario ?? string.Empty,
                    Username = fila.Username ?? string.Empty,
                    Dedo = Enum.IsDefined(typeof(DedoMano), fila.DedoIndice) ? (DedoMano)fila.DedoIndice : DedoMano.IndiceDerecho,
                    AliasDedo = fila.AliasDedo ?? string.Empty,
                    Formato = fila.Formato,
                    BytesPlantilla = descifrado,
                    Activo = fila.Activo == 1,
                    CreadoEn = fila.CreadoEn
                });
            }

            // The try block wraps the whole loop, so an exception on any single row discards the
            // rows already built and the caller gets an empty sequence.
            return lista;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al cargar plantillas biométricas activas para negocio {NegocioId}.", negocioId);
            return Enumerable.Empty<DtoPlantillaHuella>();
        }
    }

    /// <summary>
    /// Unlike the per-business query, this one has no activo filter: inactive templates and
    /// templates of inactive users are returned too, with their state carried in the Activo flag.
    /// </summary>
    public async Task<IEnumerable<DtoPlantillaHuella>> ObtenerPlantillasPorUsuarioAsync(string usuarioId)
    {
        if (string.IsNullOrWhiteSpace(usuarioId)) return Enumerable.Empty<DtoPlantillaHuella>();

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"
                SELECT 
                    h.id AS Id,
                    h.negocio_id AS NegocioId,
                    h.usuario_id AS UsuarioId,
                    u.nombre AS NombreUsuario,
                    u.nombre_usuario AS Username,
                    h.dedo_indice AS DedoIndice,
                    h.alias_dedo AS AliasDedo,
                    h.formato AS Formato,
                    h.template_blob AS TemplateBlob,
                    h.activo AS Activo,
                    h.creado_en AS CreadoEn
                FROM auth_usuario_huellas h
                INNER JOIN auth_usuarios u ON h.usuario_id = u.usuario_id
                WHERE h.usuario_id = @UsuarioId
                ORDER BY h.dedo_indice;";

            var filas = await conexion.QueryAsync<FilaHuellaSql>(sql, new { UsuarioId = usuarioId });

            var lista = new List<DtoPlantillaHuella>();
            foreach (var fila in filas)
            {
                if (fila.TemplateBlob is null || fila.TemplateBlob.Length == 0) continue;
                var descifrado = CifradorBiometricoGalneRen.Descifrar(fila.TemplateBlob, fila.NegocioId);

                lista.Add(new DtoPlantillaHuella
                {
                    Id = fila.Id,
                    NegocioId = fila.NegocioId,
                    UsuarioId = fila.UsuarioId,
                    NombreUsuario = fila.NombreUsuario ?? string.Empty,
                    Username = fila.Username ?? string.Empty,
                    Dedo = Enum.IsDefined(typeof(DedoMano), fila.DedoIndice) ? (DedoMano)fila.DedoIndice : DedoMano.IndiceDerecho,
                    AliasDedo = fila.AliasDedo ?? string.Empty,
                    Formato = fila.Formato,
                    BytesPlantilla = descifrado,
                    Activo = fila.Activo == 1,
                    CreadoEn = fila.CreadoEn
                });
            }

            return lista;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al consultar huellas del usuario {UsuarioId}.", usuarioId);
            return Enumerable.Empty<DtoPlantillaHuella>();
        }
    }

    /// <summary>
    /// Rejects a missing object, a blank user id or an empty template before opening a connection,
    /// returning false as it does for database errors.
    /// </summary>
    public async Task<bool> GuardarPlantillaAsync(DtoPlantillaHuella plantilla)
    {
        if (plantilla is null || string.IsNullOrWhiteSpace(plantilla.UsuarioId) || plantilla.BytesPlantilla.Length == 0)
            return false;

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            // 1. Cifrar la plantilla con la clave acoplada al negocio
            var cifrado = CifradorBiometricoGalneRen.Cifrar(plantilla.BytesPlantilla, plantilla.NegocioId);

            // An empty Id gets a fresh GUID; the row that is updated or inserted is chosen by the
            // MATCHING columns, not by this id.
            var idFijo = string.IsNullOrWhiteSpace(plantilla.Id) ? Guid.NewGuid().ToString() : plantilla.Id;
            var ahora = DateTime.UtcNow;

            // 2. UPDATE OR INSERT MATCHING (usuario_id, dedo_indice)
            var sql = @"
                UPDATE OR INSERT INTO auth_usuario_huellas (
                    id, negocio_id, usuario_id, dedo_indice, alias_dedo, formato, template_blob, activo, creado_en, modificado_en
                ) VALUES (
                    @Id, @NegocioId, @UsuarioId, @DedoIndice, @AliasDedo, @Formato, @TemplateBlob, @Activo, @CreadoEn, @ModificadoEn
                ) MATCHING (usuario_id, dedo_indice);";

            var parametros = new
            {
                Id = idFijo,
                NegocioId = plantilla.NegocioId,
                UsuarioId = plantilla.UsuarioId,
                DedoIndice = (int)plantilla.Dedo,
                AliasDedo = string.IsNullOrWhiteSpace(plantilla.AliasDedo) ? plantilla.Dedo.ToString() : plantilla.AliasDedo,
                Formato = string.IsNullOrWhiteSpace(plantilla.Formato) ? "ANSI_378" : plantilla.Formato,
                TemplateBlob = cifrado,
                Activo = plantilla.Activo ? 1 : 0,
                CreadoEn = plantilla.CreadoEn == default ? ahora : plantilla.CreadoEn,
                ModificadoEn = ahora
            };

            var filasAfectadas = await conexion.ExecuteAsync(sql, parametros);
            return filasAfectadas > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al guardar plantilla biométrica para usuario {UsuarioId}, dedo {Dedo}.", plantilla.UsuarioId, plantilla.Dedo);
            return false;
        }
    }

    /// <summary>
    /// Returns false both when no row matched and when the delete failed, so callers cannot tell
    /// those two cases apart.
    /// </summary>
    public async Task<bool> EliminarPlantillaAsync(string usuarioId, DedoMano dedo)
    {
        if (string.IsNullOrWhiteSpace(usuarioId)) return false;

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"DELETE FROM auth_usuario_huellas WHERE usuario_id = @UsuarioId AND dedo_indice = @DedoIndice;";
            var filasAfectadas = await conexion.ExecuteAsync(sql, new { UsuarioId = usuarioId, DedoIndice = (int)dedo });

            return filasAfectadas > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al eliminar plantilla biométrica del usuario {UsuarioId}, dedo {Dedo}.", usuarioId, dedo);
            return false;
        }
    }

    /// <summary>
    /// Removes every finger of the user across all businesses, since the filter is on usuario_id
    /// alone; a user with no templates yields false.
    /// </summary>
    public async Task<bool> EliminarTodasLasPlantillasUsuarioAsync(string usuarioId)
    {
        if (string.IsNullOrWhiteSpace(usuarioId)) return false;

        try
        {
            await using var conexion = await _conexion.AbrirConexionAsync();

            var sql = @"DELETE FROM auth_usuario_huellas WHERE usuario_id = @UsuarioId;";
            var filasAfectadas = await conexion.ExecuteAsync(sql, new { UsuarioId = usuarioId });

            return filasAfectadas > 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error al eliminar todas las plantillas biométricas del usuario {UsuarioId}.", usuarioId);
            return false;
        }
    }

    /// <summary>
    /// Estructura de mapeo interno para las filas de huellas leídas de la base de datos.
    /// </summary>
    private class FilaHuellaSql
    {
        public string Id { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string UsuarioId { get; set; } = string.Empty;
        public string? NombreUsuario { get; set; }
        public string? Username { get; set; }
        /// <summary>
        /// Raw integer from dedo_indice; values not defined in DedoMano are mapped to
        /// DedoMano.IndiceDerecho by the readers.
        /// </summary>
        public int DedoIndice { get; set; }
        public string? AliasDedo { get; set; }
        /// <summary>
        /// Same default as the writer uses when the format is blank.
        /// </summary>
        public string Formato { get; set; } = "ANSI_378";
        /// <summary>
        /// Encrypted bytes as stored; null or empty means the row is skipped on read.
        /// </summary>
        public byte[]? TemplateBlob { get; set; }
        /// <summary>
        /// Kept as an int because the column holds 1 or 0; the readers compare it with 1 to produce
        /// the boolean.
        /// </summary>
        public int Activo { get; set; }
        public DateTime CreadoEn { get; set; }
    }
}
