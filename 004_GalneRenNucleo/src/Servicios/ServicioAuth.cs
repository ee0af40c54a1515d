/*
 * Authenticates users by password, PIN or fingerprint, and either opens an application session or
 * only confirms an identity for one-off approvals. The three login paths converge on
 * FinalizarInicioSesionAsync, which loads the business, picks the session's cash box, saves that
 * box in the local terminal configuration and preferences, writes audit records, loads role
 * permissions and finally feeds IAppSesion and notifies listeners. The Validar methods build the
 * same DTO but leave IAppSesion untouched and choose no box. Audit, role catalog, preferences,
 * notification and biometrics are optional; each is checked for null before use, so a missing one
 * just skips its step.
 */
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Dominio.Constantes;
using GalneRen.Nucleo.Seguridad;
using System.Text.Json;
using GalneRen.Nucleo.Resultados;
using Microsoft.Extensions.DependencyInjection;

namespace GalneRen.Nucleo.Servicios;

/// <summary>
/// Keeps no session state of its own: the current session lives in _appSesion, shared with the rest
/// of the application.
/// </summary>
public class ServicioAuth : IServicioAuth
{
    private readonly IRepositorioUsuario _repositorioUsuario;
    private readonly IRepositorioNegocio _repositorioNegocio;
    private readonly IAppSesion _appSesion;
    /// <summary>
    /// When null, no failed-login events, login records, login events or logout records are
    /// written.
    /// </summary>
    private readonly IRepositorioAuditoria? _repositorioAuditoria;
    /// <summary>
    /// When null, permissions come from the hard-coded ConstantesPermisos defaults instead of the
    /// role catalog.
    /// </summary>
    private readonly IRepositorioRol? _repositorioRol;
    /// <summary>
    /// When null, the terminal-to-box bindings are not stored as preferences; the local
    /// configuration file is still updated.
    /// </summary>
    private readonly IRepositorioPreferencias? _repositorioPreferencias;
    private readonly IServicioNotificacionCambios? _notificador;
    /// <summary>
    /// Used only to resolve IServicioBiometria at call time; when null, both fingerprint methods
    /// fail at once.
    /// </summary>
    private readonly IServiceProvider? _serviceProvider;

    /// <summary>
    /// Only the first three dependencies are required; the constructor stores every argument
    /// without checking for null.
    /// </summary>
    public ServicioAuth(
        IRepositorioUsuario repositorioUsuario,
        IRepositorioNegocio repositorioNegocio,
        IAppSesion appSesion,
        IRepositorioAuditoria? repositorioAuditoria = null,
        IRepositorioRol? repositorioRol = null,
        IRepositorioPreferencias? repositorioPreferencias = null,
        IServicioNotificacionCambios? notificador = null,
        IServiceProvider? serviceProvider = null)
    {
        _repositorioUsuario = repositorioUsuario;
        _repositorioNegocio = repositorioNegocio;
        _appSesion = appSesion;
        _repositorioAuditoria = repositorioAuditoria;
        _repositorioRol = repositorioRol;
        _repositorioPreferencias = repositorioPreferencias;
        _notificador = notificador;
        _serviceProvider = serviceProvider;
    }

    /// <summary>
    /// Autentica al usuario con su username y password.
    /// Retorna una sesión con todos los datos y permisos resueltos.
    /// </summary>
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConPasswordAsync(
        string username,
        string password,
        string? cajaId)
    {
        // Whitespace-only input counts as missing, so "   " for either field is rejected before
        // any repository call.
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(
                "error.credenciales_requeridas",
                "error.credenciales_requeridas_detalle");

        // The lookup key is trimmed and lower-cased, so " Ana " and "ANA" both look up "ana".
        var usuario = await _repositorioUsuario.ObtenerPorUsernameAsync(username.Trim().ToLowerInvariant());
        // An inactive user is handled exactly like a missing one, so a disabled account cannot log
        // in.
        if (usuario == null || !usuario.Activo)
        {
            // An empty user table is reported as a setup problem rather than a bad credential, and
            // no failed-login event is recorded for it.
            var hayAlgunUsuario = await _repositorioUsuario.ExisteAlgunUsuarioAsync();
            if (!hayAlgunUsuario)
            {
                return ResultadoOperacion<DtoUsuarioSesion>.Falla(
                    ConfiguracionConexionLocal.Cargar().EsServidorPrincipal
                        ? "error.sin_usuarios_base"
                        : "error.sync_pendiente_usuarios",
                    "accion.configuracion_sistema");
            }

            // No user was resolved, so the actor and target ids are null and only the typed
            // username goes into the details.
            if (_repositorioAuditoria != null)
            {
                await _repositorioAuditoria.RegistrarEventoAsync(
                    null,
                    ConstantesAuditoria.LoginFallido,
                    ConstantesAuditoria.CategoriaAuth,
                    null,
                    $"{{\"username\":\"{username.Trim()}\", \"motivo\":\"usuario_inexistente_o_inactivo\"}}");
            }

            return ResultadoOperacion<DtoUsuarioSesion>.Falla(
                "error.usuario_no_encontrado",
                "error.usuario_no_encontrado_detalle");
        }

        // BCrypt verification runs on the thread pool; any exception it throws (for example on a
        // malformed stored hash) becomes false and is treated as a wrong password.
        bool passwordValido = await Task.Run(() =>
        {
            try
            {
                return BCrypt.Net.BCrypt.Verify(password, usuario.PasswordHash);
            }
            catch
            {
                return false;
            }
        });
        if (!passwordValido)
        {
            // Auditoría solo sobre la ruta crítica negativa
            if (_repositorioAuditoria != null)
            {
                // The user id is passed both as actor and target, unlike the unknown-user case.
                await _repositorioAuditoria.RegistrarEventoAsync(
                    usuario.UsuarioId,
                    ConstantesAuditoria.LoginFallido,
                    ConstantesAuditoria.CategoriaAuth,
                    usuario.UsuarioId,
                    $"{{\"username\":\"{username.Trim()}\", \"motivo\":\"password_incorrecto\"}}");
            }

            // Same error keys as the unknown-user case, so the caller cannot tell a wrong password
            // from a missing account.
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(
                "error.usuario_no_encontrado",
                "error.usuario_no_encontrado_detalle");
        }

        return await FinalizarInicioSesionAsync(usuario, cajaId, "password");
    }

    /// <summary>
    /// Inicia sesión con un usuario ya identificado (ej. por huella) saltando la validación de contraseña.
    /// </summary>
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConUsuarioDirectoAsync(Usuario usuario, string cajaId, string metodoAutenticacion = "password")
    {
        // No credential is checked here; the caller must already have identified the user, and
        // only null or inactive users are refused.
        if (usuario == null || !usuario.Activo)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.usuario_inactivo", "error.usuario_contacte_administrador");

        return await FinalizarInicioSesionAsync(usuario, cajaId, metodoAutenticacion);
    }

    /// <summary>
    /// Autenticación por huella digital. El llamador orquesta la captura y envía la muestra.
    /// El servicio de biometría resuelve la búsqueda del usuario.
    /// </summary>
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConHuellaAsync(
        byte[] muestraCapturada,
        string? cajaId)
    {
        if (_serviceProvider == null) return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.biometria_no_disponible", "error.biometria_no_configurado");

        // GetService returns null when no biometric service is registered, which gives the second
        // error below.
        var servicioBio = _serviceProvider.GetService<IServicioBiometria>();
        if (servicioBio == null)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.biometria_no_configurado", "error.biometria_no_configurado");

         // The result is returned unchanged from the biometric service; this method does not call
         // FinalizarInicioSesionAsync itself.
         return await servicioBio.IniciarSesionConHuellaAsync(muestraCapturada, cajaId);
    }

    /// <summary>
    /// Autenticación por PIN corto.
    /// </summary>
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> IniciarSesionConPinAsync(
        string pin,
        string? cajaId)
    {
        // PINs shorter than four characters are refused before any hashing: "123" fails here,
        // "1234" goes on to the search.
        if (string.IsNullOrWhiteSpace(pin) || pin.Length < 4)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.pin_invalido", "error.credenciales_requeridas_detalle");

        // A PIN carries no username, so the user is found by testing the PIN against every active
        // user's stored hash.
        var usuarios = await _repositorioUsuario.ListarUsuariosActivosAsync();
        var candidatos = usuarios.ToList();
        // No active users gives the same setup error as the password login, chosen by whether this
        // machine is the main server.
        if (candidatos.Count == 0)
        {
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(
                ConfiguracionConexionLocal.Cargar().EsServidorPrincipal
                    ? "error.sin_usuarios_base"
                    : "error.sync_pendiente_usuarios",
                "accion.configuracion_sistema");
        }

        // BCrypt es costoso: buscar en background para no bloquear el UI thread en LAN/local
        var usuarioEncontrado = await Task.Run(() =>
        {
            // Linear scan where the first match wins; if two users share a PIN, the one listed
            // earlier is logged in, and the cost grows with each active user because every Verify
            // is expensive.
            foreach (var u in candidatos)
            {
                // Users without a PIN hash are skipped, so they can never match.
                if (string.IsNullOrEmpty(u.PinHash)) continue;
                try
                {
                    // A hash that makes Verify throw is ignored and the scan moves on to the next
                    // user.
                    if (BCrypt.Net.BCrypt.Verify(pin, u.PinHash))
                        return u;
                }
                catch { }
            }
            return null;
        });

        if (usuarioEncontrado == null)
        {
            if (_repositorioAuditoria != null)
            {
                // No user or username is known here, so the event carries only a fixed detail key.
                await _repositorioAuditoria.RegistrarEventoAsync(
                    null,
                    ConstantesAuditoria.LoginFallido,
                    ConstantesAuditoria.CategoriaAuth,
                    null,
                    "log.pin_no_encontrado");
            }
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.pin_no_encontrado", "error.usuario_no_encontrado_detalle");
        }

        return await FinalizarInicioSesionAsync(usuarioEncontrado, cajaId, "pin");
    }

    // ── Validación puntual sin crear sesión (pin de supervisor, aprobaciones) ──

    public async Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarPinAsync(string pin, string? accionAuditoria = null)
    {
        // Confirms a PIN for a one-off authorization, such as a supervisor approval, using the
        // same search as IniciarSesionConPinAsync but without opening a session.
        if (string.IsNullOrWhiteSpace(pin) || pin.Length < 4)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.pin_invalido", "error.credenciales_requeridas_detalle");

        var usuarios = await _repositorioUsuario.ListarUsuariosActivosAsync();
        var candidatos = usuarios.ToList();
        if (candidatos.Count == 0)
        {
            // Unlike the login path, this case always reports the base-users error, whatever the
            // server role.
            return ResultadoOperacion<DtoUsuarioSesion>.Falla(
                "error.sin_usuarios_base",
                "accion.configuracion_sistema");
        }

        // BCrypt es costoso: buscar en background para no bloquear el UI thread en LAN/local
        var usuarioEncontrado = await Task.Run(() =>
        {
            foreach (var u in candidatos)
            {
                if (string.IsNullOrEmpty(u.PinHash)) continue;
                try
                {
                    if (BCrypt.Net.BCrypt.Verify(pin, u.PinHash))
                        return u;
                }
                catch { }
            }
            return null;
        });

        if (usuarioEncontrado == null)
        {
            if (_repositorioAuditoria != null)
            {
                // With accionAuditoria "ajustes.pin_validado" the failure is recorded as
                // "ajustes.pin_validado.user_no_encontrado"; with no action it falls back to the
                // generic failed-login action.
                string accionErrorPin = !string.IsNullOrEmpty(accionAuditoria)
                    ? accionAuditoria + ".user_no_encontrado"
                    : ConstantesAuditoria.LoginFallido;

                await _repositorioAuditoria.RegistrarEventoAsync(
                    null,
                    accionErrorPin,
                    ConstantesAuditoria.CategoriaAuth,
                    null,
                    "log.pin_no_encontrado");
            }
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.pin_no_encontrado", "error.usuario_no_encontrado_detalle");
        }

        // A missing business is tolerated here: negocioId becomes empty, which also stops
        // CargarPermisosDelRolAsync from seeding roles.
        var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
        var negocioId = negocio?.NegocioId ?? string.Empty;

        // Validación puntual: NO inicia sesión, NO cambia permisos, NO toca IAppSesion
        var permisos = await CargarPermisosDelRolAsync(usuarioEncontrado, negocioId);

        // SesionId is left unset because no session is opened.
        var dtoSesion = new DtoUsuarioSesion
        {
            UsuarioId = usuarioEncontrado.UsuarioId,
            Nombre    = usuarioEncontrado.Nombre,
            Username  = usuarioEncontrado.Username,
            Rol       = usuarioEncontrado.ObtenerRolEnum(),
            RolClave  = usuarioEncontrado.Rol,
            Permisos  = permisos,
            NegocioId = negocioId
            // SucursalId, SucursalNombre, CajaId, CajaNombre quedan null: no hay caja en una validación puntual
        };
        // Non-destructive record copy that adds the business name, falling back to a translation
        // key when there is no business.
        dtoSesion = dtoSesion with { NegocioNombre = negocio?.Nombre ?? "negocio.sin_nombre" };

        // Si se tiene acción de auditoria específica, registrarla (ej. ajustes.pin_validado)
        if (_repositorioAuditoria != null && !string.IsNullOrEmpty(accionAuditoria))
        {
            // The success event is written only when the caller names an action; a plain
            // validation leaves no success trace.
            await _repositorioAuditoria.RegistrarEventoAsync(
                usuarioEncontrado.UsuarioId,
                accionAuditoria,
                ConstantesAuditoria.CategoriaAuth,
                usuarioEncontrado.UsuarioId,
                $"{{\"username\":\"{usuarioEncontrado.Username}\"}}");
        }

        // The DTO is returned to the caller only and is never handed to IAppSesion.
        return ResultadoOperacion<DtoUsuarioSesion>.Exito(dtoSesion, "exito.validacion_autorizada");
    }

    /// <summary>
    /// Password counterpart of ValidarPinAsync: same result shape and no session, but it has no
    /// separate empty-user-table check, so an empty table surfaces as user not found.
    /// </summary>
    public async Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarCredencialesAsync(string username, string password, string? accionAuditoria = null)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.credenciales_requeridas", "error.credenciales_requeridas_detalle");

        var usuario = await _repositorioUsuario.ObtenerPorUsernameAsync(username.Trim().ToLowerInvariant());
        if (usuario == null || !usuario.Activo)
        {
            if (_repositorioAuditoria != null)
            {
                // Same action naming as the PIN path: the caller's action plus
                // ".user_no_encontrado", or the generic failed-login action.
                string accionErrorUser = string.IsNullOrEmpty(accionAuditoria) 
                    ? ConstantesAuditoria.LoginFallido 
                    : accionAuditoria + ".user_no_encontrado";

                await _repositorioAuditoria.RegistrarEventoAsync(
                    null,
                    accionErrorUser,
                    ConstantesAuditoria.CategoriaAuth,
                    null,
                    $"{{\"username\":\"{username.Trim()}\", \"motivo\":\"usuario_inexistente_o_inactivo\"}}");
            }
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.usuario_no_encontrado", "error.usuario_no_encontrado_detalle");
        }

        // Same background BCrypt check as the password login; exceptions count as a mismatch.
        bool passwordValido = await Task.Run(() =>
        {
            try
            {
                return BCrypt.Net.BCrypt.Verify(password, usuario.PasswordHash);
            }
            catch
            {
                return false;
            }
        });
        if (!passwordValido)
        {
            if (_repositorioAuditoria != null)
            {
                // A wrong password is recorded under the same action as a missing user; only the
                // motivo field in the details tells them apart.
                string accionErrorPass = string.IsNullOrEmpty(accionAuditoria)
                    ? ConstantesAuditoria.LoginFallido
                    : accionAuditoria + ".user_no_encontrado";

                await _repositorioAuditoria.RegistrarEventoAsync(
                    usuario.UsuarioId,
                    accionErrorPass,
                    ConstantesAuditoria.CategoriaAuth,
                    usuario.UsuarioId,
                    $"{{\"username\":\"{username.Trim()}\", \"motivo\":\"password_incorrecto\"}}");
            }
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.usuario_no_encontrado", "error.usuario_no_encontrado_detalle");
        }

        // From here the steps match ValidarPinAsync: business lookup, permissions, a box-less DTO
        // and an optional success event.
        var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
        var negocioId = negocio?.NegocioId ?? string.Empty;

        // Validación puntual: NO inicia sesión, NO cambia permisos, NO toca IAppSesion
        var permisos = await CargarPermisosDelRolAsync(usuario, negocioId);

        var dtoSesion = new DtoUsuarioSesion
        {
            UsuarioId = usuario.UsuarioId,
            Nombre    = usuario.Nombre,
            Username  = usuario.Username,
            Rol       = usuario.ObtenerRolEnum(),
            RolClave  = usuario.Rol,
            Permisos  = permisos,
            NegocioId = negocioId
            // SucursalId, SucursalNombre, CajaId, CajaNombre quedan null: no hay caja en una validación puntual
        };
        dtoSesion = dtoSesion with { NegocioNombre = negocio?.Nombre ?? "negocio.sin_nombre" };

        // Si se tiene acción de auditoria específica, registrarla (ej. ajustes.pin_validado)
        if (_repositorioAuditoria != null && !string.IsNullOrEmpty(accionAuditoria))
        {
            await _repositorioAuditoria.RegistrarEventoAsync(
                usuario.UsuarioId,
                accionAuditoria,
                ConstantesAuditoria.CategoriaAuth,
                usuario.UsuarioId,
                $"{{\"username\":\"{usuario.Username}\"}}");
        }

        return ResultadoOperacion<DtoUsuarioSesion>.Exito(dtoSesion, "exito.validacion_autorizada");
    }

    public async Task<ResultadoOperacion<DtoUsuarioSesion>> ValidarHuellaAsync(byte[] muestraCapturada, string? accionAuditoria = null)
    {
        if (_serviceProvider == null) return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.biometria_no_disponible", "error.biometria_no_configurado");
        var servicioBio = _serviceProvider.GetService<IServicioBiometria>();
        if (servicioBio == null)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.biometria_no_configurado", "error.biometria_no_configurado");
        // Supervisor validation is left entirely to the biometric service, and its result is
        // returned as is.
        return await servicioBio.ValidarSupervisorHuellaAsync(muestraCapturada, string.Empty, accionAuditoria);
    }

    /// <summary>
    /// Shared tail of the three login paths; it fails before any side effect when no business is
    /// configured.
    /// </summary>
    private async Task<ResultadoOperacion<DtoUsuarioSesion>> FinalizarInicioSesionAsync(Usuario usuario, string? cajaId, string metodoAutenticacion = "password")
    {
        var negocio = await _repositorioNegocio.ObtenerNegocioAsync();
        if (negocio == null)
            return ResultadoOperacion<DtoUsuarioSesion>.Falla("error.negocio_no_configurado", "error.negocio_no_configurado_detalle");

        // Seleccionar la caja efectiva de sesión
        bool esAdminOSuperadmin = string.Equals(cajaId, "global", StringComparison.OrdinalIgnoreCase) ||
                                  (string.IsNullOrEmpty(cajaId) &&
                                   (string.Equals(usuario.Rol, RolUsuario.Admin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ||
                                    string.Equals(usuario.Rol, RolUsuario.Superadmin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)));

        // Global mode skips box selection: cajaId "global" in any case, or an empty cajaId for a
        // user whose role text matches the Admin or Superadmin description. For example, a null
        // cajaId with an Admin role gives no box, while cajaId "C1" with the same role still goes
        // through the box search.
        Caja? cajaEncontrada = null;

        // Box priority: the requested id, then the main branch's boxes, then boxes from any
        // branch. Within a list an active box is preferred, but an inactive one is still taken if
        // it is the only choice.
        if (!esAdminOSuperadmin)
        {
            // Prioridad 1: Caja asignada al Login Form (Prioridad Máxima del Usuario)
            if (!string.IsNullOrEmpty(cajaId))
            {
                // An unknown id returns null and falls through to the next priority rather than
                // failing the login.
                cajaEncontrada = await _repositorioNegocio.ObtenerCajaPorIdAsync(cajaId);
            }

            // Prioridad 2: Caja Principal de la Sucursal Principal
            if (cajaEncontrada == null)
            {
                // If there is no main branch, its null id is passed to the box listing as it is.
                var sucursal = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
                var cajasSuc = (await _repositorioNegocio.ListarCajasPorSucursalAsync(sucursal?.SucursalId, false)).ToList();
                cajaEncontrada = cajasSuc.FirstOrDefault(c => c.Activo) ?? cajasSuc.FirstOrDefault();
            }

            // Prioridad 3: Caja activa en cualquier sucursal (Fallback)
            if (cajaEncontrada == null)
            {
                // This can still leave no box when none exist, and the session then gets an empty
                // box id.
                var todasCajasSucursal = (await _repositorioNegocio.ListarCajasPorSucursalAsync(null, false)).ToList();
                cajaEncontrada = todasCajasSucursal.FirstOrDefault(c => c.Activo) ?? todasCajasSucursal.FirstOrDefault();
            }
        }

        // Terminal binding: the whole block sits inside a catch-all, so a failure to save the
        // configuration or preferences never blocks the login.
        if (cajaEncontrada != null)
        {
            // MEMORIA DE CAJA POR HARDWARE (HISTÉRESIS DE IP)
            try
            {
                // Sellar memoria local de terminal
                var configCaja = ConfiguracionConexionLocal.Cargar();
                // The configuration is written only on change. Example: the saved box is "C1" and
                // the chosen one is "C2", so it is rewritten; the same box in a different branch
                // also triggers it, but only when the box has a branch id.
                if (configCaja.TerminalCajaId != cajaEncontrada.CajaId || (!string.IsNullOrEmpty(cajaEncontrada.SucursalId) && configCaja.TerminalSucursalId != cajaEncontrada.SucursalId))
                {
                    configCaja.TerminalCajaId = cajaEncontrada.CajaId;
                    configCaja.TerminalCajaNombre = cajaEncontrada.Nombre;
                    if (!string.IsNullOrEmpty(cajaEncontrada.SucursalId))
                    {
                        configCaja.TerminalSucursalId = cajaEncontrada.SucursalId;
                        // The branch name is replaced only when the box supplies a non-blank one,
                        // so an existing name is kept.
                        configCaja.TerminalSucursalNombre = !string.IsNullOrWhiteSpace(cajaEncontrada.SucursalNombre) ? cajaEncontrada.SucursalNombre : configCaja.TerminalSucursalNombre;
                    }
                    configCaja.Guardar();
                }

                if (_repositorioPreferencias != null)
                {
                    string currentHardwareId = GeneradorHardwareId.ObtenerHardwareId();
                    var fichaHardware = GeneradorHardwareId.ObtenerFichaHardware();
                    string fichaJson = JsonSerializer.Serialize(fichaHardware);
                    // Reads the box id this hardware was last bound to, which is the value written
                    // further down under the same key.
                    var lastKnownIp = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.HardwareTerminalPrefix + currentHardwareId);
                    if (!string.IsNullOrWhiteSpace(lastKnownIp))
                    {
                        // When the hardware was bound to a different box, that box's two hardware
                        // entries are blanked. Example: the old binding is "C1" and the new one is
                        // "C2", so the LocalCajaId and LocalOverride keys for "C1" are set to
                        // empty strings and "C1" no longer points to this machine.
                        if (!string.Equals(lastKnownIp.Trim(), cajaEncontrada.CajaId.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            // Migración histórica fluida
                            await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.LocalCajaIdPrefix + lastKnownIp.Trim() + ConstantesPreferencias.LocalCajaIdSuffix, string.Empty);
                            await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.LocalOverridePrefix + lastKnownIp.Trim(), string.Empty);
                        }
                    }

                    // Anclar permanentemente en MAC/Serial activo
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.HardwareTerminalPrefix + currentHardwareId, cajaEncontrada.CajaId);
                    // A box without a branch stores an empty string instead of null.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.HardwareTerminalSucursalPrefix + currentHardwareId, cajaEncontrada.SucursalId ?? string.Empty);

                    // Anclar en la nueva clave dinámica (Hardware ID + Caja ID unificado)
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.LocalCajaIdPrefix + cajaEncontrada.CajaId + ConstantesPreferencias.LocalCajaIdSuffix, currentHardwareId);

                    // Salvado de metadatos ricos de equipo
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.LocalOverridePrefix + cajaEncontrada.CajaId, fichaJson);

                    // The main server also records its box and branch under fixed keys that
                    // contain no hardware id.
                    if (configCaja.EsServidorPrincipal)
                    {
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.HardwareTerminalPrincipalPrefix, cajaEncontrada.CajaId);
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocio.NegocioId, ConstantesPreferencias.HardwareTerminalPrincipalSucursalPrefix, cajaEncontrada.SucursalId ?? string.Empty);
                    }
                }
            }
            catch { /* Fallo silencioso */ }
        }

        // Identificar Sucursal correspondiente a la caja
        Sucursal? sucursalEncontrada = null;
        // The branch is matched by the box's branch id among the business's branches; no match
        // leaves it null for the fallback below.
        if (cajaEncontrada != null && !string.IsNullOrEmpty(cajaEncontrada.SucursalId))
        {
            var sucursales = await _repositorioNegocio.ListarSucursalesAsync(negocio.NegocioId, true);
            sucursalEncontrada = sucursales.FirstOrDefault(s => s.SucursalId == cajaEncontrada.SucursalId);
        }

        if (sucursalEncontrada == null)
        {
            // The fallback can still be null, which leaves the session branch empty unless the box
            // carries its own branch data.
            sucursalEncontrada = await _repositorioNegocio.ObtenerSucursalPrincipalAsync();
        }

        // Generar token de sesión único
        var sesionId = Guid.NewGuid().ToString("N");

        // Preparar datos de sesión para contexto local
        var sucursalNombre  = sucursalEncontrada?.Nombre ?? (!string.IsNullOrWhiteSpace(cajaEncontrada?.SucursalNombre) ? cajaEncontrada.SucursalNombre : "sucursal.desconocida");
        // Global sessions without a box get the "sucursal.global" key as the box name; a regular
        // session that found no box gets "caja.sin_nombre".
        var cajaNombre      = cajaEncontrada?.Nombre ?? (esAdminOSuperadmin ? "sucursal.global" : "caja.sin_nombre");
        var cajaIdSesion    = cajaEncontrada?.CajaId ?? string.Empty;
        // Branch id comes first from the resolved branch, then from the box, and otherwise is an
        // empty string.
        var sucursalId      = sucursalEncontrada?.SucursalId ?? (!string.IsNullOrWhiteSpace(cajaEncontrada?.SucursalId) ? cajaEncontrada.SucursalId! : string.Empty);

        // Registrar inicio de sesión local y obtener el ID único de ese registro
        if (_repositorioAuditoria != null)
        {
            // With a box and an audit repository, the session id becomes the id of the stored
            // login record; otherwise it stays the generated 32-hex-character GUID.
            if (!string.IsNullOrEmpty(cajaIdSesion))
            {
                sesionId = await _repositorioAuditoria.RegistrarInicioSesionAsync(usuario.UsuarioId, cajaIdSesion);
            }

            // Snapshot of how and where the user logged in, stored as the details of the login
            // event.
            var infoSesion = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                ["metodo"] = metodoAutenticacion,
                [ConstantesAtributos.UsuarioNombre] = usuario.Nombre,
                [ConstantesAtributos.Rol] = usuario.Rol,
                [ConstantesAtributos.SucursalId] = sucursalId,
                [ConstantesAtributos.SucursalNombre] = sucursalNombre,
                [ConstantesAtributos.CajaId] = cajaIdSesion,
                [ConstantesAtributos.CajaNombre] = cajaNombre,
                ["equipo"] = Environment.MachineName
            });

            await _repositorioAuditoria.RegistrarEventoAsync(
                    usuario.UsuarioId,
                    ConstantesAuditoria.Login,
                    ConstantesAuditoria.CategoriaAuth,
                    usuario.UsuarioId,
                    infoSesion);
        }

        // Cargar permisos del rol basándose ÚNICAMENTE en su clave actual de rol
        var permisos = await CargarPermisosDelRolAsync(usuario, negocio.NegocioId);

        // Alimentar el singleton IAppSesion
        var dtoSesion = new DtoUsuarioSesion
        {
            UsuarioId       = usuario.UsuarioId,
            Nombre          = usuario.Nombre,
            Username        = usuario.Username,
            Rol             = usuario.ObtenerRolEnum(),
            RolClave        = usuario.Rol,
            Permisos        = permisos,
            NegocioId       = negocio.NegocioId,
            NegocioNombre   = negocio.Nombre,
            SucursalId      = sucursalId,
            SucursalNombre  = sucursalNombre,
            CajaId          = cajaIdSesion,
            CajaNombre      = cajaNombre,
            SesionId        = sesionId
        };

        // Permissions are loaded before the session is set, and listeners are notified afterwards,
        // so they see the complete new session.
        _appSesion.IniciarSesion(dtoSesion);
        _notificador?.NotificarSesionUsuarioCambiada();

        return ResultadoOperacion<DtoUsuarioSesion>.Exito(dtoSesion, "exito.sesion_iniciada");
    }


    // ─── PERMISOS ────────────────────────────────────────────────────────────

    /// <summary>
    /// Carga los permisos exclusivamente del catálogo asociado a la llave alfanumérica de rol del usuario.
    /// Cero jerarquías enum. Cero bifurcaciones en memoria por nombres.
    /// </summary>
    private async Task<List<string>> CargarPermisosDelRolAsync(Usuario usuario, string negocioId)
    {
        // Falls back to the hard-coded defaults when there is no role repository, the role key is
        // blank, or any catalog call throws, because the empty catch lets execution reach the
        // final return.
        if (_repositorioRol != null && !string.IsNullOrWhiteSpace(usuario.Rol))
        {
            try
            {
                // Consulta directa al catálogo de la base de datos usando la nueva FK
                var permisos = await _repositorioRol.ObtenerClavesPermisosPorRolClaveAsync(usuario.Rol, negocioId);
                // The catalog result is copied to a list so it can be counted and returned.
                var lista = permisos.ToList();

                // Auto-siembra dinámica verificable si el tenant no ha generado filas de permisos en catálogo
                if (lista.Count == 0 && !string.IsNullOrWhiteSpace(negocioId))
                {
                    // Seeding happens only when the tenant has no roles at all. If roles exist but
                    // this role has no permissions, an empty list is returned rather than the
                    // defaults.
                    var rolesExistentes = await _repositorioRol.ListarRolesAsync(negocioId);
                    if (rolesExistentes.ToList().Count == 0)
                    {
                        await _repositorioRol.SembrarRolesPredeterminadosAsync(negocioId);
                        // After seeding the default roles, the permissions are queried again; they
                        // may still be empty if the role key is not among the seeded roles.
                        permisos = await _repositorioRol.ObtenerClavesPermisosPorRolClaveAsync(usuario.Rol, negocioId);
                        lista = permisos.ToList();
                    }
                }

                // May be empty, which leaves the user with no permissions.
                return lista;
            }
            catch { }
        }

        // Si no hay repositorio inyectado o la consulta falla, devolvemos la base dura constante
        return ConstantesPermisos.ObtenerPermisosPredeterminadosPorRol(usuario.ObtenerRolEnum()).ToList();
    }

    // ─── CERRAR SESIÓN ───────────────────────────────────────────────────────

    public async Task CerrarSesionAsync()
    {
        // Registrar el cierre de sesión local
        if (_repositorioAuditoria != null && _appSesion.EstaAutenticado)
        {
            // Read before CerrarSesion clears the shared session state.
            var sesionId = _appSesion.SesionId;
            var usuarioId = _appSesion.UsuarioId;

            // The login record is closed only when the session has an id; the logout event is
            // still written.
            if (!string.IsNullOrEmpty(sesionId))
            {
                await _repositorioAuditoria.RegistrarCierreSesionAsync(sesionId);
            }

            // Mirrors the login details from the live session; the version is a fixed value.
            var infoLogout = JsonSerializer.Serialize(new Dictionary<string, string?>
            {
                [ConstantesAtributos.UsuarioNombre] = _appSesion.UsuarioNombre,
                [ConstantesAtributos.Rol] = _appSesion.Rol.ToString(),
                [ConstantesAtributos.SucursalId]     = _appSesion.SucursalId?.ToString(),
                [ConstantesAtributos.SucursalNombre] = _appSesion.SucursalNombre,
                [ConstantesAtributos.CajaId]         = _appSesion.CajaId?.ToString(),
                [ConstantesAtributos.CajaNombre]     = _appSesion.CajaNombre,
                ["equipo"] = Environment.MachineName,
                [ConstantesAtributos.Version] = "1.0.0.0"
            });

            await _repositorioAuditoria.RegistrarEventoAsync(
                usuarioId,
                ConstantesAuditoria.Logout,
                ConstantesAuditoria.CategoriaAuth,
                usuarioId,
                infoLogout);
        }

        // Runs even when nobody is authenticated or no audit repository exists, and listeners are
        // notified after the session is cleared.
        _appSesion.CerrarSesion();
        _notificador?.NotificarSesionUsuarioCambiada();
    }
}
