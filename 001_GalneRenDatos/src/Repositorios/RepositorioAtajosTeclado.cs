/*
 * Keeps each business's keyboard-shortcut rows in config_atajos_teclado, with Dapper and
 * Firebird-style SQL (UPDATE OR INSERT … MATCHING, ROWS n). A private catalog of 15 defaults, 11
 * for pos_principal and 4 for modal_cobro, drives three methods: seeding, the fallback insert when
 * a key is changed, and resetting a context. Seeding first purges and migrates old pos_principal
 * rows, then inserts only the defaults that are missing, so it can run on every start without
 * overwriting user choices. The other methods read, update or check keys, and each one works on
 * its own connection.
 */
using Dapper;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;

namespace GalneRen.Datos.Repositorios;

/// <summary>
/// Implementación de acceso a datos para la tabla config_atajos_teclado.
/// </summary>
public class RepositorioAtajosTeclado : IRepositorioAtajosTeclado
{
    /// <summary>
    /// Connection factory only; every method opens a connection from it and disposes that
    /// connection before returning, so no connection or transaction is shared between calls.
    /// </summary>
    private readonly IConexionBD _conexion;

    public RepositorioAtajosTeclado(IConexionBD conexion)
    {
        _conexion = conexion;
    }

    /// <summary>
    /// Elimina predeterminados antiguos/obsoletos, migra las teclas legacy (Báscula de F2 a F9 y Cancelar ticket a Alt + B)
    /// e inserta los atajos predeterminados que falten.
    /// </summary>
    public async Task SembrarPredeterminadosSiNoExistenAsync(string negocioId)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // 1. Purgar agresivamente las claves antiguas y obsoletas del contexto pos_principal (eliminar duplicados visuales con otra tecla)
        const string deleteSql = @"
            DELETE FROM config_atajos_teclado
            WHERE negocio_id = @NegocioId
              AND contexto = 'pos_principal'
              AND clave_accion IN ('ayuda', 'descuento', 'cobrar_efectivo', 'cobrar_tarjeta', 'cancelar_partida', 'abrir_cajon', 'corte_caja');";

        // None of these seven action keys appears in the default catalog, so this purge never
        // removes a row that the insert loop below would then recreate; rows in modal_cobro are
        // not touched.
        await conexion.ExecuteAsync(deleteSql, new { NegocioId = negocioId });

        // 1.5 Migración segura: desplazar el predeterminado antiguo de Báscula de F2 a F9 (para evitar conflictos con el navegador)
        const string migrarBasculaSql = @"
            UPDATE config_atajos_teclado
            SET tecla = 'F9', modificado_en = @ModificadoEn
            WHERE negocio_id = @NegocioId AND contexto = 'pos_principal' AND clave_accion = 'bascula' AND tecla = 'F2';";

        // Only a bascula row that still holds F2 moves to F9; a key the user picked, for example
        // F1, is left as it is, and on later runs this statement matches no row.
        await conexion.ExecuteAsync(migrarBasculaSql,
            new { NegocioId = negocioId, ModificadoEn = DateTime.UtcNow });

        // 1.6 Migración segura: estandarizar Cancelar ticket a Alt + B (eliminar teclas legacy Delete / F11 / F8)
        const string migrarCancelarSql = @"
            UPDATE config_atajos_teclado
            SET tecla = 'Alt + B', modificado_en = @ModificadoEn
            WHERE negocio_id = @NegocioId AND contexto = 'pos_principal' AND clave_accion = 'cancelar_ticket' AND tecla IN ('Delete', 'Supr', 'F11', 'F8');";

        // Likewise only rows still on one of the four legacy keys are rewritten, so a custom
        // cancel key survives repeated seeding.
        await conexion.ExecuteAsync(migrarCancelarSql,
            new { NegocioId = negocioId, ModificadoEn = DateTime.UtcNow });

        // 2. Comprobar si el negocio ya posee inicializados todos los atajos predeterminados
        const string countSql = @"
            SELECT COUNT(1) 
            FROM config_atajos_teclado 
            WHERE negocio_id = @NegocioId
              AND clave_accion || '|' || contexto IN @Pares;";

        // Dapper expands the array into an IN list of strings shaped like "cobrar|pos_principal",
        // and the SQL builds the same shape from each row, so only rows whose action and context
        // pair is in the catalog are counted.
        var totalActual = await conexion.ExecuteScalarAsync<int>(countSql, new
        {
            NegocioId = negocioId,
            Pares = _predeterminados.Select(p => p.ClaveAccion + "|" + p.Contexto).ToArray()
        });
        // The count covers only rows matching a default (clave_accion, contexto) pair, so it
        // returns early only when all 15 defaults are present.
        if (totalActual >= _predeterminados.Length) return;

        // 3. Insertar solo los faltantes oficiales
        var ahora = DateTime.UtcNow;
        // Deconstructs each catalog tuple; the loop runs only when the count showed at least one
        // default row missing.
        foreach (var (clave, nombre, tecla, ctx, esSistema, desc, orden) in _predeterminados)
        {
            // Validar si ya existe esta combinación específica
            const string existsSql = @"
                SELECT COUNT(1) 
                FROM config_atajos_teclado 
                WHERE negocio_id = @NegocioId AND clave_accion = @ClaveAccion AND contexto = @Contexto;";

            var exists = await conexion.ExecuteScalarAsync<int>(existsSql,
                new { NegocioId = negocioId, ClaveAccion = clave, Contexto = ctx });

            // An existing row is skipped whether it is active or not, so a key the user changed or
            // a shortcut they disabled is never reset by seeding.
            if (exists > 0) continue;

            const string insertSql = @"
            UPDATE OR INSERT INTO config_atajos_teclado
                (atajo_id, negocio_id, clave_accion, nombre_accion, tecla, contexto,
                 es_sistema, activo, descripcion, orden, creado_en)
            VALUES
                (@AtatoId, @NegocioId, @ClaveAccion, @NombreAccion, @Tecla, @Contexto,
                 @EsSistema, 1, @Descripcion, @Orden, @CreadoEn)
            MATCHING (negocio_id, clave_accion, contexto);";

            // Each row gets a new 32-character hex id from the "N" format, is inserted with activo
            // = 1, and carries the one timestamp taken before the loop; MATCHING on the
            // business/action/context triple updates a row that appeared meanwhile instead of
            // adding a second one.
            await conexion.ExecuteAsync(insertSql, new
            {
                AtatoId = Guid.NewGuid().ToString("N"),
                NegocioId = negocioId,
                ClaveAccion = clave,
                NombreAccion = nombre,
                Tecla = tecla,
                Contexto = ctx,
                EsSistema = esSistema,
                Descripcion = desc,
                Orden = orden,
                CreadoEn = ahora
            });
        }
    }

    /// <summary>
    /// Returns only active rows of one context, sorted by orden, so disabled shortcuts disappear
    /// from the result; an unknown context yields an empty sequence.
    /// </summary>
    public async Task<IEnumerable<ConfigAtajoTeclado>> ListarPorContextoAsync(string negocioId, string contexto)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // Aliases map snake_case columns to the entity's properties, while tecla and contexto rely
        // on Dapper matching column names to properties without regard to case.
        const string sql = @"
            SELECT atajo_id    AS AtatoId,
                   negocio_id  AS NegocioId,
                   clave_accion  AS ClaveAccion,
                   nombre_accion AS NombreAccion,
                   tecla,
                   contexto,
                   es_sistema  AS EsSistema,
                   activo      AS Activo,
                   descripcion AS Descripcion,
                   orden       AS Orden,
                   creado_en   AS CreadoEn,
                   modificado_en AS ModificadoEn
            FROM config_atajos_teclado
            WHERE negocio_id = @NegocioId
              AND contexto   = @Contexto
              AND activo     = 1
            ORDER BY orden;";

        return await conexion.QueryAsync<ConfigAtajoTeclado>(sql, new { NegocioId = negocioId, Contexto = contexto });
    }

    /// <summary>
    /// Unlike the listing this also returns inactive rows, and creado_en and modificado_en are not
    /// selected, so those properties keep their default values; null comes back when no row
    /// matches.
    /// </summary>
    public async Task<ConfigAtajoTeclado?> ObtenerPorClaveAsync(string negocioId, string claveAccion, string contexto)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        const string sql = @"
            SELECT atajo_id    AS AtatoId,
                   negocio_id  AS NegocioId,
                   clave_accion  AS ClaveAccion,
                   nombre_accion AS NombreAccion,
                   tecla, contexto,
                   es_sistema  AS EsSistema,
                   activo      AS Activo,
                   descripcion AS Descripcion,
                   orden       AS Orden
            FROM config_atajos_teclado
            WHERE negocio_id   = @NegocioId
              AND clave_accion = @ClaveAccion
              AND contexto     = @Contexto
            ROWS 1;";

        return await conexion.QueryFirstOrDefaultAsync<ConfigAtajoTeclado>(sql,
            new { NegocioId = negocioId, ClaveAccion = claveAccion, Contexto = contexto });
    }

    /// <summary>
    /// Returns true when a row got the new key, either by update or by the fallback insert, and
    /// false when a matching row exists but the WHERE filter blocks it.
    /// </summary>
    public async Task<bool> ActualizarTeclaAsync(string negocioId, string claveAccion, string contexto, string nuevaTecla)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // Rows with es_sistema = 1 can only change when the action is cobrar_efectivo or cobrar;
        // in the catalog the only system row is modal_efectivo, so a request to rebind it updates
        // nothing.
        const string sql = @"
            UPDATE config_atajos_teclado
               SET tecla = @NuevaTecla, modificado_en = @ModificadoEn
              WHERE negocio_id   = @NegocioId
                AND clave_accion = @ClaveAccion
                AND contexto     = @Contexto
                AND (es_sistema   = 0 OR clave_accion = 'cobrar_efectivo' OR clave_accion = 'cobrar');";

        var filasAfectadas = await conexion.ExecuteAsync(sql, new
        {
            NuevaTecla = nuevaTecla,
            ModificadoEn = DateTime.UtcNow,
            NegocioId = negocioId,
            ClaveAccion = claveAccion,
            Contexto = contexto
        });

        // Inserción Upsert defensiva si la fila no existe
        if (filasAfectadas == 0)
        {
            const string existeSql = @"
                SELECT COUNT(1) FROM config_atajos_teclado
                 WHERE negocio_id = @NegocioId AND clave_accion = @ClaveAccion AND contexto = @Contexto;";
            var existe = await conexion.ExecuteScalarAsync<int>(existeSql,
                new { NegocioId = negocioId, ClaveAccion = claveAccion, Contexto = contexto });
            // Zero updated rows with an existing row means the system filter rejected the change,
            // so no insert is tried.
            if (existe > 0) return false;

            // FirstOrDefault on a value-tuple array yields a tuple of nulls and zeros when nothing
            // matches, which the three fallbacks below handle: for "mi_accion" in pos_principal
            // the name becomes "mi_accion", the description "" and the order 1.
            var pred = _predeterminados.FirstOrDefault(p => p.ClaveAccion == claveAccion && p.Contexto == contexto);
            var defaultNombre = !string.IsNullOrWhiteSpace(pred.Nombre) ? pred.Nombre : claveAccion;
            var defaultDescripcion = pred.Descripcion ?? string.Empty;
            var defaultOrden = pred.Orden > 0 ? pred.Orden : 1;

            // The fallback row is always stored as non-system and active, with creado_en and
            // modificado_en set to the same moment.
            var insertFallbackSql = @"
                UPDATE OR INSERT INTO config_atajos_teclado
                    (atajo_id, negocio_id, clave_accion, nombre_accion, tecla, contexto,
                     es_sistema, activo, descripcion, orden, creado_en, modificado_en)
                VALUES
                    (@AtatoId, @NegocioId, @ClaveAccion, @NombreAccion, @NuevaTecla, @Contexto,
                     0, 1, @Descripcion, @Orden, @ModificadoEn, @ModificadoEn)
                MATCHING (negocio_id, clave_accion, contexto);";

            int inserted = await conexion.ExecuteAsync(insertFallbackSql, new
            {
                AtatoId = Guid.NewGuid().ToString("N"),
                NegocioId = negocioId,
                ClaveAccion = claveAccion,
                NombreAccion = defaultNombre,
                NuevaTecla = nuevaTecla,
                Contexto = contexto,
                Descripcion = defaultDescripcion,
                Orden = defaultOrden,
                ModificadoEn = DateTime.UtcNow
            });
            // Returns true when the upsert touched a row; an existing row was already handled
            // above.
            return inserted > 0;
        }

        return filasAfectadas > 0;
    }

    /// <summary>
    /// True when another active row in the same context already uses the key; for example, with F5
    /// bound to cobrar, asking about F5 while excluding "cobrar" gives false, but without the
    /// exclusion it gives true.
    /// </summary>
    public async Task<bool> TeclaOcupadaAsync(string negocioId, string tecla,
        string contexto, string? excluirClaveAccion = null)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // A null @Excluir makes the exclusion test pass for every row, and inactive rows never
        // count as holding a key.
        const string sql = @"
            SELECT COUNT(1) FROM config_atajos_teclado
             WHERE negocio_id = @NegocioId
               AND tecla      = @Tecla
               AND contexto   = @Contexto
               AND activo     = 1
               AND (@Excluir IS NULL OR clave_accion != @Excluir);";

        var count = await conexion.ExecuteScalarAsync<int>(sql,
            new { NegocioId = negocioId, Tecla = tecla, Contexto = contexto, Excluir = excluirClaveAccion });
        return count > 0;
    }

    /// <summary>
    /// Puts one context back to its factory state: non-system rows are deleted and recreated from
    /// the catalog, while system rows only get their key reset.
    /// </summary>
    public async Task RestablecerPredeterminadosAsync(string negocioId, string contexto)
    {
        await using var conexion = await _conexion.AbrirConexionAsync();

        // Eliminar los no-sistema del contexto
        const string deleteSql = @"
            DELETE FROM config_atajos_teclado
            WHERE negocio_id = @NegocioId AND contexto = @Contexto AND es_sistema = 0;";
        // This removes every non-system row in the context, including ones not in the catalog;
        // those are not recreated by the loop below.
        await conexion.ExecuteAsync(deleteSql, new { NegocioId = negocioId, Contexto = contexto });

        // Restaurar teclas de fábrica SOLO para los sistema del contexto
        const string updateSql = @"
            UPDATE config_atajos_teclado
               SET tecla = @Tecla, modificado_en = @ModificadoEn
             WHERE negocio_id   = @NegocioId
               AND clave_accion = @ClaveAccion
               AND contexto     = @Contexto
               AND es_sistema   = 1;";

        // One timestamp is shared by all updates and inserts of this reset.
        var ahora = DateTime.UtcNow;
        foreach (var (clave, nombre, tecla, ctx, esSistema, desc, orden) in _predeterminados)
        {
            // Catalog entries of other contexts are skipped, so resetting modal_cobro leaves
            // pos_principal untouched.
            if (ctx != contexto) continue;
            // A system row that no longer exists stays missing, because the UPDATE matches nothing
            // and nothing is inserted here.
            if (esSistema == 1)
            {
                await conexion.ExecuteAsync(updateSql, new
                {
                    Tecla = tecla,
                    ModificadoEn = ahora,
                    NegocioId = negocioId,
                    ClaveAccion = clave,
                    Contexto = ctx
                });
            }
            else
            {
                // Re-insertar los no-sistema eliminados
                await conexion.ExecuteAsync(@"
            UPDATE OR INSERT INTO config_atajos_teclado
                (atajo_id, negocio_id, clave_accion, nombre_accion, tecla, contexto,
                 es_sistema, activo, descripcion, orden, creado_en)
            VALUES (@AtatoId, @NegocioId, @ClaveAccion, @NombreAccion, @Tecla, @Contexto,
                    @EsSistema, 1, @Descripcion, @Orden, @CreadoEn)
            MATCHING (negocio_id, clave_accion, contexto);", new
                    {
                        AtatoId = Guid.NewGuid().ToString("N"),
                        NegocioId = negocioId,
                        ClaveAccion = clave,
                        NombreAccion = nombre,
                        Tecla = tecla,
                        Contexto = ctx,
                        EsSistema = esSistema,
                        Descripcion = desc,
                        Orden = orden,
                        CreadoEn = ahora
                    });
            }
        }
    }

    // ─── Catálogo de predeterminados (11 + 4) ──────────────────────────────
    // (clave_accion, nombre_accion, tecla, contexto, es_sistema, descripcion, orden)
    private static readonly (string ClaveAccion, string Nombre, string Tecla, string Contexto, int EsSistema, string? Descripcion, int Orden)[] _predeterminados =
    [
        // pos_principal — 11 acciones
        ("cobrar",              "Cobrar Ticket",             "F5",      "pos_principal", 0, "Abre el modal de cobro del ticket actual", 1),
        ("buscar",              "Buscar producto",           "F3",      "pos_principal", 0, "Enfoca el buscador de artículos del catálogo", 2),
        ("articulo_comun",      "Artículo Común",            "Insert",  "pos_principal", 0, "Abre el diálogo para cobrar artículo o servicio común", 3),
        ("historial_tickets",   "Historial de Tickets",      "F4",      "pos_principal", 0, "Abre el historial de tickets, reimpresión y cancelación", 4),
        ("en_espera",           "Venta en Espera",           "F6",      "pos_principal", 0, "Pausa el ticket actual o recupera tickets en espera", 5),
        ("entrada_efectivo",    "Entrada de Dinero",         "F7",      "pos_principal", 0, "Registra un ingreso de efectivo a la caja", 6),
        ("salida_gasto",        "Salida / Gasto",            "F8",      "pos_principal", 0, "Registra una salida de efectivo o pago a proveedor", 7),
        ("bascula",             "Pesar en Báscula",          "F9",      "pos_principal", 0, "Captura el peso de la báscula conectada", 8),
        ("verificador_precios", "Verificador de Precios",    "F10",     "pos_principal", 0, "Abre el verificador de precios y existencias", 9),
        ("cancelar_ticket",     "Limpiar Ticket",            "Alt + B", "pos_principal", 0, "Limpia y cancela el ticket en curso", 10),
        ("bloquear",            "Bloquear Pantalla",         "F12",     "pos_principal", 0, "Bloquea la terminal por seguridad o cambio de cajero", 11),
        // modal_cobro — 4 métodos de pago
        ("modal_efectivo",      "Efectivo",      "F5",    "modal_cobro",   1, "Selecciona Efectivo como forma de pago",    1),
        ("modal_tarjeta",       "Tarjeta",       "F6",    "modal_cobro",   0, "Selecciona Tarjeta como forma de pago",     2),
        ("modal_credito",       "Crédito",       "F4",    "modal_cobro",   0, "Selecciona Crédito como forma de pago",     3),
        ("modal_confirmar",     "Confirmar Cobro","Enter", "modal_cobro",    0, "Confirma y finaliza el cobro del ticket",   4),
    ];
}
