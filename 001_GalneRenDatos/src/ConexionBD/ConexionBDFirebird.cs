/*
 * Builds and keeps a Firebird connection string, opens connections from it, and on first use makes
 * sure a local database file exists, creating it when the station's role allows. Both open methods
 * call AsegurarExisteUnaVez, which uses a flag guarded by a lock, and then open an FbConnection.
 * If the open fails with an authentication error, they call
 * IntentarAutoActualizarPasswordFirebird. That method may connect with the factory password,
 * change SYSDBA's password with ALTER USER, rewrite _cadenaConexion and save the new key to the
 * local config, after which the open is retried once. Reconfigurar replaces the string and clears
 * the flag, so the next open checks the file again.
 */
using System.Data.Common;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using Microsoft.Extensions.Logging;

namespace GalneRen.Datos.ConexionBD;

/// <summary>
/// Interfaz de conexión de bajo nivel para Firebird. Genera instancias perezosas y asegura la creación física de la BD al inicio.
/// </summary>
public class ConexionBDFirebird : IConexionBD, IFabricaConexion, IConexionReconfigurable
{
    /// <summary>
    /// The current connection string. Every open, path query and existence check parses it again,
    /// so changes made by Reconfigurar, the password migration or the creation fallback apply from
    /// the next call.
    /// </summary>
    private string _cadenaConexion;
    private readonly ILogger<ConexionBDFirebird> _logger;
    /// <summary>
    /// Cached result of AsegurarExisteUnaVez. While it is true, opens skip the file check;
    /// Reconfigurar and InvalidarCacheAsegurada set it back to false.
    /// </summary>
    private bool _baseDatosAsegurada;
    /// <summary>
    /// Counts password-migration attempts for the whole life of the instance. Nothing in this class
    /// resets it, so once the limit is reached, authentication failures reach the caller with no
    /// recovery attempt.
    /// </summary>
    private int _conteoIntentosMigracion;
    private const int MaxIntentosMigracionPassword = 3;
    private const string ClaveOperativaFirebird = "<FIREBIRD_SYSDBA_PASSWORD>";

    public TipoMotorBd Motor => TipoMotorBd.Firebird;

    public ConexionBDFirebird(string servidor, int puerto, string rutaBaseDatos, string usuario, string contrasena, ILogger<ConexionBDFirebird> logger)
    {
        _logger = logger;
        
        // A path with a Test folder segment, matched with either separator and in any case, sets
        // MinPoolSize to 0, so the pool keeps no minimum of idle connections for test databases.
        bool esTestRuta = !string.IsNullOrWhiteSpace(rutaBaseDatos) && (rutaBaseDatos.Contains("\\Test\\", StringComparison.OrdinalIgnoreCase) || 
                                                                         rutaBaseDatos.Contains("/Test/", StringComparison.OrdinalIgnoreCase));

        // Blank or out-of-range inputs fall back to defaults. A port of 0 or less uses the
        // configured default port, a blank path uses the fixed server file, a blank user becomes
        // SYSDBA and a blank password becomes the operational key. Pooling keeps between 2 and 50
        // connections, or 0 to 50 for test paths.
        var constructor = new FbConnectionStringBuilder
        {
            ServerType = FbServerType.Default,
            DataSource = servidor,
            Port = puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
            Database = string.IsNullOrWhiteSpace(rutaBaseDatos) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBaseDatos,
            UserID = string.IsNullOrWhiteSpace(usuario) ? "SYSDBA" : usuario,
            Password = string.IsNullOrWhiteSpace(contrasena) ? ClaveOperativaFirebird : contrasena,
            Charset = "UTF8",
            Pooling = true,
            ConnectionLifeTime = 120,
            MinPoolSize = esTestRuta ? 0 : 2,
            MaxPoolSize = 50,
            PacketSize = 16384
        };

        _cadenaConexion = constructor.ToString();
        // Logs the raw arguments, so a port of 0 or an empty path show up here even though the
        // connection string holds the defaults.
        _logger?.LogInformation("Base de datos Firebird configurada en {Servidor}:{Puerto} -> {Ruta}", servidor, puerto, rutaBaseDatos);
    }

    /// <summary>
    /// Stores the string exactly as given, with no defaults applied. A malformed string only shows
    /// up later, when it is parsed or opened.
    /// </summary>
    public ConexionBDFirebird(string cadenaConexion, ILogger<ConexionBDFirebird> logger)
    {
        _logger = logger;
        _cadenaConexion = cadenaConexion;
        _logger?.LogInformation("Base de datos Firebird configurada con cadena de conexión personalizada.");
    }

    /// <summary>
    /// Applies the same defaulting rules as the first constructor, so blank arguments passed here
    /// resolve to the same values.
    /// </summary>
    public void Reconfigurar(string servidor, int puerto, string rutaBaseDatos, string usuario = "SYSDBA", string contrasena = ClaveOperativaFirebird)
    {
        bool esTestRuta = !string.IsNullOrWhiteSpace(rutaBaseDatos) && (rutaBaseDatos.Contains("\\Test\\", StringComparison.OrdinalIgnoreCase) || 
                                                                         rutaBaseDatos.Contains("/Test/", StringComparison.OrdinalIgnoreCase));

        var constructor = new FbConnectionStringBuilder
        {
            ServerType = FbServerType.Default,
            DataSource = servidor,
            Port = puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
            Database = string.IsNullOrWhiteSpace(rutaBaseDatos) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBaseDatos,
            UserID = string.IsNullOrWhiteSpace(usuario) ? "SYSDBA" : usuario,
            Password = string.IsNullOrWhiteSpace(contrasena) ? ClaveOperativaFirebird : contrasena,
            Charset = "UTF8",
            Pooling = true,
            ConnectionLifeTime = 120,
            MinPoolSize = esTestRuta ? 0 : 2,
            MaxPoolSize = 50,
            PacketSize = 16384
        };

        _cadenaConexion = constructor.ToString();
        // Clearing the flag makes the next open run the existence check again against the new
        // database path.
        _baseDatosAsegurada = false;
        _logger?.LogInformation("Base de datos Firebird reconfigurada en {Servidor}:{Puerto} -> {Ruta}", servidor, puerto, rutaBaseDatos);
    }

    /// <summary>
    /// Treats an exception as an authentication failure when it is an FbException with one specific
    /// error code. Otherwise it checks the lowercased message for English or Spanish phrases, so
    /// any message containing "login" or "authentication" also counts.
    /// </summary>
    private static bool EsErrorAutenticacion(Exception ex)
    {
        if (ex is FbException fbEx && fbEx.ErrorCode == 335544472)
        {
            return true;
        }

        string mensaje = ex.Message.ToLowerInvariant();
        return mensaje.Contains("user name and password are not defined") ||
               mensaje.Contains("usuario y contraseña") ||
               mensaje.Contains("authentication") ||
               mensaje.Contains("autenticación") ||
               mensaje.Contains("login");
    }

    /// <summary>
    /// Runs inside the catch filter of the open methods. A true result means _cadenaConexion now
    /// holds credentials worth retrying with. Each call uses up one of the three attempts,
    /// including calls that return false early because the key is already the factory one or the
    /// user is not SYSDBA.
    /// </summary>
    private bool IntentarAutoActualizarPasswordFirebird()
    {
        lock (_lockMigracionPassword)
        {
            if (_conteoIntentosMigracion >= MaxIntentosMigracionPassword)
            {
                return false;
            }

            _conteoIntentosMigracion++;

            try
            {
                var builderOrigen = new FbConnectionStringBuilder(_cadenaConexion);

                // Si ya se usa la clave de fábrica o el usuario no es SYSDBA, no hay nada que rescatar.
                if (string.Equals(builderOrigen.Password, "masterkey", StringComparison.Ordinal) || 
                    !string.Equals(builderOrigen.UserID, "SYSDBA", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                _logger?.LogInformation("[SEGURIDAD] Error de autenticación en Firebird. Probando conexión de fábrica con 'masterkey'...");
                
                // The 3-second timeout and disabled pooling keep the probe short and stop a pooled
                // connection with the factory credentials from staying around.
                var builderAntigua = new FbConnectionStringBuilder(_cadenaConexion)
                {
                    Password = "masterkey",
                    ConnectionTimeout = 3, 
                    Pooling = false
                };

                // Two tries at most. If the first open fails, it waits 600 ms and tries again; if
                // the second also fails, the loop ends and the method returns false.
                for (int intentoLock = 0; intentoLock < 2; intentoLock++)
                {
                    try
                    {
                        using (var conexionAntigua = new FbConnection(builderAntigua.ToString()))
                        {
                            conexionAntigua.Open();
                            _logger?.LogInformation("[SEGURIDAD] Conexión establecida con 'masterkey'. Elevando la seguridad de SYSDBA vía ALTER USER...");

                            try
                            {
                                using (var cmd = conexionAntigua.CreateCommand())
                                {
                                    cmd.CommandText = "ALTER USER SYSDBA SET PASSWORD '" + ClaveOperativaFirebird + "';";
                                    cmd.ExecuteNonQuery();
                                    _logger?.LogInformation("[OK] Contraseña del usuario SYSDBA en Firebird actualizada exitosamente.");
                                }
                            }
                            catch (Exception exAlter)
                            {
                                _logger?.LogWarning(exAlter, "[AVISO] No se pudo ejecutar ALTER USER SYSDBA. Se continuará operando temporalmente con 'masterkey'.");
                                // The probe opened but ALTER USER failed, so the string switches
                                // to the factory password. The retry in the open methods then
                                // succeeds with that password.
                                builderOrigen.Password = "masterkey";
                                _cadenaConexion = builderOrigen.ToString();
                                return true;
                            }

                            // ALTER USER succeeded, so the string now uses the operational key,
                            // which matches the engine.
                            builderOrigen.Password = ClaveOperativaFirebird;
                            _cadenaConexion = builderOrigen.ToString();

                            // Actualizar conexion.json local con la nueva clave
                            try
                            {
                                // The connection string in memory already holds the new password,
                                // so the next open matches the engine.
                                var config = ConfiguracionConexionLocal.Cargar();
                                config.PasswordFirebird = ClaveOperativaFirebird;
                                config.Guardar();
                            }
                            catch (Exception exConfig)
                            {
                                _logger?.LogWarning(exConfig, "[AVISO] La contraseña de Firebird se actualizó en el motor pero no se pudo persistir en conexion.json");
                            }
                            
                            // Returns true even if saving to conexion.json failed, because the
                            // in-memory string already matches the engine.
                            return true;
                        }
                    }
                    catch (Exception exConexion)
                    {
                        if (intentoLock == 0)
                        {
                            _logger?.LogDebug(exConexion, "[SEGURIDAD] Intento inicial con 'masterkey' diferido por arranque del motor. Esperando 600ms...");
                            // This blocks the calling thread, including when the call comes from
                            // AbrirConexionAsync.
                            System.Threading.Thread.Sleep(600);
                        }
                    }
                }
                
                return false;
            }
            catch (Exception ex)
            {
                // The outer catch also handles a connection string that cannot be parsed.
                _logger?.LogWarning(ex, "[AVISO] No se pudo auto-actualizar la contraseña de Firebird. Se mantienen las credenciales configuradas.");
                return false;
            }
        }
    }

    /// <summary>
    /// Extrae el servidor y el puerto activos desde la cadena de conexión actual.
    /// </summary>
    public (string Servidor, int Puerto) ObtenerServidorYPuerto()
    {
        // Parsing errors are swallowed and defaults returned. For example, a string with an empty
        // DataSource and Port 0 yields ("localhost", the default port).
        try
        {
            var builder = new FbConnectionStringBuilder(_cadenaConexion);
            return (
                string.IsNullOrWhiteSpace(builder.DataSource) ? "localhost" : builder.DataSource,
                builder.Port > 0 ? builder.Port : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto
            );
        }
        catch
        {
            return ("localhost", ConfiguracionConexionLocal.PuertoFirebirdPorDefecto);
        }
    }

    /// <summary>
    /// Returns true only when this call created the file. An existing file, a remote server or a
    /// skipped creation all return false. Other errors are logged and give false, unless
    /// forzarCreacion is set, in which case they are rethrown.
    /// </summary>
    public bool AsegurarBaseDatosExiste(bool forzarCreacion = false)
    {
        string rutaDebug = string.Empty;
        try
        {
            var builder = new FbConnectionStringBuilder(_cadenaConexion);
            rutaDebug = builder.Database ?? string.Empty;
            string servidor = builder.DataSource?.Trim() ?? "localhost";

            if ((string.Equals(servidor, "localhost", StringComparison.OrdinalIgnoreCase) || servidor.Equals("127.0.0.1") || servidor.Equals(".")) && 
                !string.IsNullOrWhiteSpace(builder.Database))
            {
                string dirDatosSeguro = Path.GetDirectoryName(builder.Database) ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(dirDatosSeguro))
                {
                    // Directory permissions are prepared on every call for a local server, before
                    // the file existence check.
                    GestorMotorFirebird.AsegurarPermisosDirectorioDatos(dirDatosSeguro);
                }

                if (!File.Exists(builder.Database))
                {
                    var configLocal = ConfiguracionConexionLocal.Cargar();
                    // A database counts as contingency when this instance is the backup subclass
                    // or the file name is one of the two station-level names.
                    bool esContingencia = this is ConexionBDFirebirdRespaldo ||
                                        builder.Database.EndsWith("galneren_station.fdb", StringComparison.OrdinalIgnoreCase) ||
                                        builder.Database.EndsWith("caja_local.fdb", StringComparison.OrdinalIgnoreCase);
                    
                    bool esProcesoDeTest = builder.Database.Contains("\\Test\\", StringComparison.OrdinalIgnoreCase) ||
                                         builder.Database.Contains("/Test/", StringComparison.OrdinalIgnoreCase);
                    
                    // Checks run in this order. A non-test server database on a station marked as
                    // an additional till is skipped. A contingency database is created only when
                    // forced, in a test path, or on an additional till. Any other database waits
                    // until the station is configured, unless forced or test. Example: a
                    // contingency file with EsCajaAdicional false and forzarCreacion false is
                    // logged and returns false.
                    if (!esProcesoDeTest && !esContingencia && configLocal.EsCajaAdicional)
                    {
                        _logger?.LogInformation("Estación con rol 'cliente': se omite creación de base de datos servidora en {Ruta}.", builder.Database);
                        return false;
                    }
                    
                    if (esContingencia)
                    {
                        if (!forzarCreacion && !esProcesoDeTest && !configLocal.EsCajaAdicional)
                        {
                            _logger?.LogInformation("Base de contingencia {Ruta}: omitida hasta definir el rol de terminal cliente.", builder.Database);
                            return false;
                        }
                    }
                    else if (!esProcesoDeTest && !configLocal.DeterminarSiEstaConfigurado() && !forzarCreacion)
                    {
                        _logger?.LogInformation("Estación aún no configurada: se difiere la creación de {Ruta} hasta definir el rol.", builder.Database);
                        return false;
                    }
                    
                    _logger?.LogInformation("La base de datos Firebird no existe en {Ruta}. Creándola automáticamente...", builder.Database);
                    
                    // Uses an 8192-byte page size, forced writes on and overwrite off, so an
                    // existing file is not replaced.
                    try
                    {
                        // Tamaño de página de 8192 bytes.
                        FbConnection.CreateDatabase(_cadenaConexion, 8192, true, false);
                        _logger?.LogInformation("[OK] Base de datos Firebird inicial creada exitosamente en {Ruta}.", builder.Database);
                        return true;
                    }
                    catch (Exception exCreacion) when (EsErrorAutenticacion(exCreacion))
                    {
                        // Only authentication errors reach this fallback; other creation errors go
                        // to the outer catch. If the fallback CreateDatabase itself throws, that
                        // exception also goes to the outer catch.
                        _logger?.LogInformation("[SEGURIDAD] Autenticación rechazada al crear base de datos. Comprobando clave de fábrica 'masterkey'...");
                        
                        // Se prueba con la clave de fábrica estándar 'masterkey'.
                        var builderFallback = new FbConnectionStringBuilder(_cadenaConexion)
                        {
                            Password = "masterkey"
                        };
                        
                        FbConnection.CreateDatabase(builderFallback.ToString(), 8192, true, false);
                        _logger?.LogInformation("[OK] Base de datos Firebird creada con clave temporal 'masterkey'. Elevando la seguridad de SYSDBA...");

                        // Realizar ALTER USER para robustecer la seguridad de la cuenta SYSDBA creada
                        try
                        {
                            // If ALTER USER succeeds, the string switches to the operational key.
                            // If it fails, _cadenaConexion keeps its original password and the
                            // method still returns true, so a later auth failure on open goes
                            // through the password migration.
                            using (var conexionFallback = new FbConnection(builderFallback.ToString()))
                            {
                                conexionFallback.Open();
                                using (var cmd = conexionFallback.CreateCommand())
                                {
                                    cmd.CommandText = "ALTER USER SYSDBA SET PASSWORD '" + ClaveOperativaFirebird + "';";
                                    cmd.ExecuteNonQuery();
                                    _logger?.LogInformation("[OK] Contraseña del usuario SYSDBA en Firebird actualizada.");
                                }

                                builderFallback.Password = ClaveOperativaFirebird;
                                _cadenaConexion = builderFallback.ToString();
                            }
                        }
                        catch (Exception exAlterB)
                        {
                            _logger?.LogWarning(exAlterB, "[AVISO] No se pudo alterar el usuario SYSDBA tras crear la base de datos.");
                        }

                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // rutaDebug is set before anything that can throw after parsing, so the log can still
            // name the path.
            _logger?.LogError(ex, "Error al verificar o crear automáticamente la base de datos Firebird en {Ruta}.", rutaDebug);
            if (forzarCreacion)
            {
                throw;
            }
        }
        return false;
    }

    private readonly object _lockAsegurar = new object();
    private readonly object _lockMigracionPassword = new object();

    /// <summary>
    /// Double-checked locking: the flag is read without the lock and then read again inside it. A
    /// remote server is marked as ensured without checking, because its file cannot be seen
    /// locally. If creation was skipped and the file is still missing, the flag stays false and the
    /// next open tries again.
    /// </summary>
    private void AsegurarExisteUnaVez()
    {
        if (_baseDatosAsegurada) return;
        lock (_lockAsegurar)
        {
            if (_baseDatosAsegurada) return;

            var builder = new FbConnectionStringBuilder(_cadenaConexion);
            string servidor = builder.DataSource?.Trim() ?? "localhost";
            bool esServidorLocal = string.Equals(servidor, "localhost", StringComparison.OrdinalIgnoreCase) ||
                                   servidor.Equals("127.0.0.1") ||
                                   servidor.Equals(".");

            if (!esServidorLocal)
            {
                _baseDatosAsegurada = true;
                return;
            }

            if (!string.IsNullOrWhiteSpace(builder.Database) && File.Exists(builder.Database))
            {
                _baseDatosAsegurada = true;
                return;
            }

            bool creada = AsegurarBaseDatosExiste();
            if (creada || (!string.IsNullOrWhiteSpace(builder.Database) && File.Exists(builder.Database)))
            {
                _baseDatosAsegurada = true;
            }
        }
    }

    public FbConnection AbrirConexion()
    {
        // Runs before every open and returns at once after the first successful check.
        AsegurarExisteUnaVez();
        try
        {
            var conexion = new FbConnection(_cadenaConexion);
            conexion.Open();
            return conexion;
        }
        catch (Exception ex) when (EsErrorAutenticacion(ex) && IntentarAutoActualizarPasswordFirebird())
        {
            // Si el intento de recuperación o auto-configuración resetea la clave, intentar abrir de nuevo
            var conexion = new FbConnection(_cadenaConexion);
            // A single retry with the string the migration left behind. A second failure goes
            // straight to the caller.
            conexion.Open();
            return conexion;
        }
    }

    /// <summary>
    /// Explicit interface implementation that returns the same FbConnection typed as DbConnection.
    /// </summary>
    DbConnection IConexionBD.AbrirConexion()
    {
        return AbrirConexion();
    }

    public async Task<FbConnection> AbrirConexionAsync(CancellationToken cancellationToken = default)
    {
        // The existence check and any password migration run synchronously, even on the async
        // path.
        AsegurarExisteUnaVez();
        try
        {
            var conexion = new FbConnection(_cadenaConexion);
            await conexion.OpenAsync(cancellationToken);
            return conexion;
        }
        catch (Exception ex) when (EsErrorAutenticacion(ex) && IntentarAutoActualizarPasswordFirebird())
        {
            // Si el intento de recuperación o auto-configuración resetea la clave, intentar abrir de nuevo
            var conexion = new FbConnection(_cadenaConexion);
            // A single retry, as in the sync version. A failure here, or a cancellation, goes to
            // the caller.
            await conexion.OpenAsync(cancellationToken);
            return conexion;
        }
    }

    async Task<DbConnection> IConexionBD.AbrirConexionAsync(CancellationToken cancellationToken)
    {
        return await AbrirConexionAsync(cancellationToken);
    }

    public string ObtenerRutaBd()
    {
        try
        {
            var builder = new FbConnectionStringBuilder(_cadenaConexion);
            // Formats the value as DataSource:Port/Database. For example, server "srv", port 3050
            // and path D:\x.fdb give "srv:3050/D:\x.fdb". An unparsable string gives "Firebird".
            return $"{builder.DataSource}:{builder.Port}/{builder.Database}";
        }
        catch
        {
            return "Firebird";
        }
    }

    public string ObtenerRutaArchivoLocal()
    {
        try
        {
            var builder = new FbConnectionStringBuilder(_cadenaConexion);
            // Returns the database path as stored. For a remote server, this is a path on that
            // server, not a local file.
            return builder.Database ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Takes the same lock as AsegurarExisteUnaVez, so the reset cannot interleave with a check in
    /// progress. The next open checks the file again.
    /// </summary>
    public void InvalidarCacheAsegurada()
    {
        lock (_lockAsegurar)
        {
            _baseDatosAsegurada = false;
        }
    }
}
