/*
 * Keeps a per-business catalog of packaging types in catalogo_tipos_empaque, with soft deletion
 * through eliminado_en. Seeding inserts a fixed list of default names, skipping any the business
 * already has as a live row. Name lookups compare trimmed, lowercased input against LOWER(nombre),
 * so matches ignore case. Reads and updates skip soft-deleted rows. Deletion sets eliminado_en and
 * clears activo instead of removing the row. Each method opens and disposes its own connection.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios;

public class RepositorioTipoEmpaque : IRepositorioTipoEmpaque
{
    private readonly IConexionBD _conexion;

    public RepositorioTipoEmpaque(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    public async Task SembrarEmpaquesPredeterminadosAsync(string negocioId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // Twelve default names; every row inserted in one call shares the same creation timestamp.
        var predeterminados = new[] { "Caja", "Costal", "Paquete", "Bulto", "Garrafa", "Cubeta", "Rollo", "Reja", "Cartón", "Charola", "Tira", "Tarima" };
        var ahoraUtc = DateTime.UtcNow;
        
        foreach (var nombre in predeterminados)
        {
            // Verificar si ya existe en el negocio (sin distinción de mayusculas)
            var existe = await conexion.ExecuteScalarAsync<int>(@"
            SELECT COUNT(*) 
            FROM catalogo_tipos_empaque 
            WHERE negocio_id = @NegocioId AND LOWER(nombre) = @Nombre AND eliminado_en IS NULL;",
                new { NegocioId = negocioId, Nombre = nombre.Trim().ToLowerInvariant() });

            // Only names without a live match are inserted, so a repeated call adds nothing, while
            // a soft-deleted default is inserted again as a new row with a new id.
            if (existe == 0)
            {
                // Ids are GUIDs in N format, 32 hex digits without hyphens, and seeded rows start
                // active.
                await conexion.ExecuteAsync(@"
            INSERT INTO catalogo_tipos_empaque (
                tipo_empaque_id, negocio_id, nombre, activo, creado_en
            ) VALUES (
                @Id, @NegocioId, @Nombre, 1, @CreadoEn
            );",
                    new { Id = Guid.NewGuid().ToString("N"), NegocioId = negocioId, Nombre = nombre, CreadoEn = ahoraUtc });
            }
        }
    }

    public async Task<IEnumerable<TipoEmpaque>> ListarEmpaquesAsync(string negocioId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        // Lists only live rows of the business, sorted by name; a business with no rows yields an
        // empty sequence.
        const string sql = @"
            SELECT tipo_empaque_id AS TipoEmpaqueId,
                   negocio_id AS NegocioId,
                   nombre AS Nombre,
                   activo AS Activo,
                   creado_en AS CreadoEn,
                   modificado_en AS ModificadoEn,
                   eliminado_en AS EliminadoEn
            FROM catalogo_tipos_empaque
            WHERE negocio_id = @NegocioId AND eliminado_en IS NULL
            ORDER BY nombre ASC;";

        return await conexion.QueryAsync<TipoEmpaque>(sql, new { NegocioId = negocioId });
    }

    /// <summary>
    /// Returns null when the id does not exist or the row is soft-deleted.
    /// </summary>
    public async Task<TipoEmpaque?> ObtenerPorIdAsync(string tipoEmpaqueId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT tipo_empaque_id AS TipoEmpaqueId,
                   negocio_id AS NegocioId,
                   nombre AS Nombre,
                   activo AS Activo,
                   creado_en AS CreadoEn,
                   modificado_en AS ModificadoEn,
                   eliminado_en AS EliminadoEn
            FROM catalogo_tipos_empaque
            WHERE tipo_empaque_id = @Id AND eliminado_en IS NULL;";

        return await conexion.QueryFirstOrDefaultAsync<TipoEmpaque>(sql, new { Id = tipoEmpaqueId });
    }

    public async Task<TipoEmpaque?> ObtenerPorNombreAsync(string negocioId, string nombre)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        const string sql = @"
            SELECT tipo_empaque_id AS TipoEmpaqueId,
                   negocio_id AS NegocioId,
                   nombre AS Nombre,
                   activo AS Activo,
                   creado_en AS CreadoEn,
                   modificado_en AS ModificadoEn,
                   eliminado_en AS EliminadoEn
            FROM catalogo_tipos_empaque
            WHERE negocio_id = @NegocioId AND LOWER(nombre) = @Nombre AND eliminado_en IS NULL;";

        // The input is trimmed and lowercased to match LOWER(nombre), so "  CAJA " finds a row
        // stored as "Caja".
        return await conexion.QueryFirstOrDefaultAsync<TipoEmpaque>(sql, new { NegocioId = negocioId, Nombre = nombre.Trim().ToLowerInvariant() });
    }

    public async Task<string> GuardarEmpaqueAsync(TipoEmpaque empaque)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // An id is generated only when blank, and it is written back into the passed object, so
        // the caller's object and the returned id agree.
        if (string.IsNullOrWhiteSpace(empaque.TipoEmpaqueId))
        {
            empaque.TipoEmpaqueId = Guid.NewGuid().ToString("N");
        }

        // creado_en always comes from the current UTC time, not from the object; modificado_en and
        // eliminado_en are left unset on insert.
        const string sql = @"
            INSERT INTO catalogo_tipos_empaque (
                tipo_empaque_id, negocio_id, nombre, activo, creado_en
            ) VALUES (
                @TipoEmpaqueId, @NegocioId, @Nombre, @Activo, @CreadoEn
            );";

        await conexion.ExecuteAsync(sql, new
        {
            empaque.TipoEmpaqueId,
            empaque.NegocioId,
            empaque.Nombre,
            empaque.Activo,
            CreadoEn = DateTime.UtcNow
        });

        return empaque.TipoEmpaqueId;
    }

    public async Task<bool> ActualizarEmpaqueAsync(TipoEmpaque empaque)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        const string sql = @"
            UPDATE catalogo_tipos_empaque
            SET nombre = @Nombre, activo = @Activo, modificado_en = @ModificadoEn
            WHERE tipo_empaque_id = @TipoEmpaqueId AND eliminado_en IS NULL;";

        var filasAfectadas = await conexion.ExecuteAsync(sql, new
        {
            empaque.Nombre,
            empaque.Activo,
            ModificadoEn = DateTime.UtcNow,
            empaque.TipoEmpaqueId
        });

        // Returns false when nothing matched, either because the id is unknown or because the row
        // is already soft-deleted.
        return filasAfectadas > 0;
    }

    public async Task<bool> EliminarEmpaqueAsync(string tipoEmpaqueId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();
        
        // This is a soft delete: the row stays in the table but every read here filters it out.
        // Because there is no eliminado_en filter, calling it again on a deleted row refreshes the
        // timestamp and still returns true.
        const string sql = @"
            UPDATE catalogo_tipos_empaque
            SET eliminado_en = @EliminadoEn, activo = 0
            WHERE tipo_empaque_id = @TipoEmpaqueId;";

        var filasAfectadas = await conexion.ExecuteAsync(sql, new
        {
            TipoEmpaqueId = tipoEmpaqueId,
            EliminadoEn = DateTime.UtcNow
        });

        return filasAfectadas > 0;
    }
}
