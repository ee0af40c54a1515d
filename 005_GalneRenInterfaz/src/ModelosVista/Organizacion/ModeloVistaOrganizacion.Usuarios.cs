/*
 * Drives the user-management part of the organization screen. It covers a read-only branch detail
 * modal, checkbox assignment of branches to a user, the filtered user list, a create/edit form,
 * and status changes, removal and reactivation with license checks. CargarUsuariosAsync fills the
 * _todosUsuarios cache; FiltrarUsuarios projects that cache into Usuarios, and the license checks
 * count operative users from the same cache. The Abrir* commands build the form state, including
 * the branch checkboxes from CargarSucursalesParaUsuario, and GuardarUsuarioAsync reads that state
 * back. Every successful write reloads the cache through CargarUsuariosAsync so the list and
 * counts stay current.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion
{ 
    // ============================================================
    // MODAL DETALLE SUCURSAL / CAJA (Solo Lectura)
    // ============================================================
    [RelayCommand]
    public async Task AbrirModalDetalleSucursalAsync(GalneRen.Nucleo.Dominio.Entidades.Sucursal? sucursal)
    {
        // A null argument returns without touching the modal, so whatever detail was shown before
        // stays as it was.
        if (sucursal == null)
        {
            return;
        }

        // The lists are cleared outside the guarded block, so if loading fails they stay empty and
        // the modal is not shown.
        SucursalDetalle = sucursal;
        CajasDetalleSucursal.Clear();
        UsuariosDetalleSucursal.Clear();

        // Both loads run inside EjecutarSeguroAsync with the given error message. The modal is
        // made visible only as the last step, so a failure in either query keeps it hidden.
        await EjecutarSeguroAsync(async () =>
        {
            // 1. Cajas de esta sucursal
            var cajas = await _repositorioNegocio.ListarCajasPorSucursalAsync(sucursal.SucursalId, incluirInactivas: false);
            // The session business id is read once and reused for every EnriquecerCajaAsync call
            // in the loop.
            var negocioId = _sesion.NegocioId;
            foreach (var caja in cajas)
            {
                // Each caja is enriched and awaited before being added, so the cajas are processed
                // one at a time in the order the repository returned them.
                await EnriquecerCajaAsync(caja, negocioId);
                CajasDetalleSucursal.Add(caja);
            }
            // Computed after the loop, so the empty-state flag reflects the final count of cajas.
            NoHayCajasDetalle = CajasDetalleSucursal.Count == 0;

            // 2. Usuarios de esta sucursal
            var todosUsuarios = await _repositorioUsuario.ListarTodosLosUsuariosAsync(
                string.IsNullOrEmpty(_sesion.NegocioId) ? null : _sesion.NegocioId,
                incluirInactivos: false
            );

            var usuariosFiltrados = todosUsuarios; // Todos los usuarios ahora tienen acceso global concurrente

            // The users are not matched against sucursal.SucursalId, so every active user of the
            // business appears in each branch's detail. An empty session business id was passed to
            // the repository as null.
            foreach (var u in usuariosFiltrados)
            {
                UsuariosDetalleSucursal.Add(u);
            }
            NoHayUsuariosDetalle = UsuariosDetalleSucursal.Count == 0;

            // Set only after both lists are filled, so the modal never opens half-loaded.
            ModalDetalleSucursalVisible = true;

        }, "Ocurrió un error al procesar la solicitud");
    }

    [RelayCommand]
    public void CerrarModalDetalleSucursal()
    {
        // Closing clears the detail and both lists so the next opening starts from empty; nothing
        // is reloaded here.
        ModalDetalleSucursalVisible = false;
        SucursalDetalle = null;
        CajasDetalleSucursal.Clear();
        UsuariosDetalleSucursal.Clear();
    }

    /// <summary>
    /// Computed from EsUsuarioSuperAdmin and not stored, so code that changes that flag must raise
    /// PropertyChanged for this name by hand, as both Abrir* commands do.
    /// </summary>
    public bool PuedeEditarRolUsuario => !EsUsuarioSuperAdmin;

    /// <summary>
    /// Recounted on each read from the items' EstaSeleccionada flags; because nothing is stored,
    /// ActualizarResumenSucursalesUsuario must raise the change notification.
    /// </summary>
    public int SucursalesUsuarioSeleccionadasCount =>
        SucursalesSeleccionablesUsuario.Count(s => s.EstaSeleccionada);

    /// <summary>
    /// The global flag takes priority over the checkboxes. Otherwise 0 checked gives "Ninguna
    /// sucursal seleccionada", 1 gives that branch's name, and for example 3 checked gives "3
    /// sucursales asignadas".
    /// </summary>
    public string ResumenSucursalesUsuarioTexto
    {
        get
        {
            if (FormUsuarioAccesoGlobal)
            {
                return "Todas las sucursales (Acceso Global)";
            }

            var cantidad = SucursalesUsuarioSeleccionadasCount;
            if (cantidad == 0)
            {
                return "Ninguna sucursal seleccionada";
            }
            if (cantidad == 1)
            {
                var unica = SucursalesSeleccionablesUsuario.FirstOrDefault(s => s.EstaSeleccionada);
                // If the single checked item has no name, the text falls back to "1 sucursal
                // asignada".
                return $"{unica?.Nombre ?? "1 sucursal"} asignada";
            }
            return $"{cantidad} sucursales asignadas";
        }
    }

    /// <summary>
    /// Rebuilds two lists from Sucursales: the dropdown list SucursalesParaUsuario and the checkbox
    /// items SucursalesSeleccionablesUsuario. It also sets FormUsuarioAccesoGlobal.
    /// </summary>
    private void CargarSucursalesParaUsuario(IReadOnlyList<string>? sucursalesAsignadas = null, bool forzarGlobal = false)
    {
        SucursalesParaUsuario.Clear();
        // A synthetic first entry with an empty SucursalId stands for global access in the
        // dropdown.
        SucursalesParaUsuario.Add(new GalneRen.Nucleo.Dominio.Entidades.Sucursal
        {
            SucursalId = string.Empty,
            Nombre = "Todas (Acceso Global)"
        });

        SucursalesSeleccionablesUsuario.Clear();
        // Null and empty lists both mean global access. For example, [] gives global true with
        // every box checked, while ["A"] with forzarGlobal false checks only A.
        var accesoGlobal = forzarGlobal || sucursalesAsignadas == null || sucursalesAsignadas.Count == 0;
        FormUsuarioAccesoGlobal = accesoGlobal;

        // Only active branches get an entry. An assigned id that belongs to an inactive branch
        // therefore gets no checkbox and is not part of the selection that GuardarUsuarioAsync
        // saves.
        foreach (var s in Sucursales.Where(x => x.Activo))
        {
            SucursalesParaUsuario.Add(s);
            // Under global access every checkbox starts checked.
            var estaSeleccionada = accesoGlobal || (sucursalesAsignadas != null && sucursalesAsignadas.Contains(s.SucursalId));
            var item = new ItemSucursalSeleccionUsuario
            {
                SucursalId = s.SucursalId,
                Nombre = s.Nombre,
                EsPrincipal = s.EsPrincipal,
                EstaSeleccionada = estaSeleccionada
            };
            // Each new item's handler refreshes the count and summary whenever its checkbox
            // toggles. The old items are dropped by the Clear above.
            item.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(ItemSucursalSeleccionUsuario.EstaSeleccionada))
                {
                    ActualizarResumenSucursalesUsuario();
                }
            };
            SucursalesSeleccionablesUsuario.Add(item);
        }

        // The final refresh also covers the case of no active branches, where no item would ever
        // raise the event.
        ActualizarResumenSucursalesUsuario();
    }

    [RelayCommand]
    public void SeleccionarTodasSucursalesUsuario()
    {
        // Setting each item can trigger its own summary refresh through the handler, and the
        // explicit call afterwards also covers an empty list.
        foreach (var item in SucursalesSeleccionablesUsuario)
        {
            item.EstaSeleccionada = true;
        }
        ActualizarResumenSucursalesUsuario();
    }

    [RelayCommand]
    public void DeseleccionarTodasSucursalesUsuario()
    {
        // FormUsuarioAccesoGlobal is not changed here, so while that flag is true the summary
        // still reads as global access after unchecking everything.
        foreach (var item in SucursalesSeleccionablesUsuario)
        {
            item.EstaSeleccionada = false;
        }
        ActualizarResumenSucursalesUsuario();
    }

    /// <summary>
    /// Raises notifications for the two computed properties so bound views re-read them.
    /// </summary>
    public void ActualizarResumenSucursalesUsuario()
    {
        OnPropertyChanged(nameof(SucursalesUsuarioSeleccionadasCount));
        OnPropertyChanged(nameof(ResumenSucursalesUsuarioTexto));
    }
    /// <summary>
    /// Loads inactive users too, sending an empty business id as null. It replaces the whole
    /// _todosUsuarios cache, which the license checks also count, and then reapplies the current
    /// filters.
    /// </summary>
    private async Task CargarUsuariosAsync()
    {
        var negocioId = _sesion.NegocioId;
        var todosUsuarios = await _repositorioUsuario.ListarTodosLosUsuariosAsync(string.IsNullOrEmpty(negocioId) ? null : negocioId, incluirInactivos: true);

        _todosUsuarios.Clear();
        _todosUsuarios.AddRange(todosUsuarios);

        FiltrarUsuarios();
    }

    /// <summary>
    /// Filtra la lista de usuarios por estado y búsqueda de texto de forma reactiva.
    /// </summary>
    public void FiltrarUsuarios()
    {
        // The search text is trimmed and lowercased; a null search becomes empty, which skips the
        // text filter.
        var q = TextoBusquedaUsuario?.Trim().ToLowerInvariant() ?? string.Empty;
        var filtrados = _todosUsuarios.AsEnumerable();

        // "activas" keeps users that are active and not deleted, and "inactivas" keeps users that
        // are inactive or deleted. Any other value keeps all users.
        if (FiltroEstadoUsuarios == "activas")
        {
            filtrados = filtrados.Where(u => u.Activo && !u.EliminadoEn.HasValue);
        }
        else if (FiltroEstadoUsuarios == "inactivas")
        {
            filtrados = filtrados.Where(u => !u.Activo || u.EliminadoEn.HasValue);
        }

        if (!string.IsNullOrWhiteSpace(q))
        {
            // Case-insensitive substring match on any of five fields; a null field never matches.
            // For example, "caj" matches a user whose Rol is "Cajero".
            filtrados = filtrados.Where(u =>
                (u.Nombre?.ToLowerInvariant().Contains(q) ?? false) ||
                (u.Username?.ToLowerInvariant().Contains(q) ?? false) ||
                (u.Rol?.ToLowerInvariant().Contains(q) ?? false) ||
                (u.SucursalNombre?.ToLowerInvariant().Contains(q) ?? false) ||
                (u.Estado?.ToLowerInvariant().Contains(q) ?? false)
            );
        }

        // The result is materialized before Usuarios is cleared and refilled.
        var resultadoFiltrado = filtrados.ToList();

        Usuarios.Clear();
        foreach (var u in resultadoFiltrado)
        {
            Usuarios.Add(u);
        }

        // Both the total and the empty flag describe the filtered list, not the full cache.
        TotalUsuarios = Usuarios.Count;
        NoHayUsuarios = Usuarios.Count == 0;
    }

    [RelayCommand]
    public void AbrirModalNuevoUsuario()
    {
        // === Validación de Límite de Usuarios del Plan de Licencia ===
        // Contamos solo usuarios activos y no eliminados (los operativos reales ocupando cupo)
        var usuariosOperativosActuales = _todosUsuarios.Count(u => u.Activo && !u.EliminadoEn.HasValue);

        // The limit is checked against the cached operative count, so it depends on
        // CargarUsuariosAsync having run. If the limit is reached, the form is left untouched and
        // the modal stays closed.
        if (!_servicioLicencia.PuedeAgregarUsuario(usuariosOperativosActuales))
        {
            MostrarError($"Ha alcanzado el límite de usuarios de su plan ({_servicioLicencia.MaxUsuarios}). " +
                       $"Comuníquese con soporte para ampliar su plan.");
            return;
        }

        // Priorizar sucursal principal por defecto; si no hay, tomar la primera disponible.
        var sucursalObjetivo = Sucursales.FirstOrDefault(s => s.EsPrincipal)?.SucursalId
            ?? Sucursales.FirstOrDefault()?.SucursalId;

        // Preselects the principal branch, else the first in Sucursales, which may be inactive and
        // then has no checkbox. With no branches the list is empty, and
        // CargarSucursalesParaUsuario turns that into global access.
        List<string> sucursalesSeleccionadas = string.IsNullOrEmpty(sucursalObjetivo)
            ? new() 
            : new() { sucursalObjetivo };

        // Even with forzarGlobal false, an empty list still yields global access.
        CargarSucursalesParaUsuario(sucursalesSeleccionadas, forzarGlobal: false);

        EsEdicionUsuario = false;
        FormUsuarioId = string.Empty;
        FormUsuarioNombre = string.Empty;
        FormUsuarioUsername = string.Empty;
        FormUsuarioPassword = string.Empty;
        FormUsuarioPin = string.Empty;
        // New users default to the Cajero role. The matching role info is found by key ignoring
        // case, and otherwise the first available role is used.
        FormUsuarioRol = RolUsuario.Cajero.ObtenerDescripcion();
        EsUsuarioSuperAdmin = false;
        // Needed because PuedeEditarRolUsuario is computed from EsUsuarioSuperAdmin, which was
        // just set.
        OnPropertyChanged(nameof(PuedeEditarRolUsuario));
        RolSeleccionadoInfo = RolesDisponiblesInfo.FirstOrDefault(r => string.Equals(r.Clave, RolUsuario.Cajero.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase)) 
                              ?? RolesDisponiblesInfo.FirstOrDefault();
        // This stays null when there are no branches.
        FormUsuarioSucursalId = sucursalObjetivo;
        FormUsuarioActivo = true;

        // Limpiar huellas de cualquier test anterior
        LimpiarHuellasUsuario();

        // Shown last, once every form field is set.
        ModalUsuarioVisible = true;
    }

    [RelayCommand]
    public void AbrirModalEditarUsuario(Usuario? usuario)
    {
        if (usuario == null)
        {
            return;
        }

        // The assigned branches come from SucursalesIds when it is non-empty, else from the single
        // SucursalId, else an empty list. For example, null SucursalesIds with SucursalId "S1"
        // gives ["S1"].
        var sucursalesAsignadas = (usuario.SucursalesIds != null && usuario.SucursalesIds.Count > 0)
            ? usuario.SucursalesIds
            : (!string.IsNullOrEmpty(usuario.SucursalId) ? new List<string> { usuario.SucursalId } : new List<string>());

        // Only the case where both sources are empty forces global access.
        var tieneAccesoGlobal = sucursalesAsignadas.Count == 0;
        CargarSucursalesParaUsuario(sucursalesAsignadas, forzarGlobal: tieneAccesoGlobal);

        EsEdicionUsuario = true;
        FormUsuarioId = usuario.UsuarioId;
        FormUsuarioNombre = usuario.Nombre;
        FormUsuarioUsername = usuario.Username;
        // Password and PIN stay blank when editing. In GuardarUsuarioAsync a blank password or PIN
        // keeps the stored one.
        FormUsuarioPassword = string.Empty;
        FormUsuarioPin = string.Empty;

        // Limpiar huellas y cargar las existentes en base de datos asíncronamente
        LimpiarHuellasUsuario();
        // The stored fingerprints are loaded without awaiting, so the modal opens at once and the
        // fingerprint list fills when that task ends.
        _ = CargarHuellasUsuarioAsync(usuario.UsuarioId);

        // The role string is copied as stored; the superadmin check below compares it ignoring
        // case.
        FormUsuarioRol = usuario.Rol;

        // Cargo SuperAdmin no permite cambio de rol
        EsUsuarioSuperAdmin = string.Equals(usuario.Rol, RolUsuario.Superadmin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase);
        // Raised after EsUsuarioSuperAdmin changes, because the computed property depends on it.
        OnPropertyChanged(nameof(PuedeEditarRolUsuario));
        
        if (EsUsuarioSuperAdmin)
        {
            // A superadmin gets the fixed DtoRolInfo.RolSuperAdminInfo instead of an entry from
            // RolesDisponiblesInfo.
            RolSeleccionadoInfo = DtoRolInfo.RolSuperAdminInfo;
        }
        else
        {
            // Matches by RolId when the user has one, otherwise by exact, case-sensitive key; if
            // neither matches, the first role is used.
            RolSeleccionadoInfo = RolesDisponiblesInfo.FirstOrDefault(r =>
                (!string.IsNullOrWhiteSpace(usuario.RolId) && r.RolId == usuario.RolId) ||
                r.Clave == usuario.Rol)
                ?? RolesDisponiblesInfo.FirstOrDefault();
        }

        // This is the stored primary branch, while the checkboxes come from the assigned list
        // computed above.
        FormUsuarioSucursalId = usuario.SucursalId;
        FormUsuarioActivo = usuario.Activo;

        ModalUsuarioVisible = true;
    }

    [RelayCommand]
    public void CerrarModalUsuario()
    {
        // Confirmation is asked only when creating a user with captured fingerprints that are not
        // saved yet; when editing, closing goes straight ahead.
        if (!EsEdicionUsuario && _huellasPendientesNuevo.Count > 0)
        {
            var confirmarDescarte = Confirmar(
                titulo: "Descartar Huellas Capturadas",
                mensaje: "Has registrado huellas dactilares para este nuevo colaborador que aún no han sido guardadas.\n\n" +
                         "Si sales ahora, las muestras capturadas se descartarán.\n\n" +
                         "¿Deseas salir sin guardar al colaborador?",
                esDestructivo: true,
                textoConfirmar: "Sí, Descartar",
                textoCancelar: "Continuar Editando");

            // Cancelling keeps the modal open with its captures intact.
            if (!confirmarDescarte)
            {
                return;
            }
        }

        // Clears the captures and closes the enrollment modal before hiding the user modal.
        LimpiarHuellasUsuario();
        CerrarModalEnrolamientoHuella();
        ModalUsuarioVisible = false;
    }

    [RelayCommand]
    public async Task GuardarUsuarioAsync()
    {
        // Validación: Nombre vs. Usuario
        if (string.IsNullOrWhiteSpace(FormUsuarioNombre))
        {
            // Checks run in order and stop at the first failure, which shows a message; nothing is
            // saved.
            MostrarError("El nombre completo del usuario es obligatorio.");
            return;
        }

        // Lengths are measured after trimming, so "  Al  " becomes "Al", 2 characters, and is
        // rejected.
        var nombreLimpio = FormUsuarioNombre.Trim();
        if (nombreLimpio.Length < 3)
        {
            MostrarError("El nombre completo debe tener al menos 3 caracteres.");
            return;
        }
        if (nombreLimpio.Length > 100)
        {
            MostrarError("El nombre completo no puede exceder 100 caracteres.");
            return;
        }

        if (string.IsNullOrWhiteSpace(FormUsuarioUsername))
        {
            MostrarError("El nombre de usuario (login) es obligatorio.");
            return;
        }
        // The username is lowercased before the checks and saved that way, so "Ana.P" is stored as
        // "ana.p".
        var usernameLimpio = FormUsuarioUsername.Trim().ToLowerInvariant();
        if (usernameLimpio.Length < 3)
        {
            MostrarError("El nombre de usuario debe tener al menos 3 caracteres.");
            return;
        }
        if (usernameLimpio.Length > 30)
        {
            MostrarError("El nombre de usuario no puede exceder 30 caracteres.");
            return;
        }
        // The pattern allows only lowercase letters, digits, dot, underscore and hyphen. Uppercase
        // cannot appear here because the value was already lowercased.
        if (usernameLimpio.Contains(' ') || !System.Text.RegularExpressions.Regex.IsMatch(usernameLimpio, @"^[a-z0-9._-]+$"))
        {
            MostrarError("El nombre de usuario no puede contener espacios ni caracteres especiales. Usa solo letras, números, puntos (.) o guiones (- _).");
            return;
        }

        // A password is required only when creating; when editing, a blank one keeps the stored
        // hash.
        if (!EsEdicionUsuario && string.IsNullOrWhiteSpace(FormUsuarioPassword))
        {
            MostrarError("Debe ingresar una contraseña para el nuevo usuario.");
            return;
        }
        if (!string.IsNullOrWhiteSpace(FormUsuarioPassword))
        {
            // Length limits apply to the trimmed value, and that same trimmed value is what gets
            // hashed.
            var passLimpio = FormUsuarioPassword.Trim();
            if (passLimpio.Length < 6)
            {
                MostrarError("La contraseña debe tener al menos 6 caracteres.");
                return;
            }
            if (passLimpio.Length > 50)
            {
                MostrarError("La contraseña no puede exceder 50 caracteres.");
                return;
            }
        }

        // A blank PIN becomes null, which means "keep the stored PIN" when editing and "no PIN"
        // when creating.
        var pinLimpio = !string.IsNullOrWhiteSpace(FormUsuarioPin) ? FormUsuarioPin.Trim() : null;
        if (!string.IsNullOrEmpty(pinLimpio))
        {
            // "0042" passes, while "123" or "12a4" fails.
            if (pinLimpio.Length != 4 || !pinLimpio.All(char.IsDigit))
            {
                MostrarError("El PIN de mostrador debe componerse exactamente de 4 dígitos numéricos.");
                return;
            }
        }

        // A superadmin keeps the superadmin role with a null RolId whatever the picker shows.
        // Otherwise the key of the selected role info is used, falling back to FormUsuarioRol.
        var rol = EsUsuarioSuperAdmin ? RolUsuario.Superadmin.ObtenerDescripcion() : (RolSeleccionadoInfo?.Clave ?? FormUsuarioRol);
        var rolIdFinal = EsUsuarioSuperAdmin ? null : RolSeleccionadoInfo?.RolId;
        
        var superAdminDesc = RolUsuario.Superadmin.ObtenerDescripcion();
        List<string> sucursalesSeleccionadas;
        
        // Global access and the superadmin role both save an empty list, which
        // AbrirModalEditarUsuario reads back as global access.
        if (FormUsuarioAccesoGlobal || string.Equals(rol, superAdminDesc, StringComparison.OrdinalIgnoreCase))
        {
            sucursalesSeleccionadas = new List<string>();
        }
        else
        {
            sucursalesSeleccionadas = SucursalesSeleccionablesUsuario
                .Where(s => s.EstaSeleccionada)
                .Select(s => s.SucursalId)
                .ToList();

            // An empty selection is rejected only when branches exist; with no branches at all, an
            // empty list is saved.
            if (sucursalesSeleccionadas.Count == 0 && Sucursales.Count > 0)
            {
                MostrarError("Debe seleccionar al menos una sucursal para este colaborador o marcar 'Todas las sucursales (Acceso Global)'.");
                return;
            }
        }

        // The first selected id becomes the primary SucursalId; it is null when the list is empty.
        string? sucursalFinal = sucursalesSeleccionadas.FirstOrDefault();

        await EjecutarSeguroAsync(async () =>
        {
            if (EsEdicionUsuario)
            {
                // Actualizar Usuario existente
                // Password and PIN start blank when editing; a blank one keeps the stored hash.
                var actual = await _repositorioUsuario.ObtenerPorIdAsync(FormUsuarioId);
                // The stored record supplies the hashes whenever the password or PIN field is
                // blank. New values are hashed with BCrypt at work factor 10.
                var usuario = new Usuario
                {
                    UsuarioId = FormUsuarioId,
                    Nombre = nombreLimpio,
                    Username = usernameLimpio,
                    PasswordHash = string.IsNullOrWhiteSpace(FormUsuarioPassword) ? actual.PasswordHash : BCrypt.Net.BCrypt.HashPassword(FormUsuarioPassword.Trim(), 10),
                    PinHash = string.IsNullOrEmpty(pinLimpio) ? actual.PinHash : BCrypt.Net.BCrypt.HashPassword(pinLimpio, 10),
                    Rol = rol,
                    RolId = rolIdFinal,
                    SucursalId = sucursalFinal,
                    SucursalesIds = sucursalesSeleccionadas,
                    Activo = FormUsuarioActivo
                };

                // Writes the rebuilt user to the repository and then reports success.
                await _repositorioUsuario.ActualizarUsuarioAsync(usuario);
                MostrarExito("[OK] Usuario '" + usuario.Username + "' actualizado correctamente.");
            }
            else
            {
                // Crear nuevo Usuario
                var nuevoUsuario = new Usuario
                {
                    NegocioId = _sesion.NegocioId,
                    Nombre = nombreLimpio,
                    Username = usernameLimpio,
                    PasswordHash = BCrypt.Net.BCrypt.HashPassword(FormUsuarioPassword.Trim(), 10),
                    PinHash = string.IsNullOrEmpty(pinLimpio) ? null : BCrypt.Net.BCrypt.HashPassword(pinLimpio, 10),
                    Rol = rol,
                    RolId = rolIdFinal,
                    SucursalId = sucursalFinal,
                    SucursalesIds = sucursalesSeleccionadas,
                    Activo = FormUsuarioActivo
                };

                // The fingerprints are saved after the user, each one passing
                // nuevoUsuario.UsuarioId.
                await _repositorioUsuario.GuardarUsuarioAsync(nuevoUsuario);

                // === Guardar credenciales biométricas acumuladas tras crear el usuario ===
                if (_huellasPendientesNuevo.Count > 0)
                {
                    foreach (var hp in _huellasPendientesNuevo)
                        await _servicioBiometria!.GuardarHuellaEnroladaAsync(
                            _sesion.NegocioId, nuevoUsuario.UsuarioId, hp.Dedo, hp.Muestras, hp.Alias);

                    // Cleared only after every save completes; if one throws, EjecutarSeguroAsync
                    // handles the exception and the pending entries remain.
                    _huellasPendientesNuevo.Clear();
                }
                
                MostrarExito("[OK] Usuario '" + nuevoUsuario.Username + "' creado correctamente.");
            }

            // The list is reloaded before both modals close. On failure the modals stay open with
            // the form intact.
            await CargarUsuariosAsync();
            
            ModalUsuarioVisible = false;
            ModalEnrolamientoHuellaVisible = false;
        });
    }

    [RelayCommand]
    public async Task AlternarEstadoUsuarioAsync(Usuario? usuario)
    {
        if (usuario == null)
        {
            return;
        }

        // The session's own account cannot be toggled.
        if (usuario.UsuarioId == _sesion.UsuarioId)
        {
            MostrarError("No puede desactivar su propio usuario activo.");
            return;
        }

        // Deactivating requires that no cash shift be open plus a confirmation; reactivating needs
        // only a confirmation.
        if (usuario.Activo)
        {
            // The open-shift check runs before any confirmation is shown.
            var tieneTurno = await _repositorioUsuario.UsuarioTieneTurnoAbiertoAsync(usuario.UsuarioId);
            if (tieneTurno)
            {
                MostrarError($"No es posible desactivar al colaborador '{usuario.Username}' ({usuario.Nombre}) porque tiene un turno de caja abierto en este momento.\n\n" +
                           $"Para poder desactivarlo, primero debe cerrarse el turno y realizar el Corte de Caja.");
                return;
            }

            var mensajeDesactivar = new System.Text.StringBuilder();
            mensajeDesactivar.AppendLine($"¿Deseas desactivar la cuenta del colaborador '{usuario.Username}' ({usuario.Nombre})?\n");
            mensajeDesactivar.AppendLine("• El colaborador no podrá iniciar sesión en ninguna estación de cobro.");
            mensajeDesactivar.AppendLine("• Si tiene un PIN registrado, quedará inhabilitado para autorizaciones en mostrador.");
            mensajeDesactivar.AppendLine("• Su historial de ventas y cortes pasados se mantendrá intacto en el sistema.");

            if (!Confirmar(
                titulo: "Desactivar Colaborador",
                mensaje: mensajeDesactivar.ToString().TrimEnd(),
                esDestructivo: true,
                textoConfirmar: "Sí, Desactivar",
                textoCancelar: "Cancelar"))
            {
                return;
            }
        }
        else
        {
            var mensajeActivar = new System.Text.StringBuilder();
            mensajeActivar.AppendLine($"¿Deseas reactivar la cuenta del colaborador '{usuario.Username}' ({usuario.Nombre})?\n");
            mensajeActivar.AppendLine("• El colaborador podrá volver a ingresar al punto de venta y operar con su contraseña y PIN habituales.");

            if (!Confirmar(
                titulo: "Reactivar Colaborador",
                mensaje: mensajeActivar.ToString().TrimEnd(),
                esDestructivo: false,
                textoConfirmar: "Sí, Reactivar Acceso",
                textoCancelar: "Cancelar"))
            {
                return;
            }
        }

        await EjecutarSeguroAsync(async () =>
        {
            // The passed object is flipped in place and saved whole. The reload then replaces the
            // list's objects.
            usuario.Activo = !usuario.Activo;
            await _repositorioUsuario.ActualizarUsuarioAsync(usuario);
            MostrarExito($"Usuario '{usuario.Username}' {(usuario.Activo ? "activado" : "desactivado")}.");
            await CargarUsuariosAsync();
        });
    }

    [RelayCommand]
    public async Task EliminarUsuarioAsync(Usuario? usuario)
    {
        if (usuario == null)
        {
            return;
        }

        if (usuario.UsuarioId == _sesion.UsuarioId)
        {
            MostrarError("No puede desactivar o dar de baja su propio usuario activo.");
            return;
        }

        // Removal is blocked by an open shift, just as deactivation is.
        var tieneTurno = await _repositorioUsuario.UsuarioTieneTurnoAbiertoAsync(usuario.UsuarioId);
        if (tieneTurno)
        {
            MostrarError($"No es posible dar de baja al usuario '{usuario.Username}' ({usuario.Nombre}) porque tiene un turno de caja abierto en este momento.\n\n" +
                       $"Para poder darlo de baja, primero debe cerrar su turno y realizar el Corte de Caja.");
            return;
        }

        var mensaje = new System.Text.StringBuilder();
        mensaje.AppendLine($"¿Deseas dar de baja al usuario '{usuario.Username}' ({usuario.Nombre})?");
        mensaje.AppendLine();
        mensaje.AppendLine("Al darlo de baja:");
        mensaje.AppendLine("• No podrá iniciar sesión en ninguna computadora ni terminal del negocio.");
        mensaje.AppendLine("• Su historial de operaciones, cobros y ventas previas permanecerá protegido e inalterado.");
        mensaje.AppendLine();
        mensaje.AppendLine("Podrás reactivar este usuario en cualquier momento desde esta misma pantalla.");

        if (!Confirmar(
            titulo: "Dar de Baja Usuario",
            mensaje: mensaje.ToString(),
            esDestructivo: true,
            textoConfirmar: "Dar de baja",
            textoCancelar: "Cancelar"))
        {
            return;
        }

        await EjecutarSeguroAsync(async () =>
        {
            // The operative count changes, so the list is reloaded and the license metrics are
            // recomputed.
            await _repositorioUsuario.EliminarUsuarioAsync(usuario.UsuarioId);
            MostrarExito("[OK] Usuario '" + usuario.Username + "' dado de baja correctamente.");
            await CargarUsuariosAsync();
            ActualizarMetricasLicencia();
        });
    }

    [RelayCommand]
    public async Task ReactivarUsuarioAsync(Usuario? usuario)
    {
        if (usuario == null)
        {
            return;
        }

        // Reactivation is refused unless the session has the Admin role.
        if (!_sesion.TieneRol(RolUsuario.Admin))
        {
            MostrarError("Solo un Administrador tiene autorización para reactivar usuarios.");
            return;
        }

        // Reactivation counts as adding one user, so the message shows the count plus one; for
        // example, 3 operative of 5 reads "4 de los 5".
        var usuariosOperativosActuales = _todosUsuarios.Count(u => u.Activo && !u.EliminadoEn.HasValue);
        if (!_servicioLicencia.PuedeAgregarUsuario(usuariosOperativosActuales))
        {
            MostrarError($"No es posible reactivar al usuario '{usuario.Username}'. Ha alcanzado el límite de usuarios de su plan ({usuariosOperativosActuales} de {_servicioLicencia.MaxUsuarios}). Adquiera una ampliación de licencia o desactive otro usuario antes de continuar.");
            return;
        }

        var mensaje = $"¿Desea reactivar al usuario '{usuario.Username}' ({usuario.Nombre})?\n\n" +
                     $"Al reactivarlo:\n" +
                     $"• Podrá volver a iniciar sesión y operar el punto de venta.\n" +
                     $"• Pasará a ocupar {usuariosOperativosActuales + 1} de los {_servicioLicencia.MaxUsuarios} usuarios permitidos en su plan.";

        if (!Confirmar(
            titulo: "Reactivar Usuario",
            mensaje: mensaje,
            esDestructivo: false,
            textoConfirmar: "Reactivar Usuario",
            textoCancelar: "Cancelar"))
        {
            return;
        }

        await EjecutarSeguroAsync(async () =>
        {
            // On failure the repository's message is shown and nothing is reloaded.
            var resultado = await _repositorioUsuario.ReactivarUsuarioAsync(usuario.UsuarioId);
            if (resultado.EsExitoso)
            {
                MostrarExito("[OK] Usuario '" + usuario.Username + "' reactivado exitosamente.");
                await CargarUsuariosAsync();
                ActualizarMetricasLicencia();
            }
            else
            {
                MostrarError(resultado.Mensaje);
            }
        });
    }

}
