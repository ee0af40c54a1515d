using GalneRen.Nucleo.Dominio.Enumeraciones;
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalneRen.Nucleo.Dominio.Entidades
{
    // ══════════════════════════════════════════════════════════════════════════
    // CONFIGURACIÓN GLOBAL DE CONEXIÓN LOCAL (%LocalAppData%\GalneRen\conexion.json)
    // ══════════════════════════════════════════════════════════════════════════
    public class ConfiguracionConexionLocal
    {
        /// <summary>
        /// Used both as the initial value and as the fallback when a loaded password decrypts to
        /// blank.
        /// </summary>
        public const string PasswordFirebirdPorDefecto = "<FIREBIRD_DEFAULT_PASSWORD>";
        public const int PuertoFirebirdPorDefecto = 3051; // Puerto seguro por defecto de GalneRen
        // Motor de base de datos a usar
        public string MotorBd { get; set; } = "firebird";

        // Rol de esta caja / estación: Servidor, Cliente, ServidorAdministrativo, ClienteAdministrativo
        public string RolEstacion { get; set; } = EnumExtensiones.ObtenerDescripcion(Enumeraciones.RolEstacion.Servidor);

        // ── Parámetros de Firebird Embedded / Firebird Server ──
        public string ServidorFirebird { get; set; } = "127.0.0.1";
        /// <summary>
        /// Built from PuertoFirebirdPorDefecto, so changing that constant changes the default port.
        /// </summary>
        public int PuertoFirebird { get; set; } = PuertoFirebirdPorDefecto; // Puerto seguro por defecto de GalneRen
        public string RutaBdFirebird { get; set; } = @"C:\GalneRen\Datos\galneren_server.fdb";
        public string UsuarioFirebird { get; set; } = "SYSDBA";
        public string PasswordFirebird { get; set; } = PasswordFirebirdPorDefecto;

        // Ruta a la copia local de gracia (para cajas adicionales en caso de caída de red)
        public string RutaBdContingenciaFirebird { get; set; } = @"C:\GalneRen\Datos\galneren_station.fdb";

        // ── Metadatos del Negocio Activo ──
        public string NegocioId { get; set; }
        public string NegocioNombre { get; set; }

        // ── Instancia Operativa Resuelta (Sucursal y Caja) ──
        public string TerminalSucursalId { get; set; }
        public string TerminalSucursalNombre { get; set; }
        public string TerminalCajaId { get; set; }
        public string TerminalCajaNombre { get; set; }

        // ── Preferencias Visuales Locales ──
        public string Tema { get; set; }
        public string FuentePrimaria { get; set; }
        public string EscalaTipografia { get; set; }

        // ── Servidor de licencias (vacío = ServicioLicencia.UrlServidorLicenciasPredeterminada) ──
        public string UrlServidorLicencias { get; set; }

        /// <summary>
        /// Persisted flag. When true, DeterminarSiEstaConfigurado returns true without any other
        /// check.
        /// </summary>
        public bool EstaConfigurado { get; set; }

        // ── Métodos estáticos de clasificación de roles y hosts ──
        public static bool EsHostLocal(string host)
        {
            return string.IsNullOrWhiteSpace(host) || 
                   host.Equals("127.0.0.1", StringComparison.OrdinalIgnoreCase) || 
                   host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || 
                   host.Equals(".", StringComparison.OrdinalIgnoreCase) || 
                   host.Equals("::1", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Needs both a server role and a local host. A Servidor role pointing at a remote host is
        /// classed as a client.
        /// </summary>
        public static bool EsServidor(string rol, string host)
        {
            return (string.Equals(rol, EnumExtensiones.ObtenerDescripcion(Enumeraciones.RolEstacion.Servidor), StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(rol, EnumExtensiones.ObtenerDescripcion(Enumeraciones.RolEstacion.ServidorAdministrativo), StringComparison.OrdinalIgnoreCase)) && 
                   EsHostLocal(host);
        }

        /// <summary>
        /// The exact complement, so unknown or null roles count as client.
        /// </summary>
        public static bool EsCliente(string rol, string host)
        {
            return !EsServidor(rol, host);
        }

        /// <summary>
        /// Indica si esta máquina es el Servidor Principal de la red.
        /// </summary>
        [JsonIgnore]
        public bool EsServidorPrincipal => EsServidor(RolEstacion, ServidorFirebird);

        /// <summary>
        /// Indica si esta máquina opera como estación secundaria (Cliente) en red.
        /// </summary>
        [JsonIgnore]
        public bool EsCajaAdicional => EsCliente(RolEstacion, ServidorFirebird);

        /// <summary>
        /// Obtiene el rol estandarizado.
        /// </summary>
        [JsonIgnore]
        public string RolEstandarizado
        {
            // Folds administrative roles into the two basic ones: ServidorAdministrativo on a
            // local host gives Servidor.
            get => EsCajaAdicional ? EnumExtensiones.ObtenerDescripcion(Enumeraciones.RolEstacion.Cliente) : EnumExtensiones.ObtenerDescripcion(Enumeraciones.RolEstacion.Servidor);
        }

        /// <summary>
        /// Indica si la estación ya completó correctamente su configuración local, sea porque el flag está activo 
        /// o porque el archivo configurado contiene una conexión válida y apunta a un servidor/sucursal/caja seleccionados.
        /// Si es una base de datos nueva, devuelve falso para forzar la pantalla de bienvenida e inicialización.
        /// </summary>
        public bool DeterminarSiEstaConfigurado()
        {
            // Checks run in order: flag, then file presence, then role-specific conditions.
            if (EstaConfigurado)
            {
                return true;
            }

            // Si el archivo conexion.json no existe físicamente, se considera una estación virgen
            if (!File.Exists(ObtenerRutaArchivoConfiguracion()))
            {
                // A missing file overrides any values held in memory.
                return false;
            }

            // Si es una caja adicional y ya descargó su ID de Terminal de Caja o es Administrativa, se considera configurada
            if (EsCajaAdicional && (!string.IsNullOrWhiteSpace(TerminalCajaId) || string.Equals(RolEstacion, EnumExtensiones.ObtenerDescripcion(Enumeraciones.RolEstacion.ClienteAdministrativo), StringComparison.OrdinalIgnoreCase)))
            {
                // ClienteAdministrativo counts as configured even without a caja id.
                return true;
            }

            // Si es servidor principal, validamos que la base de datos local exista o ya sea una configuración funcional persistida
            string rutaBd = !string.IsNullOrWhiteSpace(RutaBdFirebird) ? RutaBdFirebird : @"C:\GalneRen\Datos\galneren_server.fdb";
            if (EsServidorPrincipal)
            {
                // Either a stored business id or an existing database file is enough.
                if (!string.IsNullOrWhiteSpace(NegocioId) || File.Exists(rutaBd))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// AsyncLocal scopes the override to the current async flow. Tasks started after it is set
        /// inherit it; other flows keep the default path.
        /// </summary>
        private static readonly System.Threading.AsyncLocal<string> _rutaArchivoPersonalizada = new System.Threading.AsyncLocal<string>();
        /// <summary>
        /// Ruta del archivo JSON personalizada (Usada para servicios o backups).
        /// </summary>
        public static string RutaArchivoPersonalizada
        {
            get => _rutaArchivoPersonalizada.Value;
            set => _rutaArchivoPersonalizada.Value = value;
        }

        /// <summary>
        /// Obtiene la ruta completa del archivo conexion.json.
        /// </summary>
        public static string ObtenerRutaArchivoConfiguracion()
        {
            // An empty string is treated the same as unset.
            if (!string.IsNullOrEmpty(RutaArchivoPersonalizada))
                return RutaArchivoPersonalizada;

            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "GalneRen",
                "conexion.json");
        }

        /// <summary>
        /// Carga la configuración desde el archivo JSON local.
        /// </summary>
        public static ConfiguracionConexionLocal Cargar()
        {
            // Any failure inside (read, malformed JSON, decryption) is swallowed, and a default
            // instance is returned.
            try
            {
                string ruta = ObtenerRutaArchivoConfiguracion();
                if (File.Exists(ruta))
                {
                    string json = File.ReadAllText(ruta);
                    var config = JsonSerializer.Deserialize<ConfiguracionConexionLocal>(json);
                    if (config != null)
                    {
                        // The stored text is kept so that, after decrypting, it can still be told
                        // whether the file held plain text.
                        var previo = config.PasswordFirebird;
                        config.PasswordFirebird = GalneRen.Nucleo.Seguridad.ProtectorCredenciales.Desproteger(config.PasswordFirebird);

                        // Fallback de seguridad: Si el archivo local JSON quedó limpio/vacío por una escritura inicial incompleta, forzamos la contraseña por defecto
                        if (string.IsNullOrWhiteSpace(config.PasswordFirebird))
                        {
                            // Runs before the migration save, so this default is what gets written
                            // back encrypted.
                            config.PasswordFirebird = PasswordFirebirdPorDefecto;
                        }

                        // Si venía en texto plano, lo guardamos de nuevo inmediatamente ya cifrado (Migración Transparente)
                        if (!GalneRen.Nucleo.Seguridad.ProtectorCredenciales.EsTextoCifrado(previo))
                        {
                            // Rewrites the file with the password encrypted. Guardar may also
                            // replace this instance's ServidorFirebird.
                            config.Guardar();
                        }

                        return config;
                    }
                }
            }
            catch
            {
                // Conservar una copia del archivo ilegible para que un guardado posterior no lo pierda
                try
                {
                    string rutaArchivo = ObtenerRutaArchivoConfiguracion();
                    if (File.Exists(rutaArchivo))
                    {
                        File.Copy(rutaArchivo, rutaArchivo + ".bak", true);
                    }
                }
                catch { }
            }

            // Also returned when the file is missing or the JSON is the literal null.
            return new ConfiguracionConexionLocal();
        }

        /// <summary>
        /// Guarda la configuración actual en el archivo JSON local.
        /// </summary>
        public void Guardar()
        {
            try
            {
                string ruta = ObtenerRutaArchivoConfiguracion();
                string dir = Path.GetDirectoryName(ruta);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                string servidor = ServidorFirebird;
                if (EsCajaAdicional && EsHostLocal(servidor))
                {
                    if (File.Exists(ruta))
                    {
                        try
                        {
                            // If the previous file cannot be read, the in-memory host is kept.
                            var archivoPrevio = JsonSerializer.Deserialize<ConfiguracionConexionLocal>(File.ReadAllText(ruta));
                            if (archivoPrevio != null && !EsHostLocal(archivoPrevio.ServidorFirebird))
                            {
                                servidor = archivoPrevio.ServidorFirebird;
                                this.ServidorFirebird = archivoPrevio.ServidorFirebird;
                            }
                        }
                        catch { }
                    }
                }

                // A separate copy, so encrypting the password does not replace the plain one held
                // by this instance. Properties marked JsonIgnore are not written.
                var dtoGuardado = new ConfiguracionConexionLocal
                {
                    MotorBd = this.MotorBd,
                    RolEstacion = this.RolEstacion,
                    ServidorFirebird = servidor,
                    PuertoFirebird = this.PuertoFirebird,
                    RutaBdFirebird = this.RutaBdFirebird,
                    UsuarioFirebird = this.UsuarioFirebird,
                    PasswordFirebird = GalneRen.Nucleo.Seguridad.ProtectorCredenciales.Proteger(this.PasswordFirebird),
                    RutaBdContingenciaFirebird = this.RutaBdContingenciaFirebird,
                    NegocioId = this.NegocioId,
                    NegocioNombre = this.NegocioNombre,
                    TerminalSucursalId = this.TerminalSucursalId,
                    TerminalSucursalNombre = this.TerminalSucursalNombre,
                    TerminalCajaId = this.TerminalCajaId,
                    TerminalCajaNombre = this.TerminalCajaNombre,
                    Tema = this.Tema,
                    FuentePrimaria = this.FuentePrimaria,
                    EscalaTipografia = this.EscalaTipografia,
                    UrlServidorLicencias = this.UrlServidorLicencias,
                    EstaConfigurado = this.EstaConfigurado
                };

                var opciones = new JsonSerializerOptions
                {
                    WriteIndented = true
                };
                string json = JsonSerializer.Serialize(dtoGuardado, opciones);
                // Overwrites the whole file. Errors are swallowed, so the caller gets no sign that
                // saving failed.
                File.WriteAllText(ruta, json);
            }
            catch
            {
                // Ignorar errores de escritura
            }
        }
    }
}
