/*
 * Checks a remote Firebird server database from a terminal and reads setup data from it. It tests
 * whether the server port is reachable and reads the business name. It lists branches and
 * registers, the registers with their open-shift and linked-equipment status, and authorizes a
 * remote administrator by PIN, password or a direct database login. Each public method opens its
 * main connection through AbrirConexionServidorResilienteAsync and disposes it before returning.
 * Each method replaces a blank database path with a fixed server path and reports its outcome as a
 * ResultadoOperacion. Connection and query failures inside a method become a Falla with code
 * BASE_DATOS_NO_DISPONIBLE.
 */
using Dapper;
using FirebirdSql.Data.FirebirdClient;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Resultados;
using System.Text.Json;

namespace GalneRen.Datos.ConexionBD;

public class ValidadorConexionServidor : IValidadorConexionServidor
{
    /// <summary>
    /// Password used together with the SYSDBA user on the retry in
    /// AbrirConexionServidorResilienteAsync.
    /// </summary>
    private const string ClaveTecnicaLegada = "masterkey";
    /// <summary>
    /// Credentials for the first connection attempt, kept exactly as passed to the constructor,
    /// with no check for null or empty values.
    /// </summary>
    private readonly string _usuario;
    private readonly string _contrasena;

    public ValidadorConexionServidor(string usuario, string contrasena)
    {
        _usuario = usuario;
        _contrasena = contrasena;
    }

    /// <summary>
    /// Returns a connection that is already open; the caller owns it and must dispose it. The
    /// server name is trimmed, and a port of zero or less falls back to
    /// ConfiguracionConexionLocal.PuertoFirebirdPorDefecto. If the first OpenAsync throws for any
    /// reason, not only bad credentials, the same builder is switched to SYSDBA and tried once
    /// more. An exception from that second attempt propagates to the caller and replaces the first
    /// one. With the 4-second timeout, an unreachable server can cost two timeouts.
    /// </summary>
    private async Task<FbConnection> AbrirConexionServidorResilienteAsync(string servidor, int puerto, string ruta)
    {
        var builder = new FbConnectionStringBuilder
        {
            ServerType = FbServerType.Default,
            DataSource = servidor.Trim(),
            Port = puerto > 0 ? puerto : ConfiguracionConexionLocal.PuertoFirebirdPorDefecto,
            Database = ruta,
            UserID = _usuario,
            Password = _contrasena,
            Charset = "UTF8",
            ConnectionTimeout = 4
        };

        FbConnection conexion;
        try
        {
            conexion = new FbConnection(builder.ToString());
            await conexion.OpenAsync();
            return conexion;
        }
        catch
        {
            // Retrocompatibilidad: servidores Firebird anteriores con clave SYSDBA legada.
            builder.UserID = "SYSDBA";
            builder.Password = ClaveTecnicaLegada;
            conexion = new FbConnection(builder.ToString());
            await conexion.OpenAsync();
            return conexion;
        }
    }

    /// <summary>
    /// Returns the business name on success. It returns Exito with an empty string when the
    /// connection works but config_negocios has no live row. The TCP probe, with a limit of 2500,
    /// runs before any Firebird login. Its message is passed through, and its error code is used
    /// when present, else BASE_DATOS_NO_DISPONIBLE.
    /// </summary>
    public async Task<ResultadoOperacion<string>> ProbarConexionFirebirdAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos)
    {
        // 1. Probar conectividad de red rápida (puerto TCP)
        var resultadoRed = await ValidadorServidorFirebird.ProbarConectividadAsync(servidor, puerto, 2500);
        // Stops before opening the database, so a closed port never reaches the two connection
        // attempts in AbrirConexionServidorResilienteAsync.
        if (!resultadoRed.IsExito)
        {
            return ResultadoOperacion<string>.Falla(
                resultadoRed.Mensaje,
                resultadoRed.CodigoError ?? "BASE_DATOS_NO_DISPONIBLE");
        }

        try
        {
            // 2. Intentar conectar con las credenciales configuradas y consultar el nombre del negocio
            var ruta = string.IsNullOrWhiteSpace(rutaBaseDatos) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBaseDatos.Trim();
            // await using disposes the connection when the try block ends, also when the query
            // below throws.
            await using var conexion = await AbrirConexionServidorResilienteAsync(servidor, puerto, ruta);

            // FIRST 1 has no ORDER BY. When several non-deleted rows exist, the query does not fix
            // which name comes back. With no rows, Dapper returns null.
            var nombreNegocio = await conexion.QueryFirstOrDefaultAsync<string>(
                "SELECT FIRST 1 nombre FROM config_negocios WHERE eliminado_en IS NULL;");

            // A null name and a whitespace-only name are both treated as "no business configured
            // yet".
            if (string.IsNullOrWhiteSpace(nombreNegocio))
            {
                return ResultadoOperacion<string>.Exito(
                    string.Empty,
                    "Conexión con el servidor exitosa, pero aún no tiene un negocio configurado. Inicializa la Caja Principal primero.");
            }

            return ResultadoOperacion<string>.Exito(
                nombreNegocio,
                $"Conectado exitosamente con el Servidor Principal. Negocio vinculado: «{nombreNegocio}».");
        }
        catch (Exception ex)
        {
            // The message can say the port is reachable because step 1 already succeeded before
            // this try block runs.
            return ResultadoOperacion<string>.Falla(
                $"Puerto {puerto} accesible, pero no se pudo abrir la base de datos en el servidor: {ex.Message}",
                "BASE_DATOS_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Lists non-deleted registers ordered by prefix, each with its branch name and flags. The
    /// inner JOIN drops any register whose branch row is absent. The preference rows with blank
    /// values are filtered out before the dictionary is built. Keys that differ only in case make
    /// ToDictionary throw, which the catch turns into a Falla.
    /// </summary>
    public async Task<ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>> ObtenerCajasServidorAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos)
    {
        try
        {
            var ruta = string.IsNullOrWhiteSpace(rutaBaseDatos) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBaseDatos.Trim();

            // Conexión remota resiliente (autenticación actual + fallback legado)
            await using var conexion = await AbrirConexionServidorResilienteAsync(servidor, puerto, ruta);

            // Consultar las cajas configuradas con JOIN a sucursales y verificar si tienen turnos de caja abiertos
            var cajasDb = (await conexion.QueryAsync<DtoCajaSql>(
                @"
                SELECT 
                    c.caja_id AS CajaId,
                    c.sucursal_id AS SucursalId,
                    s.nombre AS SucursalNombre,
                    c.nombre AS Nombre,
                    c.prefijo AS Prefijo,
                    c.secuencial AS Secuencial,
                    c.activo AS Activo,
                    CASE WHEN EXISTS (
                        SELECT 1 FROM caja_turnos t 
                        WHERE t.caja_id = c.caja_id AND t.estado = 'abierto'
                    ) THEN 1 ELSE 0 END AS TieneTurnoAbierto
                FROM config_cajas c
                JOIN config_sucursales s ON s.sucursal_id = c.sucursal_id
                WHERE c.eliminado_en IS NULL
                ORDER BY c.prefijo ASC;"
            )).ToList();

            // Consultar la información del equipo vinculado en config_preferencias
            var infoEquiposCajasPref = (await conexion.QueryAsync<DtoPreferenciaSql>(
                @"
                SELECT clave AS Clave, valor AS Valor
                FROM config_preferencias
                WHERE clave STARTING WITH 'terminal_info_caja_';"
            )).Where(p => !string.IsNullOrWhiteSpace(p.Valor))
              .ToDictionary(p => p.Clave, p => p.Valor!, StringComparer.OrdinalIgnoreCase);

            var resultados = new List<DtoCajaServidorResumen>();

            // Builds one summary per SQL row, keeping the prefix order of the query.
            foreach (var c in cajasDb)
            {
                // Verificar si tiene info de PC vinculada
                var claveInfo = $"terminal_info_caja_{c.CajaId}";
                // Builds the lookup key from the register id, and the lookup ignores case. For
                // example, CajaId "C1" looks up terminal_info_caja_C1, which also matches
                // TERMINAL_INFO_CAJA_c1. Because blank values were filtered out, a found key
                // already means non-empty JSON.
                var estaVinculada = infoEquiposCajasPref.TryGetValue(claveInfo, out var jsonInfo) && !string.IsNullOrWhiteSpace(jsonInfo);
                // The SQL CASE yields only 1 or 0, so this comparison covers every row.
                var tieneTurno = c.TieneTurnoAbierto == 1;

                // Extraer nombre de la PC del JSON si está vinculada
                string? equipoVinculadoInfo = null;
                // Chooses the equipment label in this order: NombreEquipo, then ResumenLegible
                // when the first is missing or blank. If neither has text, the label stays null
                // while EstaVinculada is still true.
                if (estaVinculada && !string.IsNullOrWhiteSpace(jsonInfo))
                {
                    try
                    {
                        // JsonDocument is disposable, so it is released when this block ends.
                        using var doc = JsonDocument.Parse(jsonInfo);
                        if (doc.RootElement.TryGetProperty("NombreEquipo", out var prop))
                        {
                            // GetString returns null for a JSON null. It throws for a number or an
                            // object, and that falls to the catch, which sets the label to "PC
                            // Registrada". Invalid JSON ends in the same catch.
                            equipoVinculadoInfo = prop.GetString();
                        }

                        if (string.IsNullOrWhiteSpace(equipoVinculadoInfo) && doc.RootElement.TryGetProperty("ResumenLegible", out var resProp))
                        {
                            equipoVinculadoInfo = resProp.GetString();
                        }
                    }
                    catch
                    {
                        // Ignorar errores de parseo del JSON de info
                        equipoVinculadoInfo = "PC Registrada";
                    }
                }

                // Activo is true only when the stored value is exactly 1; any other value maps to
                // false.
                resultados.Add(new DtoCajaServidorResumen
                {
                    CajaId = c.CajaId,
                    SucursalId = c.SucursalId,
                    SucursalNombre = c.SucursalNombre,
                    Nombre = c.Nombre,
                    Prefijo = c.Prefijo,
                    Secuencial = c.Secuencial,
                    Activo = c.Activo == 1,
                    TieneTurnoAbierto = tieneTurno,
                    EstaVinculada = estaVinculada,
                    EquipoVinculadoInfo = equipoVinculadoInfo
                });
            }

            // A server with no live registers still returns Exito, with an empty list.
            return ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>.Exito(resultados);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IReadOnlyList<DtoCajaServidorResumen>>.Falla(
                "No se pudieron obtener las cajas del servidor: " + ex.Message,
                "BASE_DATOS_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Lists non-deleted branches, the principal branch first (es_principal DESC), then by name.
    /// TotalCajas counts a branch's non-deleted registers, inactive ones included, because the
    /// subquery has no activo filter.
    /// </summary>
    public async Task<ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>> ObtenerSucursalesServidorAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos)
    {
        try
        {
            var ruta = string.IsNullOrWhiteSpace(rutaBaseDatos) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBaseDatos.Trim();

            // Conexión remota resiliente (autenticación actual + fallback legado)
            await using var conexion = await AbrirConexionServidorResilienteAsync(servidor, puerto, ruta);

            // Consultar las sucursales
            var sucursales = (await conexion.QueryAsync<DtoSucursalSql>(
                @"
                SELECT 
                    s.sucursal_id AS SucursalId,
                    s.negocio_id AS NegocioId,
                    s.nombre AS Nombre,
                    s.prefijo AS Prefijo,
                    s.es_principal AS EsPrincipal,
                    s.activo AS Activo,
                    (SELECT COUNT(*) FROM config_cajas c WHERE c.sucursal_id = s.sucursal_id AND c.eliminado_en IS NULL) AS TotalCajas
                FROM config_sucursales s
                WHERE s.eliminado_en IS NULL
                ORDER BY s.es_principal DESC, s.nombre ASC;"
            )).Select(s => new DtoSucursalServidorResumen
            {
                SucursalId = s.SucursalId,
                NegocioId = s.NegocioId,
                Nombre = s.Nombre,
                Prefijo = s.Prefijo,
                EsPrincipal = s.EsPrincipal == 1,
                Activo = s.Activo == 1,
                TotalCajas = s.TotalCajas
            }).ToList();

            return ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>.Exito(sucursales);
        }
        catch (Exception ex)
        {
            return ResultadoOperacion<IReadOnlyList<DtoSucursalServidorResumen>>.Falla(
                "No se pudieron obtener las sucursales del servidor: " + ex.Message,
                "BASE_DATOS_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Blank input is rejected before any connection is opened. Active admin and superadmin users
    /// are then tried in query order, checking the PIN hash before the password hash, and the first
    /// match wins. If none match, a direct SYSDBA login is tried with the entered text as password.
    /// Otherwise the result is PERMISO_INSUFICIENTE.
    /// </summary>
    public async Task<ResultadoOperacion<string>> ValidarAdminRemotoAsync(
        string servidor,
        int puerto,
        string rutaBaseDatos,
        string pinOPassword)
    {
        if (string.IsNullOrWhiteSpace(pinOPassword))
        {
            return ResultadoOperacion<string>.Falla("Ingresa el PIN o contraseña del administrador.", "DATOS_INVALIDOS");
        }

        try
        {
            var ruta = string.IsNullOrWhiteSpace(rutaBaseDatos) ? @"C:\GalneRen\Datos\galneren_server.fdb" : rutaBaseDatos.Trim();
            await using var conexion = await AbrirConexionServidorResilienteAsync(servidor, puerto, ruta);

            var admins = await conexion.QueryAsync<DtoUsuarioAdminSql>(
                @"
                SELECT 
                    usuario_id AS UsuarioId,
                    nombre AS Nombre,
                    nombre_usuario AS NombreUsuario,
                    hash_password AS HashPassword,
                    pin_hash AS PinHash,
                    rol AS Rol,
                    activo AS Activo
                FROM auth_usuarios
                WHERE (LOWER(rol) = 'admin' OR LOWER(rol) = 'superadmin')
                  AND activo = 1
                  AND eliminado_en IS NULL;"
            );

            // The list is materialized so it is counted and iterated from memory without running
            // the query again.
            var adminsList = admins.ToList();
            // The trimmed text is used for both hash checks and for the SYSDBA login, so leading
            // and trailing spaces never matter.
            var pinOPasswordTrim = pinOPassword.Trim();

            if (adminsList.Count > 0)
            {
                foreach (var adm in adminsList)
                {
                    // A. Verificar PIN
                    if (!string.IsNullOrWhiteSpace(adm.PinHash))
                    {
                        try
                        {
                            // A malformed stored hash makes Verify throw. The empty catch keeps
                            // one bad row from stopping the checks for the remaining admins.
                            if (BCrypt.Net.BCrypt.Verify(pinOPasswordTrim, adm.PinHash, false, BCrypt.Net.HashType.SHA384))
                            {
                                return ResultadoOperacion<string>.Exito(adm.Nombre, $"Autorizado exitosamente por {adm.Nombre} ({adm.Rol}).");
                            }
                        }
                        catch
                        {
                            // Ignorar errores de verificación BCrypt
                        }
                    }

                    // B. Verificar Contraseña
                    if (!string.IsNullOrWhiteSpace(adm.HashPassword))
                    {
                        try
                        {
                            // The same text is compared against the password hash, so an admin's
                            // PIN and password are both accepted.
                            if (BCrypt.Net.BCrypt.Verify(pinOPasswordTrim, adm.HashPassword, false, BCrypt.Net.HashType.SHA384))
                            {
                                return ResultadoOperacion<string>.Exito(adm.Nombre, $"Autorizado exitosamente por {adm.Nombre} ({adm.Rol}).");
                            }
                        }
                        catch
                        {
                            // Ignorar errores de verificación BCrypt
                        }
                    }
                }
            }

            // C. Verificación alternativa: ¿Puede el PIN introducido abrir la base de datos Firebird por TCP/IP?
            try
            {
                // Unlike AbrirConexionServidorResilienteAsync, this builder uses the server name
                // untrimmed and the port as given, with no default for zero. It also sets dialect
                // 3 and a 3-second timeout, and it opens while the main connection is still open.
                var builderTecnico = new FbConnectionStringBuilder
                {
                    ServerType = FbServerType.Default,
                    UserID = "SYSDBA",
                    Password = pinOPasswordTrim,
                    Database = ruta,
                    DataSource = servidor,
                    Port = puerto,
                    Dialect = 3,
                    Charset = "UTF8",
                    ConnectionTimeout = 3
                };
                await using var conexionTecnica = new FbConnection(builderTecnico.ToString());
                await conexionTecnica.OpenAsync();
                // The Exito value here is a fixed label rather than an admin's name, so callers
                // cannot tie this authorization to a user row.
                return ResultadoOperacion<string>.Exito("Soporte Técnico GalneRen", "Autorizado mediante Credencial Maestra de Base de Datos (Soporte Técnico).");
            }
            catch
            {
                // Ignorar errores de verificación TCP/Firebird
            }

            // Reached when no admin matched, including when the admin query returned no rows, and
            // the SYSDBA login also failed.
            return ResultadoOperacion<string>.Falla(
                "PIN o contraseña incorrecto. Se requiere la autorización de un Administrador registrado o la clave técnica de base de datos.",
                "PERMISO_INSUFICIENTE");
        }
        catch (Exception ex)
        {
            // Covers failures that open the main connection or run the admin query, which happen
            // before any credential is compared.
            return ResultadoOperacion<string>.Falla(
                "No se pudo validar la autorización en el Servidor Principal: " + ex.Message,
                "BASE_DATOS_NO_DISPONIBLE");
        }
    }

    /// <summary>
    /// Row shapes for Dapper. The SQL column aliases match these property names exactly. Flag
    /// columns are read as short and turned into bool by comparing them with 1.
    /// </summary>
    private sealed class DtoSucursalSql
    {
        public string SucursalId { get; set; } = string.Empty;
        public string NegocioId { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Prefijo { get; set; } = string.Empty;
        public short EsPrincipal { get; set; }
        public short Activo { get; set; }
        public int TotalCajas { get; set; }
    }

    /// <summary>
    /// PinHash is nullable while HashPassword is not, but both are checked with IsNullOrWhiteSpace
    /// before use, so null and empty values behave the same.
    /// </summary>
    private sealed class DtoUsuarioAdminSql
    {
        public string UsuarioId { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string NombreUsuario { get; set; } = string.Empty;
        public string HashPassword { get; set; } = string.Empty;
        public string? PinHash { get; set; }
        public string Rol { get; set; } = string.Empty;
        public short Activo { get; set; }
    }

    /// <summary>
    /// TieneTurnoAbierto and Activo hold 0 or 1 values that ObtenerCajasServidorAsync converts to
    /// bool.
    /// </summary>
    private sealed class DtoCajaSql
    {
        public string CajaId { get; set; } = string.Empty;
        public string SucursalId { get; set; } = string.Empty;
        public string SucursalNombre { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Prefijo { get; set; } = string.Empty;
        public int Secuencial { get; set; }
        public short Activo { get; set; }
        public short TieneTurnoAbierto { get; set; }
    }

    /// <summary>
    /// Valor is nullable because preference rows may have no value; those rows are dropped before
    /// the lookup dictionary is built.
    /// </summary>
    private sealed class DtoPreferenciaSql
    {
        public string Clave { get; set; } = string.Empty;
        public string? Valor { get; set; }
    }
}
