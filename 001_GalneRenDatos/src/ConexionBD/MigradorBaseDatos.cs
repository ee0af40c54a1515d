/*
 * Brings Firebird databases up to the schema defined by SQL scripts embedded in the assembly, and
 * records each applied version in a config_versiones_bd table. MigrarAsync migrates the injected
 * connection first. When that connection is a ConexionResiliente and the local configuration marks
 * an additional register, it also migrates the Respaldo, and recreates the local file on two
 * specific Firebird error codes. MigrarConexionAsync makes sure the database files exist, opens
 * one connection, creates the version table if it is absent, and runs each pending script in
 * resource-name order. Scripts are split into statements, run one by one with some "already
 * exists" style errors tolerated, and a version row is written only after its script finishes.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Contratos;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.ConexionBD
{
    /// <summary>
    /// Holds no state beyond the injected connection and logger, so every call reads the scripts
    /// and the applied versions again.
    /// </summary>
    public class MigradorBaseDatos : IMigradorBaseDatos
    {
        private readonly IConexionBD _conexionBd;
        private readonly ILogger<MigradorBaseDatos> _logger;

        public MigradorBaseDatos(IConexionBD conexionBd, ILogger<MigradorBaseDatos> logger)
        {
            _conexionBd = conexionBd;
            _logger = logger;
        }

        /// <summary>
        /// Migra la base de datos principal y, en una caja adicional, la base de contingencia local
        /// (Respaldo del decorador).
        /// </summary>
        public async Task MigrarAsync()
        {
            // The main migration is not caught here. If it throws, the contingency database is
            // never touched and the exception reaches the caller.
            await MigrarConexionAsync(_conexionBd);

            if (_conexionBd is ConexionResiliente resiliente)
            {
                // The configuration is loaded on each call. EsCajaAdicional alone decides whether
                // the Respaldo is migrated, and RolEstacion is used only in the debug log.
                var config = Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar();
                if (config.EsCajaAdicional)
                {
                    try
                    {
                        // Only an FbException that leaves MigrarConexionAsync unwrapped matches
                        // the filter below, such as one raised while opening or reading the
                        // version table. A failing script arrives wrapped in
                        // InvalidOperationException and falls to the general catch.
                        await MigrarConexionAsync(resiliente.Respaldo);
                    }
                    catch (Exception exContingencia) when (exContingencia is FbException { ErrorCode: 335544323 or 335544379 })
                    {
                        // Archivo local que no es una base válida o es de un motor antiguo (ODS): recrear y reaplicar.
                        _logger.LogWarning(exContingencia,
                            "Base local de contingencia con estructura incompatible o incompleta. Recreando archivo local en motor Firebird 3051...");
                        try
                        {
                            // Pooled connections are cleared before the delete so that none still
                            // refers to the file being removed.
                            FbConnection.ClearAllPools();
                            if (resiliente.Respaldo is ConexionBDFirebird fbRespaldo)
                            {
                                var rutaLocal = fbRespaldo.ObtenerRutaArchivoLocal();
                                // The file is deleted only when the returned path is non-blank and
                                // the file exists. Otherwise the retry runs against whatever is
                                // already there.
                                if (!string.IsNullOrWhiteSpace(rutaLocal) && File.Exists(rutaLocal))
                                {
                                    File.Delete(rutaLocal);
                                }
                                fbRespaldo.InvalidarCacheAsegurada();
                            }
                            // A failure of this retry is only logged and not rethrown, so
                            // MigrarAsync completes without a migrated contingency database.
                            await MigrarConexionAsync(resiliente.Respaldo);
                        }
                        catch (Exception exReintento)
                        {
                            _logger.LogWarning(exReintento,
                                "No se pudo migrar la base local de contingencia tras recreacion.");
                        }
                    }
                    catch (Exception exContingencia)
                    {
                        // Cualquier otra falla (script, bloqueo, motor sin responder) conserva el archivo y sus registros.
                        _logger.LogWarning(exContingencia, "No se pudo migrar la base local de contingencia; se conserva el archivo.");
                    }
                }
                else
                {
                    _logger.LogDebug(
                        "Rol '{Rol}' — base local de contingencia no se inicializa en este arranque.",
                        config.RolEstacion);
                }
            }
        }

        /// <summary>
        /// MigrarAsync calls this for both the main connection and the Respaldo. Any script failure
        /// ends the loop: scripts before it stay recorded and later ones are not applied.
        /// </summary>
        public async Task MigrarConexionAsync(IConexionBD conexionBd)
        {
            // AsegurarBaseDatosExiste runs before opening, for a bare Firebird connection or for
            // each Firebird side of a resilient one. The Respaldo side is included only when the
            // configuration marks an additional register.
            if (conexionBd is ConexionBDFirebird fbPrimario)
            {
                fbPrimario.AsegurarBaseDatosExiste();
            }
            else if (conexionBd is ConexionResiliente resiliente)
            {
                if (resiliente.Primaria is ConexionBDFirebird fbPri)
                    fbPri.AsegurarBaseDatosExiste();
                if (GalneRen.Nucleo.Dominio.Entidades.ConfiguracionConexionLocal.Cargar().EsCajaAdicional
                    && resiliente.Respaldo is ConexionBDFirebird fbRes)
                    fbRes.AsegurarBaseDatosExiste();
            }
            // One connection serves the table check, the version query and every script, and it is
            // disposed when the method returns or throws.
            await using var conexion = await conexionBd.AbrirConexionAsync();

            await AsegurarTablaVersionesAsync(conexion);
            // Versions are read once, before the loop. Two resources sharing a version prefix
            // therefore both run, and the second only updates the description of the same row.
            var aplicadas = await ObtenerVersionesAplicadasAsync(conexion);

            var scripts = ObtenerScriptsOrdenados();

            foreach (var (version, nombre, sql) in scripts)
            {
                // The match ignores case because the set is built with OrdinalIgnoreCase.
                if (aplicadas.Contains(version))
                {
                    _logger.LogDebug("Migración {Motor} {Version} ya aplicada, omitiendo.", conexionBd.Motor, version);
                    continue;
                }

                _logger.LogInformation("Aplicando migración {Motor} {Version}: {Nombre}", conexionBd.Motor, version, nombre);

                try
                {
                    // The version is registered only after every statement of the script has
                    // succeeded or been tolerated. Statements already run before a failure are not
                    // undone here.
                    await EjecutarScriptAsync(conexion, sql, _logger);
                    await RegistrarVersionAsync(conexion, version, nombre);
                    _logger.LogInformation("[OK] Migración {Motor} {Version} aplicada correctamente.", conexionBd.Motor, version);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "[ERROR] Error al aplicar migración {Motor} {Version}.", conexionBd.Motor, version);
                    throw new InvalidOperationException($"Error en migración {version}. La base de datos puede estar en estado inconsistente.", ex);
                }
            }

            _logger.LogInformation("Base de datos {Motor} actualizada correctamente.", conexionBd.Motor);
        }

        /// <summary>
        /// The name is compared in upper case because Firebird stores the unquoted identifier of
        /// the CREATE TABLE below that way.
        /// </summary>
        private static async Task AsegurarTablaVersionesAsync(DbConnection conexion)
        {
            const string sqlExiste =
                "SELECT 1 FROM rdb$relations WHERE rdb$relation_name = 'CONFIG_VERSIONES_BD';";

            var existe = await conexion.ExecuteScalarAsync<int?>(sqlExiste);
            // ExecuteScalar yields null when no row matches, so both null and 0 mean the table is
            // missing.
            if (existe is null or 0)
            {
                await conexion.ExecuteAsync(@"
                CREATE TABLE config_versiones_bd (
                    version      VARCHAR(50) NOT NULL PRIMARY KEY,
                    descripcion  VARCHAR(255),
                    aplicado_en  TIMESTAMP DEFAULT CURRENT_TIMESTAMP
                );");
            }
        }

        /// <summary>
        /// Splits a script on ';' at line ends, except inside trigger, procedure or EXECUTE BLOCK
        /// bodies, which stay whole until their BEGIN/END depth closes. Example: 'CREATE TRIGGER t
        /// FOR x', 'AS', 'BEGIN' (depth 1), 'NEW.a = 1;' (kept inside), 'END^' (depth 0) yield one
        /// statement, with the '^' removed.
        /// </summary>
        private static IEnumerable<string> SepararSentencias(string sql)
        {
            var sentencias = new List<string>();
            var lineas = sql.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
            var sb = new StringBuilder();
            bool dentroDeBloque = false;
            int nivelBeginEnd = 0;

            foreach (var lineaRaw in lineas)
            {
                // The trimmed copy is used only for keyword tests. The raw line is what gets
                // appended, so indentation survives inside statements.
                var linea = lineaRaw.Trim();

                // Ignorar comentarios SQL
                if (linea.StartsWith("--")) continue;

                // Detectar bloques DML / Triggers / Procedimientos que requieren agrupar ; adentro
                if (linea.StartsWith("EXECUTE BLOCK", StringComparison.OrdinalIgnoreCase) ||
                    linea.StartsWith("CREATE TRIGGER", StringComparison.OrdinalIgnoreCase) ||
                    linea.StartsWith("CREATE OR ALTER TRIGGER", StringComparison.OrdinalIgnoreCase) ||
                    linea.StartsWith("RECREATE TRIGGER", StringComparison.OrdinalIgnoreCase) ||
                    linea.StartsWith("CREATE PROCEDURE", StringComparison.OrdinalIgnoreCase) ||
                    linea.StartsWith("CREATE OR ALTER PROCEDURE", StringComparison.OrdinalIgnoreCase))
                {
                    // sb is not cleared here, so any text still buffered, such as a statement
                    // lacking its final ';', becomes the start of this block.
                    dentroDeBloque = true;
                    nivelBeginEnd = 0;
                }

                sb.AppendLine(lineaRaw);

                if (dentroDeBloque)
                {
                    // Each line adds at most one level, however many BEGIN words it contains.
                    if (linea.Equals("BEGIN", StringComparison.OrdinalIgnoreCase) ||
                        linea.EndsWith(" BEGIN", StringComparison.OrdinalIgnoreCase) ||
                        linea.StartsWith("BEGIN ", StringComparison.OrdinalIgnoreCase))
                    {
                        nivelBeginEnd++;
                    }

                    // Any line ending in the word "END;" or in "END^" closes one level, including an inner
                    // END; of nested blocks. The block is emitted once the depth falls to zero or
                    // below.
                    if (linea.EndsWith(" END;", StringComparison.OrdinalIgnoreCase) ||
                        linea.Equals("END", StringComparison.OrdinalIgnoreCase) ||
                        linea.Equals("END;", StringComparison.OrdinalIgnoreCase) ||
                        linea.EndsWith("END^", StringComparison.OrdinalIgnoreCase))
                    {
                        nivelBeginEnd--;
                        if (nivelBeginEnd <= 0)
                        {
                            dentroDeBloque = false;
                            var bloque = sb.ToString().Trim();
                            // A trailing '^' terminator is stripped, while a final 'END;' keeps
                            // its semicolon.
                            if (bloque.EndsWith("^"))
                            {
                                bloque = bloque.Substring(0, bloque.Length - 1).Trim();
                            }
                            if (!string.IsNullOrWhiteSpace(bloque))
                            {
                                sentencias.Add(bloque);
                            }
                            sb.Clear();
                        }
                    }
                }
                else
                {
                    // Outside blocks a statement ends only at a line whose trimmed text ends with
                    // ';', so a multi-line CREATE TABLE accumulates until its closing ');' line.
                    if (linea.EndsWith(";"))
                    {
                        var sentencia = sb.ToString().Trim();
                        if (sentencia.EndsWith(";"))
                        {
                            sentencia = sentencia.Substring(0, sentencia.Length - 1); // Quitar el ';' final
                        }
                        // A line holding only ';' produces an empty statement, which is dropped.
                        if (!string.IsNullOrWhiteSpace(sentencia))
                        {
                            sentencias.Add(sentencia);
                        }
                        sb.Clear();
                    }
                }
            }

            // Text left without a terminator, including an unclosed block, becomes the last
            // statement. Only a trailing ';' is removed here, so a block's '^' would remain.
            var ultima = sb.ToString().Trim();
            if (!string.IsNullOrWhiteSpace(ultima))
            {
                if (ultima.EndsWith(";"))
                {
                    ultima = ultima.Substring(0, ultima.Length - 1);
                }
                sentencias.Add(ultima);
            }

            return sentencias;
        }

        /// <summary>
        /// Runs the statements from SepararSentencias one at a time, dropping comment and blank
        /// lines from each before execution.
        /// </summary>
        private static async Task EjecutarScriptAsync(DbConnection conexion, string sql, ILogger? logger = null)
        {
            var bloques = SepararSentencias(sql);
            
            foreach (var bloque in bloques)
            {
                var lineas = bloque.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                var lineasFiltradas = lineas.Where(l => !l.TrimStart().StartsWith("--")).ToList();

                if (lineasFiltradas.Count == 0)
                    continue;

                var sentenciaFinal = string.Join(Environment.NewLine, lineasFiltradas).Trim();

                if (string.IsNullOrWhiteSpace(sentenciaFinal))
                    continue;

                // Statements that write config_versiones_bd themselves are skipped, because
                // MigrarConexionAsync records the version through RegistrarVersionAsync after the
                // script.
                if (sentenciaFinal.StartsWith("UPDATE OR INSERT INTO config_versiones_bd", StringComparison.OrdinalIgnoreCase) ||
                    sentenciaFinal.StartsWith("INSERT INTO config_versiones_bd", StringComparison.OrdinalIgnoreCase))
                    continue;

                try
                {
                    // Each statement gets its own command, disposed after execution. No
                    // transaction is created here.
                    await using var cmd = conexion.CreateCommand();
                    cmd.CommandText = sentenciaFinal;
                    await cmd.ExecuteNonQueryAsync();
                }
                catch (Exception ex)
                {
                    // Ignorar si el objeto (column/table/domain/index) ya existe o no existe, permitiendo idempotencia
                    if (ex.Message.Contains("already exists", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("does not exist", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("not found", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("violation of PRIMARY or UNIQUE KEY constraint", StringComparison.OrdinalIgnoreCase) ||
                        ex.Message.Contains("attempt to store duplicate value", StringComparison.OrdinalIgnoreCase))
                    {
                        // Tolerated errors are recognized by message text rather than error code.
                        // A match is logged as a warning and execution moves to the next
                        // statement.
                        logger?.LogWarning("Objeto de base de datos o registro ya existente: {Mensaje}", ex.Message);
                        continue;
                    }
                    // Any other error propagates to MigrarConexionAsync, which wraps it and stops
                    // the migration.
                    throw;
                }
            }
        }

        /// <summary>
        /// Keeps one row per version: an existing row has its description updated, otherwise a row
        /// is inserted and aplicado_en takes its CURRENT_TIMESTAMP default.
        /// </summary>
        private static async Task RegistrarVersionAsync(DbConnection conexion, string version, string descripcion)
        {
            var existe = await conexion.ExecuteScalarAsync<int>(
                "SELECT COUNT(*) FROM config_versiones_bd WHERE version = @version;",
                new { version });

            if (existe > 0)
            {
                await conexion.ExecuteAsync(
                    "UPDATE config_versiones_bd SET descripcion = @descripcion WHERE version = @version;",
                    new { version, descripcion });
            }
            else
            {
                await conexion.ExecuteAsync(
                    "INSERT INTO config_versiones_bd (version, descripcion) VALUES (@version, @descripcion);",
                    new { version, descripcion });
            }
        }

        private static async Task<HashSet<string>> ObtenerVersionesAplicadasAsync(DbConnection conexion)
        {
            // Blank entries are skipped and the rest are trimmed, so ' V1 ' and 'v1' both match a
            // script version 'V1'.
            var versiones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lista = await conexion.QueryAsync<string>("SELECT version FROM config_versiones_bd;");
            foreach (var v in lista)
            {
                if (!string.IsNullOrWhiteSpace(v))
                    versiones.Add(v.Trim());
            }
            return versiones;
        }

        /// <summary>
        /// Resources are filtered by namespace prefix and '.sql' suffix, then sorted by full name.
        /// Zero-padded prefixes keep, for example, 002 before 010.
        /// </summary>
        private static IEnumerable<(string Version, string Nombre, string Sql)> ObtenerScriptsOrdenados()
        {
            var ensamblado = Assembly.GetExecutingAssembly();
            var recursos = ensamblado.GetManifestResourceNames()
                .Where(n => n.StartsWith("GalneRen.Datos.MigracionesFirebird.") && n.EndsWith(".sql"))
                .OrderBy(n => n);

            // Select is lazy, so each resource is read only when the loop in MigrarConexionAsync
            // reaches it.
            return recursos.Select(nombre =>
            {
                using var stream = ensamblado.GetManifestResourceStream(nombre)!;
                using var reader = new StreamReader(stream);
                var sql = reader.ReadToEnd();

                // For a resource ending in 'MigracionesFirebird.V002__indices.sql', prefijo is
                // 'V002__indices', the version is 'V002' and the name is the whole prefix. A name
                // without '__' uses the whole prefix as its version.
                var prefijo = nombre.Replace("GalneRen.Datos.MigracionesFirebird.", "").Replace(".sql", "");
                return (Version: prefijo.Split("__")[0], Nombre: prefijo, Sql: sql);
            });
        }
    }
}
