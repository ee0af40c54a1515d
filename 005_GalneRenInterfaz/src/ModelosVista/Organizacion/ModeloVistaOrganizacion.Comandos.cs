/*
 * Runs the organization view model's commands for testing the register printer and scale, and for
 * managing roles and their permissions. Each hardware test builds a configuration from the form
 * fields and calls the printing or scale service. It reports the outcome through MostrarExito or
 * MostrarError and keeps a busy flag raised while the call runs. CargarRolesAsync fills the
 * _todosRoles cache, and FiltrarRoles projects that cache into Roles. The open-modal commands fill
 * the form and build the permission matrix in PermisosAgrupados, which GuardarRolAsync reads back
 * when saving. Deleting a role takes two steps: AbrirModalEliminarRolAsync picks RolAEliminar and
 * a reassignment target, then ConfirmarEliminarRolAsync re-checks open shifts, calls the
 * repository and reloads roles and users.
 */
using CommunityToolkit.Mvvm.Input;
using GalneRen.Nucleo.Dominio.DTOs;
using GalneRen.Nucleo.Dominio.Entidades;
using GalneRen.Nucleo.Dominio.Enumeraciones;
using GalneRen.Nucleo.Resultados;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace GalneRen.Interfaz.ModelosVista.Organizacion;

public partial class ModeloVistaOrganizacion
{
    /// <summary>
    /// Sends a test ticket through the Windows spooler to the printer named in the form. Without
    /// the print service or a printer name it shows an error and sends nothing.
    /// </summary>
    [RelayCommand]
    public async Task ProbarImpresionCajaAsync()
    {
        if (_servicioImpresion == null) { MostrarError("El servicio de impresión no está disponible."); return; }
        if (string.IsNullOrWhiteSpace(FormCajaImpresoraNombre)) { MostrarError("Seleccione una impresora antes de enviar el ticket de prueba."); return; }

        // The busy flag is cleared in the finally block, so it also resets when the service
        // reports failure or throws.
        ProbandoImpresoraCaja = true;
        try
        {
            // Any width text other than "58mm" (case ignored), including null or empty, selects 80
            // mm. For example, "58MM" gives Mm58, and "80mm" or "" gives Mm80.
            var config = new ConfiguracionImpresora
            {
                TipoConexion = TipoConexionImpresora.WindowsSpooler,
                NombreOIp = FormCajaImpresoraNombre,
                AnchoPapel = string.Equals(FormCajaImpresoraAncho, "58mm", System.StringComparison.OrdinalIgnoreCase) ? AnchoPapelImpresora.Mm58 : AnchoPapelImpresora.Mm80,
                CortarPapel = true
            };
            ResultadoOperacion<bool> res = await _servicioImpresion.ImprimirPruebaAsync(config);
            // On failure the printer name and the service's own message are shown together.
            if (res.IsExito)
                MostrarExito($"[OK] Ticket de prueba enviado a '{FormCajaImpresoraNombre}'.");
            else
                MostrarError($"No se pudo imprimir en '{FormCajaImpresoraNombre}': {res.Mensaje}");
        }
        catch (System.Exception ex)
        {
            MostrarError($"Error al probar impresora: {ex.Message}");
        }
        finally
        {
            ProbandoImpresoraCaja = false;
        }
    }

    /// <summary>
    /// Reads one weight from the configured scale. Besides the toast, it writes the outcome to
    /// ResultadoPruebaBascula and ResultadoPruebaBasculaEsExito, which persist for display.
    /// </summary>
    [RelayCommand]
    public async Task ProbarBasculaCajaAsync()
    {
        if (_servicioBascula == null) { MostrarError("El servicio de báscula no está disponible."); return; }

        // A type text that does not parse falls back to Ninguna. That ends the test before the
        // service is called and before the busy flag is raised.
        if (!System.Enum.TryParse(FormCajaBasculaTipo, out TipoBascula tipoB)) tipoB = TipoBascula.Ninguna;
        if (tipoB == TipoBascula.Ninguna)
        {
            ResultadoPruebaBasculaEsExito = false;
            ResultadoPruebaBascula = "La báscula está desactivada (Ninguna).";
            return;
        }

        // An unparsable brand falls back to Generica, so a bad brand does not stop the test.
        if (!System.Enum.TryParse(FormCajaBasculaMarca, out MarcaBascula marcaB)) marcaB = MarcaBascula.Generica;
        ProbandoBasculaCaja = true;
        // This interim status stays visible while the read is awaited, and a result or error text
        // replaces it.
        ResultadoPruebaBascula = "Comunicando con báscula...";
        try
        {
            var config = new ConfiguracionBascula { Tipo = tipoB, Marca = marcaB, PuertoCom = FormCajaBasculaPuertoCom, Baudios = FormCajaBasculaBaudios };
            ResultadoOperacion<decimal> res = await _servicioBascula.LeerPesoAsync(config);
            if (res.IsExito)
            {
                ResultadoPruebaBasculaEsExito = true;
                // N3 prints three decimals; for example, 1.5 becomes "1.500" with the current
                // culture's separator.
                ResultadoPruebaBascula = $"[OK] Peso detectado: {res.Datos:N3} kg";
                MostrarExito($"[OK] Báscula respondió: {res.Datos:N3} kg");
            }
            else
            {
                ResultadoPruebaBasculaEsExito = false;
                ResultadoPruebaBascula = $"[ERROR] Error: {res.Mensaje}";
                MostrarError("Báscula: " + res.Mensaje);
            }
        }
        catch (System.Exception ex)
        {
            ResultadoPruebaBasculaEsExito = false;
            ResultadoPruebaBascula = $"[ERROR] Excepción: {ex.Message}";
            MostrarError($"Error al probar báscula: {ex.Message}");
        }
        finally
        {
            ProbandoBasculaCaja = false;
        }
    }

    #region Gestión de Roles y Permisos (Motor RBAC)

    /// <summary>
    /// Returns silently when there is no role repository. Exceptions are only logged, so the user
    /// sees no error message here.
    /// </summary>
    [RelayCommand]
    public async Task CargarRolesAsync()
    {
        if (_repositorioRol == null) return;
        try
        {
            string negocioId = _sesion.NegocioId;
            IEnumerable<Rol> roles = await _repositorioRol.ListarRolesAsync(negocioId);

            var lista = roles.ToList();
            // Seeding is tried only when the list is empty and a business id is set. The list is
            // then re-read once, so if seeding adds nothing the result stays empty.
            if (lista.Count == 0 && !string.IsNullOrWhiteSpace(negocioId))
            {
                // Si no hay roles para el negocio activo, siembra los roles predeterminados
                await _repositorioRol.SembrarRolesPredeterminadosAsync(negocioId);
                roles = await _repositorioRol.ListarRolesAsync(negocioId);
                lista = roles.ToList();
            }

            // _todosRoles is the unfiltered cache that FiltrarRoles and the info list below both
            // read.
            _todosRoles.Clear();
            _todosRoles.AddRange(lista);
            // The full list, not the filtered Roles, feeds the info DTOs below, so an active search
            // text does not limit which roles are added to it.
            FiltrarRoles();

            // Poblar DTOs informativos de los roles disponibles
            RolesDisponiblesInfo.Clear();
            foreach (Rol rol in _todosRoles)
            {
                // The info list is rebuilt on each reload, and dedup by Clave keeps repeated keys
                // out. SuperAdmin is always excluded.
                if (!rol.EsSuperAdmin && !RolesDisponiblesInfo.Any(r => r.Clave == rol.Clave))
                {
                    // When Descripcion is blank, a text is built from the name; for example,
                    // Nombre "Bodeguero" gives "Perfil personalizado: Bodeguero". NivelAcceso
                    // comes only from EsSistema.
                    RolesDisponiblesInfo.Add(new DtoRolInfo
                    {
                        RolId = rol.RolId,
                        Clave = rol.Clave,
                        Titulo = rol.Nombre,
                        Descripcion = string.IsNullOrWhiteSpace(rol.Descripcion) ? $"Perfil personalizado: {rol.Nombre}" : rol.Descripcion,
                        NivelAcceso = rol.EsSistema ? "Rol del Sistema" : "Personalizado"
                    });
                }
            }
        }
        catch (System.Exception ex)
        {
            // Because the failure is only logged, Roles and RolesDisponiblesInfo keep whatever
            // they held before the call.
            Log.Error(ex, "Error al cargar roles");
        }
    }

    /// <summary>
    /// Matches the search text as a case-insensitive substring of the name, key, description or
    /// type text; a null field never matches. For example, "caj" matches a role with Clave
    /// "cajero". An empty or whitespace search shows the whole cache. TotalRoles and NoHayRoles are
    /// updated from the result.
    /// </summary>
    public void FiltrarRoles()
    {
        string query = TextoBusquedaRol?.Trim().ToLowerInvariant() ?? string.Empty;
        var filtradas = string.IsNullOrWhiteSpace(query)
            ? _todosRoles
            : _todosRoles.Where(r =>
                (r.Nombre?.ToLowerInvariant().Contains(query) ?? false) ||
                (r.Clave?.ToLowerInvariant().Contains(query) ?? false) ||
                (r.Descripcion?.ToLowerInvariant().Contains(query) ?? false) ||
                (r.TipoRolTexto?.ToLowerInvariant().Contains(query) ?? false)
            ).ToList();

        Roles.Clear();
        foreach (var r in filtradas) Roles.Add(r);

        TotalRoles = Roles.Count;
        NoHayRoles = Roles.Count == 0;
    }

    /// <summary>
    /// Resets the form to a blank, active, non-system role. It builds the matrix with an empty set
    /// so every permission starts unchecked, and shows the modal only after the matrix is ready.
    /// </summary>
    [RelayCommand]
    public async Task AbrirModalNuevoRolAsync()
    {
        EsEdicionRol = false;
        FormRolId = string.Empty;
        FormRolClave = string.Empty;
        FormRolNombre = string.Empty;
        FormRolDescripcion = string.Empty;
        FormRolActivo = true;
        FormRolEsSistema = false;

        await CargarMatrizPermisosAsync(new HashSet<string>());
        ModalRolVisible = true;
    }

    [RelayCommand]
    public async Task AbrirModalEditarRolAsync(Rol rol)
    {
        if (rol == null || _repositorioRol == null) return;
        // The super administrator role never reaches the edit form. The check uses EsSuperAdmin,
        // not the key.
        if (rol.EsSuperAdmin) { MostrarError("El rol Super Administrador es la cuenta raíz inmutable del sistema y cuenta con acceso total irrestricto."); return; }

        EsEdicionRol = true;
        FormRolId = rol.RolId;
        FormRolClave = rol.Clave;
        FormRolNombre = rol.Nombre;
        FormRolDescripcion = rol.Descripcion ?? string.Empty;
        FormRolActivo = rol.Activo;
        FormRolEsSistema = rol.EsSistema;

        // Assigned keys are compared ignoring case, so a stored key differing only in case from
        // the catalog still shows as checked.
        HashSet<string> asignados = new HashSet<string>(await _repositorioRol.ObtenerClavesPermisosPorRolAsync(rol.RolId), StringComparer.OrdinalIgnoreCase);
        await CargarMatrizPermisosAsync(asignados);
        ModalRolVisible = true;
    }

    /// <summary>
    /// Groups the whole permission catalog by Modulo, ordered by module key. Each group takes its
    /// title from its first permission and an icon name from its key; keys outside the listed ones
    /// get "Shield24". Each item is checked when its Clave is in permisosAsignados. The matrix is
    /// rebuilt from scratch on each call.
    /// </summary>
    private async Task CargarMatrizPermisosAsync(ISet<string> permisosAsignados)
    {
        if (_repositorioRol == null) return;

        IEnumerable<Permiso> catalogo = await _repositorioRol.ListarPermisosDelSistemaAsync();
        PermisosAgrupados.Clear();

        var grupos = catalogo.GroupBy(p => p.Modulo).OrderBy(g => g.Key);
        foreach (IGrouping<string, Permiso> grupo in grupos)
        {
            var modeloGrupo = new PermisoGrupoModel
            {
                Modulo = grupo.Key,
                Titulo = grupo.First().ModuloTitulo,
                Icono = grupo.Key switch
                {
                    "ventas" => "Cart24",
                    "caja" => "WalletCreditCard24",
                    "inventario" => "Box24",
                    "compras" => "ReceiptMoney24",
                    "traspasos" => "ArrowSync24",
                    "catalogo" => "AppsListDetail24",
                    "promociones" => "Tag24",
                    "clientes" => "PeopleCommunity24",
                    "organizacion" => "Settings24",
                    _ => "Shield24"
                }
            };

            foreach (Permiso p in grupo)
            {
                modeloGrupo.Permisos.Add(new PermisoItemModel
                {
                    PermisoId = p.PermisoId,
                    Modulo = p.Modulo,
                    Clave = p.Clave,
                    Nombre = p.Nombre,
                    Descripcion = p.Descripcion,
                    Asignado = permisosAsignados.Contains(p.Clave)
                });
            }

            modeloGrupo.TodosMarcados = modeloGrupo.Permisos.All(p => p.Asignado);
            PermisosAgrupados.Add(modeloGrupo);
        }
    }

    [RelayCommand]
    public void CerrarModalRol()
    {
        ModalRolVisible = false;
    }

    /// <summary>
    /// Refuses to save unless the user may administer roles and a name is given. It also rejects
    /// the super administrator's key or the name "super administrador" (trimmed, case ignored).
    /// </summary>
    [RelayCommand]
    public async Task GuardarRolAsync()
    {
        if (!PuedeAdministrarRoles) { MostrarError("No cuentas con permiso para administrar roles y permisos."); return; }
        if (string.IsNullOrWhiteSpace(FormRolNombre)) { MostrarError("El nombre del rol es obligatorio."); return; }

        if (string.Equals(FormRolClave, RolUsuario.Superadmin.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase) ||
            string.Equals(FormRolNombre.Trim(), "super administrador", StringComparison.OrdinalIgnoreCase))
        {
            MostrarError("El rol Super Administrador es la cuenta raíz inmutable del sistema y no puede ser modificado.");
            return;
        }

        if (_repositorioRol == null) return;

        await EjecutarSeguroAsync(async () =>
        {
            string negocioId = _sesion.NegocioId;
            // The checked items of the matrix are the only source of the permission list sent to
            // the repository.
            var clavesSeleccionadas = PermisosAgrupados
                .SelectMany(g => g.Permisos)
                .Where(p => p.Asignado)
                .Select(p => p.Clave)
                .ToList();

            if (EsEdicionRol)
            {
                // Editing keeps RolId, Clave and EsSistema from the form. Creating, below, sends
                // no RolId or Clave and forces EsSistema to false.
                var rolActualizar = new Rol
                {
                    RolId = FormRolId,
                    NegocioId = negocioId,
                    Clave = FormRolClave,
                    Nombre = FormRolNombre.Trim(),
                    Descripcion = FormRolDescripcion?.Trim(),
                    EsSistema = FormRolEsSistema,
                    Activo = FormRolActivo
                };
                await _repositorioRol.ActualizarRolAsync(rolActualizar, clavesSeleccionadas);

                // Si el usuario logueado actualmente es del rol editado, refrescar de inmediato su menú
                if (_sesion.EstaAutenticado && string.Equals(_sesion.RolClave, rolActualizar.Clave, StringComparison.OrdinalIgnoreCase))
                {
                    // The session receives the same key list just saved, and then the notifier and
                    // the main window reapply it.
                    _sesion.CargarPermisos(clavesSeleccionadas);
                    _notificador?.NotificarSesionUsuarioCambiada();
                    if (System.Windows.Application.Current?.MainWindow is VentanaPrincipal vPrincipal)
                    {
                        vPrincipal.AplicarPermisosSesion();
                    }
                }

                MostrarExito($"Rol '{rolActualizar.Nombre}' actualizado correctamente.");
            }
            else
            {
                var rolNuevo = new Rol
                {
                    NegocioId = negocioId,
                    Nombre = FormRolNombre.Trim(),
                    Descripcion = FormRolDescripcion?.Trim(),
                    EsSistema = false,
                    Activo = FormRolActivo
                };
                await _repositorioRol.GuardarRolAsync(rolNuevo, clavesSeleccionadas);
                MostrarExito($"Rol '{rolNuevo.Nombre}' creado exitosamente.");
            }

            // Reloading after saving rebuilds Roles and RolesDisponiblesInfo so the new or changed
            // role appears.
            ModalRolVisible = false;
            await CargarRolesAsync();
        }, "Ocurrió un error al procesar la solicitud");
    }

    /// <summary>
    /// Refuses system roles. Active users are matched to the role by RolId or by their Rol text
    /// equal to the role's key, checked one repository call per user, and one open shift is enough
    /// to block the deletion.
    /// </summary>
    [RelayCommand]
    public async Task AbrirModalEliminarRolAsync(Rol rol)
    {
        if (rol == null) return;
        if (rol.EsSistema)
        {
            MostrarError("Los roles del sistema son requeridos por GalneRen y no pueden ser eliminados.");
            return;
        }

        // BLINDAJE DE CAJA: Verificar que NO haya cajeros con turnos abiertos vinculados a este rol
        var usuariosAfectados = _todosUsuarios.Where(u => (string.Equals(u.RolId, rol.RolId, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Rol, rol.Clave, StringComparison.OrdinalIgnoreCase)) && u.Activo).ToList();
        foreach (Usuario u in usuariosAfectados)
        {
            bool tieneTurnoAbierto = await _repositorioUsuario.UsuarioTieneTurnoAbiertoAsync(u.UsuarioId);
            if (tieneTurnoAbierto)
            {
                MostrarError($"No es posible eliminar el rol '{rol.Nombre}' porque el colaborador '{u.Username}' ({u.Nombre}) tiene un turno de cobro abierto en este momento.\n\nPara eliminar o reasignar el rol, primero debe cerrarse el turno y realizar el Corte de Caja.");
                return;
            }
        }

        // RolAEliminar carries the chosen role to ConfirmarEliminarRolAsync.
        RolAEliminar = rol;
        // Targets come from Roles, the search-filtered list, not from the full cache, so an active
        // search text narrows the choices.
        RolesParaReasignacion.Clear();

        // The role being deleted, SuperAdmin and inactive roles are never offered as targets.
        foreach (Rol r in Roles.Where(r => r.RolId != rol.RolId && r.Activo && !r.EsSuperAdmin))
        {
            RolesParaReasignacion.Add(r);
        }

        // Prefers the cashier-key role and otherwise the first candidate. With no candidates this
        // is null, and ConfirmarEliminarRolAsync then returns without acting.
        RolReasignacionSeleccionado = RolesParaReasignacion.FirstOrDefault(r => string.Equals(r.Clave, RolUsuario.Cajero.ObtenerDescripcion(), StringComparison.OrdinalIgnoreCase))
                                      ?? RolesParaReasignacion.FirstOrDefault();

        // The wording depends on CantidadUsuarios: above zero it asks for a target role, at zero
        // it only asks for confirmation.
        MensajeAdvertenciaEliminarRol = rol.CantidadUsuarios > 0
            ? $"El rol '{rol.Nombre}' tiene {rol.CantidadUsuarios} usuario(s) asignado(s). Debe seleccionar a qué rol serán transferidos antes de eliminar."
            : $"¿Está seguro de eliminar el rol '{rol.Nombre}'? Esta acción no se puede deshacer.";

        ModalEliminarRolVisible = true;
    }

    /// <summary>
    /// Clearing RolAEliminar makes a later confirmation return without deleting.
    /// </summary>
    [RelayCommand]
    public void CerrarModalEliminarRol()
    {
        ModalEliminarRolVisible = false;
        RolAEliminar = null;
    }

    /// <summary>
    /// Repeats the permission and open-shift checks, because time can pass between opening the
    /// modal and confirming. On success it reloads roles and users. On failure the modal stays open
    /// and the repository message is shown.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmarEliminarRolAsync()
    {
        if (!PuedeAdministrarRoles) { MostrarError("No cuentas con permiso para administrar roles y permisos."); return; }
        if (RolAEliminar == null || RolReasignacionSeleccionado == null || _repositorioRol == null) return;

        // Reforzar blindaje de caja en el método mismo
        var usuariosAfectados = _todosUsuarios.Where(u => (string.Equals(u.RolId, RolAEliminar.RolId, StringComparison.OrdinalIgnoreCase) || string.Equals(u.Rol, RolAEliminar.Clave, StringComparison.OrdinalIgnoreCase)) && u.Activo).ToList();
        foreach (Usuario u in usuariosAfectados)
        {
            bool tieneTurnoAbierto = await _repositorioUsuario.UsuarioTieneTurnoAbiertoAsync(u.UsuarioId);
            if (tieneTurnoAbierto)
            {
                MostrarError($"No es posible eliminar el rol '{RolAEliminar.Nombre}' porque el colaborador '{u.Username}' ({u.Nombre}) tiene un turno de cobro abierto en este momento.\n\nPrimero debe cerrarse el turno y realizar el Corte de Caja antes de proceder.");
                return;
            }
        }

        await EjecutarSeguroAsync(async () =>
        {
            ResultadoOperacion<bool> resultado = await _repositorioRol.EliminarRolAsync(RolAEliminar.RolId, RolReasignacionSeleccionado.RolId);
            if (resultado.EsExitoso)
            {
                // If the repository returns no message, a fixed text is shown instead.
                MostrarExito(resultado.Mensaje ?? "Rol eliminado correctamente.");
                ModalEliminarRolVisible = false;
                await CargarRolesAsync();
                await CargarUsuariosAsync();
            }
            else
            {
                MostrarError(resultado.Mensaje ?? "No se pudo eliminar el rol.");
            }
        }, "Ocurrió un error al procesar la solicitud");
    }

    #endregion

}
