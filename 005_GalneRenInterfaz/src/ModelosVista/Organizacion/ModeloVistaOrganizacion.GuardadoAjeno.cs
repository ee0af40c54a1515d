/*
 * Validates and saves the user and cash-register (caja) forms of the organization view model, and
 * binds this machine's hardware id to its caja. GuardarUsuarioFormularioAsync checks the form,
 * rejects a duplicate username or PIN, blocks role, branch and deactivation changes while the user
 * has an open shift, and then writes BCrypt hashes through the user repository.
 * DetectarEquipoActualAsync finds the caja whose linked hardware id matches this machine and syncs
 * the preference keys and the local connection config to it. GuardarCajaFormularioAsync enforces
 * unique active names and prefixes per branch and a license cap on linked cajas, then updates or
 * creates the caja. The three methods share the session business id, _todasCajas/Cajas and the
 * preference key layout.
 */
using BCrypt.Net;
using GalneRen.Interfaz.ModelosVista.Comun;
using GalneRen.Nucleo.Contratos;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Enums;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Seguridad;
using Microsoft.Extensions.DependencyInjection;
using GalneRen.Nucleo.Resultados;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion : ModeloVistaBase, IActivableVista
{
    /// <summary>
    /// Any failed check calls MostrarError and returns before the modal is closed, so the form
    /// stays open for correction; only a full save reaches the close-and-reload steps at the end.
    /// </summary>
    private async Task GuardarUsuarioFormularioAsync()
    {
        // The username is trimmed and lowercased before any check, so "Juan.P " is validated,
        // compared against existing users and stored as "juan.p".
        string usernameLimpio = FormUsuarioUsername.Trim().ToLowerInvariant();
        string nombreLimpio   = FormUsuarioNombre.Trim();
        int    rolIdSeleccionado = FormUsuarioRolId;
        string rol               = FormUsuarioRol.Trim();

        // Name checks run on the trimmed value, so "  ab " counts as two characters and is
        // rejected.
        if (string.IsNullOrWhiteSpace(nombreLimpio)) { MostrarError("El nombre del usuario es obligatorio."); return; }
        if (nombreLimpio.Length < 3) { MostrarError("El nombre debe tener al menos 3 caracteres."); return; }

        if (string.IsNullOrWhiteSpace(usernameLimpio)) { MostrarError("El nombre de usuario (login) es obligatorio."); return; }
        if (usernameLimpio.Length < 3) { MostrarError("El nombre de usuario debe tener al menos 3 caracteres."); return; }
        if (!EsUsernameValido(usernameLimpio)) { MostrarError("El nombre de usuario solo puede contener letras minúsculas, números, puntos, guiones y guiones bajos (sin espacios)."); return; }

        // A new user must always type a password, while an edit with a blank password keeps the
        // stored hash; only edits that type one go through the strength rule below.
        bool esNuevoSinPassword = !EsEdicionUsuario && string.IsNullOrWhiteSpace(FormUsuarioPassword);
        bool quiereActualizarPassword = EsEdicionUsuario && !string.IsNullOrWhiteSpace(FormUsuarioPassword);

        if (esNuevoSinPassword)
        {
            MostrarError("La contraseña es obligatoria para crear usuarios con PIN dinámico por transacción.");
            return;
        }

        if (quiereActualizarPassword)
        {
            string pAct = FormUsuarioPassword.Trim();
            // Strength rule on the trimmed value: "abc12345" passes, while "abcdefgh" (no digit)
            // and "ab12" (too short) fail.
            if (pAct.Length < 8 || !pAct.Any(char.IsLetter) || !pAct.Any(char.IsDigit))
            {
                MostrarError("Al actualizar la contraseña, debe tener al menos 8 caracteres e incluir letras y números.");
                return;
            }
        }

        // This only checks that the field is non-blank; whether it matches a loaded branch is
        // resolved further down.
        if (string.IsNullOrWhiteSpace(FormUsuarioSucursalId)) { MostrarError("Seleccione una sucursal para el colaborador."); return; }

        // Leer PIN antes del try — se necesita en el guardado
        string pinLimpio = FormUsuarioPin.Trim();

        // Aplicar asignaciones seleccionadas antes de guardar
        string sucursalFinal    = Sucursales.Any(s => s.Valor == FormUsuarioSucursalId)
                                  ? FormUsuarioSucursalId
                                  : (Sucursales.FirstOrDefault()?.Valor ?? FormUsuarioSucursalId);
        // Every branch ticked in the list becomes an assignment; when none is ticked the user gets
        // just the principal branch, so the saved list is never empty.
        var    sucursalesSeleccionadas = Sucursales.Where(s => s.EstaSeleccionada).Select(s => s.Valor).ToList();
        if (sucursalesSeleccionadas.Count == 0) sucursalesSeleccionadas = new List<string> { sucursalFinal };
        // A role id above zero from the form wins; otherwise the role is looked up by its code in
        // Roles, and 1 is used when no role has that code.
        int rolIdFinal = rolIdSeleccionado > 0 ? rolIdSeleccionado
                         : (Roles.FirstOrDefault(r => r.Codigo == rol)?.RolId ?? 1);

        try
        {
            // The business id is read once here and used only when a new user is created.
            var negocioId = _sesion.NegocioId;

            // Verificar que el username no esté usado por otro usuario
            var existente = await _repositorioUsuario
                .ObtenerPorUsernameAsync(usernameLimpio);

            // A match is a conflict on create, and on edit only when it belongs to another user;
            // editing user 7 without changing its own username finds user 7 and passes.
            if (existente != null &&
                (!EsEdicionUsuario || existente.UsuarioId != FormUsuarioId))
            {
                MostrarError($"El nombre de usuario '{usernameLimpio}' ya está en uso por otro colaborador.");
                return;
            }

            // Verificar que el PIN no esté ya en uso por otro colaborador.
            // Dos cajeros con el mismo PIN habilitarían autorización cruzada sin verificar la identidad real.
            // La comprobación recorre los usuarios activos con PinHash no nulo y evalúa BCrypt.Verify
            // de forma secuencial.
            if (!string.IsNullOrEmpty(pinLimpio))
            {
                // En modo edición: si el PIN no cambió, no se realiza ninguna verificación adicional.
                bool pinNoCambio = false;
                // On edit, the typed PIN is checked against the user's own hash first; if it
                // matches, the costly scan of every other user is skipped.
                if (EsEdicionUsuario)
                {
                    var usuarioActual = await _repositorioUsuario.ObtenerPorIdAsync(FormUsuarioId);
                    if (usuarioActual != null && !string.IsNullOrEmpty(usuarioActual.PinHash))
                    {
                        // A stored hash that BCrypt cannot parse throws; the exception is
                        // swallowed and pinNoCambio stays false, so the full duplicate scan still
                        // runs.
                        try { pinNoCambio = BCrypt.Net.BCrypt.Verify(pinLimpio, usuarioActual.PinHash); }
                        catch { /* Hash corrupto — permitir el cambio */ }
                    }
                }

                // BCrypt hashes are salted, so a duplicate PIN cannot be found by comparing hash
                // strings; each candidate hash has to be verified against the plain PIN.
                if (!pinNoCambio)
                {
                    // Only the users returned by ListarUsuariosActivosAsync are compared, and on
                    // edit the user being saved is excluded so its own hash is not a duplicate.
                    var otrosParticipantes = (await _repositorioUsuario.ListarUsuariosActivosAsync()).ToList();

                    var otrosUsuariosConPin = otrosParticipantes
                        .Where(u => !string.IsNullOrEmpty(u.PinHash) &&
                                    (!EsEdicionUsuario || u.UsuarioId != FormUsuarioId))
                        .ToList();

                    // BCrypt.Verify() es CPU-intensivo; con muchos usuarios lo ejecutamos en un thread de pool.
                    bool pinDuplicado = await Task.Run(() =>
                    {
                        // The loop stops at the first hash that verifies; a hash that throws is
                        // skipped, so one corrupt row neither blocks the save nor counts as a
                        // match.
                        foreach (var otro in otrosUsuariosConPin)
                        {
                            try
                            {
                                if (BCrypt.Net.BCrypt.Verify(pinLimpio, otro.PinHash!))
                                    return true;
                            }
                            catch { /* Hash corrupto en DB — ignorar y continuar con el siguiente */ }
                        }
                        return false;
                    });

                    if (pinDuplicado)
                    {
                        MostrarError("El PIN ingresado ya pertenece a otro colaborador. Por seguridad operativa, cada usuario debe contar con un PIN único para operar en el punto de venta.");
                        return;
                    }
                }
            }

            // Edit path: the user is reloaded from the repository and modified in memory only
            // after every guard and confirmation below has passed.
            if (EsEdicionUsuario)
            {
                var usuario = await _repositorioUsuario.ObtenerPorIdAsync(FormUsuarioId);
                if (usuario is null) { MostrarError("Usuario no encontrado."); return; }

                // The open-shift flag is read once and reused by the deactivation, role and branch
                // guards that follow.
                bool tieneTurnoAbierto = await _repositorioUsuario.UsuarioTieneTurnoAbiertoAsync(usuario.UsuarioId);

                // ── Verificación de turno de caja abierto antes de desactivar ──
                // Si el usuario tiene un turno abierto no se le puede desactivar.
                // Primero debe cerrarse el turno y realizar el Corte de Caja.
                if (!FormUsuarioActivo && usuario.Activo)
                {
                    if (tieneTurnoAbierto)
                    {
                        MostrarError($"No es posible desactivar al usuario '{usuario.Username}' ({usuario.Nombre}) porque tiene un turno de caja abierto actualmente. Primero debe cerrarse el turno y realizar el Corte de Caja.");
                        return;
                    }

                    var sbDesactivar = new System.Text.StringBuilder();
                    sbDesactivar.AppendLine($"¿Confirmas que deseas desactivar la cuenta del colaborador '{usuario.Username}' ({usuario.Nombre})?\n");
                    sbDesactivar.AppendLine("• El usuario perderá acceso inmediato a las estaciones de cobro.");
                    sbDesactivar.AppendLine("• Si tiene PIN registrado, no podrá utilizarse para autorizaciones en mostrador.");
                    sbDesactivar.AppendLine("• Su historial previo de ventas y cortes permanecerá intacto.");
                    // Cancelling the dialog returns before any field is assigned, so nothing is
                    // saved.
                    if (!Confirmar("Desactivar Colaborador", sbDesactivar.ToString().TrimEnd(), peligroso: true, textoConfirmar: "Sí, Desactivar", textoCancelar: "Cancelar"))
                        return;
                }

                // ── Cambio de Rol protegido por turno abierto ───────────────
                if (!string.Equals(usuario.Rol, rol, StringComparison.OrdinalIgnoreCase))
                {
                    if (tieneTurnoAbierto)
                    {
                        MostrarError($"No es posible cambiar el rol del colaborador '{usuario.Nombre}' porque tiene un turno de cobro abierto en este momento.\n\nPara modificar su rol o perfil de acceso, primero debe cerrar su turno y realizar el Corte de Caja.");
                        return;
                    }

                    var sbRol = new System.Text.StringBuilder();
                    sbRol.AppendLine($"¿Deseas cambiar el rol del colaborador '{usuario.Nombre}'?\n");
                    sbRol.AppendLine($"• Rol anterior: {usuario.Rol}");
                    sbRol.AppendLine($"• Nuevo rol asignado: {rol}");
                    sbRol.AppendLine("\nLos nuevos permisos y facultades operativas se aplicarán a partir de su próximo inicio de sesión.");
                    if (!Confirmar("Cambiar Rol de Colaborador", sbRol.ToString().TrimEnd(), peligroso: false, textoConfirmar: "Sí, Cambiar Rol", textoCancelar: "Cancelar"))
                        return;
                }

                // ── Cambio de Sucursales protegido por turno abierto ────────
                bool cambioSucursalPrincipal = !string.Equals(usuario.SucursalId, sucursalFinal, StringComparison.OrdinalIgnoreCase);
                // A null stored list is treated as empty, so any selection counts as a change for
                // such a user.
                var asignadasOriginales = usuario.SucursalesIds ?? new List<string>();
                // Order does not matter: stored [A,B] against selected [B,A] has equal counts and
                // an empty Except, so there is no change; stored [A,B] against [A,C] leaves B in
                // Except, so it is a change.
                bool cambioSucursales = cambioSucursalPrincipal ||
                                        asignadasOriginales.Count != sucursalesSeleccionadas.Count ||
                                        asignadasOriginales.Except(sucursalesSeleccionadas).Any();

                // Unlike deactivation and role changes, a branch change without an open shift is
                // saved with no confirmation dialog.
                if (cambioSucursales && tieneTurnoAbierto)
                {
                    MostrarError($"No es posible modificar las sucursales asignadas al colaborador '{usuario.Nombre}' porque tiene un turno de cobro abierto en este momento.\n\nPrimero debe cerrar el turno y realizar el Corte de Caja en la sucursal actual.");
                    return;
                }

                // Every guard has passed at this point; all editable fields are copied from the
                // cleaned form values.
                usuario.Nombre       = nombreLimpio;
                usuario.Username     = usernameLimpio;
                usuario.Rol          = rol;
                usuario.RolId        = rolIdFinal;
                usuario.SucursalId   = sucursalFinal;
                usuario.SucursalesIds = sucursalesSeleccionadas;
                usuario.Activo       = FormUsuarioActivo;

                // Solo actualizar el hash si el admin escribió una nueva password
                if (!string.IsNullOrWhiteSpace(FormUsuarioPassword))
                {
                    // Work factor 10 is the BCrypt cost; the hash is taken from the trimmed
                    // password that the strength rule checked.
                    usuario.PasswordHash = BCrypt.Net.BCrypt.HashPassword(FormUsuarioPassword.Trim(), 10);
                }

                // Actualizar PIN si se proporcionó uno nuevo.
                // Se usa la variable `pinLimpio` para asegurar que el PIN que se guarda
                // es exactamente el mismo que se verificó arriba.
                if (!string.IsNullOrWhiteSpace(FormUsuarioPin))
                {
                    // The hash is built from pinLimpio, the same trimmed value that went through
                    // the duplicate scan; a blank PIN field keeps the stored PinHash.
                    usuario.PinHash = BCrypt.Net.BCrypt.HashPassword(pinLimpio, 10);
                }

                await _repositorioUsuario.ActualizarUsuarioAsync(usuario);
                MostrarExito($"[OK] Usuario '{usuario.Username}' actualizado.");
            }
            else
            {
                // Create path: the password is known to be non-blank from the earlier check, and a
                // blank PIN stores a null PinHash instead of a hash of an empty string.
                var nuevoUsuario = new Usuario
                {
                    NegocioId = negocioId,
                    SucursalId = sucursalFinal,
                    SucursalesIds = sucursalesSeleccionadas,
                    Nombre = nombreLimpio,
                    Username = usernameLimpio,
                    PasswordHash = BCrypt.Net.BCrypt.HashPassword(FormUsuarioPassword.Trim(), 10),
                    PinHash = string.IsNullOrEmpty(pinLimpio) ? null : BCrypt.Net.BCrypt.HashPassword(pinLimpio, 10),
                    Rol = rol,
                    RolId = rolIdFinal,
                    Activo = FormUsuarioActivo
                };
                // The fingerprints below are linked to nuevoUsuario.UsuarioId as it stands after
                // this save call.
                await _repositorioUsuario.GuardarUsuarioAsync(nuevoUsuario);

                // Guardar huellas enroladas durante el alta (si las hubo)
                if (_huellasPendientesNuevo.Count > 0 && _servicioBiometria is not null)
                {
                    // Fingerprints captured during creation are saved one by one; the pending list
                    // is cleared only when the biometric service exists, otherwise it is kept.
                    foreach (var hp in _huellasPendientesNuevo)
                        await _servicioBiometria.GuardarHuellaEnroladaAsync(
                            negocioId, nuevoUsuario.UsuarioId, hp.Dedo, hp.Muestras, hp.Alias);
                    _huellasPendientesNuevo.Clear();
                }

                MostrarExito($"[OK] Usuario '{nuevoUsuario.Username}' creado exitosamente.");
            }

            // The modal is closed only after a successful save, then the list is reloaded and the
            // license metrics are recalculated from it.
            ModalUsuarioVisible = false;
            await CargarUsuariosAsync();
            ActualizarMetricasLicencia();
        }
        catch (Exception ex)
        {
            // Repository or hashing failures show the exception message and leave the modal open;
            // nothing is rethrown.
            MostrarError($"Error al guardar usuario: {ex.Message}");
        }
    }


    private async Task DetectarEquipoActualAsync()
    {
        try
        {
            // The hardware id read here is the key for every caja match and preference written
            // below.
            var hwid = _servicioHwid.ObtenerIdUnico();
            var negocioId = _sesion.NegocioId;

            // Only when the business is not migrated or no business id is set: if no active
            // license is found for this hardware id, the id from the local identity record, when
            // present, is written to the session. Failures here are ignored.
            if (!_sesion.EsNegocioMigrado || string.IsNullOrWhiteSpace(negocioId))
            {
                try
                {
                    var licenciaLocal = await _repositorioLicencia.ObtenerLicenciaActivaAsync(hwid);
                    if (licenciaLocal == null)
                    {
                        var identidadRemota = await _repositorioLicencia.ObtenerIdentidadLocalAsync();
                        if (identidadRemota != null)
                        {
                            _sesion.NegocioId = identidadRemota.NegocioId;
                            negocioId = identidadRemota.NegocioId;
                        }
                    }
                }
                catch { }
            }
            // Without a business id no preference key can be built, so detection stops.
            if (string.IsNullOrWhiteSpace(negocioId)) return;

            // The match trims both ids and ignores case; if several cajas are linked to the same
            // id, the first one wins.
            var cajaLocalUnica = _todasCajas.FirstOrDefault(c => !string.IsNullOrWhiteSpace(c.HwidEquipoVinculado) && string.Equals(c.HwidEquipoVinculado.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase));
            if (cajaLocalUnica == null)
            {
                NombreTerminalActual = "Estación no vinculada";
                IndicadorEstacionActual = EstacionCajaVinculadaUI.Inexistente;
                StatusMessage = "Este equipo no tiene una estación asociada.";
                return;
            }

            // A missing migration-status preference is shown as "N/A".
            EstadoMigracionNubeUI = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, "GestionLimiteEquipos_EstadoMigracion") ?? "N/A";

            var cfgConexionActual = ConfiguracionConexionLocal.Cargar();
            var fichaJson = JsonSerializer.Serialize(GeneradorHardwareId.ObtenerFichaHardware());
            var hwidGuardado = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_caja_{cajaLocalUnica.CajaId}_hwid");
            var jsonFichaBD = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_info_caja_{cajaLocalUnica.CajaId}");

            // The bindings are rewritten when the stored id for this caja differs, the stored
            // hardware record is blank or does not contain this machine's name, or this machine is
            // the principal server, which always rewrites.
            if (!string.Equals(hwidGuardado?.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase) ||
                string.IsNullOrWhiteSpace(jsonFichaBD) ||
                !jsonFichaBD.Contains(Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                cfgConexionActual.EsServidorPrincipal)
            {
                // Four keys bind both ways: hardware id to caja and to branch, and caja to
                // hardware id and to the serialized hardware record.
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_hwid_{hwid}", cajaLocalUnica.CajaId);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_sucursal_hwid_{hwid}", cajaLocalUnica.SucursalId ?? string.Empty);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{cajaLocalUnica.CajaId}_hwid", hwid);
                await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{cajaLocalUnica.CajaId}", fichaJson);

                if (cfgConexionActual.EsServidorPrincipal)
                {
                    // Only the principal server also writes the unsuffixed terminal caja and
                    // branch keys.
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_caja_id", cajaLocalUnica.CajaId);
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_sucursal_id", cajaLocalUnica.SucursalId ?? string.Empty);

                    // Any other caja whose stored id equals this machine's is blanked, along with
                    // its hardware record, so one hardware id stays bound to a single caja.
                    foreach (var otraCaja in _todasCajas.Where(x => x.CajaId != cajaLocalUnica.CajaId))
                    {
                        var macGuardadoOtraCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_caja_{otraCaja.CajaId}_hwid");
                        if (string.Equals(macGuardadoOtraCaja?.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase))
                        {
                            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{otraCaja.CajaId}_hwid", string.Empty);
                            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_info_caja_{otraCaja.CajaId}", string.Empty);
                        }
                    }
                }
            }

            // The config is loaded again and saved only when the caja or branch id differs; a
            // change of name alone does not rewrite it.
            var cfgTerminal = ConfiguracionConexionLocal.Cargar();
            if (cfgTerminal.TerminalCajaId != cajaLocalUnica.CajaId || cfgTerminal.TerminalSucursalId != cajaLocalUnica.SucursalId)
            {
                cfgTerminal.TerminalCajaId = cajaLocalUnica.CajaId;
                cfgTerminal.TerminalCajaNombre = cajaLocalUnica.Nombre;
                cfgTerminal.TerminalSucursalId = cajaLocalUnica.SucursalId;
                cfgTerminal.TerminalSucursalNombre = cajaLocalUnica.SucursalNombre;
                cfgTerminal.Guardar();
            }
        }
        catch { }
    }

    /// <summary>
    /// Name and branch are required; the prefix may be blank.
    /// </summary>
    private async Task GuardarCajaFormularioAsync()
    {
        if (string.IsNullOrWhiteSpace(FormCajaNombre))
        {
            MostrarError("El nombre de la caja es obligatorio.");
            return;
        }

        if (string.IsNullOrWhiteSpace(FormCajaSucursalId))
        {
            MostrarError("Seleccione una sucursal.");
            return;
        }

        try
        {
            // The name is trimmed and the prefix trimmed and uppercased, so " cj " is stored and
            // compared as "CJ".
            var nombreNormalizado = FormCajaNombre.Trim();
            var prefijoNormalizado = FormCajaPrefijo.Trim().ToUpperInvariant();

            // Uniqueness covers only active cajas in the same branch and ignores case; "Caja 1 "
            // collides with an existing "caja 1". On edit the caja itself is excluded.
            if (Cajas.Any(x => x.Activo &&
                               string.Equals(x.SucursalId, FormCajaSucursalId, StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(x.Nombre.Trim(), nombreNormalizado, StringComparison.OrdinalIgnoreCase) &&
                               (!EsEdicionCaja || x.CajaId != FormCajaId)))
            {
                MostrarError($"Ya existe una caja activa con el nombre '{nombreNormalizado}' en la sucursal seleccionada.");
                return;
            }

            // A blank prefix skips this check, so several cajas in one branch may share an empty
            // prefix.
            if (!string.IsNullOrWhiteSpace(prefijoNormalizado) &&
                Cajas.Any(x => x.Activo &&
                               string.Equals(x.SucursalId, FormCajaSucursalId, StringComparison.OrdinalIgnoreCase) &&
                               string.Equals(x.Prefijo.Trim(), prefijoNormalizado, StringComparison.OrdinalIgnoreCase) &&
                               (!EsEdicionCaja || x.CajaId != FormCajaId)))
            {
                MostrarError($"Ya existe una caja activa con el prefijo '{prefijoNormalizado}' en la sucursal seleccionada.");
                return;
            }

            // Edit path: the open-shift guard applies only when the edited caja is the one bound
            // to this machine.
            if (EsEdicionCaja)
            {
                var cajaEnMemoria = Cajas.FirstOrDefault(x => x.CajaId == FormCajaId);

                if (cajaEnMemoria != null)
                {
                    var hwid = _servicioHwid.ObtenerIdUnico();
                    var negocioId = _sesion.NegocioId;

                    // The repository lookup by hardware id is tried first, with a match in the
                    // loaded Cajas list as the fallback.
                    var cajaLocalUnica = await _repositorioCaja.ObtenerCajaPorHwidAsync(negocioId, hwid) ??
                                  Cajas.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.HwidEquipoVinculado) && string.Equals(x.HwidEquipoVinculado.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase));

                    bool esCajaLocal = cajaLocalUnica != null && string.Equals(cajaLocalUnica.CajaId, cajaEnMemoria.CajaId, StringComparison.OrdinalIgnoreCase);

                    if (esCajaLocal)
                    {
                        var turno = await _repositorioCaja.ObtenerTurnoAbiertoAsync(cajaEnMemoria.CajaId, cajaEnMemoria.SucursalId);
                        // A shift counts as open when one is returned and its state is not
                        // Cerrado; that blocks the edit before anything is written.
                        if (turno != null && turno.Estado != EstadoTurnoCaja.Cerrado)
                        {
                            MostrarError("⚠️ Tienes un turno de caja abierto actualmente. Debes realizar el Corte de Caja en este equipo antes de modificar la configuración de esta estación.");
                            return;
                        }
                    }
                }

                // The caja record is updated before the preference and in-memory steps, so a
                // failure after this line leaves the stored update in place.
                await _repositorioCaja.ActualizarAsync(
                    CajaId: FormCajaId,
                    NuevoNombre: FormCajaNombre,
                    NuevaSucursalId: FormCajaSucursalId,
                    NuevoPrefijo: FormCajaPrefijo
                );

                if (cajaEnMemoria != null)
                {
                    var hwid = _servicioHwid.ObtenerIdUnico();
                    var negocioId = _sesion.NegocioId;
                    var cfg = ConfiguracionConexionLocal.Cargar();
                    
                    // The hardware-id bindings and the in-memory link below are written only when
                    // this machine reports a non-blank id.
                    bool esCajaIdentificada = !string.IsNullOrWhiteSpace(hwid);
                    if (esCajaIdentificada)
                    {
                        // These keys bind the current machine to the edited caja, in the same
                        // layout DetectarEquipoActualAsync writes.
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_hwid_{hwid}", FormCajaId);
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_sucursal_hwid_{hwid}", FormCajaSucursalId);
                        await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{FormCajaId}_hwid", hwid);

                        if (cfg.EsServidorPrincipal)
                        {
                            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_caja_id", FormCajaId);
                            await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, "terminal_sucursal_id", FormCajaSucursalId);

                            // As in detection, other cajas still bound to this hardware id are
                            // blanked, though here only their id key is cleared, not their
                            // hardware record.
                            foreach (var otraCaja in _todasCajas.Where(x => x.CajaId != FormCajaId))
                            {
                                var macGuardadoOtraCaja = await _repositorioPreferencias.ObtenerPreferenciaAsync(negocioId, $"terminal_caja_{otraCaja.CajaId}_hwid");
                                if (string.Equals(macGuardadoOtraCaja?.Trim(), hwid.Trim(), StringComparison.OrdinalIgnoreCase))
                                {
                                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"terminal_caja_{otraCaja.CajaId}_hwid", string.Empty);
                                }
                            }
                        }
                    }

                    var negocioActual = await _repositorioNegocio.ObtenerNegocioAsync(negocioId);
                    var ferreteriaJson = JsonSerializer.Serialize(negocioActual);
                    // The whole business record is stored as JSON; the last argument joins the
                    // identified flag and the business id with non-alphanumerics turned into
                    // underscores, so " ab-12 " on an identified machine gives
                    // "SYNC-LEG-NEG-True-ab_12".
                    await _repositorioPreferencias.GuardarPreferenciaAsync(negocioId, $"sync_negocio_{negocioId}", ferreteriaJson, $"SYNC-LEG-NEG-{esCajaIdentificada}-{System.Text.RegularExpressions.Regex.Replace(negocioId.Trim(), @"[^a-zA-Z0-9]", "_")}");

                    // The in-memory caja is updated with the normalized values; the branch name
                    // falls back to an empty string when the branch is not in Sucursales.
                    cajaEnMemoria.Nombre = nombreNormalizado;
                    cajaEnMemoria.Prefijo = prefijoNormalizado;
                    cajaEnMemoria.SucursalId = FormCajaSucursalId;
                    cajaEnMemoria.SucursalNombre = Sucursales.FirstOrDefault(s => s.Valor == FormCajaSucursalId)?.Etiqueta ?? "";
                    if (esCajaIdentificada)
                    {
                        cajaEnMemoria.HwidEquipoVinculado = hwid;
                        cajaEnMemoria.EquipoVinculado = Environment.MachineName;
                    }

                    var cfgTerminal = ConfiguracionConexionLocal.Cargar();
                    // The local terminal config is updated only when it already points to the
                    // edited caja.
                    if (cfgTerminal.TerminalCajaId == FormCajaId)
                    {
                        cfgTerminal.TerminalCajaNombre = cajaEnMemoria.Nombre;
                        cfgTerminal.TerminalSucursalId = cajaEnMemoria.SucursalId;
                        cfgTerminal.TerminalSucursalNombre = cajaEnMemoria.SucursalNombre;
                        cfgTerminal.Guardar();
                    }
                }

                MostrarExito($"[OK] Caja '{FormCajaNombre}' actualizada exitosamente.");
            }
            else
            {
                // Create path: the new caja is always linked to this machine's hardware id.
                var hwid = _servicioHwid.ObtenerIdUnico();
                var negocioId = _sesion.NegocioId;

                // Anti-duplicación: si esta misma máquina ya tiene una caja registrada por HWID,
                // no se permite registrar una nueva caja.
                var cajaHwidExistente = await _repositorioCaja.ObtenerCajaPorHwidAsync(negocioId, hwid);
                // One caja per machine: any caja already linked to this hardware id blocks the
                // creation.
                if (cajaHwidExistente != null)
                {
                    MostrarError($"Este equipo ya tiene asociada una estación de cobro: '{cajaHwidExistente.Nombre}'.\n\nNo se pueden registrar múltiples cajas en la misma máquina. Si deseas operar desde otra caja, vincúlala mediante la opción 'Copiar a portapapeles' + 'Export HWID' desde el equipo donde desees habilitarla.");
                    return;
                }

                var licenciaActiva = await _repositorioLicencia.ObtenerLicenciaActivaAsync(hwid);
                // The license counts cajas that have a linked hardware id; with 3 linked and
                // MaxCajas 3 creation is refused, and when no active license is found the limit is
                // not checked.
                int cajasAbiertasActuales = Cajas.Count(x => !string.IsNullOrWhiteSpace(x.HwidEquipoVinculado));

                if (licenciaActiva != null && cajasAbiertasActuales >= licenciaActiva.MaxCajas)
                {
                    MostrarError($"Su licencia del plan {licenciaActiva.TipoPlanComercial?.ToUpperInvariant() ?? "ACTUAL"} solo permite un máximo de {licenciaActiva.MaxCajas} estaciones de cobro. Ya tienes {cajasAbiertasActuales} asociadas. Por favor actualice su plan para registrar más cajas.");
                    return;
                }

                await _repositorioCaja.CrearAsync(
                    Nombre: nombreNormalizado,
                    SucursalId: FormCajaSucursalId,
                    Prefijo: prefijoNormalizado,
                    HwidEquipo: hwid
                );

                MostrarExito($"[OK] Caja '{FormCajaNombre}' creada exitosamente.");
            }

            // The list is reloaded and the modal closed only after a successful create or edit;
            // errors leave the modal open.
            await CargarCajasAsync();
            ModalCajaVisible = false;
        }
        catch (Exception ex)
        {
            MostrarError($"Error al guardar caja: {ex.Message}");
        }
    }



    private bool _guardandoCajaDirecta;
}
