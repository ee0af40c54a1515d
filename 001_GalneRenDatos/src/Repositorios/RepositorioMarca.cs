/*
 * Stores and reads brand records in the catalogo_marcas table through Dapper, opening a new
 * connection from the injected IConexionBD for each call and disposing it when the call ends.
 * Deletion is soft: a row gets eliminado_en set and activo cleared, and the reads, update and name
 * check then skip it. The insert and update methods stamp UTC times onto the passed entity before
 * writing, so the caller's object carries those values afterwards.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios;

public class RepositorioMarca : IRepositorioMarca
{
    private readonly IConexionBD _conexion;

    public RepositorioMarca(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    public async Task<IEnumerable<Marca>> ListarMarcasAsync(string negocioId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // Aliases map snake_case columns onto the Marca properties Dapper fills by name, and
        // results come sorted by name within one business.
        const string sql = @"
            SELECT marca_id AS MarcaId, negocio_id AS NegocioId, nombre, descripcion,
                   activo, creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM catalogo_marcas
            WHERE negocio_id = @NegocioId AND eliminado_en IS NULL
            ORDER BY nombre ASC;";
        return await conexion.QueryAsync<Marca>(sql, new { NegocioId = negocioId });
    }

    public async Task<Marca?> ObtenerMarcaPorIdAsync(string marcaId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT marca_id AS MarcaId, negocio_id AS NegocioId, nombre, descripcion,
                   activo, creado_en AS CreadoEn, modificado_en AS ModificadoEn, eliminado_en AS EliminadoEn
            FROM catalogo_marcas
            WHERE marca_id = @MarcaId AND eliminado_en IS NULL;";
        // Yields null when no live row has this id, including rows that were soft-deleted.
        return await conexion.QueryFirstOrDefaultAsync<Marca>(sql, new { MarcaId = marcaId });
    }

    public async Task<string> GuardarMarcaAsync(Marca marca)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // A null or empty id is replaced by a dashless 32-character GUID and written back onto the
        // entity, so the returned id matches the stored row.
        if (string.IsNullOrEmpty(marca.MarcaId)) marca.MarcaId = Guid.NewGuid().ToString("N");
        marca.CreadoEn = DateTime.UtcNow;
        const string sql = @"
            INSERT INTO catalogo_marcas (marca_id, negocio_id, nombre, descripcion, activo, creado_en)
            VALUES (@MarcaId, @NegocioId, @Nombre, @Descripcion, @Activo, @CreadoEn);";
        await conexion.ExecuteAsync(sql, marca);
        return marca.MarcaId;
    }

    public async Task<bool> ActualizarMarcaAsync(Marca marca)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        marca.ModificadoEn = DateTime.UtcNow;
        const string sql = @"
            UPDATE catalogo_marcas
            SET nombre = @Nombre, descripcion = @Descripcion, activo = @Activo, modificado_en = @ModificadoEn
            WHERE marca_id = @MarcaId AND eliminado_en IS NULL;";
        // False when the id is unknown or already soft-deleted; negocio_id and creado_en are never
        // changed here.
        return await conexion.ExecuteAsync(sql, marca) > 0;
    }

    public async Task<bool> EliminarMarcaAsync(string marcaId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // There is no eliminado_en filter, so deleting an already deleted row still returns true
        // and moves its timestamp forward.
        const string sql = @"
            UPDATE catalogo_marcas
            SET eliminado_en = @EliminadoEn, activo = 0
            WHERE marca_id = @MarcaId;";
        return await conexion.ExecuteAsync(sql, new { MarcaId = marcaId, EliminadoEn = DateTime.UtcNow }) > 0;
    }

    public async Task<bool> ExisteNombreAsync(string nombre, string negocioId, string? marcaIdExcluir = null)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT COUNT(1) FROM catalogo_marcas
            WHERE negocio_id = @NegocioId
              AND LOWER(TRIM(nombre)) = @Nombre
              AND eliminado_en IS NULL
              AND (@ExcluirId IS NULL OR marca_id != @ExcluirId);";
        // The name is matched trimmed and lowercased, so " Roja " and "roja" collide. A blank
        // exclusion id becomes null, which turns off the exclusion branch in the SQL.
        int count = await conexion.ExecuteScalarAsync<int>(sql, new
        {
            NegocioId = negocioId,
            Nombre = nombre?.Trim().ToLowerInvariant(),
            ExcluirId = string.IsNullOrWhiteSpace(marcaIdExcluir) ? null : marcaIdExcluir
        });
        return count > 0;
    }

    public async Task<int> ContarProductosPorMarcaAsync(string marcaId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT COUNT(1) FROM catalogo_productos
            WHERE marca_id = @marcaId AND eliminado_en IS NULL;";
        // Counts only products that are not soft-deleted.
        return await conexion.ExecuteScalarAsync<int>(sql, new { marcaId });
    }
}
